/*
 * Logs a player into the game server with Twitter credentials. The constructor posts the id, the
 * token pair and the time zone to "login/twitter". The response handler either builds a
 * TwitterUser or reports the failure status, and the server's twitterId and twitterHandle replace
 * those in the passed credentials before the user is created.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net
{
	public class TwitterLogin : AbstractLogin<TwitterCredentials, TwitterUser>
	{
		/// <summary>
		/// Static, so every TwitterLogin writes its values into this one shared dictionary before
		/// sending it.
		/// </summary>
		protected static readonly IDictionary<string, object> parameters = new Dictionary<string, object> ();
		
		public TwitterLogin (
			string game,
			string gameVersion,
			string platform,
			TwitterCredentials credentials,
			LoginFinishedDelegate onFinish,
			LoginFailedDelegate onFail
			)
			: base (game, gameVersion, platform, credentials, onFinish, onFail)
		{
			parameters["twitterId"] = credentials.twitterId;
			parameters["accessToken"] = credentials.accessToken;
			parameters["accessTokenSecret"] = credentials.accessTokenSecret;

			parameters["timeZone"] = TimeUtil.TimeZoneString;
			
			// requestHandler comes from the base class. The lambda captures the credentials and
			// callbacks because the handler it calls is static.
			requestHandler.SendRequest ("login/twitter", parameters, (responseData, success, status) =>
				HandleTNResponse (responseData, success, status, credentials, onFinish, onFail));
		}
		
		private static void HandleTNResponse (
			IDictionary<string, object> responseData,
			bool success,
			ResponseStatus status,
			TwitterCredentials credentials,
			LoginFinishedDelegate onFinish,
			LoginFailedDelegate onFail)
		{
			if (success) {
				TwitterUser user;
				try {
					
					// userId, password, name, twitterId and twitterHandle must be present. A
					// missing one throws, which becomes onFail with INVALID_RESPONSE; username may
					// be absent and then becomes null.
					string userId = responseData.GetRequiredValue<string> ("userId");
					string password = responseData.GetRequiredValue<string> ("password");
					string name = responseData.GetRequiredValue<string> ("name");
					string username = responseData.GetValue<string> ("username", null);
				
					credentials.twitterId = responseData.GetRequiredValue<string> ("twitterId");
					credentials.twitterHandle = responseData.GetRequiredValue<string> ("twitterHandle");
				
					Debug.Log ("Logged in " + name + " with twitterHandle = " + credentials.twitterHandle + ", twitterId = " + credentials.twitterId + " and userId = " + userId);
					user = new TwitterUser (userId, password, username, name, credentials);
				} catch (System.Exception exception) {
					Debug.LogException (exception);
					onFail (ResponseStatus.INVALID_RESPONSE, exception.Message);
					return;
				}
				// Called outside the try, so an exception thrown by onFinish is not reported
				// through onFail.
				onFinish (user);
			} else {
				string errorMessage = responseData.GetValue<string> ("errorMessage", "MISSING ERROR MESSAGE!");
				Debug.LogWarning ("Could not log in with twitterId = " + credentials.twitterId + "\ndue to: " + status + " " + errorMessage);
				onFail (status, errorMessage);
			}
		}
	}
}
