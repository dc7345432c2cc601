/*
 * Reports a Twitter account to the server once through a "poweruserconnected" request and records
 * success in a per-account JSON file under the documents path. The constructor reads that file and
 * sends the request at once when no success is recorded. Poll must then be called regularly to
 * drive the client and to resend 20 seconds after a failure.
 */
using System.Collections.Generic;

namespace Drasania.Net
{
    
public class PowerUserNotification : Pollable {
	public bool didSendEmail { get; private set; }
	private const float RetrySeconds = 20;
	private string twitterId;
	private string twitterHandle;
	private int numFollowers;
	private string filepath;
	private Client client;
	private bool requestFailed;
	private float requestFailedTime;

	/// <summary>
	/// The threshold is inclusive: 2500 followers qualifies, 2499 does not.
	/// </summary>
	public static bool IsPowerUser(int numFollowers) {
		return numFollowers >= 2500;
	}

	public PowerUserNotification(string twitterId, string twitterHandle, int numFollowers) {
		this.twitterId = twitterId;
		this.twitterHandle = twitterHandle;
		this.numFollowers = numFollowers;
		// Invalid characters are removed from the id so it can be used in a file name.
		this.filepath = Paths.Combine(Paths.DocumentsPath, "twitter_power_user_" + Paths.RemoveInvalidCharacters(twitterId) + ".json");
		this.didSendEmail = false;
		if (System.IO.File.Exists(filepath)) {
			try {
				var dict = JSON.LoadFromFile(filepath);
				this.didSendEmail = dict.GetRequiredValue<bool>("did_send_email");
			} catch (System.Exception e) {
				UnityEngine.Debug.LogException(e);
			}
		}
		if (!this.didSendEmail) {
			SendEmail();
		}
	}

	private void SendEmail() {
		this.requestFailed = false;
		Dictionary<string, object> requestParams = new Dictionary<string, object>();
		requestParams["twitterId"] = twitterId;
		requestParams["twitterHandle"] = twitterHandle;
		requestParams["numFollowers"] = numFollowers;
		// The same client is reused across retries; the success callback clears it so Poll stops
		// polling it.
		client = client ?? TurboNet.instance.InstantiateClient();
		client.SendRequest("poweruserconnected", requestParams, (responseData, success, status) => {
			if (success) {
				client = null;
				SendEmailSuccess();
			} else {
				requestFailed = true;
				requestFailedTime = UnityEngine.Time.realtimeSinceStartup;
			}
		});
	}

	private void SendEmailSuccess() {
		didSendEmail = true;
		try {
			var dict = new Dictionary<string, object>();
			dict["did_send_email"] = true;
			JSON.SaveToFile(filepath, dict);
		} catch (System.Exception e) {
			UnityEngine.Debug.LogException(e);
		}
	}

	public void Poll ()
	{
		if (client != null) {
			client.Poll();
		}
		// Example: a failure at 100 s of real time triggers one resend on the first Poll after 120
		// s. SendEmail clears requestFailed, so each failure leads to a single resend.
		if (requestFailed && UnityEngine.Time.realtimeSinceStartup > requestFailedTime + RetrySeconds) {
			SendEmail();
		}
	}
}

}
