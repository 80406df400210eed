// Stand-in for SharePoint and its sign-in service, on HttpListener: form digests, deleting a file by its
// server-relative path (mapped onto a local folder), Basic, FedAuth-cookie and Bearer callers, and the
// security-token sign-in that sets the FedAuth and rtFa cookies. Routes on the end of the path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace SharePoint
{
    public class SharePointServer
    {
        private static readonly XNamespace wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        private readonly HttpListener listener = new HttpListener();
        private readonly string folder, user, password, bearerToken;
        // answered one request at a time, on one thread
        private readonly HashSet<string> digests = new HashSet<string>(), tokens = new HashSet<string>(), fedAuths = new HashSet<string>();

        public SharePointServer(string prefix, string folder, string user, string password, string bearerToken)
        {
            listener.Prefixes.Add(prefix);
            this.folder = folder;
            this.user = user;
            this.password = password;
            this.bearerToken = bearerToken;
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                using (HttpListenerResponse response = context.Response)
                {
                    try
                    {
                        // one request a connection: the stand-in closes each connection after its answer
                        response.KeepAlive = false;
                        Handle(context.Request, response);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                        response.StatusCode = 500;
                    }
                }
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            string body = new StreamReader(request.InputStream).ReadToEnd();
            Console.WriteLine(request.HttpMethod + " " + path);

            // Both sign-in steps answer at any path ending in these names on the site's own host,
            // unlike SharePoint Online, whose token service is a separate sign-in host.
            if (path.EndsWith("/extSTS.srf", StringComparison.OrdinalIgnoreCase))
            {
                IssueToken(XDocument.Parse(body), response);
                return;
            }
            if (path.EndsWith("/_forms/default.aspx", StringComparison.OrdinalIgnoreCase))
            {
                SignIn(body.Trim(), response);
                return;
            }

            string caller = Caller(request);
            Match file = Regex.Match(path, @"/_api/web/GetFileByServerRelativeUrl\('(.*)'\)$", RegexOptions.IgnoreCase);
            if (!path.Contains("/_api/"))
            {
                response.StatusCode = 404;
            }
            else if (caller == null)
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"SharePoint\"");
            }
            else if (path.EndsWith("/_api/contextinfo", StringComparison.OrdinalIgnoreCase) && request.HttpMethod == "POST")
            {
                string digest = Guid.NewGuid().ToString("N");
                digests.Add(digest);
                XNamespace d = "http://schemas.microsoft.com/ado/2007/08/dataservices";
                Write(response, "application/xml", new XElement(d + "GetContextWebInformation", new XAttribute(XNamespace.Xmlns + "d", d), new XElement(d + "FormDigestValue", digest)).ToString());
            }
            else if (file.Success && request.HttpMethod == "POST" && request.Headers["X-HTTP-Method"] == "DELETE")
            {
                string localPath = Path.Combine(folder, file.Groups[1].Value.TrimStart('/'));
                // Any digest ever issued passes, for any site and with no expiry, unlike
                // SharePoint, whose form digests time out; bearer callers skip the check entirely.
                if (caller != "bearer" && !digests.Contains(request.Headers["X-RequestDigest"] ?? ""))
                    response.StatusCode = 403;
                else if (!File.Exists(localPath))
                    response.StatusCode = 404;
                else
                    File.Delete(localPath);
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        // who may call _api: Basic with the user and password, a FedAuth cookie issued here, or the bearer token
        private string Caller(HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"] ?? "";
            if (authorization == "Bearer " + bearerToken)
                return "bearer";
            if (authorization.StartsWith("Basic ") && Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))) == user + ":" + password)
                return "basic";
            if (fedAuths.Contains(request.Cookies["FedAuth"]?.Value ?? ""))
                return "cookie";
            return null;
        }

        private void IssueToken(XDocument tokenRequest, HttpListenerResponse response)
        {
            string soap = "http://www.w3.org/2003/05/soap-envelope";
            // The issued token is a random string valid while the process runs; the expiry written
            // into the answer is never checked on sign-in.
            if (tokenRequest.Descendants(wsse + "Username").FirstOrDefault()?.Value != user || tokenRequest.Descendants(wsse + "Password").FirstOrDefault()?.Value != password)
            {
                response.StatusCode = 500;
                Write(response, "application/soap+xml", $"<S:Envelope xmlns:S=\"{soap}\"><S:Body><S:Fault><S:Reason><S:Text>Invalid user name or password</S:Text></S:Reason></S:Fault></S:Body></S:Envelope>");
                return;
            }

            string token = Guid.NewGuid().ToString("N");
            tokens.Add(token);
            Write(response, "application/soap+xml", $"<S:Envelope xmlns:S=\"{soap}\" xmlns:wsse=\"{wsse}\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\"><S:Body><wst:RequestSecurityTokenResponse xmlns:wst=\"http://schemas.xmlsoap.org/ws/2005/02/trust\"><wst:Lifetime><wsu:Expires>{DateTime.UtcNow.AddHours(1):yyyy-MM-ddTHH:mm:ssZ}</wsu:Expires></wst:Lifetime><wst:RequestedSecurityToken><wsse:BinarySecurityToken Id=\"Compact0\">{token}</wsse:BinarySecurityToken></wst:RequestedSecurityToken></wst:RequestSecurityTokenResponse></S:Body></S:Envelope>");
        }

        private void SignIn(string token, HttpListenerResponse response)
        {
            if (!tokens.Contains(token))
            {
                response.StatusCode = 403;
                return;
            }

            string fedAuth = Guid.NewGuid().ToString("N");
            fedAuths.Add(fedAuth);
            response.Headers.Add("Set-Cookie", "FedAuth=" + fedAuth + "; path=/");
            response.Headers.Add("Set-Cookie", "rtFa=" + Guid.NewGuid().ToString("N") + "; path=/");
            response.Redirect("/");
        }

        private static void Write(HttpListenerResponse response, string contentType, string text)
        {
            byte[] content = Encoding.UTF8.GetBytes(text);
            response.ContentType = contentType;
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
        }
    }

    public static class Program
    {
        // SharePoint.exe <prefix> <folder> <user> <password> <bearer token>; serves until stopped
        public static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("usage: SharePoint.exe <prefix> <folder> <user> <password> <bearer token>");
                return 2;
            }

            new SharePointServer(args[0], args[1], args[2], args[3], args[4]).Start();
            Console.WriteLine("SharePoint stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
