/*
 * Game Center version of the shared id-provider login flow. It authenticates the local player
 * through GameService and builds GameCenterCredentials from the player's identifier and alias. It
 * passes those to LoginTurboNetUser. The overridden factories create the "login/gamecenter" login
 * and the attach request. The static Login adds the flow as a component on the given GameObject
 * and starts it. The callbacks on GameService.Manager are registered only while authentication is
 * pending and are cleared on both success and failure.
 */
using Drasania.Net;
using UnityEngine;
using System;

/// <summary>
/// Login flow for Game Center.
/// </summary>
public class GameCenterLoginFlow : IdProviderLoginFlow<GameCenterCredentials>
{
	protected override AttachIdProvider<GameCenterCredentials> CreateAttach(string game, string gameVersion, string platform, User user, GameCenterCredentials credentials, AttachIdProvider<GameCenterCredentials>.FinishedDelegate onFinish, AttachIdProvider<GameCenterCredentials>.FailedDelegate onFail)
	{
		return new AttachGameCenter(game, gameVersion, platform, user, credentials, onFinish, onFail);
	}
	
	protected override IdProviderLogin<GameCenterCredentials> CreateLogin(string game, string gameVersion, string platform, GameCenterCredentials credentials, AbstractLogin<IdProviderCredentials, User>.LoginFinishedDelegate onFinish, AbstractLogin<IdProviderCredentials, User>.LoginFailedDelegate onFail)
	{
		return new IdProviderLogin<GameCenterCredentials>("login/gamecenter", game, gameVersion, platform, credentials, onFinish, onFail);
	}

	protected override string GetProviderName()
	{
		return "Game Center";
	}

	public static GameCenterLoginFlow Login(GameObject attachee, SharedActivityPopup activityPopup, Action<User, DummyFriendManager> onSuccess, Action onFailed = null, Action onCanceled = null)
	{
		var flow = attachee.AddComponent<GameCenterLoginFlow>();
		flow.activityPopup = activityPopup;
		flow.Login(onSuccess, onFailed, onCanceled);
		return flow;
	}

	protected override void LoginToProvider()
	{
		// A player who is already authenticated skips the native authentication request.
		if (GameService.Binding.isPlayerAuthenticated) {
			loginSuccessful();
		}
		else {
			// The handlers are registered before authentication starts, so its result reaches this
			// flow.
			GameService.Manager.playerAuthenticated = loginSuccessful;
			GameService.Manager.playerFailedToAuthenticate = loginFailed;
			GameService.Binding.AuthenticateLocalPlayer();
		}
	}
	
	private void loginSuccessful()
	{
		// Both handlers are cleared first, so a later GameService event does not call back into
		// this finished flow.
		GameService.Manager.playerAuthenticated = null;
		GameService.Manager.playerFailedToAuthenticate = null;

		// The success callback alone is not enough: the binding must also report the player as
		// authenticated, or the login is treated as failed.
		if (!GameService.Binding.isPlayerAuthenticated) {
			loginFailed("Success, but not authenticated");
			return;
		}

		var credentials = new GameCenterCredentials(GameService.Binding.playerIdentifier, GameService.Binding.playerAlias);
		LoginTurboNetUser(credentials);
	}

	private void loginFailed(string errorMessage)
	{
		GameService.Manager.playerAuthenticated = null;
		GameService.Manager.playerFailedToAuthenticate = null;

		// Any message containing either spelling of "cancelled" is reported as a user cancel.
		// Every other message becomes a generic failure.
		if (
			errorMessage == "cancelled" || 
			errorMessage == "canceled" ||
			errorMessage.Contains("cancelled") ||
			errorMessage.Contains("canceled")
		) {
			LoginCanceled("User canceled " + GetProviderName() + " login.");
		} 
		else {
			LoginFailed("We couldn't log you in with " + GetProviderName() + ". Please try again.", null);
		}
	}

	protected override void LogOut()
	{
		GameService.Binding.Logout();
	}
}
