/*
 * Keeps the listener's settings in memory and persists them as an XML file beside the application
 * through Serializer. The constructor supplies defaults. Load overwrites them from the file when
 * it exists and decrypts the three security keys. Save writes the instance back with those keys
 * encrypted only during the write. Load may call Save itself when the stored application name is
 * an older one and the user agrees.
 */
using System;
using System.IO;
using System.Windows;

namespace Bridetia.Ralvovik.Listener.Controller.Config
{
    public enum ConnectionProvider
    {
        Browser,
        AzureRelay
    }

    public class Configuration
    {
        #region Properties

        public ConnectionProvider Provider{ get; set; }

        public string AppId { get; set; }

        public string AppName { get; set; }

        public int Timeout { get; set; }

        /// <summary>
        /// Not set by the constructor, so it starts at 0 until Load or Save replaces a non-positive
        /// value with 200.
        /// </summary>
        public int ConnectionCheckDelay { get; set; }

        public BrowserConfiguration BrowserConfig { get; set; }

        public AzureConfiguration AzureConfig { get; set; }

        #endregion

        #region Fields

        /// <summary>
        /// This is a relative name; Load and Save both resolve it against the application base
        /// directory.
        /// </summary>
        protected string FileName = "Bridetia.Ralvovik.Listener.Config.cfg";
        private const string Password = "<encryption-password>";
        private const string DefaultAppName = "Bridetia.Ralvovik.Listener";
        #endregion

        #region Constructor

        public Configuration()
        {
            Provider = ConnectionProvider.Browser;
            AppId = "{87c2198a-c30c-40cd-8e6c-103144f71eba}";
            AppName = DefaultAppName;
            Timeout = 5000;
            BrowserConfig = new BrowserConfiguration();
            AzureConfig = new AzureConfiguration();
        }

        #endregion

        #region Methods

        public bool Load()
        {
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);

            if (File.Exists(fileName))
            {
                // Fields are copied one by one rather than replacing this instance, and the nested
                // config objects are taken over by reference from the deserialized copy.
                Configuration config = Serializer.Deserialize<Configuration>(fileName);
                this.Provider = config.Provider;
                this.AppId = config.AppId;
                this.AppName = config.AppName;
                this.Timeout = config.Timeout;
                this.BrowserConfig = config.BrowserConfig;
                this.AzureConfig = config.AzureConfig;

                // A missing or non-positive delay falls back to 200.
                this.ConnectionCheckDelay = config.ConnectionCheckDelay <= 0 ? 200 : config.ConnectionCheckDelay;

                // Keys are held decrypted in memory; Save encrypts them only in the file.
                this.BrowserConfig.SecurityKey = Security.Decrypt(BrowserConfig.SecurityKey, Password);

                this.AzureConfig.SecurityKey = Security.Decrypt(AzureConfig.SecurityKey, Password);
                this.AzureConfig.ClientSecurityKey = Security.Decrypt(AzureConfig.ClientSecurityKey, Password);

                // Exact, case-sensitive matches of two older application names trigger a prompt
                // asking whether to switch to the default name.
                if (string.Equals(this.AppName, "BE-POS Listener") || string.Equals(this.AppName, "Bridetia.Ralvovik.Host"))
                {
                    var appNameUpdate = MessageBox.Show(
                                "Ihre Konfiguration zeigt auf den alten Anwendungsnamen." + " Soll der Anwendungsname in der Konfiguration aktualisiert werden?",
                                "Konfiguration aktualisieren",
                                MessageBoxButton.YesNo);

                    if (appNameUpdate == MessageBoxResult.Yes)
                    {
                       this.AppName = DefaultAppName;
                       // Save runs on the already decrypted keys and re-encrypts them only in the
                       // file.
                       this.Save();
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the keys encrypted and leaves this instance's keys as they were.
        /// </summary>
        public void Save()
        {
            // The plain keys are kept aside because the serializer writes this very instance, so
            // the encrypted values must sit on it during the write.
            string browserSecurityKey = BrowserConfig.SecurityKey;
            string azureSecurityKey = AzureConfig.SecurityKey;
            string azureClientSecurityKey = AzureConfig.ClientSecurityKey;

            this.BrowserConfig.SecurityKey = Security.Encrypt(BrowserConfig.SecurityKey, Password);
            this.AzureConfig.SecurityKey = Security.Encrypt(AzureConfig.SecurityKey, Password);
            this.AzureConfig.ClientSecurityKey = Security.Encrypt(AzureConfig.ClientSecurityKey, Password);

            // Unlike the keys, this default stays on the instance after the call.
            if (this.ConnectionCheckDelay <= 0)
                this.ConnectionCheckDelay = 200;

            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
            Serializer.Serialize(this, fileName);

            // Restores the plain keys so the instance keeps working with decrypted values after
            // saving.
            this.BrowserConfig.SecurityKey = browserSecurityKey;
            this.AzureConfig.SecurityKey = azureSecurityKey;
            this.AzureConfig.ClientSecurityKey = azureClientSecurityKey;
        }

        #endregion
    }
}
