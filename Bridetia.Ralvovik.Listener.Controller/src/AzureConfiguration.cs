namespace Bridetia.Ralvovik.Listener.Controller.Config
{
    /// <summary>
    /// Keys for the Azure Relay connection, held encrypted on disk like the browser's key.
    /// </summary>
    public class AzureConfiguration
    {
        #region Properties

        public string SecurityKey { get; set; }
        public string ClientSecurityKey { get; set; }

        #endregion

        #region Constructor

        public AzureConfiguration()
        {
            SecurityKey = string.Empty;
            ClientSecurityKey = string.Empty;
        }

        #endregion
    }
}
