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
            var response = new Uri(inSPSiteUrl.TrimEnd('/') + "/_api/contextinfo");

            //Making POST call using the HttpWebRequest
            HttpWebRequest context = (HttpWebRequest)WebRequest.Create(response);


            if (inCookies != null)
                context.CookieContainer = inCookies;
            else
            {
                context.UseDefaultCredentials = inCredentials == null;
                if (inCredentials != null)
                    context.Credentials = inCredentials;
            }

            context.Method = "POST";
            context.Headers.Add("X-FORMS_BASED_AUTH_ACCEPTED", "f");
            context.ContentLength = 0L;

            //Fetching the Response stream as XML and getting the form digest
            using (HttpWebResponse contextInfoResponse = (HttpWebResponse)context.GetResponse())
            {
                XDocument xDocument = XDocument.Load(contextInfoResponse.GetResponseStream());

                XNamespace d = "http://schemas.microsoft.com/ado/2007/08/dataservices";

                return xDocument.Descendants(d + "FormDigestValue").First().Value;
            }
        }
    }
}
