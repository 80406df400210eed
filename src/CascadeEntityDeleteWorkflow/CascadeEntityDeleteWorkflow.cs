/*
 * Deletes the external file that a CRM link attachment points to when that attachment is deleted.
 * Execute turns the record URL input into a dictionary of query parameters and passes it to
 * ExecuteExternal. ExecuteExternal loads the .url note or email attachment, checks that the
 * message is Delete, reads the AttachmentExtractor settings and requires EnableCascadeDelete. Each
 * decoded link goes to DeleteItemOnSharepoint, which sends a REST delete to SharePoint or passes
 * file: links to DeleteFileFromDisk, which deletes only inside configured folders. Failures inside
 * ExecuteExternal are traced and passed on only when ThrowOnCascadeDeleteFailure is true.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Workflow;
using System;
using System.Activities;
using System.IO;
using System.Linq;
using System.Net;

using Microsoft.Xrm.Sdk.Discovery;

using System.Xml.Linq;

using System.Collections.Generic;
using System.Security.Principal;
using System.Text;
using ALVORIA.CrmDataProvider.NetworkIO;

namespace CascadeEntityDeleteWorkflow
{
    public class CascadeEntityDeleteWorkflow : CodeActivity
    {

        /// <summary>
        /// This must hold an absolute record URL whose query string carries etn or etc, and id.
        /// Only the query part of the URL is used.
        /// </summary>
        [RequiredArgument]
        [Input("Revert attachment extraction for as dynamic record url")]
        public InArgument<string> SourceEntity { get; set; }

        #region Types
        /// <summary>
        /// Maps the numeric etc code from a record URL to an entity name, so etc=5 gives
        /// annotation. Only annotation passes the later type check: appointment and email are
        /// rejected, and an undefined code such as 10 becomes the text 10, which is rejected too.
        /// </summary>
        internal enum eEntityCast
        {
            annotation = 5,
            appointment = 4201,
            email = 4202
        }
        #endregion Types
        protected override void Execute(CodeActivityContext executionContext)
        {
            IOrganizationService service = null;
            IExecutionContext context = null;

            // The organization service is created for the user in the workflow context, so the CRM
            // queries below run with that user's rights.
            context = executionContext.GetExtension<IWorkflowContext>();
            IOrganizationServiceFactory factory = executionContext.GetExtension<IOrganizationServiceFactory>();

            service = factory.CreateOrganizationService(context.UserId);
            ITracingService tracingService = executionContext.GetExtension<ITracingService>();

            Dictionary<string, string> queryDict = new Dictionary<string, string>();
            // Splits the query on & and each pair on =, trimming both sides. Values stay
            // URL-escaped, as Uri.Query returns them. A null or relative URL makes the Uri
            // constructor throw here, before ExecuteExternal and its error handling run.
            foreach (var queryParm in new Uri(SourceEntity?.Get(executionContext)).Query.TrimStart('?').Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A part without exactly one value maps to an empty string: b in a=1&b, and also
                // a=b=c, which splits into three parts. A repeated key keeps its last value.
                var queryParmValues = queryParm.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (queryParmValues.Length == 2)
                    queryDict[queryParmValues[0].Trim()] = queryParmValues[1].Trim();
                else
                    queryDict[queryParmValues[0].Trim()] = "";
            }
            ExecuteExternal(service, context, tracingService, queryDict);
        }
        /// <summary>
        /// Takes the parsed parameters and an optional tracer. Every trace call uses ?., so a null
        /// tracingService is allowed.
        /// </summary>
        public static void ExecuteExternal(IOrganizationService service, IExecutionContext executionContext, ITracingService tracingService, Dictionary<string, string> queryDict)
        {
            var localRequestID = Guid.NewGuid();
            PluginData pd = null;
            // errTrace changes only during setup. After the tracing step it keeps the text Trace :
            // ..., so the outer wrapped message names that step whatever fails later.
            string errTrace = "ExecuteExternal" + Environment.NewLine;
            // This starts false and is set only after the settings are read. Any exception thrown
            // before that point, including the unsupported type error below, is therefore traced
            // and not passed on.
            bool throwOnCascadeDeleteFailure = false;

            // There are three nested catches. The inner two rethrow the same exception when the
            // flag is set, and the outermost wraps it in InvalidPluginExecutionException together
            // with errTrace.
            try
            {
                try
                {
                    tracingService?.Trace("Init debugging");
                    try
                    {
                        tracingService?.Trace("connect to crm");

                        errTrace = "Initialize" + Environment.NewLine;


                        errTrace = "DC" + Environment.NewLine;
                        pd = new PluginData(service);
                        pd.ExecutionContext = executionContext;
                        pd.localRequestID = localRequestID;
                        pd.ITracing = tracingService;

                        errTrace = $"Trace : {tracingService}{Environment.NewLine}";

                        tracingService?.Trace($"start for {pd.ExecutionContext.MessageName}");

                        foreach (var item in queryDict)
                        {
                            tracingService?.Trace($"Parameters: {item.Key}/{item.Value}");
                        }

                        string entitytype = "invalid";
                        Guid entityid = Guid.Empty;
                        // etn takes precedence over etc. For example, ?etc=5&id={guid} gives
                        // annotation. A non-numeric etc makes int.Parse throw and a malformed id
                        // makes the Guid constructor throw, and both end in the catches below.
                        if (queryDict.ContainsKey("etn"))
                            entitytype = queryDict["etn"];
                        else if (queryDict.ContainsKey("etc"))
                            entitytype = ((eEntityCast)int.Parse(queryDict["etc"])).ToString();
                        if (queryDict.ContainsKey("id"))
                            entityid = new Guid(queryDict["id"]);
                        // Only note and email attachment records with a non-empty id go on.
                        // Anything else, including etn=email, is rejected here.
                        if (!(entitytype == "annotation" || entitytype == "activitymimeattachment") || entityid == Guid.Empty)
                        {
                            tracingService?.Trace($"Unsupported entitytype or id {entitytype}/{entityid}");
                            throw new InvalidPluginExecutionException($"Unsupported entitytype or id {entitytype}/{entityid}");
                        }
                        tracingService?.Trace($"Read entity {entitytype}/{entityid}");

                        var attachmentsToClean = new List<string>();
                        QueryExpression attachmentQuery = null;
                        // Each query filters by the record's own id and by a filename ending in
                        // .url, so the list holds at most one encoded link body. An attachment
                        // that is not a link gives an empty list.
                        switch (entitytype)
                        {
                            case "activitymimeattachment":
                                tracingService?.Trace($"Read {entitytype} attachments");
                                {
                                    attachmentQuery = new QueryExpression("activitymimeattachment");
                                    attachmentQuery.ColumnSet = new ColumnSet("body");
                                    //Filter by attachmentId
                                    attachmentQuery.Criteria.AddCondition("activitymimeattachmentid", ConditionOperator.Equal, entityid);
                                    //Filter External Links
                                    attachmentQuery.Criteria.AddCondition("filename", ConditionOperator.EndsWith, ".url");

                                    // The body is kept encoded here and is base64 decoded per item
                                    // in the loop below.
                                    attachmentsToClean.AddRange(pd.Service.RetrieveMultiple(attachmentQuery).Entities.Select(atmItem => atmItem.GetAttributeValue<string>("body")));
                                }
                                break;
                            case "annotation":
                                tracingService?.Trace("Read note attachments");
                                {
                                    attachmentQuery = new QueryExpression("annotation");
                                    attachmentQuery.ColumnSet = new ColumnSet("documentbody");
                                    //Filter by attachmentId
                                    attachmentQuery.Criteria.AddCondition("annotationid", ConditionOperator.Equal, entityid);
                                    // isdocument limits the match to notes that carry a file,
                                    // whose documentbody is then read.
                                    attachmentQuery.Criteria.AddCondition("isdocument", ConditionOperator.Equal, true);
                                    //Filter External Links
                                    attachmentQuery.Criteria.AddCondition("filename", ConditionOperator.EndsWith, ".url");

                                    attachmentsToClean.AddRange(pd.Service.RetrieveMultiple(attachmentQuery).Entities.Select(atmItem => atmItem.GetAttributeValue<string>("documentbody")));
                                }
                                break;
                        }
                        tracingService?.Trace($"Message is {pd.ExecutionContext.MessageName}, found {attachmentsToClean.Count} items");

                        #region Delete attachment(s)
                        // The message check comes after the query, so the attachment is read even
                        // for other messages. Only Delete continues, and because the name is
                        // compared in lower case, DELETE also passes.
                        if (pd.ExecutionContext.MessageName.ToLower() != "delete")
                        {
                            tracingService?.Trace($"Message {pd.ExecutionContext.MessageName} not supported");
                            return;
                        }

                        if (attachmentsToClean.Count == 0)
                        {
                            tracingService?.Trace("context target does not have valid attachments");
                            return;
                        }


                        // Loads all ten keys in one query. The link limits it to key records whose
                        // parent settings record is named AttachmentExtractor. The same result set
                        // is later handed to DeleteItemOnSharepoint, which reads its own keys from
                        // it.
                        var qexSettings = new QueryExpression("alvoria_belmetix_key");
                        qexSettings.ColumnSet = new ColumnSet("alvoria_name", "alvoria_keyvalue");
                        qexSettings.Criteria.AddCondition("alvoria_name", ConditionOperator.In, "SharePointConfiguration", "FileShareConfiguration", "AuthADFS", "HomeRealmADFS", "RelyingPartyTrustIdentifiersSP", "Envelope", "jwt", "ThrowOnDeleteError", "EnableCascadeDelete", "ThrowOnCascadeDeleteFailure");
                        var qexPlugin = qexSettings.AddLink("alvoria_belmetix_settings", "alvoria_belmetix_settingsid", "alvoria_belmetix_settingsid");
                        qexPlugin.LinkCriteria.AddCondition("alvoria_name", ConditionOperator.Equal, "AttachmentExtractor");

                        var settingsDataset = pd.Service.RetrieveMultiple(qexSettings);

                        // withName compares names case-insensitively and treats a null name as
                        // empty. When names are duplicated it returns the first record in query
                        // order.
                        Func<string, string> withLower = (str) => str == null ? "" : str.ToLower();

                        Func<string, Entity> withName = (attName) => settingsDataset.Entities.Where(ent => withLower(ent.GetAttributeValue<string>("alvoria_name")) == withLower(attName)).FirstOrDefault();

                        tracingService?.Trace($"Check EnableCascadeDelete");
                        var cascadeDeleteSetting = withName("EnableCascadeDelete");

                        // EnableCascadeDelete must exist and read true in any casing, otherwise
                        // nothing is deleted. True passes; yes or 1 do not.
                        if (cascadeDeleteSetting != null)
                        {
                            //Do not process if enablecascadedelete is not enabled
                            if (withLower(cascadeDeleteSetting.GetAttributeValue<string>("alvoria_keyvalue")) != "true")
                            {
                                tracingService?.Trace($"EnableCascadeDelete disabled, exit");
                                return;
                            }

                        }
                        else
                        {
                            tracingService?.Trace($"EnableCascadeDelete not set, exit");
                            return;
                        }

                        // This setting is optional. A missing record or any value other than true
                        // leaves per-link failures swallowed.
                        var throwOnFailureSetting = withName("ThrowOnCascadeDeleteFailure");
                        if (throwOnFailureSetting != null)
                        {
                            if (withLower(throwOnFailureSetting.GetAttributeValue<string>("alvoria_keyvalue")) == "true")
                            {
                                tracingService?.Trace($"ThrowOnCascadeDeleteFailure enabled");
                                throwOnCascadeDeleteFailure = true;
                            }
                        }


                        tracingService?.Trace($"traverse attachments");
                        // Each link is handled on its own. A failure is traced and the loop moves
                        // on to the next link, unless throwing is enabled.
                        foreach (string reverseItemLinkCrypted in attachmentsToClean)
                            try
                            {
                                tracingService?.Trace("decode link");


                                tracingService?.Trace("Body crypted " + reverseItemLinkCrypted);

                                byte[] toDecodeByte = Convert.FromBase64String(reverseItemLinkCrypted);
                                // The decoded bytes are read as little-endian UTF-16, the
                                // UnicodeEncoding default.
                                string reverseItemLink = new UnicodeEncoding().GetString(toDecodeByte);

                                tracingService?.Trace("Url" + reverseItemLink);

                                reverseItemLink = reverseItemLink.Split(new string[] { "URL=" }, StringSplitOptions.RemoveEmptyEntries)[1].Split(new string[] { "IDList=" }, StringSplitOptions.RemoveEmptyEntries)[0];

                                tracingService?.Trace("Url extracted" + reverseItemLink);

                                tracingService?.Trace("delete on sharepoint ");
                                DeleteItemOnSharepoint(pd, reverseItemLink, settingsDataset, tracingService);

                            }
                            catch (Exception ex)
                            {
                                // Failures of a single link end here, whether they come from
                                // decoding or from the SharePoint or disk delete.
                                tracingService?.Trace(ex.ToString());
                                if (throwOnCascadeDeleteFailure)
                                    throw;

                            }
                        tracingService?.Trace("process alvoria_revertextractioninfo finished (send)");
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        // Errors outside the per-link loop end here, such as a bad id, an
                        // unsupported type or a failed query. With the flag set, the exception
                        // goes up to the outer catch.
                        tracingService?.Trace(ex.ToString());
                        if (throwOnCascadeDeleteFailure)
                            throw;
                    }
                }
                catch (Exception ex)
                {
                    tracingService?.Trace(ex.ToString());
                    // The exception is wrapped only here, and errTrace gives the last setup step
                    // that was reached.
                    if (throwOnCascadeDeleteFailure)
                        throw new InvalidPluginExecutionException("Failure on deleting linked file " + errTrace, ex);
                }
            }
            finally
            {
            }
        }


        /// <summary>
        /// Reads the connection settings from the shared key records, then deletes the file behind
        /// one link. file: links go to DeleteFileFromDisk and all others get a SharePoint REST
        /// delete. Any exception is traced together with its inner exceptions and rethrown to the
        /// caller's per-link catch.
        /// </summary>
        private static void DeleteItemOnSharepoint(PluginData inDc, string inReverseItemLink, EntityCollection inSettingsColl, ITracingService tracingService)
        {
            try
            {
                tracingService?.Trace("Manual ADFS");
                ManualADFS MSoService = new ManualADFS(tracingService);


                tracingService?.Trace("Check settings");
                string rawCrntSPConfiguration = null;
                string rawCrntFileShareConfiguration = null;
                string crntJwt = null;
                string crntAuthEndpoint = null;
                string crntHomeRealmEndpoint = null;
                string crntRPTrusts = null;
                string crntAdfsEnvelope = null;

                bool throwOnFailure = false;

                // Key names are matched in lower case. If a name occurs twice, the later record
                // overwrites the earlier one. A record missing alvoria_name or alvoria_keyvalue
                // throws inside the try and is skipped with a trace.
                foreach (Entity item in inSettingsColl.Entities)
                {
                    string keyName = null;
                    try
                    {
                        keyName = item.Attributes["alvoria_name"].ToString().ToLower();
                        string keyValue = item.Attributes["alvoria_keyvalue"].ToString();

                        switch (keyName.ToLower())
                        {
                            case "sharepointconfiguration":
                                rawCrntSPConfiguration = keyValue;
                                break;
                            case "fileshareconfiguration":
                                rawCrntFileShareConfiguration = keyValue;
                                break;
                            case "authadfs":
                                crntAuthEndpoint = keyValue;
                                break;
                            case "homerealmadfs":
                                crntHomeRealmEndpoint = keyValue;
                                break;
                            case "relyingpartytrustidentifierssp":
                                crntRPTrusts = keyValue;
                                break;
                            case "envelope":
                                crntAdfsEnvelope = keyValue;
                                break;
                            case "jwt":
                                crntJwt = keyValue;

                                // The jwt value is base64 decoded as UTF-8 and then reversed
                                // character by character. The result is sent unchanged as the
                                // Authorization header when a domain is configured.
                                var encoderbyte = Convert.FromBase64String(crntJwt);
                                crntJwt = System.Text.Encoding.UTF8.GetString(encoderbyte);

                                crntJwt = new string(crntJwt.ToCharArray().Reverse().ToArray());


                                break;

                            case "throwondeleteerror":
                                throwOnFailure = keyValue?.ToLower() == "true";
                                break;
                        }

                        tracingService?.Trace($"Processed {keyName}");
                    }
                    catch
                    {
                        tracingService?.Trace($"Failed on  {keyName}");
                    }

                }

                //Read configuration values for generating file url in Sharepoint
                string sharePointSiteAbsoluteAddress = "";
                string uriPath = new Uri(inReverseItemLink).AbsolutePath;

                string crntUser = "";
                string crntPasswd = "";
                string crntDomain = "";

                try
                {
                    tracingService?.Trace("Read Sharepoint configuration");

                    // SharePointConfiguration is stored reversed and base64 encoded. Once reversed
                    // and decoded, it is a pipe-separated list of site address, user, password,
                    // domain, auth endpoint and home realm endpoint. Missing trailing fields keep
                    // their defaults, while a fifth or sixth field replaces the AuthADFS or
                    // HomeRealmADFS value read above. A decoding error is traced and leaves the
                    // fields as they were.
                    if (!string.IsNullOrEmpty(rawCrntSPConfiguration))
                    {
                        var b64txtbytes = Convert.FromBase64String(new string(rawCrntSPConfiguration.ToCharArray().Reverse().ToArray()));
                        var plainText = System.Text.Encoding.UTF8.GetString(b64txtbytes);
                        var aryValues = plainText.Split("|".ToCharArray());
                        sharePointSiteAbsoluteAddress = aryValues[0];
                        if (aryValues.Length >= 2)
                            crntUser = aryValues[1];
                        if (aryValues.Length >= 3)
                            crntPasswd = aryValues[2];
                        if (aryValues.Length >= 4)
                            crntDomain = aryValues[3];
                        if (aryValues.Length >= 5)
                            crntAuthEndpoint = aryValues[4];
                        if (aryValues.Length >= 6)
                            crntHomeRealmEndpoint = aryValues[5];
                    }
                }
                catch (Exception ex)
                {
                    tracingService?.Trace(ex.ToString());
                }
                tracingService?.Trace($"process Sharepoint configuration");

                string pwd = "";
                // The password is tried as base64 text of UTF-16 bytes. If it is not valid base64,
                // it is used exactly as written.
                if (!string.IsNullOrEmpty(crntPasswd))
                {
                    try
                    {
                        byte[] toDecodeByte = Convert.FromBase64String(crntPasswd);
                        pwd = new UnicodeEncoding().GetString(toDecodeByte);
                        tracingService?.Trace("UnicodeEncoding");
                    }
                    catch
                    {
                        pwd = crntPasswd;
                    }
                }

                tracingService?.Trace($"receive settings");



                // This block only traces. new Uri throws on an empty or relative site address, and
                // the empty catch keeps that from stopping the delete.
                try
                {
                    tracingService?.Trace("Invoke _SharepointUser " + crntUser);
                    tracingService?.Trace("Invoke prvPwd " + (string.IsNullOrEmpty(pwd) ? "empty" : "set"));
                    tracingService?.Trace("Invoke Server " + new Uri(sharePointSiteAbsoluteAddress).GetLeftPart(UriPartial.Authority));
                    tracingService?.Trace("Invoke adfsEnvelope " + crntAdfsEnvelope);
                }
                catch { }

                if (string.IsNullOrEmpty(inReverseItemLink)) return;

                tracingService?.Trace("receive cookies");
                // Links starting with file:/ in any casing are handled on disk using the file
                // share settings. All other links are treated as SharePoint URLs.
                if (inReverseItemLink.ToLower().StartsWith("file:/"))
                {
                    DeleteFileFromDisk(inReverseItemLink, rawCrntFileShareConfiguration, tracingService);
                }
                else
                {

                    // For ADFS cookies
                    CookieContainer reqCookies = null;

                    // With no domain, the user and password form a NetworkCredential. For a site
                    // on sharepoint.com, a token from MSoService.GetToken is also turned into
                    // FedAuth and rtFA cookies for the token's host, marked secure only when that
                    // host uses https. With a domain, the decoded jwt is used instead, and no
                    // credential or form digest is made.
                    string spOnlineCrendential = null;
                    NetworkCredential credentials = null;

                    //Without a domain use the service account, otherwise the token
                    if (string.IsNullOrEmpty(crntDomain))
                    {
                        credentials = new NetworkCredential(crntUser, pwd);

                        if ((sharePointSiteAbsoluteAddress ?? "").ToLower().Contains("sharepoint.com"))
                        {
                            var retVal = MSoService.GetToken(crntUser, pwd, new Uri(sharePointSiteAbsoluteAddress).GetLeftPart(UriPartial.Authority), crntAdfsEnvelope);
                            reqCookies = new CookieContainer();
                            Cookie cookie = new Cookie("FedAuth", retVal.FedAuth) { Expires = retVal.Expires, Path = "/", Secure = retVal.Host.Scheme == "https", HttpOnly = true, Domain = retVal.Host.Host };
                            reqCookies.Add(cookie);

                            var cookie2 = new Cookie("rtFA", retVal.rtFa) { Expires = retVal.Expires, Path = "/", Secure = retVal.Host.Scheme == "https", HttpOnly = true, Domain = retVal.Host.Host };
                            reqCookies.Add(cookie2);

                           
                        }
                    }
                    else
                    {
                        spOnlineCrendential = crntJwt;
                    }

                    string formDigest = null;
                    // A form digest is fetched only on the credential path. SPRestOperations sends
                    // the cookies when they are present and the credentials otherwise.
                    if (credentials != null)
                        formDigest = SPRestOperations.GetFormDigest(credentials, sharePointSiteAbsoluteAddress, reqCookies);


                    string strUrl = sharePointSiteAbsoluteAddress.TrimEnd('/') + "/_api/web/GetFileByServerRelativeUrl('{0}')";
                    string relUrl = "/" + inReverseItemLink.Substring(sharePointSiteAbsoluteAddress.Length).TrimStart('/');


                    strUrl = string.Format(strUrl, relUrl);

                    // Removes the CR and LF carried over from the .url content before the Uri is
                    // built.
                    Uri reqDeleteUri = new Uri(strUrl.Replace("\r", "").Replace("\n", ""));


                    System.Net.HttpWebRequest request = (HttpWebRequest)WebRequest.Create(reqDeleteUri);

                    request.ContentLength = 0;

                    // The delete is sent as a POST carrying X-HTTP-Method DELETE, and IF-MATCH *
                    // makes it apply to whatever version of the file is current.
                    request.Method = "POST"; // Specify the verb for the request

                    // The timeout is 600000 ms, which is ten minutes. KeepAlive false closes the
                    // connection after the request.
                    request.Timeout = 600000;
                    request.KeepAlive = false;
                    if (request != null)
                    {
                        // Cookies take precedence. If setting them throws, the credentials are
                        // used instead.
                        if (reqCookies != null)
                        {
                            try
                            {
                                request.CookieContainer = reqCookies;
                            }
                            catch
                            {
                                request.Credentials = credentials;
                            }
                        }
                        else
                            request.Credentials = credentials;
                    }
                    request.Headers.Add("X-FORMS_BASED_AUTH_ACCEPTED", "f");

                    // The domain path authenticates only through the Authorization header and
                    // sends no digest. The credential path sends the form digest fetched above.
                    if (!string.IsNullOrEmpty(crntDomain))
                    {
                        request.Headers.Add("Authorization", spOnlineCrendential);
                        request.ContentType = "application/x-www-form-urlencoded";
                    }
                    else
                    {
                        request.Headers.Add("X-RequestDigest", formDigest);
                        request.ContentType = "application/json;odata=verbose"; // This should match the "Accept" header
                    }
                    request.Accept = "application/json;odata=verbose";
                    request.Headers.Add("X-HTTP-Method", "DELETE");
                    request.Headers.Add("IF-MATCH", "*");


                    try
                    {
                        tracingService?.Trace($"Open response Stream");
                        // Any non-error response counts as success. The success trace is written
                        // only when the response body is empty.
                        using(Stream respStream = request.GetResponse().GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(respStream))
                            {
                                string respBody = reader.ReadToEnd();

                                if (string.IsNullOrEmpty(respBody))
                                    tracingService?.Trace("Successfully deleted file " + inReverseItemLink + ", res: " + respBody);

                            }
                        }
                    }
                    catch (WebException webEx)
                    {
                        // An HTTP error status surfaces as a WebException. Its response body, if
                        // any, is traced before the exception is rethrown.
                        using (WebResponse response = webEx.Response)
                        {
                            if (response != null)
                            {
                                using (Stream respStream = response.GetResponseStream())
                                {
                                    using (StreamReader reader = new StreamReader(respStream))
                                    {
                                        string respBody = reader.ReadToEnd();
                                        tracingService?.Trace("Error " + respBody);
                                    }
                                }
                            }
                        }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        tracingService?.Trace("Error: " + ex.Message);
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                tracingService?.Trace(ex.ToString());
                // Walks the whole inner exception chain so that nested causes also reach the
                // trace.
                for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                {
                    tracingService?.Trace(inner.ToString());
                }
                throw;
            }

        }
        /// <summary>
        /// Deletes the file behind a file: link on the file share. The configuration is a
        /// ;-separated list of Key|Value pairs, for example
        /// AttachmentLocalPath|D:\att;FileShareUser|dom\svc. Missing keys leave empty defaults, and
        /// the file is deleted only when its full path lies under AttachmentLocalPath or
        /// AttachmentExternalPath.
        /// </summary>
        private static void DeleteFileFromDisk(string inReverseItemLink, string crntFileShareConfiguration, ITracingService tracingService)
        {
            Dictionary<string, string> crntConfiguration = new Dictionary<string, string>();

            try
            {
                tracingService?.Trace("Read FileShare configuration");

                if (!string.IsNullOrEmpty(crntFileShareConfiguration))
                {
                    string[] configurationItems = crntFileShareConfiguration.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                    // A duplicate key or an item without | throws. The catch traces it, the
                    // remaining items are skipped, and pairs already added are kept.
                    foreach (string item in configurationItems)
                    {
                        string[] value = item.Split("|".ToCharArray());
                        crntConfiguration.Add(value[0], value[1]);
                        tracingService?.Trace($"FileShare configuration : {value[0]}");
                    }
                }
            }
            catch (Exception ex)
            {
                tracingService?.Trace(ex.ToString());
            }
            tracingService?.Trace($"process FileShare configuration");

            string LocalPath = "";
            if (crntConfiguration.ContainsKey("AttachmentLocalPath")) LocalPath = crntConfiguration["AttachmentLocalPath"];

            string ExternalPath = "";
            if (crntConfiguration.ContainsKey("AttachmentExternalPath")) ExternalPath = crntConfiguration["AttachmentExternalPath"];

            string crntUser = "";
            if (crntConfiguration.ContainsKey("FileShareUser")) crntUser = crntConfiguration["FileShareUser"];

            string crntPasswd = "";
            if (crntConfiguration.ContainsKey("FileSharePassword")) crntPasswd = crntConfiguration["FileSharePassword"];


            string pwd = "";
            // The same password rule applies as for SharePoint: base64 of UTF-16 text, or the raw
            // value if it is not valid base64.
            if (!string.IsNullOrEmpty(crntPasswd))
            {
                try
                {
                    byte[] toDecodeByte = Convert.FromBase64String(crntPasswd);
                    pwd = new UnicodeEncoding().GetString(toDecodeByte);
                    tracingService?.Trace("UnicodeEncoding");
                }
                catch
                {
                    pwd = crntPasswd;
                }
            }

            WindowsImpersonationContext WIC = null;
            string _User = crntUser;
            string _Domain = "";

            // Impersonation happens only when FileShareUser is set. Otherwise the current identity
            // accesses the file.
            if (!string.IsNullOrEmpty(crntUser))
            {
                tracingService?.Trace("Impersonate user as " + crntUser);
                if (_User.IndexOf("@") > 0)
                {
                    var user_domain = _User.Split(new char[] { '@' });
                    _User = user_domain[0];
                    _Domain = user_domain[1];
                }
                else if (_User.IndexOf("\\") > 0)
                {
                    var domain_user = _User.Split(new char[] { '\\' });
                    _User = domain_user[1];
                    _Domain = domain_user[0];
                }

                tracingService?.Trace($"Impersonate user {_Domain}, {_User}");

                // Uses a network logon with the default provider. A failed logon throws
                // Win32Exception before the try below, so no Undo is needed in that case.
                WIC = NetworkSecurity.ImpersonateUser(_Domain, _User, pwd, LogonType.LOGON32_LOGON_NETWORK, LogonProvider.LOGON32_PROVIDER_DEFAULT, tracingService);
            }

            try
            {
                string reverseItemLink = inReverseItemLink.Substring(7).Trim(new char[] { '/', '\r', '\n' });


                tracingService?.Trace("access file " + reverseItemLink);

                // A path outside both configured folders is traced and left in place.
                bool withinConfiguredFolder = IsInsideFolder(reverseItemLink, LocalPath)
                    || IsInsideFolder(reverseItemLink, ExternalPath);

                if (!withinConfiguredFolder)
                {
                    tracingService?.Trace("file <" + reverseItemLink + "> is outside the configured attachment folders");
                }
                else if (System.IO.File.Exists(reverseItemLink))
                {
                    System.IO.File.Delete(reverseItemLink);
                
                }
                else
                {
                    tracingService?.Trace("file <" + reverseItemLink + "> doesnt exist anymore or istn accessible, request via service");
                }
            }
            finally
            {
                // Undo restores the original identity whether or not the delete succeeded.
                if (WIC != null)
                {
                    tracingService?.Trace("revert Impersonate user");
                    WIC.Undo();
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute with Path.GetFullPath, which resolves .. segments. The base
        /// gets exactly one trailing separator, so D:\att does not match D:\attic\f.txt. A file:
        /// base folder is turned into a local path first. An empty base or any path error gives
        /// false.
        /// </summary>
        private static bool IsInsideFolder(string path, string baseFolder)
        {
            if (string.IsNullOrEmpty(baseFolder)) return false;
            try
            {
                string basePath = baseFolder.Trim();
                if (basePath.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                    basePath = new Uri(basePath).LocalPath;
                basePath = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

    }
}
