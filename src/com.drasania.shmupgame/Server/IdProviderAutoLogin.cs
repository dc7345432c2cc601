/*
 * Login reads the saved credentials, sets up the friend manager and starts the provider sign-in,
 * which the subclass ends by calling AuthenticationFinished. That compares the provider's player
 * with the saved playerId and either logs the user out or creates the TurboNet login, ended by
 * LoginFinished or LoginFailed. Poll must be called regularly: it drives the login request and
 * restarts it after a retryable failure. IsDone turns true once no further step will follow.
 */
using System;
using UnityEngine;

namespace Drasania.Net
{
    /// <summary>
    /// Logs a saved user in again with a player service (Game Center, Google Play) at start-up:
    /// signs in to the service silently, checks it is the same player, then logs in to TurboNet.
    /// </summary>
    public abstract class IdProviderAutoLogin<TCredentials, TLogin> : Pollable
        where TCredentials : IdProviderCredentials
        where TLogin : AbstractLogin<IdProviderCredentials, User>
    {
        private const float RetrySeconds = 5f;

        private bool done;
        /// <summary>
        /// Set by LoginFailed for a retryable failure; Poll clears it when it starts the new login.
        /// </summary>
        private bool retryLogin;
        private DateTime lastRetryTime;
        private TCredentials credentials;
        private TLogin login;

        protected abstract string autoLoginName { get; }

        protected abstract TLogin CreateLogin(string game, string gameVersion, string platform, TCredentials credentials,
            AbstractLogin<IdProviderCredentials, User>.LoginFinishedDelegate onFinish, AbstractLogin<IdProviderCredentials, User>.LoginFailedDelegate onFail);

        /// <summary>Signs in to the service; the subclass calls AuthenticationFinished when it knows.</summary>
        protected abstract void AuthenticateWithProvider();

        protected abstract void SetTurboNetFriendManager(TurboNet turboNet, string friendsFile);

        protected abstract CredentialsVerification VerifyCredentials();

        public void Login(User user, string friendsFile)
        {
            credentials = user.GetCredentials<TCredentials>();
            SetTurboNetFriendManager(TurboNet.instance, friendsFile);
            AuthenticateWithProvider();
        }

        /// <summary>
        /// A failed sign-in, a missing verification or an unauthenticated player logs out the saved
        /// credentials, and so does a playerId other than the saved one, since the service is then
        /// signed in as a different player.
        /// </summary>
        protected void AuthenticationFinished(bool success)
        {
            TurboNet turboNet = TurboNet.instance;
            CredentialsVerification verification = success ? VerifyCredentials() : null;
            if (verification == null || !verification.isAuthenticated)
            {
                Debug.LogWarning("TurboNet user has " + autoLoginName + " credentials but the player isn't signed in to " + autoLoginName + ".");
                turboNet.LogOut<TCredentials>();
                done = true;
            }
            else if (verification.playerId != credentials.playerId)
            {
                Debug.LogWarning("User changed login from playerId=" + credentials.playerId + " to playerId=" + verification.playerId + " and will now be logged out.");
                turboNet.LogOut<TCredentials>();
                done = true;
            }
            else
            {
                StartLogin();
            }
        }

        private void StartLogin()
        {
            TurboNet turboNet = TurboNet.instance;
            login = CreateLogin(turboNet.game, turboNet.gameVersion, turboNet.platform, credentials, LoginFinished, LoginFailed);
        }

        /// <summary>
        /// Connects only if the returned userId matches TurboNet's current user; if the current
        /// user is null or another id, the credentials are logged out instead.
        /// </summary>
        private void LoginFinished(User user)
        {
            TurboNet turboNet = TurboNet.instance;
            login = null;
            string currentUserId = turboNet.user != null ? turboNet.user.userId : null;
            if (currentUserId != user.userId)
            {
                Debug.LogWarning("User changed login from userId=" + currentUserId + " to userId=" + user.userId + " and will now be logged out.");
                turboNet.LogOut<TCredentials>();
            }
            else
            {
                Debug.Log(autoLoginName + " auto login completed, connecting user");
                turboNet.ConnectUser(user);
            }
            done = true;
        }

        private void LoginFailed(ResponseStatus status, string errorMessage)
        {
            TurboNet turboNet = TurboNet.instance;
            login = null;
            // A retry is scheduled only when TurboNet classes the failure as retryable and these
            // credentials are still logged in; otherwise auto login gives up without logging out.
            if (turboNet.HandleFailure(status) == FailureAction.Retry && turboNet.IsLoggedIn<TCredentials>())
            {
                Debug.Log(autoLoginName + " auto login failed and will be retried in " + RetrySeconds + " seconds.\n" + errorMessage);
                retryLogin = true;
                lastRetryTime = DateTime.UtcNow;
            }
            else
            {
                Debug.LogWarning(autoLoginName + " auto login failed: " + errorMessage);
                done = true;
            }
        }

        public bool IsDone()
        {
            return done;
        }

        public void Poll()
        {
            // The retry starts once TimeUtil.IsUpToDate no longer holds for lastRetryTime and
            // RetrySeconds; it runs before the poll below, so the new login is polled in the same
            // call.
            if (retryLogin && !TimeUtil.IsUpToDate(DateTime.UtcNow, lastRetryTime, RetrySeconds))
            {
                retryLogin = false;
                StartLogin();
            }
            if (login != null)
            {
                login.Poll();
            }
        }
    }
}
