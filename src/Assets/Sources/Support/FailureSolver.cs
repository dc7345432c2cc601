/*
 * Turns a failed server response into one of two actions, retry or log in again, and unlinks
 * provider credentials that are no longer usable along the way. The provider-specific handlers log
 * out only that provider on an invalid token. They then fall into the general HandleFailure, which
 * checks each linked provider's live SDK session. It decides by whether TurboNet still has an
 * authenticated user. Fatal statuses skip that check and log out Facebook and Twitter at once. All
 * logouts go through TurboNet.instance.
 */
using UnityEngine;

namespace Drasania.Net
{
	public class FailureSolver
	{
		public FailureSolver()
		{
		}

		public FailureAction HandleFacebookFailure(ResponseStatus status)
		{
			// On an invalid Facebook token, only the Facebook link is dropped and the
			// session-based check decides. Any other status goes to the status-based handler,
			// which may log out everything.
			if (status == ResponseStatus.INVALID_ACCESS_TOKEN) {
				LogOut<FacebookCredentials>();
				return HandleFailure();
			}
			else {
				return HandleFailure(status);
			}
		}

		public FailureAction HandleTwitterFailure(ResponseStatus status)
		{
			if (status == ResponseStatus.INVALID_ACCESS_TOKEN) {
				LogOut<TwitterCredentials>();
				return HandleFailure();
			}
			else {
				return HandleFailure(status);
			}
		}

		public FailureAction HandleTwitterFailure(string error, int? errorCode)
		{
			bool isInvalidToken = false;
			// A null error code never counts as an invalid token. A code in the listed set drops
			// only the Twitter link. Either way, the result comes from the session-based check.
			if (errorCode != null) { 
				switch (errorCode.Value) {
					case 32:
					case 64:
					case 89:
					case 135:
					case 215:
					case 231:
						isInvalidToken = true;
						break;
				}
			}

			if (isInvalidToken) {
				LogOut<TwitterCredentials>();
			}

			return HandleFailure();
		}

		public FailureAction HandleFailure(ResponseStatus status)
		{
			var isFatal = false;
			// Statuses not listed here stay non-fatal. Fatal ones log out Facebook and Twitter and
			// return LoginAgain without looking at provider sessions.
			switch (status) {
				case ResponseStatus.INVALID_ACCESS_TOKEN:
					isFatal = true;
					break;

				case ResponseStatus.INVALID_CREDENTIALS:
				case ResponseStatus.DEVICE_NOT_VERIFIED:
				case ResponseStatus.DEVICE_BANNED:
				case ResponseStatus.OLD_VERSION:
				case ResponseStatus.WRONG_PARAMETERS:
					isFatal = true;
					break;
				
				case ResponseStatus.NO_ERROR:
				case ResponseStatus.UNKNOWN:
				case ResponseStatus.DEVICE_NEW_VERIFICATION_SENT:
				case ResponseStatus.OLD_SERVER_VERSION:
				case ResponseStatus.MAINTENANCE_ON:
				case ResponseStatus.NO_PERMISSION:
				case ResponseStatus.WWW_ERROR:
					break;
			}

			if (isFatal) {
				LogOutAll();
				return FailureAction.LoginAgain;
			}
			else {
				return HandleFailure();
			}
		}

		public FailureAction HandleFailure()
		{
			var user = TurboNet.instance.user;
			if (user != null)
			{
				// Each linked provider whose local SDK session is gone gets unlinked, so the
				// authentication check below sees only live links. Example: the user holds
				// Facebook credentials but FacebookSDK.isSessionValid() is false, so Facebook is
				// logged out; if that leaves TurboNet unauthenticated, the result is LoginAgain.
				if (user.GetCredentials<FacebookCredentials>() != null && !FacebookSDK.isSessionValid()) {
					LogOut<FacebookCredentials>();
				}
				
				if (user.GetCredentials<TwitterCredentials>() != null && !TwitterSDK.IsLoggedIn()) {
					LogOut<TwitterCredentials>();
				}

				if (user.GetCredentials<GooglePlayCredentials>() != null && !GameService.Binding.isPlayerAuthenticated) {
					LogOut<GooglePlayCredentials>();
				}
			}
			
			if (TurboNet.instance.IsAuthenticated()) {
				return FailureAction.Retry;
			}
			else {
				LogOutAll();
				return FailureAction.LoginAgain;
			}
		}

		public void OnInvalidAccessToken(FacebookCredentials credentials)
		{
			LogOut<FacebookCredentials>();
		}

		public void OnInvalidAccessToken(TwitterCredentials credentials)
		{
			LogOut<TwitterCredentials>();
		}

		void LogOut<T>() where T : class, Credentials
		{
			TurboNet.instance.LogOut<T>();
		}

		void LogOutAll()
		{
			TurboNet.instance.LogOut<FacebookCredentials>();
			TurboNet.instance.LogOut<TwitterCredentials>();
		}
	}
}
