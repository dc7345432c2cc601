/*
 * Login logs out this provider's credentials, shows an activity popup whose closing cancels, and
 * asks the subclass to sign in to the service, which then calls LoginTurboNetUser, LoginFailed or
 * LoginCanceled. With a TurboNet user already authenticated, the player is attached to that
 * account after a confirmation alert; otherwise a TurboNet login is made for it. Update polls the
 * pending request. Success, failure and cancel each hide the popup, set done and destroy this
 * component; destroying it before that aborts and logs out.
 */
using System;
using UnityEngine;
using Drasania.Net;

/// <summary>
/// Login with a player service (Game Center, Google Play): signs in to the service (subclass), then logs in to
/// TurboNet with its player, or attaches the player to the user already logged in.
/// </summary>
public abstract class IdProviderLoginFlow<TCredentials> : MonoBehaviour where TCredentials : IdProviderCredentials
{
    /// <summary>
    /// Not assigned here; it must be set before Login, which shows it at once.
    /// </summary>
    protected SharedActivityPopup activityPopup;

    private Action<User, DummyFriendManager> onSuccessAction;
    private Action onFailedAction;
    private Action onCanceledAction;
    /// <summary>
    /// Marks that the flow has ended, so OnDestroy doesn't abort a login that already finished.
    /// </summary>
    private bool done;

    private User user;
    private IdProviderLogin<TCredentials> login;
    private AttachIdProvider<TCredentials> attach;

    protected abstract AttachIdProvider<TCredentials> CreateAttach(string game, string gameVersion, string platform, User user, TCredentials credentials,
        AttachIdProvider<TCredentials>.FinishedDelegate onFinish, AttachIdProvider<TCredentials>.FailedDelegate onFail);

    protected abstract IdProviderLogin<TCredentials> CreateLogin(string game, string gameVersion, string platform, TCredentials credentials,
        AbstractLogin<IdProviderCredentials, User>.LoginFinishedDelegate onFinish, AbstractLogin<IdProviderCredentials, User>.LoginFailedDelegate onFail);

    protected abstract string GetProviderName();

    /// <summary>Signs in to the service; the subclass goes on with LoginTurboNetUser, LoginFailed or LoginCanceled.</summary>
    protected abstract void LoginToProvider();

    protected abstract void LogOut();

    protected void Login(Action<User, DummyFriendManager> onSuccess, Action onFailed, Action onCanceled)
    {
        // This provider's credentials are dropped first, so the flow starts logged out of it.
        TurboNet.instance.LogOut<TCredentials>();
        Debug.Log("Logging in with " + GetProviderName() + ".");
        done = false;
        onSuccessAction = onSuccess;
        onFailedAction = onFailed;
        onCanceledAction = onCanceled;
        activityPopup.Show("Connecting with " + GetProviderName() + "...", () => {
            LoginCanceled("User closed activity popup.");
        });
        LoginToProvider();
    }

    protected void LoginTurboNetUser(TCredentials credentials)
    {
        TurboNet turboNet = TurboNet.instance;
        if (turboNet.IsAuthenticated())
        {
            // Only the matching alert action attaches; any other answer cancels the flow.
            Alert.Show("Connect with " + GetProviderName(), "Are you sure you want to connect " + credentials.alias + " to your account " + turboNet.user.username + "?", Alert.Type.YesNo, (popup, action) => {
                if (action == "是")
                {
                    attach = CreateAttach(turboNet.game, turboNet.gameVersion, turboNet.platform, turboNet.user, credentials, AttachSuccessful, AttachFailed);
                }
                else
                {
                    LoginCanceled("User didn't want to attach " + GetProviderName() + ".");
                }
            });
        }
        else
        {
            login = CreateLogin(turboNet.game, turboNet.gameVersion, turboNet.platform, credentials, TurboNetLoginSuccessful, TurboNetLoginFailed);
        }
    }

    private void TurboNetLoginSuccessful(User user)
    {
        login = null;
        this.user = user;
        LoginSuccessful();
    }

    private void TurboNetLoginFailed(ResponseStatus status, string errorMessage)
    {
        login = null;
        TurboNetFailed(status, errorMessage);
    }

    private void AttachSuccessful(TCredentials credentials)
    {
        attach = null;
        User currentUser = TurboNet.instance.user;
        // Attach keeps the current user's id, password and names and adds only the new
        // credentials.
        user = new User(currentUser.userId, currentUser.password, currentUser.username, currentUser.name, credentials);
        LoginSuccessful();
    }

    private void AttachFailed(TCredentials credentials, ResponseStatus status, string errorMessage)
    {
        attach = null;
        // BELONGS_TO_OTHER_USER gets its own message naming the player's alias; other attach
        // failures are handled like login failures.
        if (status == ResponseStatus.BELONGS_TO_OTHER_USER)
        {
            LoginFailed("Your " + GetProviderName() + " player \"" + credentials.alias + "\" is registered with another account.", errorMessage);
        }
        else
        {
            TurboNetFailed(status, errorMessage);
        }
    }

    /// <summary>
    /// USER_MESSAGE shows the server text as it is; a connection error or any other status gets a
    /// fixed message, with the status and server text kept as detail.
    /// </summary>
    private void TurboNetFailed(ResponseStatus status, string errorMessage)
    {
        switch (status)
        {
        case ResponseStatus.USER_MESSAGE:
            LoginFailed(errorMessage);
            break;
        case ResponseStatus.WWW_ERROR:
            LoginFailed("It looks like you don't have an Internet connection. Please try again.", errorMessage);
            break;
        default:
            LoginFailed("Couldn't sign in to the Mad Skills Motocross 2 server. Please try again.", status + ": " + errorMessage);
            break;
        }
    }

    private void LoginSuccessful()
    {
        Debug.Log("Login successful.");
        activityPopup.Hide();
        done = true;
        // The success callback gets a new DummyFriendManager for the user; it is called without a
        // null check, so Login needs a non-null onSuccess.
        onSuccessAction(user, new DummyFriendManager(user));
        Destroy(this);
    }

    protected void LoginFailed(string userFriendlyMessage, string errorMessage = null)
    {
        Debug.LogWarning("Login failed: " + userFriendlyMessage + (errorMessage != null ? "\n" + errorMessage : string.Empty));
        // AbortLogin runs before the failure callback and alert, so the provider is already logged
        // out when they run.
        AbortLogin();
        if (onFailedAction != null)
        {
            onFailedAction();
        }
        Alert.ShowError(userFriendlyMessage, errorMessage);
        Destroy(this);
    }

    protected void LoginCanceled(string cancelMessage)
    {
        Debug.Log("Login canceled: " + cancelMessage);
        AbortLogin();
        if (onCanceledAction != null)
        {
            onCanceledAction();
        }
        Destroy(this);
    }

    private void AbortLogin()
    {
        activityPopup.Hide();
        login = null;
        attach = null;
        LogOut();
        done = true;
    }

    void Update()
    {
        if (login != null)
        {
            login.Poll();
        }
        if (attach != null)
        {
            attach.Poll();
        }
    }

    void OnDestroy()
    {
        if (!done)
        {
            AbortLogin();
        }
    }
}
