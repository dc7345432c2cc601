/*
 * Builds Graph API GET URLs with the access token appended and turns each reply into a dictionary
 * plus two flags: success, and whether the token still looks valid. The HTTP layer is told not to
 * log errors; instead every failure gets an "errorMessage" entry. Poll must be called for
 * callbacks to fire.
 */
using System;
using System.Collections.Generic;
using MiniJSON;

namespace Drasania.Net
{
    /// <summary>
    /// Requests to Facebook's Graph API with the user's access token.
    /// </summary>
    public class FBGraphRequestHandler : Pollable
    {
        public delegate void FBResponseDelegate(IDictionary<string, object> responseData, bool success, bool validAccessToken);

        private static readonly string graphUrl = "https://graph.facebook.com/";

        private readonly HTTPRequestHandler httpRequestHandler = new HTTPRequestHandler();

        public string accessToken { get; set; }

        public FBGraphRequestHandler(string accessToken)
        {
            this.accessToken = accessToken;
        }

        /// <summary>
        /// Sends a GET for a Graph path such as "me/friends?fields=id,name".
        /// </summary>
        public void SendRequest(string path, FBResponseDelegate onFinish)
        {
            // Leading slashes are stripped and the escaped token is joined with "?" or "&", e.g.
            // "/me?fields=id" gets "&access_token=" appended.
            string url = graphUrl + path.TrimStart('/') + (path.Contains("?") ? "&" : "?") + "access_token=" + Uri.EscapeDataString(accessToken ?? string.Empty);
            httpRequestHandler.SendRequest(HTTPRequestHandler.Method.GET, url, null, (www, success) => {
                IDictionary<string, object> responseData = null;
                string errorMessage = www.error;
                try
                {
                    responseData = Json.Deserialize(www.text) as IDictionary<string, object>;
                }
                catch (Exception e)
                {
                    errorMessage = errorMessage ?? e.Message;
                }

                // Facebook answers 400/401 with an OAuthException when the token is bad or expired.
                int status = HTTPRequestHandler.GetStatusCode(www);
                // The token counts as valid unless a failed request came back with status 400 or
                // 401. A network failure with no status leaves it valid.
                bool validAccessToken = success || (status != 400 && status != 401);
                if (responseData == null)
                {
                    success = false;
                    responseData = new Dictionary<string, object>();
                }
                // A JSON "error" object marks failure even when the HTTP status succeeded. Its
                // "message" replaces the error text, and an "OAuthException" type marks the token
                // invalid.
                var error = responseData.GetValue<IDictionary<string, object>>("error", null);
                if (error != null)
                {
                    success = false;
                    errorMessage = error.GetValue<string>("message", errorMessage);
                    validAccessToken &= error.GetValue<string>("type", null) != "OAuthException";
                }
                if (!success)
                {
                    // Falls back to the raw response text when neither the WWW nor Facebook gave a
                    // message.
                    responseData["errorMessage"] = errorMessage ?? "Invalid Facebook response: " + www.text;
                }
                onFinish(responseData, success, validAccessToken);
            }, false);
        }

        public void Poll()
        {
            httpRequestHandler.Poll();
        }
    }
}
