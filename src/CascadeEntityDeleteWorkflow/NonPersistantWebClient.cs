/*
 * A WebClient whose requests carry a fixed cookie container, or the given credentials when there
 * is no container or setting it fails. Each request also gets buffered writes, a ten minute
 * timeout and no keep-alive. The cookies and credentials come from the constructor and are shared
 * by every request the client makes.
 */
using System;
using System.Net;

namespace CascadeEntityDeleteWorkflow
{
    public class NonPersistantWebClient : WebClient
    {
        // use this to pass the authentication cookies to Sharepoint

        CookieContainer cookies = null;
        ICredentials credentials = null;

        public NonPersistantWebClient(CookieContainer inCookies, ICredentials credentials)
        {
            this.cookies = inCookies;
            this.credentials = credentials;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);

            HttpWebRequest webRequest = request as HttpWebRequest;

            webRequest.AllowWriteStreamBuffering = true;
            //Longer timeout in respect to large file uploads
            webRequest.Timeout = 600000;
            webRequest.KeepAlive = false;

            if (webRequest != null)
            {
                // The cookie container wins over credentials, in the same order
                // DeleteItemOnSharepoint uses.
                if (cookies != null)
                {
                    try
                    {
                        webRequest.CookieContainer = cookies;
                    }
                    catch
                    {
                        webRequest.Credentials = this.credentials;
                    }
                }
                else
                    webRequest.Credentials = this.credentials;
            }

            return request;
        }
    }
}
