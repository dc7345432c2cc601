/*
 * Google Play auto-login: silently authenticates the local player and reports the outcome through
 * AuthenticationFinished. The server login posts to "login/googleplay". A flag makes sure only the
 * first of the immediate check and the plugin events finishes the attempt.
 */
using UnityEngine;

namespace Drasania.Net
{
	public class GooglePlayAutoLogin : IdProviderAutoLogin<GooglePlayCredentials, IdProviderLogin<GooglePlayCredentials>>
	{
		protected override string autoLoginName {
			get {return "Google Play";}
		}

		private bool loginFinished = false;

		protected override IdProviderLogin<GooglePlayCredentials> CreateLogin (string game, string gameVersion, string platform, GooglePlayCredentials credentials, AbstractLogin<IdProviderCredentials, User>.LoginFinishedDelegate onFinish, AbstractLogin<IdProviderCredentials, User>.LoginFailedDelegate onFail)
		{
			return new IdProviderLogin<GooglePlayCredentials>("login/googleplay", game, gameVersion, platform, credentials, onFinish, onFail);
		}

		protected override void AuthenticateWithProvider()
		{
			// Reset for each attempt, so an earlier finished attempt does not block this one.
			this.loginFinished = false;
			GameService.Manager.playerAuthenticated = () => {this.FinishLogin(true);};
			GameService.Manager.playerFailedToAuthenticate = (error) => {this.FinishLogin(false);};

			GameService.Binding.AuthenticateLocalPlayerSilently();

			// An already signed-in player may raise no event, so the attempt finishes here; if an
			// event fires later, the flag ignores it.
			if (GameService.Binding.isPlayerAuthenticated)
			{
				this.FinishLogin(true);
			}
		}

		private void FinishLogin(bool success)
		{
			// Handlers are cleared first, so later plugin events no longer reach this instance.
			GameService.Manager.playerAuthenticated = null;
			GameService.Manager.playerFailedToAuthenticate = null;
			if (!this.loginFinished)
			{
				this.loginFinished = true;
				this.AuthenticationFinished(success);
			}
		}

		protected override void SetTurboNetFriendManager(TurboNet turboNet, string friendsFile)
		{
			DummyFriendManager friendManager = new DummyFriendManager(turboNet.user);
			turboNet.SetGooglePlayFriendManager(friendManager, false);
		}

		protected override CredentialsVerification VerifyCredentials()
		{
			// Credentials are read from the current sign-in state: the authenticated flag, player
			// id and alias.
			return new CredentialsVerification(GameService.Binding.isPlayerAuthenticated,
				GameService.Binding.playerIdentifier, GameService.Binding.playerAlias);
		}
	}
}
