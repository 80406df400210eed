/*
 * Signs a user in to SharePoint through a WS-Trust security token service, then exchanges the
 * issued token for sign-in cookies. GetToken fills the caller's envelope template with the escaped
 * user, password and host, and reads the token service address from the envelope's WS-Addressing
 * To element. It posts the envelope there and either throws with the fault's text or takes the
 * binary token and its expiry from the answer. It then posts the token to the host's wsignin1.0
 * form page and returns the FedAuth and rtFa cookies of that answer. Post carries both requests;
 * with redirects off, the cookies come from the sign-in answer itself, not from a page it
 * redirects to.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ALVORIA.CrmDataProvider.NetworkIO
{
    /// <summary>
    /// Result of GetToken: FedAuth or rtFa is null when the sign-in answer set no such cookie, and
    /// Expires is the token's expiry, not the cookies'.
    /// </summary>
    public class ManualADFSToken
    {
        public string FedAuth { get; set; }
        public string rtFa { get; set; }
        public DateTime Expires { get; set; }
        public Uri Host { get; set; }
    }

    // SharePoint Online sign-in: security token request, then the FedAuth and rtFa cookies for the token
    public class ManualADFS
    {
        private static readonly XNamespace addressing = "http://www.w3.org/2005/08/addressing";
        private static readonly XNamespace wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private static readonly XNamespace wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

        private readonly ITracingService tracingService;

        public ManualADFS(ITracingService tracingService)
        {
            this.tracingService = tracingService;
        }

        /// <summary>
        /// envelope is a string.Format template with {0} user, {1} password and {2} host, so any
        /// literal brace in it must be doubled; escaping keeps a password such as "a&lt;b&amp;c"
        /// from breaking the XML, and an envelope without an addressing To element makes First
        /// throw InvalidOperationException.
        /// </summary>
        public ManualADFSToken GetToken(string user, string password, string host, string envelope)
        {
            string tokenRequest = string.Format(envelope, SecurityElement.Escape(user), SecurityElement.Escape(password), SecurityElement.Escape(host));
            string stsAddress = XDocument.Parse(tokenRequest).Descendants(addressing + "To").First().Value.Trim();

            tracingService?.Trace("Request security token from " + stsAddress);
            XDocument tokenResponse = XDocument.Parse(Post(stsAddress, tokenRequest, "application/soap+xml; charset=utf-8", null, out _));

            // Matching on local names finds a fault in any SOAP namespace; Reason is the SOAP 1.2
            // element and faultstring the SOAP 1.1 one, and without either the whole fault's text
            // is used, e.g. "Security token request failed: Invalid user name or password".
            XElement fault = tokenResponse.Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault");
            if (fault != null)
            {
                XElement reason = fault.Descendants().FirstOrDefault(e => e.Name.LocalName == "Reason" || e.Name.LocalName == "faultstring");
                throw new InvalidOperationException("Security token request failed: " + (reason ?? fault).Value);
            }

            // A response lacking either element makes First throw InvalidOperationException; the
            // Local mode turns a UTC time such as "...T10:00:00Z" into the machine's local time.
            string binaryToken = tokenResponse.Descendants(wsse + "BinarySecurityToken").First().Value;
            DateTime expires = XmlConvert.ToDateTime(tokenResponse.Descendants(wsu + "Expires").First().Value, XmlDateTimeSerializationMode.Local);

            tracingService?.Trace("Sign in at " + host);
            var cookies = new CookieContainer();
            Post(host.TrimEnd('/') + "/_forms/default.aspx?wa=wsignin1.0", binaryToken, "application/x-www-form-urlencoded", cookies, out CookieCollection received);

            return new ManualADFSToken
            {
                FedAuth = received["FedAuth"]?.Value,
                rtFa = received["rtFa"]?.Value,
                Expires = expires,
                Host = new Uri(host)
            };
        }

        /// <summary>
        /// Sends the body as UTF-8 with its exact length and returns the answer's text with the
        /// cookies it set; GetToken passes a container only for the form sign-in, and the token
        /// request discards its cookies.
        /// </summary>
        private static string Post(string address, string body, string contentType, CookieContainer cookies, out CookieCollection receivedCookies)
        {
            var request = (HttpWebRequest)WebRequest.Create(address);
            request.Method = "POST";
            request.ContentType = contentType;
            request.AllowAutoRedirect = false;
            request.CookieContainer = cookies;

            byte[] content = Encoding.UTF8.GetBytes(body);
            request.ContentLength = content.Length;
            using (Stream requestStream = request.GetRequestStream())
                requestStream.Write(content, 0, content.Length);

            HttpWebResponse response;
            try
            {
                // Any other failure status, such as 401 or 404, leaves as a WebException; only a
                // 500 answer is read so GetToken can parse the fault in it.
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException webEx) when ((webEx.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.InternalServerError)
            {
                // a SOAP fault comes with status 500
                response = (HttpWebResponse)webEx.Response;
            }

            // The cookies are taken before the response is disposed, and the body is read to its
            // end in one string.
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                receivedCookies = response.Cookies;
                return reader.ReadToEnd();
            }
        }
    }
}
