// Part of the stand-in for Zoho's servers: sends the plug-in's https requests to the stand-in server
// on this machine instead of Zoho's hosts.
using System;
using System.Net;

namespace ZohoServer
{
    public class ZohoServerRedirect : IWebRequestCreate
    {
        private readonly Uri _server;

        private ZohoServerRedirect(Uri Server)
        {
            _server = Server;
        }

        public static void Register(Uri Server)
        {
            WebRequest.RegisterPrefix("https://", new ZohoServerRedirect(Server));
        }

        public WebRequest Create(Uri Uri)
        {
            return WebRequest.CreateHttp(new Uri(_server, Uri.PathAndQuery));
        }
    }
}
