/*
 * Attaches an extra login identity to an existing user by sending the credential's playerId and
 * alias to a servlet path the subclass supplies. The request goes out from the constructor, so
 * creating an instance starts the attach. The response lambda captures the credentials and both
 * callbacks and hands them to HandleTNResponse, which logs and then calls either onFinish or
 * onFail. Poll forwards to the request handler this object owns.
 */
using System.Collections.Generic;
using Drasania.Net;

namespace Drasania.Net
{
    public abstract class AttachIdProvider<Credentials> : Pollable where Credentials : IdProviderCredentials
    {
        public delegate void FinishedDelegate(Credentials credentials);
        public delegate void FailedDelegate(Credentials credentials, ResponseStatus status, string errorMessage);

        public TNRequestHandler requestHandler;

        protected AttachIdProvider(
            string game, string gameVersion, string platform, string attachServlet, User user, Credentials credentials, FinishedDelegate onFinish,
            FailedDelegate onFail)
        {
            // The handler signs requests with the existing user's id and password, and the
            // protocol version is fixed here instead of coming from the caller.
            requestHandler = new TNRequestHandler(game, gameVersion, platform, "0.7", user.userId, user.password);

            IDictionary<string, object> data = new Dictionary<string, object>();
            data["playerId"] = credentials.playerId;
            data["name"] = credentials.alias;

            requestHandler.SendRequest(
                attachServlet, data,
                (IDictionary<string, object> responseData, bool success, ResponseStatus status) =>
                {
                    HandleTNResponse(responseData, success, status, credentials, onFinish, onFail);
                });
        }

        private static void HandleTNResponse(
            IDictionary<string, object> responseData, bool success, ResponseStatus status, Credentials credentials, FinishedDelegate onFinish, FailedDelegate onFail)
        {
            if (success)
            {
                UnityEngine.Debug.Log("Attached " + credentials.providerName + " playerId = " + credentials.playerId);
                onFinish(credentials);
            }
            else
            {
                // A failed response with no errorMessage entry still reaches onFail, carrying a
                // placeholder text in its place.
                string errorMessage = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
                UnityEngine.Debug.LogWarning("Couldn't attach " + credentials.providerName + " user playerId = " + credentials.playerId + "\ndue to: " + status + " " + errorMessage);
                onFail(credentials, status, errorMessage);
            }
        }

        public void Poll()
        {
            requestHandler.Poll();
        }
    }
}
