/*
 * Links a Twitter account to an existing user. The constructor builds a handler signed with the
 * user's id and password, and sends the Twitter id, the access token pair and the
 * takeOverAccountLogin flag to login/attach/twitter. It routes the reply to HandleTNResponse. On
 * success, the server's twitterId and twitterHandle are written back into the same credentials
 * object before onFinish receives it. Poll forwards to the owned request handler.
 */
using System;
using System.Collections.Generic;
using Drasania.Net;

namespace Drasania.Net
{
    public class AttachTwitter : Pollable
    {
        public delegate void FinishedDelegate(TwitterCredentials credentials);
        public delegate void FailedDelegate(ResponseStatus status, string errorMessage);

        public TNRequestHandler requestHandler;

        public AttachTwitter(
            string game, string gameVersion, string platform, User user, TwitterCredentials credentials, bool takeOverAccountLogin, FinishedDelegate onFinish,
            FailedDelegate onFail)
        {
            requestHandler = new TNRequestHandler(game, gameVersion, platform, "0.7", user.userId, user.password);

            IDictionary<string, object> data = new Dictionary<string, object>();
            data["twitterId"] = credentials.twitterId;
            data["accessToken"] = credentials.accessToken;
            data["accessTokenSecret"] = credentials.accessTokenSecret;
            data["takeOverAccountLogin"] = takeOverAccountLogin;

            requestHandler.SendRequest(
                "login/attach/twitter", data,
                (IDictionary<string, object> responseData, bool success, ResponseStatus status) =>
                {
                    HandleTNResponse(responseData, success, status, credentials, onFinish, onFail);
                });
        }

        private static void HandleTNResponse(
            IDictionary<string, object> responseData, bool success, ResponseStatus status, TwitterCredentials credentials, FinishedDelegate onFinish, FailedDelegate onFail)
        {
            if (success)
            {
                try
                {
                    // If twitterId is read but twitterHandle then fails, the object keeps the new
                    // id while onFail is called, so the caller's credentials can be left half
                    // updated.
                    credentials.twitterId = responseData.GetRequiredValue<string>("twitterId");
                    credentials.twitterHandle = responseData.GetRequiredValue<string>("twitterHandle");
                    UnityEngine.Debug.Log("Attached twitterHandle = " + credentials.twitterHandle + " and twitterId = " + credentials.twitterId);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                    // A success response whose fields cannot be read is reported as
                    // INVALID_RESPONSE with the exception's message. Unlike the generic provider,
                    // this failure delegate receives no credentials.
                    onFail(ResponseStatus.INVALID_RESPONSE, e.Message);
                    return;
                }
                // This call sits outside the try, so an exception thrown by onFinish is not turned
                // into an onFail call.
                onFinish(credentials);
            }
            else
            {
                string errorMessage = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
                UnityEngine.Debug.LogWarning("Couldn't attach Twitter user twitterId = " + credentials.twitterId + "\ndue to: " + status + " " + errorMessage);
                onFail(status, errorMessage);
            }
        }

        public void Poll()
        {
            requestHandler.Poll();
        }
    }
}
