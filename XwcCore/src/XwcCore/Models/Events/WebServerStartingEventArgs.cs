/*
 * Event data carrying the EmbedIO web server being started and whether its document root is
 * configured.
 */
using EmbedIO;
using System;

namespace RalvoTo.Xwc.Core.Models.Events
{
    public class WebServerStartingEventArgs : EventArgs
    {
       
        public bool DocRootConfigured { get; set; }
        public WebServer WebServer { get; set; }

    }
}
