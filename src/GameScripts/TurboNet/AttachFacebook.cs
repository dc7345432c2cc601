/*
 * Sends one "login/attach/facebook" request as soon as it is constructed, signed with the user's
 * id and password. It reports back through onFinish with the same credentials, or through onFail
 * with the server's status and message. The owner must keep calling Poll, since the response is
 * only delivered from there.
 */
using System.Collections.Generic;

namespace Drasania.Net
{
    /// <summary>
    /// Attaches Facebook credentials to a logged in TurboNet user (or moves them over from another user).
    /// </summary>
    public class AttachFacebook : Pollable
    {
        public delegate void FinishedDelegate(FacebookCredentials credentials);
        public delegate void FailedDelegate(ResponseStatus status, string errorMessage);

        public TNRequestHandler requestHandler;

        public AttachFacebook(
            string game, string gameVersion, string platform, User user, FacebookCredentials credentials, bool takeOverAccountLogin, FinishedDelegate onFinish,
            FailedDelegate onFail)
        {
            requestHandler = new TNRequestHandler(game, gameVersion, platform, "0.7", user.userId, user.password);

            IDictionary<string, object> data = new Dictionary<string, object>();
            // The app-scoped id is preferred, and the global Facebook id is sent only when there
            // is none. Each request carries exactly one of the two keys.
            if (credentials.appFacebookId == null)
            {
                data["facebookId"] = credentials.globalFacebookId;
            }
            else
            {
                data["appFacebookId"] = credentials.appFacebookId;
            }
            data["accessToken"] = credentials.accessToken;
            data["facebookApi"] = "2.0";
            data["takeOverAccountLogin"] = takeOverAccountLogin;

            requestHandler.SendRequest(
                "login/attach/facebook", data,
                (IDictionary<string, object> responseData, bool success, ResponseStatus status) =>
                {
                    if (success)
                    {
                        UnityEngine.Debug.Log("Attached facebookId = " + credentials.facebookId);
                        onFinish(credentials);
                    }
                    else
                    {
                        // The placeholder is used when the response has no "errorMessage", so
                        // onFail still gets a readable string.
                        string errorMessage = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
                        UnityEngine.Debug.LogWarning("Couldn't attach Facebook user facebookId = " + credentials.facebookId + "\ndue to: " + status + " " + errorMessage);
                        onFail(status, errorMessage);
                    }
                });
        }

        public void Poll()
        {
            requestHandler.Poll();
        }
    }
}
