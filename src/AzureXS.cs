/*
 * Wraps Microsoft Graph directory calls (applications, schema extensions, custom security
 * attributes, groups, users, photos, rooms, calendar events) behind an app-only token from the
 * OAuth client-credentials grant. The token, its receive time and its lifetime are cached in
 * instance fields. Methods reading the AccessToken property refresh it when less than 60 seconds
 * remain; the others send the cached value as it is. List methods follow each page's odata next
 * link until none is left, merging all pages into one list. Failed responses go to
 * HandleAndThrowError, which records text for LastError and throws AzureException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using AzureADXS.AzureDAOs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using log4net;

namespace AzureADXS.Logic
{
    /// <summary>
    /// Holds one tenant's credentials and token cache. The parallel *Task methods share one
    /// instance, and their tasks only read its token field.
    /// </summary>
    public class AzureXS
    {
        #region Private fields

        /// <summary>
        /// Credentials and tenant for the client-credentials grant. They are fixed at construction
        /// and used only by GetNewToken, for the token URL and the form body.
        /// </summary>
        private readonly string m_clientId;
        private readonly string m_clientSecret;
        private readonly string m_tenantName;
        /// <summary>
        /// Cached bearer token, empty until the first successful GetNewToken. Methods that do not
        /// refresh read this field directly.
        /// </summary>
        private string m_accessToken = "";
        /// <summary>
        /// MinValue together with a zero lifetime keeps TokenIsValid false until a token is
        /// fetched: the elapsed seconds are huge and can never be below 0 - 60.
        /// </summary>
        private DateTime m_tokenTime = DateTime.MinValue;
        private int m_tokenLiveTimeSec = 0;
        /// <summary>
        /// Readable text of the last error parsed by HandleAndThrowError. It is set only there and
        /// never cleared, so after later calls succeed it may still describe an earlier failure.
        /// </summary>
        private string m_lastErrorResponse;
        #endregion

        #region ctor

        /// <summary>
        /// Only stores the values and sends no request. Bad credentials therefore show up at the
        /// first call that needs a token, or at IsValid.
        /// </summary>
        public AzureXS(string tenantName, string clientID, string clientSecret)
        {
            m_tenantName = tenantName;
            m_clientId = clientID;
            m_clientSecret = clientSecret;
        }
        #endregion

        /// <summary>
        /// Fetches and caches a new token even while the current one is still valid. A failure
        /// throws AzureException from HandleAndThrowError.
        /// </summary>
        public void ForceNewToken()
        {
            GetNewToken();
        }

        /// <summary>
        /// True when bit 256 is set in LogFlags. For example, 257 &amp; 256 = 256 gives true, and
        /// 255 &amp; 256 = 0 gives false. It gates every Debug log call in this class.
        /// </summary>
        private bool ExtendedLoggingEnabled
        {
            get { return ((LogFlags & 256) == 256); }
        }

        #region Token handling

        /// <summary>
        /// Refreshing accessor: each read may trigger a token request through GetAccessToken. The
        /// list methods read it once per page, so a long paging run can switch tokens between
        /// pages.
        /// </summary>
        private string AccessToken
        {
            get
            {
                return GetAccessToken();
            }
        }

        /// <summary>
        /// Never null: it falls back to "-Unknown-" when no error body has been parsed.
        /// </summary>
        public string LastError
        {
            get { return GetLastError(); }
        }

        /// <summary>
        /// Indicates which additional information might be logged while using this class.
        /// </summary>
        public int LogFlags { get; set; }

        /// <summary>
        /// The address of the token endpoint's host; the tenant and token path follow it.
        /// </summary>
        public string LoginUrl { get; set; } = "https://login.microsoftonline.com";

        /// <summary>
        /// The address of the directory API's host; "/v1.0/..." follows it.
        /// </summary>
        public string GraphUrl { get; set; } = "https://graph.microsoft.com";

        /// <summary>
        /// Fetches lazily when TokenIsValid fails, then returns the cached field. GetNewToken
        /// throws on failure, so the value returned is either the one just stored or one still
        /// within its lifetime.
        /// </summary>
        private string GetAccessToken()
        {
            if (!TokenIsValid())
            {
                GetNewToken();
            }
            return m_accessToken;
        }

        private bool TokenIsValid()
        {
            // A token counts as valid until 60 seconds before its stated expiry. Example:
            // expires_in 3599 stored at time T stays valid while the elapsed time is under 3539 s;
            // after that, the next read of AccessToken fetches a new token.
            return ((DateTime.Now - m_tokenTime).TotalSeconds < m_tokenLiveTimeSec - 60);
        }

        /// <summary>
        /// Static, so every instance writes to the same log4net logger named "AXS".
        /// </summary>
        private static readonly ILog m_logger = LogManager.GetLogger("AXS");

        /// <summary>
        /// Builds a new client per request on the full URL (Graph address plus path and query, or
        /// an odata next link). Responses are deserialized with Newtonsoft.Json, the same library
        /// HandleAndThrowError uses through JsonConvert.
        /// </summary>
        private RestClient NewRestClient(string url)
        {
            return new RestClient(url, null, null,
                (s) => { s.UseNewtonsoftJson(); });
        }

        /// <summary>
        /// Probes the credentials by fetching a token. On success the fresh token replaces the
        /// cached one. On any exception it logs and returns false instead of throwing, and
        /// LastError may then hold the parsed reason.
        /// </summary>
        public bool IsValid()
        {
            try
            {
                GetNewToken();
                return true;
            }
            catch (Exception e)
            {
                m_logger.ErrorFormat("Error occurred while fetching a new token. Error: {0}", e);
                return false;
            }
        }

        /// <summary>
        /// When an error occurs, this method will (try to compose a readable error message,
        /// set m_lastErrorResponse to it and) throw an exception with his content.
        /// </summary>
        private void HandleAndThrowError(string content, HttpStatusCode statusCode, string errSource)
        {
            // Every failure is logged with its source name before the body is parsed.
            m_logger.ErrorFormat("Fetching: '{0}' failed. Http status code: '{1}'. Response.content: '{2}'.", 
                errSource, statusCode, content);
            
            // How the body is parsed depends on status and source. Forbidden, or BadRequest from a
            // directory call, carries the Graph error shape with error.code and error.message.
            // BadRequest or Unauthorized from the token call ("getNewToken", compared
            // case-sensitively) carries the OAuth shape. Unauthorized from a directory call
            // matches neither branch and falls to the generic throw below.
            if (statusCode == HttpStatusCode.Forbidden || 
                (statusCode == HttpStatusCode.BadRequest && !errSource.Equals("getNewToken")))
            {
                //See also: https://learn.microsoft.com/en-us/graph/errors
                ErrorResponseError errorResponse = JsonConvert.DeserializeObject<ErrorResponseError>(content);

                // Stored before throwing, so LastError can still report it after the caller
                // catches the exception.
                m_lastErrorResponse = $"{errorResponse.error.code}, {errorResponse.error.message}";
                throw new AzureException(
                    $"Http status code: '{statusCode}', code: '{errorResponse.error.code}', message: '{errorResponse.error.message}'");
            }
            else if (statusCode == HttpStatusCode.BadRequest || statusCode == HttpStatusCode.Unauthorized)
            {
                // Token-endpoint failures use the OAuth error body, whose fields are error and
                // error_description rather than a nested error object.
                if (errSource.Equals("getNewToken"))
                {
                    ErrorInvalidRequestResponse errorResponse =
                        JsonConvert.DeserializeObject<ErrorInvalidRequestResponse>(content);
                    m_lastErrorResponse = $"{errorResponse.error}, {errorResponse.error_description}";
                    throw new AzureException(
                        $"Http status code: '{statusCode}', error: '{errorResponse.error}', description: '{errorResponse.error_description}'");
                }
            }

            // Reached for any status not handled above. A non-OK status always throws here, so a
            // caller continues past this method only when the status is OK.
            if (statusCode != HttpStatusCode.OK)
            {
                throw new AzureException(
                    $"Azure exception with an unknown cause. HttpStatus code: '{statusCode}'");
            }
        }

        private string GetLastError()
        {
            if (m_lastErrorResponse != null)
            {
                return m_lastErrorResponse;
            }
            return "-Unknown-";
        }


        /// <summary>
        /// Fetches a new token.
        /// Saves the new token, the time it was received and its lifetime.
        /// </summary>
        private void GetNewToken()
        {
            string url =
                $"{LoginUrl}/{m_tenantName}/oauth2/v2.0/token";
            RestClient client = NewRestClient(url);

            // Client-credentials grant sent as form parameters in the POST body. The .default
            // scope requests the application permissions already granted to this client for Graph,
            // so no signed-in user is involved.
            RestRequest request = new RestRequest()
                .AddParameter("grant_type", "client_credentials")
                .AddParameter("client_id", m_clientId)
                .AddParameter("client_secret", m_clientSecret)
                .AddParameter("scope", "https://graph.microsoft.com/.default");

            RestResponse<OAuthResponse> response = client.ExecutePost<OAuthResponse>(request);
            // Treated as a failure when RestSharp recorded an exception or the response was not
            // successful.
            if (response.ErrorException != null || !response.IsSuccessful)
            {
                // Logs the URL and client id but not the secret. HandleAndThrowError always throws
                // for a non-OK status, so the assignments below are skipped in that case.
                m_logger.ErrorFormat(
                    "Used url: '{0}', clientID: '{1}'.", url, m_clientId);
                HandleAndThrowError(response.Content, response.StatusCode, "getNewToken");
            }
            else
            {
                if (ExtendedLoggingEnabled)
                {
                    m_logger.DebugFormat("A new token is received for tenant: '{0}'", m_tenantName);
                }
            }

            // Stamped after the response arrives, so TokenIsValid starts counting slightly after
            // the server issued the token. expires_in is in seconds.
            m_accessToken = response.Data.access_token;
            m_tokenTime = DateTime.Now;
            m_tokenLiveTimeSec = response.Data.expires_in;
        }
        #endregion

        /// <summary>
        /// Returns every application whose displayName equals the argument exactly, across pages.
        /// Several applications can share a name, and no match gives an empty list. The name is
        /// placed into the filter text as given.
        /// </summary>
        public List<AzureApplication> GetApplication(string applicationName)
        {
            string uriString =
                $"{GraphUrl}/v1.0/applications?$filter=displayName eq '{applicationName}'";
            if (ExtendedLoggingEnabled)
            {
                m_logger.Debug(uriString);
            }

            List<AzureApplication> lstAzureApplication = new List<AzureApplication>();
            // Paging loop used by every list method here. Each page's items are appended, and
            // odata_nextLink, the full URL of the next page, replaces uriString; a null link ends
            // the loop. A new request per page picks up any refreshed token.
            do
            {
                var client = NewRestClient(uriString);
                RestRequest request = new RestRequest().
                    AddHeader("Authorization", "Bearer " + AccessToken);

                RestResponse<AzureApplicationResponse> response = client.ExecuteGet<AzureApplicationResponse>(request);
                if (response.ErrorException != null || !response.IsSuccessful)
                {
                    HandleAndThrowError(response.Content, response.StatusCode, "GetApplication");
                }
                else
                {
                    if (ExtendedLoggingEnabled)
                    {
                        LogApplicationList(response.Data.value);
                    }
                }

                lstAzureApplication.AddRange(response.Data.value);
                uriString = response.Data.odata_nextLink;
            } while (uriString != null);

            return lstAzureApplication;
        }

        /// <summary>
        /// Lists the extension properties registered on one application, given its object id, with
        /// all pages merged. It reads through AccessToken, so a token is fetched if needed.
        /// </summary>
        public List<AzureApplicationExtProperty> GetApplicationExtensionProperties(string id)
        {
            string uriString =
                $"{GraphUrl}/v1.0/applications/{id}/extensionProperties";

            List<AzureApplicationExtProperty> lstAAExtensionProperty = new List<AzureApplicationExtProperty>();
            do
            {
                var client = NewRestClient(uriString);
                RestRequest request = new RestRequest().
                    AddHeader("Authorization", "Bearer " + AccessToken);

                RestResponse<AzureApplicationExtProperties> response =
                    client.ExecuteGet<AzureApplicationExtProperties>(request);
                if (response.ErrorException != null || !response.IsSuccessful)
                {
                    HandleAndThrowError(response.Content, response.StatusCode, "GetApplicationExtensionProperties");
                }

                lstAAExtensionProperty.AddRange(response.Data.value);
                uriString = response.Data.odata_nextLink;
            } while (uriString != null);

            return lstAAExtensionProperty;
        }

        /// <summary>
        /// Passes the lowercase target type "user", which the case rule in GetAllSchemaExtensions
        /// needs in order to match.
        /// </summary>
        public List<AzureSchemaExtension> GetUserAssignableSchemaExtensions()
        {
            return GetAllSchemaExtensions("user");
        }

        /// <summary>
        /// Lists schema extensions, optionally only those whose targetTypes contain targetType. It
        /// sends the cached m_accessToken without refreshing, so a token must already be held from
        /// an earlier call.
        /// </summary>
        public List<AzureSchemaExtension> GetAllSchemaExtensions(string targetType = null)
        {
            List<AzureSchemaExtension> lstResult = new List<AzureSchemaExtension>();
            string uriString = $"{GraphUrl}/v1.0/schemaExtensions";
            do
            {
                RestClient client = NewRestClient(uriString);

                RestRequest request = new RestRequest()
                    .AddHeader("Authorization", "Bearer " + m_accessToken);

                RestResponse<AzureAllSchemaExtensionsResponse> response =
                    client.ExecuteGet<AzureAllSchemaExtensionsResponse>(request);
                if (response.ErrorException != null || !response.IsSuccessful)
                {
                    HandleAndThrowError(response.Content, response.StatusCode, "GetAllSchemaExtensions");
                }

                // Case handling: each entry of targetTypes is lowercased but targetType is not, so
                // only a lowercase argument can match. For example, "user" matches "User", while
                // "User" matches nothing. The inner break adds an extension only once even if it
                // lists the type twice.
                if (targetType != null)
                {
                    foreach (AzureSchemaExtension sch in response.Data.value)
                    {
                        foreach (string s in sch.targetTypes)
                        {
                            if (s.ToLower().Equals(targetType))
                            {
                                lstResult.Add(sch);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    lstResult.AddRange(response.Data.value);
                }


                uriString = response.Data.odata_nextLink;
            } while (uriString != null);

            return lstResult;
        }

        /// <summary>
        /// Reads one schema extension by id and copies its fields into a new AzureSchemaExtension,
        /// so callers get the same type the list method returns. It uses the cached token without
        /// refreshing.
        /// </summary>
        public AzureSchemaExtension GetSchemaExtension(string id)
        {
            string uriString = $"{GraphUrl}/v1.0/schemaExtensions/" + id;

            RestClient client = NewRestClient(uriString);

            RestRequest request = new RestRequest().
                AddHeader("Authorization", "Bearer " + m_accessToken);

            RestResponse<AzureSchemaExtensionResponse> response =
                client.ExecuteGet<AzureSchemaExtensionResponse>(request);
            if (response.ErrorException != null || !response.IsSuccessful)
            {
                HandleAndThrowError(response.Content, response.StatusCode, "GetSchemaExtension");
            }

            return new AzureSchemaExtension
            {
                id = response.Data.id,
                description = response.Data.description,
                targetTypes = response.Data.targetTypes,
                status = response.Data.status,
                owner = response.Data.owner,
                properties = response.Data.properties
            };
        }

        /// <summary>
        /// Lists custom security attribute definitions across pages with the cached token. With
        /// allowNoRights set, a permission-denied error ends the read without throwing.
        /// </summary>
        public List<AzureCustomSecurityAttribute> GetAllCustomSecurityAttributes(bool allowNoRights = false)
        {
            List<AzureCustomSecurityAttribute> lstResult = new List<AzureCustomSecurityAttribute>();
            string uriString = $"{GraphUrl}/v1.0/directory/customSecurityAttributeDefinitions";
            if (ExtendedLoggingEnabled)
            {
                m_logger.Debug(uriString);
            }

            do
            {
                RestClient client = NewRestClient(uriString);

                RestRequest request = new RestRequest()
                    .AddHeader("Authorization", "Bearer " + m_accessToken);

                RestResponse<AzureAllCustomSecurityAttributesResponse> response = client.ExecuteGet<
                        AzureAllCustomSecurityAttributesResponse>(
                    request);
                if (response.ErrorException != null || !response.IsSuccessful)
                {
                    // Only the Graph error code Authorization_RequestDenied is tolerated. The list
                    // returned is whatever was collected so far, which is empty when the first
                    // page is denied. Any other code, or a body that fails to parse, falls through
                    // to HandleAndThrowError.
                    if (allowNoRights)
                    {
                        //https://learn.microsoft.com/en-us/graph/errors
                        try
                        {
                            ErrorResponseError errorResponse =
                                JsonConvert.DeserializeObject<ErrorResponseError>(response.Content);
                            if (errorResponse.error != null && errorResponse.error.code != null &&
                                string.Equals(errorResponse.error.code, "Authorization_RequestDenied"))
                            {
                                m_logger.Info("No rights to read custom security attributes. Returning empty list.");
                                return lstResult;
                            }
                        }
                        catch (Exception)
                        {
                            //When this fails, deal with the outer exception
                        }
                    }

                    HandleAndThrowError(response.Content, response.StatusCode, "GetAllCustomSecurityAttributes");
                }

                lstResult.AddRange(response.Data.value);
                uriString = response.Data.odata_nextLink;
            } while (uriString != null);

            return lstResult;
        }

        /// <summary>
        /// Lists only the id and displayName of each application, which keeps pages small. It
        /// refreshes through AccessToken and handles allowNoRights the same way as
        /// GetAllCustomSecurityAttributes.
        /// </summary>
        public List<AzureApplicationIdAndName> GetAllApplicationNamesAndId(bool allowNoRights = false)
        {
            string uriString =
                $"{GraphUrl}/v1.0/applications?$select=id,displayName";
            List<AzureApplicationIdAndName> lstResult = new List<AzureApplicationIdAndName>();
            if (ExtendedLoggingEnabled)
            {
                m_logger.Debug(uriString);
            }

            do
            {
                var client = NewRestClient(uriString);
                RestRequest request = new RestRequest()
                    .AddHeader("Authorization", "Bearer " + AccessToken);

                RestResponse<AzureApplicationIdAndNameResponse> response =
                    client.ExecuteGet<AzureApplicationIdAndNameResponse>(request);
                if (response.ErrorException != null || !response.IsSuccessful)
                {
                    if (allowNoRights)
                    {
                        //https://learn.microsoft.com/en-us/graph/errors
                        try
                        {
                            ErrorResponseError errorResponse =
                                JsonConvert.DeserializeObject<ErrorResponseError>(response.Content);
                            if (errorResponse.error != null && errorResponse.error.code != null &&
                                string.Equals(errorResponse.error.code, "Authorization_RequestDenied"))
                            {
                                m_logger.Info("No rights to read application names and ids. Returning empty list.");
                                return lstResult;
                            }
                        }
                        catch (Exception)
                        {
                            //When this fails, deal with the outer exception
                        }
                    }

                    HandleAndThrowError(response.Content, response.StatusCode, "GetAllApplicationNamesAndId");
                }
                else
                {
                    if (ExtendedLoggingEnabled)
                    {
                        LogApplicationIdAndNameList(response.Data.value);
                    }
                }

                lstResult.AddRange(response.Data.value);
                uriString = response.Data.odata_nextLink;
            } while (uriString != null);


            return lstResult;
        }

        /// <summary>
        /// Lists every application with its default fields, merging all pages.
        /// </summary>
        public List<AzureApplication> GetAllApplications()
        {
            string uriString =
                $"{GraphUrl}/v1.0/applications";
            List<AzureApplication> lstAApp = new List<AzureApplication>();
            if (ExtendedLoggingEnabled)
            {
                m_logger.Debug(uriString);
            }

            do
            {
                var client = NewRestClient(uriString);
                RestRequest request = new RestRequest().
                    AddHeader("Authorization", "Bearer " + AccessToken);

                RestResponse<AzureApplicationResponse> response = client.ExecuteGet<AzureApplicationResponse>(request);
                if (response.ErrorException != null || !response.IsSuccessful)
                {
                    HandleAndThrowError(response.Content, response.StatusCode, "GetAllApplications");
                }
                else
                {
                    if (ExtendedLoggingEnabled)
                    {
                        LogApplicationList(response.Data.value);
                    }
                }

                lstAApp.AddRange(response.Data.value);
                uriString = response.Data.odata_nextLink;
            } while (uriString != null);


            return lstAApp;
        }

        /// <summary>
        /// Starts GetAllGroups on the thread pool. Errors raised inside GetAllGroups travel in the
        /// returned task and surface when it is awaited; this catch only sees failures of Task.Run
        /// itself.
        /// </summary>
        public Task<List<AzureGroup>> GetAllGroupsTask()
        {
            try
            {
                return Task.Run(() => { return GetAllGroups(); });
            }
            catch (Exception e)
            {
                throw new AzureException("Failed to retrieve all group, ErrMessage: {0}.", e.Message);
            }
        }

        /// <summary>
        /// Lists all groups of the tenant page by page, refreshing the token through AccessToken.
        /// </summary>
        public List<AzureGroup> GetAllGroups()
        {
            List<AzureGroup> resultAzureGroups = new List<AzureGroup>();
            string uriString = $"{GraphUrl}/v1.0/groups";
            if (ExtendedLoggingEnabled)
            {
                m_logger.Debug(uriString);
            }

            do
            {
                var client = NewRestClient(uriString);
                RestRequest request = new RestRequest().
                    AddHeader("Authorization", "Bearer " + AccessToken);

                RestResponse<AzureGroupResponse> response = client.ExecuteGet<AzureGroupResponse>(request);
                if (response.ErrorException != null || !response.IsSuccessful)
                {
                    HandleAndThrowError(response.Content, response.StatusCode, "GetAllGroups");
                }
                else
                {
                    if (ExtendedLoggingEnabled)
                    {
                        LogGroupList(response.Data.value);
                    }
                }
                
                resultAzureGroups.AddRange(response.Data.value);

                uriString = response.Data.odata_nextLink;

            } while (uriString != null);

            return resultAzureGroups;
        }

        /// <summary>
        /// Reads the user members of each group in parallel, one thread-pool task per id, and maps
        /// each group id to its users. Each task runs GetGroupUserMembers, which reads
        /// m_accessToken directly, so no task fetches a token and a current one must be in place
        /// before calling. An empty id list gives an empty dictionary.
        /// </summary>
        public async Task<Dictionary<string, List<AzureUser>>> GetGroupUserMembersTask(List<string> lstGroupIds)
        {
            List<Task<KeyValuePair<string, List<AzureUser>>>> awaitTasks =
                new List<Task<KeyValuePair<string, List<AzureUser>>>>();
            foreach (var groupId in lstGroupIds)
            {
                awaitTasks.Add(GetGroupUserMemberKeyValueTaskAsync(groupId));
            }

            // WhenAll waits for every task. If any task fails, the await rethrows that exception
            // and no dictionary is returned.
            KeyValuePair<string, List<AzureUser>>[] users = await Task.WhenAll(awaitTasks);
            // ToDictionary throws if the same group id appears twice in lstGroupIds.
            return users.ToDictionary((x) => x.Key, (x) => x.Value);
        }
        

        /// <summary>
        /// Gets the ids of all groups nested in a group.
        /// </summary>
        public List<string> GetNestedGroupMemberIDs(string groupId)
        {
            try
            {
                // The microsoft.graph.group cast limits the members to groups, and $select trims
                // each to id and displayName. This uses the cached token without refreshing.
                string nestedGroupUri = $"{GraphUrl}/v1.0/groups/{groupId}/members/microsoft.graph.group?$select=id,displayName";
                if (ExtendedLoggingEnabled)
                {
                    m_logger.Debug(nestedGroupUri);
                }

                List<string> resultGroupIds = new List<string>();
                do
                {
                    var client = NewRestClient(nestedGroupUri);

                    RestRequest request = new RestRequest().AddHeader("Authorization", "Bearer " + m_accessToken);
                    RestResponse<AzureGroupIdResponse> response = client.ExecuteGet<AzureGroupIdResponse>(request);
                    if (response.ErrorException != null || !response.IsSuccessful)
                    {
                        HandleAndThrowError(response.Content, response.StatusCode, "GetNestedGroupMembers");
                    }

                    AzureGroupIdResponse azGroupResponse = response.Data;
                    foreach (AzureGroupId resultGroupId in azGroupResponse.value)
                    {
                        if (ExtendedLoggingEnabled)
                        {
                            m_logger.Debug("Nested Azure GROUP ID: " + resultGroupId.id + ", displayName: " +
                                           resultGroupId.displayName);
                        }

                        resultGroupIds.Add(resultGroupId.id);
                    }

                    // The empty-string check only gates the log line; the loop itself ends on
                    // null.
                    nestedGroupUri = azGroupResponse.odata_nextLink;
                    if (ExtendedLoggingEnabled && !string.IsNullOrEmpty(nestedGroupUri))
                    {
                        m_logger.Debug("next link Url: " + nestedGroupUri);
                    }
                    
                } while (nestedGroupUri != null);

                return resultGroupIds;
            }
            catch (AzureException)
            {
                // AzureExceptions from HandleAndThrowError pass through unchanged; any other
                // exception is wrapped in AzureException below.
                throw;
            }
            catch (Exception e)
            {
                throw new AzureException("Failed to retrieve nested group ids, ErrMessage: {0}.", e.Message);
            }
        }

        /// <summary>
        /// Wraps one GetGroupUserMembers call in a thread-pool task. Its result pairs the group id
        /// with its users, so GetGroupUserMembersTask can build the dictionary after WhenAll.
        /// </summary>
        private Task<KeyValuePair<string, List<AzureUser>>> GetGroupUserMemberKeyValueTaskAsync(string groupId)
        {
            try
            {
                return Task.Run(() =>
                {
                    List<AzureUser> lstUsers = GetGroupUserMembers(groupId);
                    return new KeyValuePair<string, List<AzureUser>>(groupId, lstUsers);
                });
            }
            catch (Exception e)
            {
                throw new AzureException("Failed to retrieve group members, ErrMessage: {0}.", e.Message);
            }
        }
        
        /// <summary>
        /// Get group users
        /// https://graph.microsoft.com/v1.0/groups/{group_id}/members/microsoft.graph.user
        /// This only gives microsoft.graph.user, NOT microsoft.graph.group. Use
        /// https://graph.microsoft.com/v1.0/groups/{group_id}/members for all objects (users and groups)
        /// or ?$filter=(startswith(displayName,'name')
        /// </summary>
        public List<AzureUser> GetGroupUserMembers(string groupId)
        {
            // The microsoft.graph.user cast keeps only the group's user members and leaves nested
            // groups out. It uses m_accessToken without refreshing, so concurrent calls from the
            // parallel tasks never write the token fields.
            string uriString = $"{GraphUrl}/v1.0/groups/{groupId}/members/microsoft.graph.user";
            if (ExtendedLoggingEnabled)
            {
                m_logger.Debug(uriString);
            }

            List<AzureUser> lstAUsers = new List<AzureUser>();
           
            do
            {
                var client = NewRestClient(uriString);
                RestRequest request = new RestRequest().AddHeader("Authorization", "Bearer " + m_accessToken);

                RestResponse<AzureUserResponse> response = client.ExecuteGet<AzureUserResponse>(request);
                if (response.ErrorException != null || !response.IsSuccessful)
                {
                    HandleAndThrowError(response.Content, response.StatusCode, "GetGroupUserMembers");
                }

                if (ExtendedLoggingEnabled)
                {
                    LogUserList(response.Data.value);
                }

                lstAUsers.AddRange(response.Data.value);
                uriString = response.Data.odata_nextLink;
            } while (uriString != null);

            return lstAUsers;
        }

        /// <summary>
        /// Each array pairs a base group id at [0] with a group to read at [1]. Every pair gets its
        /// own task, and results are merged under the base id. An array with fewer than two entries
        /// throws IndexOutOfRangeException. Like the other group tasks, this relies on a token
        /// already held.
        /// </summary>
        public async Task<Dictionary<string, List<KeyValuePair<string,object>>>>GetGroupUserMemberPropertiesTask(List<string[]> lstGroupIds, IList<string> lstProperties)
        {
            List<Task<KeyValuePair<string, List<KeyValuePair<string, object>>>>> lstGroupUserAwaitTasks =
                new List<Task<KeyValuePair<string, List<KeyValuePair<string, object>>>>>();
            foreach (string[] gid in lstGroupIds)
            {
                lstGroupUserAwaitTasks.Add(GetGroupUserMemberPropertiesTask(gid[0], gid[1], lstProperties));
            }

            KeyValuePair<string, List<KeyValuePair<string, object>>>[] groupUsers =
                await Task.WhenAll(lstGroupUserAwaitTasks);

            Dictionary<string, List<KeyValuePair<string, object>>> resultDic =
                new Dictionary<string, List<KeyValuePair<string, object>>>();
            // Groups that yielded no user properties are skipped, so a base id without users is
            // absent from the result. Example: pairs {A,A} and {A,B} give one key A whose list
            // holds A's user properties followed by B's, because WhenAll keeps input order.
            foreach (KeyValuePair<string, List<KeyValuePair<string, object>>> keyVal in groupUsers)
            {
                if (keyVal.Value.Count > 0)
                {
                    if (!resultDic.ContainsKey(keyVal.Key))
                    {
                        resultDic.Add(keyVal.Key, keyVal.Value);
                    }
                    else
                    {
                        resultDic[keyVal.Key].AddRange(keyVal.Value);
                    }
                }
            }

            return resultDic;
        }
        
        /// <summary>
        /// Get the selected properties of the users in a group
        /// https://graph.microsoft.com/v1.0/groups/{group_id}/members
        /// This gives all objects (users and groups); only the properties of
        /// objects of type microsoft.graph.user are kept.
        /// </summary>
        private Task<KeyValuePair<string, List<KeyValuePair<string, object>>>> GetGroupUserMemberPropertiesTask(string baseGroupId, string groupId,
            IList<string> lstUserProperties)
        {
            try
            {
                return Task.Run(() =>
                {
                    string uriString = $"{GraphUrl}/v1.0/groups/{groupId}/members";
                    // Joins the requested names into $select; for example, ["id","displayName"]
                    // gives "?$select=id,displayName". The members endpoint returns users and
                    // other objects alike, and the @odata.type property is used below to keep
                    // users only.
                    uriString += $"?$select={String.Join(",", lstUserProperties)}";
                    if (ExtendedLoggingEnabled)
                    {
                        m_logger.Debug(uriString);
                    }

                    List<KeyValuePair<string, object>> lstUserResponseProperties =
                        new List<KeyValuePair<string, object>>();

                    do
                    {
                        var client = NewRestClient(uriString);
                        RestRequest request = new RestRequest().AddHeader("Authorization", "Bearer " + m_accessToken);

                        RestResponse<AzureGeneralResponse> response = client.ExecuteGet<AzureGeneralResponse>(request);
                        if (response.ErrorException != null || !response.IsSuccessful)
                        {
                            HandleAndThrowError(response.Content, response.StatusCode, "GetGroupUserMemberProperties");
                        }

                        AzureGeneralResponse azGeneralResponse = response.Data;

                        // Declared per page, not per member. It changes only when an @odata.type
                        // property is read, so it decides for that property and every later one,
                        // across member objects, until the next @odata.type. It starts false on
                        // each page.
                        bool isMicrosoftGraphUser = false;

                        foreach (JToken jToken in azGeneralResponse.value)
                        {
                            // Each member is an object whose children are JProperty tokens; the
                            // cast below depends on that.
                            if (jToken.HasValues)
                            {
                                foreach (JToken cToken in jToken.Children())
                                {
                                    JProperty jprop = (JProperty)cToken;
                                    string propName = jprop.Name;
                                    object propValue = null;
                                    // Value shapes: a non-empty object becomes a list of
                                    // name/value pairs with JToken values. A non-empty array of
                                    // scalars becomes one string joined with ";", so ["a","b"]
                                    // gives "a;b". Array items that are objects match neither
                                    // branch and are skipped, so an array of objects yields "".
                                    if (jprop.Value.HasValues)
                                    {
                                        List<KeyValuePair<string, object>> lstNestedProperties = null;
                                        string joinedValues = "";
                                        foreach (var childToken in jprop.Value.Children())
                                        {
                                            if (childToken.GetType() == typeof(JProperty))
                                            {
                                                JProperty jNestedProperty = (JProperty)childToken;
                                                string nestedPropertyName = jNestedProperty.Name;
                                                object nestedPropertyValue = jNestedProperty.Value;
                                                if (lstNestedProperties == null)
                                                {
                                                    lstNestedProperties = new List<KeyValuePair<string, object>>();
                                                }

                                                lstNestedProperties.Add(new KeyValuePair<string, object>(nestedPropertyName, nestedPropertyValue));
                                            }
                                            else if (childToken.GetType() == typeof(JValue))
                                            {
                                                if (!"".Equals(joinedValues))
                                                {
                                                    joinedValues += ";";
                                                }
                                                joinedValues += (Convert.ChangeType(childToken, typeof(string)))?.ToString();
                                            }
                                        }

                                        if (lstNestedProperties == null)
                                        {
                                            propValue = joinedValues;
                                        }
                                        else
                                        {
                                            propValue = lstNestedProperties;
                                        }

                                    }
                                    else if (jprop.Value.GetType() == typeof(JArray))
                                    {
                                        propValue = "";
                                    }
                                    else
                                    {
                                        // Scalars, including JSON null, are kept as their JToken
                                        // rather than converted to a .NET value, so the ToString
                                        // call below always has an object.
                                        propValue = jprop.Value;
                                    }

                                    //A reference in proper notation: https://learn.microsoft.com/en-us/graph/api/user-list?view=graph-rest-1.0&tabs=http#response
                                    if (propName == "@odata.type")
                                    {
                                        isMicrosoftGraphUser =
                                            propValue.ToString() == "#microsoft.graph.user";
                                    }

                                    if (isMicrosoftGraphUser)
                                    {
                                        // Properties of all user members go into one flat list, so
                                        // one user's properties follow the previous user's.
                                        // LogGroupUserMemberProperties uses each "id" key to tell
                                        // them apart.
                                        lstUserResponseProperties.Add(
                                            new KeyValuePair<string, object>(propName, propValue));
                                    }
                                }
                            }
                        }

                        uriString = azGeneralResponse.odata_nextLink;
                        if (ExtendedLoggingEnabled && !string.IsNullOrEmpty(uriString))
                        {
                            m_logger.Debug("next link Url: " + uriString);
                        }
                    } while (uriString != null);

                    // Keyed by the base group id rather than the group actually read, so the merge
                    // in the public overload can combine several groups under one base.
                    KeyValuePair<string, List<KeyValuePair<string, object>>> resultGroupUser = new
                        KeyValuePair<string, List<KeyValuePair<string, object>>>(baseGroupId, lstUserResponseProperties);

                    if (ExtendedLoggingEnabled)
                    {
                        LogGroupUserMemberProperties(resultGroupUser, groupId);
                    }

                    return resultGroupUser;
                });
            }
            catch (AzureException)
            {
                // As with the other Task.Run wrappers, exceptions inside the lambda travel in the
                // task; these handlers only see failures of Task.Run.
                throw;
            }
            catch (Exception e)
            {
                throw new AzureException("Failed to retrieve group members, ErrMessage: {0}.", e.Message);
            }
        }

        /// <summary>
        /// Writes one Debug line with each application as "name, id", so names and ids alternate in
        /// a single comma list, for example "A, 1, B, 2".
        /// </summary>
        private void LogApplicationIdAndNameList(List<AzureApplicationIdAndName> lstAzNameId)
        {
            StringBuilder sB = new StringBuilder();
            bool first = true;
            foreach (var x in lstAzNameId)
            {
                // The first flag puts ", " between entries but not before the first one. An empty
                // list logs only the newline. The other log helpers below use the same pattern.
                if (first)
                {
                    first = false;
                }
                else
                {
                    sB.Append(", ");
                }

                sB.Append(x.displayName).Append(", ").Append(x.id);
            }

            sB.Append("\n");

            m_logger.Debug(sB.ToString());
        }

        /// <summary>
        /// Logs the display names separated by ", ", for example "App1, App2".
        /// </summary>
        private void LogApplicationList(List<AzureApplication> lstAA)
        {
            StringBuilder sB = new StringBuilder();
            bool first = true;
            foreach (var x in lstAA)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sB.Append(", ");
                }

                sB.Append(x.displayName);
            }

            sB.Append("\n");

            m_logger.Debug(sB.ToString());
        }

        /// <summary>
        /// Logs group display names with the same joining pattern.
        /// </summary>
        private void LogGroupList(List<AzureGroup> lstAG)
        {
            StringBuilder sB = new StringBuilder();
            bool first = true;
            foreach (var x in lstAG)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sB.Append(", ");
                }

                sB.Append(x.displayName);
            }

            sB.Append("\n");

            m_logger.Debug(sB.ToString());
        }

        /// <summary>
        /// Logs each user as "name PN: principal name", separated by ", ".
        /// </summary>
        private void LogUserList(List<AzureUser> lstAU)
        {
            StringBuilder sB = new StringBuilder();
            bool first = true;
            foreach (var x in lstAU)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sB.Append(", ");
                }

                sB.Append(x.displayName).Append(" PN: ").Append(x.userPrincipalName);
            }

            sB.Append("\n");

            m_logger.Debug(sB.ToString());
        }

        /// <summary>
        /// Logs a header with the base and read group ids, then the flat property list. Each "id"
        /// key starts a new line and resets the separator, so with id selected each user lands on
        /// its own line; without it, all properties share one line.
        /// </summary>
        private void LogGroupUserMemberProperties(KeyValuePair<string, List<KeyValuePair<string, object>>> keyVal, string groupId)
        {
            StringBuilder sB = new StringBuilder("UserGroupProps-> base GroupId: ");
            sB.Append(keyVal.Key).Append(" -> nested groupId: ").Append(groupId).Append("\n");
            bool first = true;
            foreach (KeyValuePair<string, object> y in keyVal.Value)
            {
                if (y.Key.Equals("id"))
                {
                    sB.Append("\n");
                    first = true;
                }

                if (first)
                {
                    first = false;
                }
                else
                {
                    sB.Append(", ");
                }

                sB.Append(y.Key).Append(": ").Append(y.Value.ToString());
            }

            sB.Append("\n");

            m_logger.Debug(sB.ToString());
        }

        /// <summary>
        /// Downloads a user's photo as raw bytes. It returns null when the server answers 404, and
        /// any other non-200 status goes to HandleAndThrowError and throws. It uses the cached
        /// token without refreshing.
        /// </summary>
        public byte[] GetUserPhoto(string userId, int timeoutSec = 15)
        {
            string uriString = $"{GraphUrl}/v1.0/users/{userId}/photo/$value";
            if (ExtendedLoggingEnabled)
            {
                m_logger.Debug(uriString);
            }

            byte[] rawbytes = null;
            // The timeout is given in milliseconds, so the default of 15 gives 15 * 1000 = 15000
            // ms. The client has no base address, so the request carries the full URL.
            RestClientOptions options = new RestClientOptions {Timeout = TimeSpan.FromMilliseconds(timeoutSec * 1000)};

            var client = new RestClient(options, null,
                (s) => { s.UseNewtonsoftJson(); }, false);

            RestRequest request = new RestRequest(uriString).
                AddHeader("Authorization", "Bearer " + m_accessToken);

            RestResponse<byte[]> response = client.ExecuteGet<byte[]>(request);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                // RawBytes is read instead of Data because the body is image bytes, not JSON.
                rawbytes = response.RawBytes.ToArray();
            }
            else if (response.StatusCode != HttpStatusCode.NotFound)
            {
                HandleAndThrowError(response.Content, response.StatusCode, "GetUserPhoto");
            }
            //else may be 404, which we will allow

            if (ExtendedLoggingEnabled)
            {
                if (rawbytes == null)
                {
                    m_logger.Debug("No image found");
                }
                else
                {
                    m_logger.DebugFormat("Image found of {0} bytes", rawbytes.Length);
                }
            }

            return rawbytes;
        }

        /// <summary>
        /// Lists all users of the tenant with their default fields, refreshing through AccessToken
        /// once per page.
        /// </summary>
        public List<AzureUser> GetAllUsers()
        {
            List<AzureUser> resultAzureUsers = new List<AzureUser>();
            string uriString =
                $"{GraphUrl}/v1.0/users";
            if (ExtendedLoggingEnabled)
            {
                m_logger.Debug(uriString);
            }

            do
            {
                var client = NewRestClient(uriString);
                RestRequest request = new RestRequest().AddHeader("Authorization", "Bearer " + AccessToken);

                RestResponse<AzureUserResponse> response = client.ExecuteGet<AzureUserResponse>(request);
                if (response.ErrorException != null || !response.IsSuccessful)
                {
                    HandleAndThrowError(response.Content, response.StatusCode, "GetAllUsers");
                }
                else
                {
                    if (ExtendedLoggingEnabled)
                    {
                        LogUserList(response.Data.value);
                    }
                }

                resultAzureUsers.AddRange(response.Data.value);

                uriString = response.Data.odata_nextLink;
            } while (uriString != null);

            return resultAzureUsers;
        }
        /// <summary>
        /// Logs each room as "name EM: address", separated by ", ".
        /// </summary>
        private void LogRoomList(List<AzureRoom> lstAR)
        {
            StringBuilder sB = new StringBuilder();
            bool first = true;
            foreach (var x in lstAR)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sB.Append(", ");
                }

                sB.Append(x.displayName).Append(" EM: ").Append(x.emailAddress);
            }

            sB.Append("\n");

            m_logger.Debug(sB.ToString());
        }

        /// <summary>
        /// Lists all rooms, merging pages. Execute sends the request's default method, GET, like
        /// the ExecuteGet calls elsewhere.
        /// </summary>
        public List<AzureRoom> GetAllRooms()
        {
            List<AzureRoom> resultAzureRooms = new List<AzureRoom>();
            string uriString = $"{GraphUrl}/v1.0/places/microsoft.graph.room";

            if (ExtendedLoggingEnabled)
            {
                m_logger.Debug(uriString);
            }

            do
            {
                var client = NewRestClient(uriString);
                RestRequest request = new RestRequest().AddHeader("Authorization", "Bearer " + AccessToken);

                RestResponse<AzureRoomResponse> response = client.Execute<AzureRoomResponse>(request);
                if (response.ErrorException != null || !response.IsSuccessful)
                {
                    HandleAndThrowError(response.Content, response.StatusCode, "GetAllRooms");
                }
                else
                {
                    if (ExtendedLoggingEnabled)
                    {
                        LogRoomList(response.Data.value);
                    }
                }

                resultAzureRooms.AddRange(response.Data.value);

                uriString = response.Data.odata_nextLink;
            } while (uriString != null);

            return resultAzureRooms;
        }
        /// <summary>
        /// Logs the subject, organizer address, start and end of each event, separated by ", ".
        /// Start and end are passed through ToLocalTime before printing.
        /// </summary>
        private void LogCalendarEventList(List<AzureCalendarEvent> lstACE)
        {
            StringBuilder sB = new StringBuilder();
            bool first = true;
            foreach (var x in lstACE)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sB.Append(", ");
                }

                sB.Append(x.subject).Append(" ORF: ").Append(x.organizer.emailAddress).Append(" STRT: ")
                    .Append(x.start.dateTime.ToLocalTime()).Append(" END: ").Append(x.end.dateTime.ToLocalTime());
            }

            sB.Append("\n");

            m_logger.Debug(sB.ToString());
        }

        /// <summary>
        /// Lists a user's calendar events, optionally limited to a window. With both bounds it asks
        /// for events that end at or after minUtcEndDate and start at or before maxUtcStartDate.
        /// That selects every event overlapping the window, including ones that began before it or
        /// end after it.
        /// </summary>
        public List<AzureCalendarEvent> GetAllCalendarEvents(string userId, DateTime? minUtcEndDate = null,
            DateTime? maxUtcStartDate = null)
        {
            List<AzureCalendarEvent> resultAzureCalendarEvents = new List<AzureCalendarEvent>();
            string uriString =
                $"{GraphUrl}/v1.0/users/{userId}/calendar/events";

            // use query parameter "filter" to filter the results
            if (minUtcEndDate != null || maxUtcStartDate != null)
            {
                // Add parameter to querystring
                uriString += "?filter=";
                // Each bound is written as "yyyy-MM-dd HH:mm:ss" with a literal Z appended, and
                // the value is not converted first. Callers therefore pass UTC times. With both
                // bounds the filter reads: end/dateTime ge '...Z' and start/dateTime le '...Z'.
                if (minUtcEndDate != null)
                {
                    uriString += $"end/dateTime ge '{minUtcEndDate?.ToString("yyyy-MM-dd HH:mm:ss")}Z'";
                }

                if (maxUtcStartDate != null)
                {
                    //Add "and" when needed
                    if (minUtcEndDate != null)
                    {
                        // The " and " joiner is needed only when both bounds are present. With
                        // only the max bound, the filter starts directly with start/dateTime.
                        uriString += " and ";
                    }

                    uriString += $"start/dateTime le '{maxUtcStartDate?.ToString("yyyy-MM-dd HH:mm:ss")}Z'";
                }
            }

            if (ExtendedLoggingEnabled)
            {
                m_logger.Debug(uriString);
            }

            // The filter built above is used only for the first page; later pages request
            // odata_nextLink exactly as returned.
            do
            {
                var client = NewRestClient(uriString);
                RestRequest request = new RestRequest().AddHeader("Authorization", "Bearer " + AccessToken);

                RestResponse<AzureCalendarEventResponse> response = client.Execute<AzureCalendarEventResponse>(request);
                if (response.ErrorException != null || !response.IsSuccessful)
                {
                    HandleAndThrowError(response.Content, response.StatusCode, "GetAllCalendarEvents");
                }
                else
                {
                    if (ExtendedLoggingEnabled)
                    {
                        LogCalendarEventList(response.Data.value);
                    }
                }

                resultAzureCalendarEvents.AddRange(response.Data.value);

                uriString = response.Data.odata_nextLink;
            } while (uriString != null);

            return resultAzureCalendarEvents;
        }

    }
}
