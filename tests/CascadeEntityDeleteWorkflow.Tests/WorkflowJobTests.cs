using ALVORIA.CrmDataProvider.NetworkIO;
using CascadeEntityDeleteWorkflow;
using Microsoft.Xrm.Sdk;
using SharePoint;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;
using Xunit;

// an impersonation switches the whole process's user under Mono
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CascadeEntityDeleteWorkflow.Tests
{
    /// <summary>
    /// xUnit builds one instance for the test class and disposes it afterwards; Dispose stops the
    /// server and removes the folder with every file in it.
    /// </summary>
    public sealed class SharePointFixture : IDisposable
    {
        public const string User = "spuser", Password = "p@ss", Bearer = "bearer-token";
        public readonly string Prefix, Folder = Path.Combine(Path.GetTempPath(), "sp-" + Guid.NewGuid().ToString("N"));
        private readonly SharePointServer server;

        public SharePointFixture()
        {
            // Port 0 makes the OS choose a free port; the probe is stopped before the HttpListener
            // starts so the listener can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            Directory.CreateDirectory(Path.Combine(Folder, "Docs"));
            server = new SharePointServer(Prefix, Folder, User, Password, Bearer);
            server.Start();
        }

        public string Envelope => $"<s:Envelope xmlns:s='http://www.w3.org/2003/05/soap-envelope' xmlns:a='http://www.w3.org/2005/08/addressing' xmlns:o='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd'><s:Header><a:To>{Prefix}extSTS.srf</a:To><o:Security><o:UsernameToken><o:Username>{{0}}</o:Username><o:Password>{{1}}</o:Password></o:UsernameToken></o:Security></s:Header><s:Body><a:Address>{{2}}</a:Address></s:Body></s:Envelope>";

        /// <summary>
        /// The file's content is its own name; the returned local path lets a test check whether a
        /// delete reached it.
        /// </summary>
        public string NewFile(string name)
        {
            File.WriteAllText(Path.Combine(Folder, "Docs", name), name);
            return Path.Combine(Folder, "Docs", name);
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(Folder, true);
        }
    }

    public class WorkflowJobTests : IClassFixture<SharePointFixture>
    {
        /// <summary>
        /// SettingsId ties every key record to the settings record; RecordId is created once per
        /// test run and shared by every attachment record.
        /// </summary>
        private const string SettingsId = "6b1c2f0e-0000-0000-0000-000000000001";
        private static readonly string RecordId = Guid.NewGuid().ToString();
        private readonly SharePointFixture sharePoint;

        public WorkflowJobTests(SharePointFixture sharePoint)
        {
            this.sharePoint = sharePoint;
            // the workflow trims a file link's leading slashes, so it resolves against the working folder
            Directory.SetCurrentDirectory("/");
        }

        private static XElement Setting(string name, string value)
        {
            return new XElement("alvoria_belmetix_key", new XAttribute("alvoria_belmetix_settingsid", SettingsId), new XAttribute("alvoria_name", name), new XAttribute("alvoria_keyvalue", value));
        }

        // a .url record linking to url, the settings record and its keys, the way the host holds them
        private static XElement Records(string entity, string url, params XElement[] keys)
        {
            // The .url text is encoded as UTF-16, then base64, the form held in documentbody for
            // annotations and in body for activity mime attachments.
            string body = Convert.ToBase64String(Encoding.Unicode.GetBytes("[InternetShortcut]\r\nURL=" + url + "\r\n"));
            var record = entity == "annotation"
                ? new XElement("annotation", new XAttribute("annotationid", RecordId), new XAttribute("isdocument", "true"), new XAttribute("filename", "link.url"), new XAttribute("documentbody", body))
                : new XElement("activitymimeattachment", new XAttribute("activitymimeattachmentid", RecordId), new XAttribute("filename", "link.url"), new XAttribute("body", body));
            // Keys are appended as siblings of the settings record; the settings record's name is
            // fixed to AttachmentExtractor.
            return new XElement("records", record,
                new XElement("alvoria_belmetix_settings", new XAttribute("alvoria_belmetix_settingsid", SettingsId), new XAttribute("alvoria_name", "AttachmentExtractor")),
                keys);
        }

        private static string Run(XElement records, string entity = "annotation", string message = "Delete")
        {
            var trace = new StringWriter();
            // The record URL carries the entity in etn and RecordId in id; only etn changes with
            // the entity argument, while the record built by Records stays whatever type it was
            // built with.
            CrmHost.Program.Run(records, message, $"https://org.example/main.aspx?etn={entity}&id={RecordId}", trace);
            return trace.ToString();
        }

        private static string SharePointConfiguration(string site, string user, string password, string domain = "")
        {
            // Joins site, user, password and domain with "|", base64-encodes the UTF-8 bytes and
            // reverses the characters; "a|b|c|" gives "YXxifGN8", stored as "8NGfixXY".
            return new string(Convert.ToBase64String(Encoding.UTF8.GetBytes($"{site}|{user}|{password}|{domain}")).Reverse().ToArray());
        }

        private static string ShareFolder(string file)
        {
            // A fresh temporary folder per call holding one file named and filled with file; it is
            // not deleted afterwards.
            string folder = Path.Combine(Path.GetTempPath(), "share-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, file), file);
            return folder;
        }

        [Fact]
        public void FileShare_DeletesLinkedFileInsideConfiguredFolder_LeavesOneOutside()
        {
            // The first run expects deletion inside AttachmentLocalPath, the second expects an
            // outside file to be refused even with the flag written "TRUE", and the third expects
            // a refusal when no FileShareConfiguration exists at all.
            string inside = ShareFolder("inside.txt"), outside = ShareFolder("outside.txt");
            var configuration = Setting("FileShareConfiguration", "AttachmentLocalPath|" + inside);

            Run(Records("annotation", $"file://{inside}/inside.txt", Setting("EnableCascadeDelete", "true"), configuration));
            string trace = Run(Records("annotation", $"file://{outside}/outside.txt", Setting("EnableCascadeDelete", "TRUE"), configuration));
            string noFolders = Run(Records("annotation", $"file://{outside}/outside.txt", Setting("EnableCascadeDelete", "true")));

            Assert.False(File.Exists(Path.Combine(inside, "inside.txt")));
            Assert.True(File.Exists(Path.Combine(outside, "outside.txt")));
            Assert.Contains("is outside the configured attachment folders", trace);
            Assert.Contains("is outside the configured attachment folders", noFolders);
        }

        [Fact]
        public void FileShare_DeletesAsFileShareUser_ThenIsItselfAgain()
        {
            string folder = ShareFolder("owned.txt");
            // Giving the folder and its file to nobody lets that account delete owned.txt;
            // FileSharePassword is held as base64 of UTF-16 text.
            Process.Start("chown", $"-R nobody {folder}").WaitForExit();
            string password = Convert.ToBase64String(Encoding.Unicode.GetBytes("secret"));
            string before = WindowsIdentity.GetCurrent().Name;
            Func<string, string, XElement> records = (user, file) => Records("activitymimeattachment", $"file://{folder}/{file}", Setting("EnableCascadeDelete", "true"),
                Setting("FileShareConfiguration", $"AttachmentExternalPath|{folder};FileShareUser|{user};FileSharePassword|{password}"));

            // An account that does not exist fails before any delete: the trace holds a
            // Win32Exception and the file stays.
            string unknown = Run(records("nosuchuser", "owned.txt"), "activitymimeattachment");
            Assert.True(File.Exists(Path.Combine(folder, "owned.txt")));
            Assert.Contains("Win32Exception", unknown);

            // root's folder: nobody may not delete in it
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "locked")).FullName, "kept.txt"), "");
            // locked is created after the chown, so it belongs to the test's own user and nobody
            // cannot remove kept.txt; the identity check confirms impersonation ended despite the
            // failure.
            string denied = Run(records("nobody", "locked/kept.txt"), "activitymimeattachment");
            Assert.True(File.Exists(Path.Combine(folder, "locked", "kept.txt")));
            Assert.Contains("UnauthorizedAccessException", denied);
            Assert.Equal(before, WindowsIdentity.GetCurrent().Name);

            // A domain-qualified name is expected to be traced as domain, then user, and the
            // delete to succeed with the identity restored afterwards.
            string trace = Run(records(@"WORKGROUP\nobody", "owned.txt"), "activitymimeattachment");
            Assert.False(File.Exists(Path.Combine(folder, "owned.txt")));
            Assert.Contains("Impersonate user WORKGROUP, nobody", trace);
            Assert.Contains("revert Impersonate user", trace);
            Assert.Equal(before, WindowsIdentity.GetCurrent().Name);
        }

        /// <summary>
        /// Every case keeps kept.txt and expects its reason in the trace: an Update message, no
        /// EnableCascadeDelete key, the key set to false, and an entity type of account in the
        /// record URL.
        /// </summary>
        [Theory]
        [InlineData("Update", "annotation", "true", "Message Update not supported")]
        [InlineData("Delete", "annotation", null, "EnableCascadeDelete not set")]
        [InlineData("Delete", "annotation", "false", "EnableCascadeDelete disabled")]
        [InlineData("Delete", "account", "true", "Unsupported entitytype or id account")]
        public void Rules_LeaveTheFile_AndTraceWhy(string message, string entity, string enabled, string reason)
        {
            string folder = ShareFolder("kept.txt");
            var records = Records("annotation", $"file://{folder}/kept.txt", Setting("FileShareConfiguration", "AttachmentLocalPath|" + folder));
            if (enabled != null)
                records.Add(Setting("EnableCascadeDelete", enabled));

            string trace = Run(records, entity, message);

            Assert.True(File.Exists(Path.Combine(folder, "kept.txt")));
            Assert.Contains(reason, trace);
        }

        [Fact]
        public void SharePointOnPremises_DeletesWithServiceAccount_NotWithWrongPassword()
        {
            string file = sharePoint.NewFile("onprem file.txt"), site = sharePoint.Prefix + "sites/dev";
            string encodedPassword = Convert.ToBase64String(Encoding.Unicode.GetBytes(SharePointFixture.Password));

            string wrong = Run(Records("activitymimeattachment", site + "/Docs/onprem%20file.txt", Setting("EnableCascadeDelete", "true"), Setting("SharePointConfiguration", SharePointConfiguration(site, SharePointFixture.User, "wrong"))), "activitymimeattachment");
            Assert.True(File.Exists(file));
            Assert.Contains("(401) Unauthorized", wrong);

            Run(Records("activitymimeattachment", site + "/Docs/onprem%20file.txt", Setting("EnableCascadeDelete", "true"), Setting("SharePointConfiguration", SharePointConfiguration(site, SharePointFixture.User, encodedPassword))), "activitymimeattachment");
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void SharePointOnline_SignsInThroughManualADFS_AndDeletesWithItsCookies()
        {
            string file = sharePoint.NewFile("online.txt"), site = sharePoint.Prefix + "sites/contoso.sharepoint.com";

            string trace = Run(Records("annotation", site + "/Docs/online.txt", Setting("EnableCascadeDelete", "true"), Setting("Envelope", sharePoint.Envelope),
                Setting("SharePointConfiguration", SharePointConfiguration(site, SharePointFixture.User, SharePointFixture.Password))));

            Assert.False(File.Exists(file));
            // This is the line GetToken traces before the form sign-in, so the sign-in went to the
            // server root, the prefix without its slash, not to the site path.
            Assert.Contains("Sign in at " + sharePoint.Prefix.TrimEnd('/'), trace);
        }

        [Fact]
        public void SharePointWithDomain_DeletesWithTheJwtBearerHeader()
        {
            string file = sharePoint.NewFile("bearer.txt"), site = sharePoint.Prefix + "sites/dev";
            string jwt = Convert.ToBase64String(Encoding.UTF8.GetBytes(new string(("Bearer " + SharePointFixture.Bearer).Reverse().ToArray())));

            // The configuration has an empty user and password and the domain CONTOSO.
            Run(Records("activitymimeattachment", site + "/Docs/bearer.txt", Setting("EnableCascadeDelete", "true"), Setting("jwt", jwt),
                Setting("SharePointConfiguration", SharePointConfiguration(site, "", "", "CONTOSO"))), "activitymimeattachment");

            Assert.False(File.Exists(file));
        }

        [Fact]
        public void SharePointFailure_ThrowsOnlyWithThrowOnCascadeDeleteFailure()
        {
            string site = sharePoint.Prefix + "sites/dev";
            var records = Records("annotation", site + "/Docs/missing.txt", Setting("EnableCascadeDelete", "true"),
                Setting("SharePointConfiguration", SharePointConfiguration(site, SharePointFixture.User, SharePointFixture.Password)));

            // Without ThrowOnCascadeDeleteFailure the failure is only traced; the same records
            // plus that key must make Run throw instead.
            Assert.Contains("(404) Not Found", Run(records));

            records.Add(Setting("ThrowOnCascadeDeleteFailure", "true"));
            var thrown = Assert.Throws<InvalidPluginExecutionException>(() => Run(records));
            Assert.StartsWith("Failure on deleting linked file", thrown.Message);
        }

        [Fact]
        public void NonPersistantWebClient_ReachesSharePointWithCredentialsOrCookies()
        {
            string contextInfo = sharePoint.Prefix + "sites/dev/_api/contextinfo";

            // First with credentials only: the POST to contextinfo must come back with a form
            // digest.
            using (var client = new NonPersistantWebClient(null, new NetworkCredential(SharePointFixture.User, SharePointFixture.Password)))
                Assert.Contains("FormDigestValue", client.UploadString(contextInfo, ""));

            // A null tracing service is accepted because GetToken calls it through ?.; the host is
            // the prefix without its trailing slash.
            var token = new ManualADFS(null).GetToken(SharePointFixture.User, SharePointFixture.Password, sharePoint.Prefix.TrimEnd('/'), sharePoint.Envelope);
            var cookies = new CookieContainer();
            cookies.Add(new Cookie("FedAuth", token.FedAuth, "/", token.Host.Host));
            // The Basic password is wrong here, so Caller's Basic check fails and the FedAuth
            // cookie alone must authorise the call.
            using (var client = new NonPersistantWebClient(cookies, new NetworkCredential(SharePointFixture.User, "wrong")))
                Assert.Contains("FormDigestValue", client.UploadString(contextInfo, ""));
        }
    }
}
