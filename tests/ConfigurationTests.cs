/*
 * Saves one Configuration twice, then checks three things about its security keys: they stay
 * readable on the object, they are not in the written file as plain text, and they decrypt from
 * the stored copy with the class's private static password. The timeout comes back unchanged.
 */
using System;
using System.IO;
using System.Reflection;
using Bridetia.Ralvovik.Listener.Controller.Config;
using Xunit;

namespace Bridetia.Ralvovik.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void SaveWritesTheKeysEncryptedAndKeepsThemPlain()
        {
            // The password is a private static field, so it is read by reflection with a null
            // target.
            string password = (string)typeof(Configuration).GetField("Password", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bridetia.Ralvovik.Listener.Config.cfg");
            var config = new Configuration { Timeout = 1234 };
            config.BrowserConfig.SecurityKey = "browser-key-1";
            config.AzureConfig.SecurityKey = "azure-key-2";
            config.AzureConfig.ClientSecurityKey = "client-key-3";

            config.Save();
            // A second save would encrypt keys that are already encrypted if Save left ciphertext
            // on the object, and the plain-value assertion and the single Decrypt calls below
            // would then fail.
            config.Save();

            Assert.Equal(("browser-key-1", "azure-key-2", "client-key-3"), (config.BrowserConfig.SecurityKey, config.AzureConfig.SecurityKey, config.AzureConfig.ClientSecurityKey));

            string text = File.ReadAllText(file);
            Assert.DoesNotContain("browser-key-1", text);
            Assert.DoesNotContain("azure-key-2", text);
            Assert.DoesNotContain("client-key-3", text);

            Configuration stored = Serializer.Deserialize<Configuration>(file);
            Assert.Equal(1234, stored.Timeout);
            Assert.Equal("browser-key-1", Security.Decrypt(stored.BrowserConfig.SecurityKey, password));
            Assert.Equal("azure-key-2", Security.Decrypt(stored.AzureConfig.SecurityKey, password));
            Assert.Equal("client-key-3", Security.Decrypt(stored.AzureConfig.ClientSecurityKey, password));
        }
    }
}
