/*
 * Fetches a SharePoint form digest, the value that has to accompany write requests. It POSTs an
 * empty body to the site's _api/contextinfo endpoint and reads FormDigestValue from the XML reply.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace CascadeEntityDeleteWorkflow
{
    public class SPRestOperations
    {
        public static string GetFormDigest(ICredentials inCredentials, string inSPSiteUrl, CookieContainer inCookies)
        {
            var contextInfoUri = new Uri(inSPSiteUrl.TrimEnd('/') + "/_api/contextinfo");

            //Making POST call using the HttpWebRequest
            HttpWebRequest contextInfoRequest = (HttpWebRequest)WebRequest.Create(contextInfoUri);


            // Cookies, when given, are the only authentication. Otherwise the given credentials
            // are used, or the default credentials when none are passed.
            if (inCookies != null)
                contextInfoRequest.CookieContainer = inCookies;
            else
            {
                contextInfoRequest.UseDefaultCredentials = inCredentials == null;
                if (inCredentials != null)
                    contextInfoRequest.Credentials = inCredentials;
            }

            contextInfoRequest.Method = "POST";
            contextInfoRequest.Headers.Add("X-FORMS_BASED_AUTH_ACCEPTED", "f");
            contextInfoRequest.ContentLength = 0L;

            //Fetching the Response stream as XML and getting the form digest
            using (HttpWebResponse contextInfoResponse = (HttpWebResponse)contextInfoRequest.GetResponse())
            {
                // No Accept header is set, so the reply is parsed as XML. First throws if no
                // FormDigestValue element exists in the data services namespace.
                XDocument xDocument = XDocument.Load(contextInfoResponse.GetResponseStream());

                XNamespace d = "http://schemas.microsoft.com/ado/2007/08/dataservices";

                return xDocument.Descendants(d + "FormDigestValue").First().Value;
            }
        }
    }
}
