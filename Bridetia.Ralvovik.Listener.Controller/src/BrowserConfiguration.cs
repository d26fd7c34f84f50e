/*
 * Holds the browser connection settings that Configuration serializes to XML, with defaults set in
 * the constructor.
 */
using System;

namespace Bridetia.Ralvovik.Listener.Controller.Config
{
    public class BrowserConfiguration
    {
        #region Properties

        public string URL{ get; set; }

        public string OriginHeader { get; set; }
        public string SecurityKey { get; set; }
        public string ThumbPrint { get; set; }

        #endregion

        #region Constructor

        public BrowserConfiguration()
        {
            URL = "http://localhost:1234/BE-POS/";
            OriginHeader = "http://" + System.Net.Dns.GetHostName().ToLower() + ":8181";
            SecurityKey = "<security-key>";
            ThumbPrint = string.Empty;
        }

        #endregion
    }
}
