/*
 * Signs in to the game server with Facebook credentials. The constructor sends the login/facebook
 * request at once, and the response handler turns the reply into a FacebookUser or a failure
 * status. The request advances only when its owner polls it, as FacebookLoginFlow does each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Drasania.Net {

    public class FacebookLogin : AbstractLogin<FacebookCredentials, FacebookUser> {

        public FacebookLogin(string game, string gameVersion, string platform, FacebookCredentials credentials, LoginFinishedDelegate onFinish, LoginFailedDelegate onFail) : base(game, gameVersion, platform, credentials, onFinish, onFail) {
            var parameters = new Dictionary<string, object>();
            // Sends the app-scoped id when it is known and the global id otherwise, never both.
            if (credentials.appFacebookId == null) {
                parameters["facebookId"] = credentials.globalFacebookId;
            } else {
                parameters["appFacebookId"] = credentials.appFacebookId;
            }
            parameters["accessToken"] = credentials.accessToken;
            parameters["facebookApi"] = "2.0";
            parameters["timeZone"] = TimeUtil.TimeZoneString;

            // The closure carries the credentials and callbacks into the static handler.
            TNRequestHandler.TNResponseDelegate requestDelegate = delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status) {
                HandleTNResponse(responseData, success, status, credentials, onFinish, onFail);
            };

            this.requestHandler.SendRequest("login/facebook", parameters, requestDelegate);
        }

        private static void HandleTNResponse(IDictionary<string, object> responseData, bool success, ResponseStatus status, FacebookCredentials credentials, LoginFinishedDelegate onFinish, LoginFailedDelegate onFail) {
            // Used only in log lines, naming whichever id was sent.
            string identification = string.Empty;
            if (credentials.appFacebookId == null) {
                identification = "globalFacebookId = " + credentials.globalFacebookId;
            } else {
                identification = "appFacebookId = " + credentials.appFacebookId;
            }

            if (success) {
                FacebookUser user;
                try {
                    var userId = responseData.GetRequiredValue<string>("userId");
                    var password = responseData.GetRequiredValue<string>("password");
                    var name = responseData.GetRequiredValue<string>("name");
                    // username is optional and may be null; userId, password and name are
                    // required.
                    var username = responseData.GetValue<string>("username", null);

                    UnityEngine.Debug.Log("Logged in " + name + " with " + identification + " and userId = " + userId);
                    user = new FacebookUser(userId, password, username, name, credentials);
                }
                catch (Exception e) {
                    UnityEngine.Debug.LogException(e);
                    // A successful reply that lacks a required field is reported as
                    // INVALID_RESPONSE with the exception's message.
                    onFail(ResponseStatus.INVALID_RESPONSE, e.Message);
                    return;
                }

                onFinish(user);
            }
            else {
                var errorMessage = responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!");
                UnityEngine.Debug.LogWarning("Could not log in with " + identification + "\ndue to: " + status + " " + errorMessage);
                onFail(status, errorMessage);
            }
        }

    }
}
