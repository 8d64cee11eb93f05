using System;
using System.Net;
using System.Text;

namespace GalneLor
{
    /// <summary>
    /// Answers Basic challenges with the credentials encoded as UTF-8, as the WebDAV requests
    /// send them, so that logins and passwords beyond ASCII are accepted.
    /// </summary>
    public class BasicAuthorizationClient : IAuthenticationModule
    {
        public string AuthenticationType => "Basic";

        public bool CanPreAuthenticate => true;

        public Authorization Authenticate(string challenge, WebRequest request, ICredentials credentials)
        {
            if (challenge == null || challenge.IndexOf("basic", StringComparison.OrdinalIgnoreCase) < 0)
                return null;
            return PreAuthenticate(request, credentials);
        }

        public Authorization PreAuthenticate(WebRequest request, ICredentials credentials)
        {
            NetworkCredential credential = credentials?.GetCredential(request.RequestUri, AuthenticationType);
            if (credential == null)
                return null;
            string pair = credential.UserName + ":" + credential.Password;
            return new Authorization("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(pair)), true);
        }
    }
}
