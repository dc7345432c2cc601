/*
 * Interactive Google Play login flow, run as a component. Login attaches it to a game object and
 * starts it. LoginToProvider prompts only when the player is not signed in. The result then goes
 * either to the server login with the player's id and alias, or to the cancel or failure paths.
 */
using UnityEngine;
using System;
using Drasania.Net;

public class GooglePlayLoginFlow : IdProviderLoginFlow<GooglePlayCredentials>
{
    protected override AttachIdProvider<GooglePlayCredentials> CreateAttach(string game,
        string gameVersion, string platform, User user, GooglePlayCredentials credentials,
        AttachIdProvider<GooglePlayCredentials>.FinishedDelegate onFinish,
        AttachIdProvider<GooglePlayCredentials>.FailedDelegate onFail)
    {
        return new AttachGooglePlay(game, gameVersion, platform, user, credentials, onFinish, onFail);
    }

    protected override IdProviderLogin<GooglePlayCredentials> CreateLogin(string game,
        string gameVersion, string platform, GooglePlayCredentials credentials,
        AbstractLogin<IdProviderCredentials, User>.LoginFinishedDelegate onFinish,
        AbstractLogin<IdProviderCredentials, User>.LoginFailedDelegate onFail)
    {
        return new IdProviderLogin<GooglePlayCredentials>("login/googleplay", game, gameVersion, platform, credentials, onFinish, onFail);
    }

    protected override string GetProviderName()
    {
        return "Google Play";
    }

    public static GooglePlayLoginFlow Login(GameObject attachee, SharedActivityPopup activityPopup, Action<User, DummyFriendManager> onSuccess, Action onFailed = null, Action onCanceled = null)
    {
        // Each call adds a new component to the given object, so repeated calls create separate
        // flows.
        GooglePlayLoginFlow loginFlow = attachee.AddComponent<GooglePlayLoginFlow>();
        loginFlow.activityPopup = activityPopup;
        loginFlow.Login(onSuccess, onFailed, onCanceled);
        return loginFlow;
    }

    protected override void LoginToProvider()
    {
        //First see if the player is already authenticated.
        if (GameService.Binding.isPlayerAuthenticated)
        {
            loginSuccessful();
        }
        else
        {
            // Handlers must be installed before AuthenticateLocalPlayer, so the result events are
            // not missed.
            GameService.Manager.playerAuthenticated = loginSuccessful;
            GameService.Manager.playerFailedToAuthenticate = loginFailed;
            GameService.Binding.AuthenticateLocalPlayer();
        }
    }

	private void loginSuccessful()
	{
		// Handlers are removed first, so a later event cannot run this flow's callbacks again.
		GameService.Manager.playerAuthenticated = null;
		GameService.Manager.playerFailedToAuthenticate = null;

		// A success event is not trusted alone; without a signed-in player the attempt counts as a
		// failure.
		if (!GameService.Binding.isPlayerAuthenticated)
		{
			this.loginFailed("Success, but not authenticated");
			return;
		}
		GooglePlayCredentials credentials = new GooglePlayCredentials(GameService.Binding.playerIdentifier,
			GameService.Binding.playerAlias);
		this.LoginTurboNetUser(credentials);
	}

	private void loginFailed(string errorMessage)
	{
		GameService.Manager.playerAuthenticated = null;
		GameService.Manager.playerFailedToAuthenticate = null;

		// Cancellation is recognised only from the message text. For example, "Sign-in was
		// cancelled by user" contains "cancelled" and goes to LoginCanceled; any other text goes
		// to LoginFailed with a generic message.
		if (errorMessage == "cancelled" ||
			errorMessage == "canceled" ||
			errorMessage.Contains("cancelled") ||
			errorMessage.Contains("canceled"))
		{
			this.LoginCanceled("User canceled " + this.GetProviderName() + 
				" login with message: " + errorMessage);
		}
		else
		{
			this.LoginFailed("We couldn't log you in with " + this.GetProviderName() +
				". Please try again.", errorMessage);
		}
	}

	protected override void LogOut()
	{
		GameService.Binding.Logout();
	}
}
