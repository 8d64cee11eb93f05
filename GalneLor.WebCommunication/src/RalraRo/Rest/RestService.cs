/*
 * Client for the server's REST API that authenticates with an OAuth2 password grant and then calls
 * folder, file, publish and droppoint endpoints. The constructor trims the root URL and sets a
 * process-wide certificate callback and TLS setting. Each authenticated call first runs
 * CheckAccessToken, which reuses the cached token until shortly before expiry and otherwise
 * fetches a new one. CreateAuthenticatedWebClient then adds the bearer header from the cached
 * AuthenticationResult. Most methods log failures and return null or false, while GetInfo and
 * GetPath rethrow request errors.
 */
namespace RalraRo.Rest {
    using GalneLor.Common;
    using GalneLor.Logging;
    using RalraRo.Rest.Json;
    using System;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;

    public class RestService {
        private const string _logSource = "REST-Service";
        /*
         * This is the client-id and secret for the windows client
         */
        private const string _clientId = "YOUR_CLIENT_ID";
        private const string _clientPassword = "YOUR_CLIENT_SECRET";

        /// <summary>
        /// Static, so each new RestService overwrites it for every instance; it goes into the
        /// UserAgent header of every request.
        /// </summary>
        private static string CLIENT_VERSION;

        public string RootUrl { get; private set; }

        public string Username { get; private set; }

        public string Password { get; private set; }

        /// <summary>
        /// Last parsed token response, read by CreateAuthenticatedWebClient and GetSessionUri; null
        /// until a token request has parsed.
        /// </summary>
        private AuthenticationResult AuthenticationResult { get; set; }

        /// <summary>
        /// Local time after which the cached token counts as expired; null until a token has been
        /// fetched.
        /// </summary>
        private DateTime? AccessTokenExpirationDate { get; set; }

        /// <summary>
        /// rootUrl must not be null, since EndsWith is called on it directly.
        /// </summary>
        public RestService(string rootUrl, string username, string password) {
            // Removes one trailing slash, so "root/" becomes "root" and paths appended with a
            // leading "/" don't double it.
            if (rootUrl.EndsWith("/")) {
                rootUrl = rootUrl.Substring(0, rootUrl.Length - 1);
            }
            this.RootUrl = rootUrl;
            this.Username = username;
            this.Password = password;

            // Falls back to UNKNOWN so the UserAgent header always has a value.
            Version version = RegistryHelper.GetCurrentVersion();
            if (version != null) {
                CLIENT_VERSION = version.ToString();
            } else {
                CLIENT_VERSION = "UNKNOWN";
            }

            // Registered on ServicePointManager, so it covers every HTTPS request in the process,
            // and each new instance adds another handler. The switch matches exact values only, so
            // combined errors such as chain plus name mismatch fall to default unlogged.
            ServicePointManager.ServerCertificateValidationCallback += (s, cert, chain, error) => {
                switch (error) {
                    case SslPolicyErrors.RemoteCertificateChainErrors:
                        Log.WriteError(_logSource, "RemoteCertificateChainErrors:");
                        if (chain != null) {
                            Log.WriteError(_logSource, "ChainError: " + chain.ToString());
                        } else {
                            Log.WriteError(_logSource, "Chain is null!");
                        }
                        if (cert != null) {
                            Log.WriteError(_logSource, "Cert: " + cert.ToString());
                        } else {
                            Log.WriteError(_logSource, "Cert is null!");
                        }
                        break;
                    case SslPolicyErrors.RemoteCertificateNameMismatch:
                        Log.WriteError(_logSource, "RemoteCertificateNameMismatch:");
                        if (cert != null) {
                            Log.WriteError(_logSource, "NameMissmatch: " + cert.GetName());
                            Log.WriteError(_logSource, "Cert: " + cert.ToString());
                        } else {
                            Log.WriteError(_logSource, "Cert is null!");
                        }
                        break;
                    case SslPolicyErrors.RemoteCertificateNotAvailable:
                        Log.WriteError(_logSource, "RemoteCertificate not available!");
                        break;
                    default:
                        break;
                }
                // Any policy error, logged or not, rejects the certificate.
                return error == SslPolicyErrors.None;
            };
            // Replaces the process-wide protocol set, allowing only TLS 1.1 and 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Also fetches when no expiry is stored yet, i.e. before the first token.
        /// </summary>
        private bool CheckAccessToken() {
            if (this.AccessTokenExpirationDate != null) {
                if (DateTime.Now < this.AccessTokenExpirationDate) {
                    // Token still valid.
                    return true;
                }
            }
            return this.GetAccessToken();
        }

        private bool GetAccessToken() {
            try {
                // The client id and secret go in a Basic header as base64 of "id:secret", and the
                // user's credentials go in the form body.
                String credentials = string.Format("{0}:{1}", _clientId, _clientPassword);
                credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
                string url = this.RootUrl + "/oauth/token?grant_type=password";

                WebClient client = new WebClient();
                client.Headers["Authorization"] = credentials;
                client.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                client.Headers["UserAgent"] = "GalneLor .NET " + CLIENT_VERSION;

                // Escaped so characters such as '&' or '=' in the credentials can't split the form
                // fields.
                String escapedUsername = Uri.EscapeDataString(Username);
                String escapedPassword = Uri.EscapeDataString(Password);
                String response = client.UploadString(url, "POST", String.Format("username={0}&password={1}", escapedUsername, escapedPassword));

                // A response that parses to null makes the next line throw, which the catch turns
                // into false.
                this.AuthenticationResult = JsonTool.Deserialize<AuthenticationResult>(response);

                // Expires the token 15 seconds early: expires_in 3600 gives 3585 seconds, while
                // expires_in 10 clamps to 0, so the next CheckAccessToken fetches again.
                long accessLifeExpirationSeconds = this.AuthenticationResult.ExpiresIn - 15;
                if (accessLifeExpirationSeconds < 0) {
                    accessLifeExpirationSeconds = 0;
                }
                this.AccessTokenExpirationDate = DateTime.Now.AddSeconds(accessLifeExpirationSeconds);
            } catch (Exception e) {
                Log.WriteError(_logSource, "Error getting Authentication token: " + e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the current token as a URL fragment, or an empty string when no token can be
        /// obtained. expires_in is the remaining local lifetime truncated to whole seconds, so 90.7
        /// seconds left gives 90.
        /// </summary>
        public string GetSessionUri() {
            if (this.CheckAccessToken() && this.AuthenticationResult != null && this.AccessTokenExpirationDate != null) {
                // REST request has been performed. So we can supply a valid session URI.
                int expiresInSeconds = (int) (this.AccessTokenExpirationDate - DateTime.Now).Value.TotalSeconds;
                return String.Format("#access_token={0}&token_type={1}&expires_in={2}&scope={3}",
                    this.AuthenticationResult.AccessToken, this.AuthenticationResult.TokenType,
                    expiresInSeconds, this.AuthenticationResult.Scope);
            } else {
                // No access token yet. So return no session URI.
                return "";
            }
        }

        /// <summary>
        /// A new client per request with the JSON content type, the version header and UTF-8 for
        /// string uploads and downloads.
        /// </summary>
        private WebClient CreateWebClient() {
            WebClient client = new WebClient();
            client.Headers["Content-Type"] = "application/json";
            client.Headers["UserAgent"] = "GalneLor .NET " + CLIENT_VERSION;
            client.Encoding = Encoding.UTF8;
            return client;
        }

        /// <summary>
        /// Call only after CheckAccessToken returned true, since AuthenticationResult is read
        /// without a null check.
        /// </summary>
        private WebClient CreateAuthenticatedWebClient() {
            WebClient client = this.CreateWebClient();
            String authenticationHeader = "Bearer " + this.AuthenticationResult.AccessToken;
            client.Headers["Authorization"] = authenticationHeader;
            return client;
        }

        /// <summary>
        /// Public endpoint that needs no token, so it skips CheckAccessToken and uses the plain
        /// client; the version is appended as given, and any failure yields null.
        /// </summary>
        public ClientVersionInfo CheckWindowsClientVersion(string version) {
            try {
                Uri url = new Uri(this.RootUrl + "/rest/public/windowsClientVersion?version=" + version);
                String response = this.CreateWebClient().DownloadString(url);
                return JsonTool.Deserialize<ClientVersionInfo>(response);
            } catch (Exception e) {
                Log.WriteError(_logSource, "Error checking client version: " + e.Message);
                Log.WriteException("CheckClientVersion", this.RootUrl, e, version, null);
                Log.WriteError(_logSource, e.ToString());
                return null;
            }
        }

        /// <summary>
        /// isFile only switches the path segment; returns null when no token is available or the
        /// request or parsing fails.
        /// </summary>
        public PublishContent GetPublish(long id, bool isFile) {
            if (!this.CheckAccessToken()) {
                return null;
            }

            string restUrl = this.RootUrl + "/rest/folders/" + id + "/publish/";
            if (isFile) {
                restUrl = this.RootUrl + "/rest/files/" + id + "/publish/";
            }

            try {
                String response = this.CreateAuthenticatedWebClient().DownloadString(restUrl);
                return JsonTool.Deserialize<PublishContent>(response);
            } catch (Exception e) {
                Log.WriteError(_logSource, "Error getting share info " + id + ": " + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns null when no token can be obtained, but logs and rethrows request or parse
        /// failures.
        /// </summary>
        public ElementInfo GetInfo(long id, bool isFile) {
            if (!this.CheckAccessToken()) {
                return null;
            }

            string restUrl = this.RootUrl + "/rest/folders/" + id;
            if (isFile) {
                restUrl = this.RootUrl + "/rest/files/" + id;
            }

            try {
                String response = this.CreateAuthenticatedWebClient().DownloadString(restUrl);
                return JsonTool.Deserialize<ElementInfo>(response);
            } catch (Exception e) {
                Log.WriteError(_logSource, "Error getting info " + id + ": " + e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Same pattern as GetInfo against the path endpoint.
        /// </summary>
        public ElementInfoPath GetPath(long id, bool isFile) {
            if (!this.CheckAccessToken()) {
                return null;
            }

            string restUrl = this.RootUrl + "/rest/folders/" + id + "/path";
            if (isFile) {
                restUrl = this.RootUrl + "/rest/files/" + id + "/path";
            }

            try {
                String response = this.CreateAuthenticatedWebClient().DownloadString(restUrl);
                return JsonTool.Deserialize<ElementInfoPath>(response);
            } catch (Exception e) {
                Log.WriteError(_logSource, "Error getting info " + id + ": " + e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Returns the share URL, or null on a token, request or parse failure, including a
        /// response without sharedLink.
        /// </summary>
        public string Publish(long id, bool isFile, string password, DateTime? expirationDate) {
            if (!this.CheckAccessToken()) {
                return null;
            }

            string restUrl = this.RootUrl + "/rest/folders/" + id + "/publish/";
            if (isFile) {
                restUrl = this.RootUrl + "/rest/files/" + id + "/publish/";
            }

            PublishContent sharedLink = new PublishContent();
            // Whitespace-only passwords leave protection off; otherwise surrounding spaces are
            // trimmed, so " abc " is sent as "abc".
            if (!String.IsNullOrWhiteSpace(password)) {
                sharedLink.PasswordEnabled = true;
                sharedLink.Password = password.Trim();
            }

            if (expirationDate != null) {
                sharedLink.ExpirationDate = GalneLor.Common.Tools.DateTimeTools.DateTimeToEpochMilliseconds((DateTime) expirationDate);
            }

            try {
                // Every PublishContent field is serialized, so an unset password or expiry goes
                // out as false or null.
                String response = this.CreateAuthenticatedWebClient().UploadString(restUrl, "PUT", JsonTool.Serialize(sharedLink));
                RestResult result = JsonTool.Deserialize<RestResult>(response);
                return result.SharedLink.Url;
            } catch (Exception e) {
                Log.WriteError(_logSource, "Error sharing element " + id + ": " + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Any failure is read as a missing droppoint and logged at info level, so callers can't
        /// tell it from a network error.
        /// </summary>
        public Droppoint GetDroppoint(long folderId) {
            if (!this.CheckAccessToken()) {
                return null;
            }

            string restUrl = this.RootUrl + "/rest/folders/" + folderId + "/droppoint/";
            try {
                String response = this.CreateAuthenticatedWebClient().DownloadString(restUrl);
                return JsonTool.Deserialize<Droppoint>(response);
            } catch (Exception) {
                Log.WriteInfo(_logSource, string.Format("No droppoint exists at {0}", folderId));
                return null;
            }
        }

        /// <summary>
        /// Posts to the folder and returns the server's droppoint, which carries the Id that update
        /// and delete need; Id is sent as 0.
        /// </summary>
        public Droppoint CreateDroppoint(long folderId, string name, bool sendMail) {
            if (!this.CheckAccessToken()) {
                return null;
            }

            string restUrl = this.RootUrl + "/rest/folders/" + folderId + "/droppoint/";
            Droppoint point = new Droppoint {
                Name = name,
                SendEmail = sendMail
            };
            try {
                String response = this.CreateAuthenticatedWebClient().UploadString(restUrl, "POST", JsonTool.Serialize(point));
                return JsonTool.Deserialize<Droppoint>(response);
            } catch (Exception e) {
                Log.WriteError(_logSource, string.Format("Error creating droppoint at {0}: ", folderId) + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Addressed by droppoint id rather than folder id, with the same body as creation sent by
        /// PUT.
        /// </summary>
        public Droppoint UpdateDroppoint(long droppointId, string name, bool sendMail) {
            if (!this.CheckAccessToken()) {
                return null;
            }

            string restUrl = this.RootUrl + "/rest/droppoints/" + droppointId;
            Droppoint point = new Droppoint {
                Name = name,
                SendEmail = sendMail
            };
            try {
                String response = this.CreateAuthenticatedWebClient().UploadString(restUrl, "PUT", JsonTool.Serialize(point));
                return JsonTool.Deserialize<Droppoint>(response);
            } catch (Exception e) {
                Log.WriteError(_logSource, string.Format("Error updating droppoint {0}: ", droppointId) + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// The DELETE goes through UploadString with an empty body; true only means no exception
        /// was raised.
        /// </summary>
        public bool DeleteDroppoint(long droppointId) {
            if (!this.CheckAccessToken()) {
                return false;
            }

            string restUrl = this.RootUrl + "/rest/droppoints/" + droppointId;
            try {
                this.CreateAuthenticatedWebClient().UploadString(restUrl, "DELETE", "");
                return true;
            } catch (Exception e) {
                Log.WriteError(_logSource, string.Format("Error deleting droppoint {0}: ", droppointId) + e.ToString());
                return false;
            }

        }
    }
}
