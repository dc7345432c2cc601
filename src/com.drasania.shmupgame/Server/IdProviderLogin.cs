/*
 * Sends the playerId, alias and time zone to the given servlet as soon as it is constructed, and
 * turns the reply into a User that carries the provider credentials. Each reply ends in onFail or
 * onFinish.
 */
using System;
using System.Collections.Generic;

namespace Drasania.Net
{
    /// <summary>
    /// Logs in to TurboNet with a player service's credentials, at the given login servlet.
    /// </summary>
    public class IdProviderLogin<TCredentials> : AbstractLogin<IdProviderCredentials, User> where TCredentials : IdProviderCredentials
    {
        public IdProviderLogin(string loginServlet, string game, string gameVersion, string platform, TCredentials credentials, LoginFinishedDelegate onFinish, LoginFailedDelegate onFail)
            : base(game, gameVersion, platform, credentials, onFinish, onFail)
        {
            IDictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["playerId"] = credentials.playerId;
            parameters["name"] = credentials.alias;
            parameters["timeZone"] = TimeUtil.TimeZoneString;

            requestHandler.SendRequest(loginServlet, parameters, (responseData, success, status) => {
                if (!success)
                {
                    // The server's errorMessage is passed on, with a placeholder text when the
                    // reply has none.
                    string errorMessage = responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!");
                    UnityEngine.Debug.LogWarning("Could not log in with " + credentials.providerName + " playerId = " + credentials.playerId + "\ndue to: " + status + " " + errorMessage);
                    onFail(status, errorMessage);
                    return;
                }
                User user;
                // userId and password are read with GetRequiredValue; an exception there or in
                // building the User is reported as INVALID_RESPONSE with its message. name falls
                // back to the alias and username to null.
                try
                {
                    string userId = responseData.GetRequiredValue<string>("userId");
                    string password = responseData.GetRequiredValue<string>("password");
                    string name = responseData.GetValue<string>("name", credentials.alias);
                    string username = responseData.GetValue<string>("username", null);
                    user = new User(userId, password, username, name, credentials);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                    onFail(ResponseStatus.INVALID_RESPONSE, e.Message);
                    return;
                }
                // onFinish runs outside the try, so an exception it throws isn't turned into
                // onFail.
                onFinish(user);
            });
        }
    }
}
