/*
 * Drives a Facebook sign-in as a MonoBehaviour that the static Login adds to a GameObject. It
 * clears any stored Facebook credentials and runs the SDK login. It then fetches the Facebook id
 * and app id through one Graph handler, and either signs in to the game server or, when a session
 * is already authenticated, attaches Facebook to that account after a confirmation. Once a server
 * user exists, it fetches Facebook friends and hands them to the shared follow manager before
 * reporting success. Every network step advances only when Update polls whichever request field is
 * non-null, and the flow ends in LoginSuccessful, LoginFailed or LoginCanceled, each of which
 * destroys the component.
 */
using Drasania.Net;
using UnityEngine;

public class FacebookLoginFlow : MonoBehaviour {

    #region Private variables
    /// <summary>
    /// Shown while the flow runs and hidden by AbortLogin; closing it cancels the login, and the
    /// static Login sets it before anything else happens.
    /// </summary>
    private SharedActivityPopup activityPopup;

    /// <summary>
    /// Caller callbacks; failure and cancel are checked for null before use, the success callback
    /// is invoked directly.
    /// </summary>
    private System.Action<User, FacebookFriendManager> onSuccessAction;
    private System.Action onFailedAction;
    private System.Action onCanceledAction;

    /// <summary>
    /// Set by LoginSuccessful and AbortLogin so that the OnDestroy triggered by their Destroy(this)
    /// does not report a second cancel.
    /// </summary>
    private bool done = false;

    /// <summary>
    /// The two Graph fetches may finish in either order; DidFetchFacebookInfo continues only once
    /// both flags are true.
    /// </summary>
    private bool hasFetchedFacebookId = false;
    private bool hasFetchedFacebookAppId = false;

    private FacebookCredentials facebookCredentials;
    private User user;

    /// <summary>
    /// Each non-null request object in this group is polled every frame by Update, so nulling a
    /// field stops its polling.
    /// </summary>
    private FacebookFriendManager fbFriendManager;
    private FollowManager followManager;
    /// <summary>
    /// Set by FollowFriends; while true, Update drives the follow manager until it reports
    /// completion or a failed request.
    /// </summary>
    private bool updatingFollowManager = false;

    private FBGraphRequestHandler fbRequestHandler;
    private Drasania.Net.FacebookLogin loginRequest;
    private AttachFacebook attachFacebook;
    #endregion

    #region Login
    /// <summary>
    /// Ties the flow's lifetime and its Update polling to attachee, then starts the login; the
    /// returned instance destroys itself when the flow ends.
    /// </summary>
    public static FacebookLoginFlow Login(GameObject attachee, SharedActivityPopup activityPopup, System.Action<User, FacebookFriendManager> onSuccess, System.Action onFailed = null, System.Action onCanceled = null) {
        var instance = attachee.AddComponent<FacebookLoginFlow>();
        instance.activityPopup = activityPopup;
        instance.Login(onSuccess, onFailed, onCanceled);
        return instance;
    }

    private void Login(System.Action<User, FacebookFriendManager> onSuccess, System.Action onFailed, System.Action onCanceled) {
        // Removes any Facebook credentials from the current session before a fresh login.
        TurboNet.instance.LogOut<FacebookCredentials>();
        Debug.Log("Logging in with Facebook.");
        onSuccessAction = onSuccess;
        onFailedAction = onFailed;
        onCanceledAction = onCanceled;
        string[] readPermissions = { "public_profile", "user_friends" };

        // Listeners are registered before the SDK logout and login so the login result is not
        // missed; they are removed on success or in AbortLogin.
        FacebookSDK.AddLoginListeners(OnLoggedInSuccess, OnLoggedInFailed);
        FacebookSDK.Logout();
        FacebookSDK.LoginWithReadPermissions(readPermissions);

        // Closing the popup counts as a cancel, so onCanceled fires rather than onFailed.
        activityPopup.Show("Connecting with Facebook...", delegate() {
            LoginCanceled("User closed activity popup.");
        });
    }

    private void OnLoggedInSuccess() {
        // Listeners are removed first so a later SDK event cannot start the fetch again.
        StopListeningToFacebookLogin();
        FetchFacebookCredentials();
    }

    private void OnLoggedInFailed(Prime31.P31Error error) {
        string errorMessage = error.message ?? string.Empty;
        string errorMessageLower = errorMessage.ToLower();

        string errorReason = string.Empty;
        if (error.userInfo != null) {
            object obj;
            error.userInfo.TryGetValue("com.facebook.sdk:ErrorLoginFailedReason", out obj);
            errorReason = obj as string ?? string.Empty;
        }

        // Any of the cancel texts or reasons, or a missing message, counts as a cancel; for
        // example a null error.message gives userCanceled true whatever errorReason holds.
        bool userCanceled = errorMessageLower.Contains("user canceled") || errorReason == "com.facebook.sdk:SystemLoginCancelled" || errorReason == "com.facebook.sdk:UserLoginCancelled" || string.IsNullOrEmpty(error.message);
        if (userCanceled) {
            LoginCanceled("User canceled the Facebook popup.");
        } else {
            // A disallowed system login gets its own instruction message with no technical detail
            // appended.
            if (errorReason == "com.facebook.sdk:SystemLoginDisallowedWithoutError") {
                LoginFailed("Mad Skills Motocross 2 is not allowed to access your Facebook account. Please go to your device's settings and allow Facebook access.");
            }
            else {
                LoginFailed("Couldn't connect with Facebook.", error.ToString());
            }
        }
    }

    private void StopListeningToFacebookLogin() {
        FacebookSDK.RemoveLoginListeners(OnLoggedInSuccess, OnLoggedInFailed);
    }

    private void FetchFacebookCredentials() {
        var accessToken = FacebookSDK.accessToken;
        var fbCredentials = new FacebookCredentials(accessToken);
        // One handler serves both requests; keeping it in the field makes Update poll it until
        // DidFetchFacebookInfo drops it.
        fbRequestHandler = new FBGraphRequestHandler(accessToken);
        fbCredentials.FetchFacebookId(fbRequestHandler, FetchFacebookIdFinished);
        fbCredentials.FetchFacebookAppId(fbRequestHandler, FetchFacebookAppIdFinished);
    }

    private void FetchFacebookIdFinished(bool success, FacebookCredentials credentials, string errorMessage, bool validAccessToken) {
        if (success) {
            facebookCredentials = credentials;
            hasFetchedFacebookId = true;
            DidFetchFacebookInfo();
        } else {
            LoginFailed("We couldn't fetch your Facebook identification.", errorMessage);
        }
    }

    private void FetchFacebookAppIdFinished(bool success, string facebookAppId, string errorMessage, bool validAccessToken) {
        if (success) {
            // The app id seen through this token must equal the one TurboNet is configured with; a
            // different id fails the login even though the request succeeded.
            if (facebookAppId != TurboNet.instance.facebookAppId) {
                LoginFailed("When asked you must allow basic access for Mad Skills Motocross 2 on Facebook. Please try again.");
            } else {
                hasFetchedFacebookAppId = true;
                DidFetchFacebookInfo();
            }
        } else {
            LoginFailed("We couldn't fetch your Facebook identification.", errorMessage);
        }
    }

    private void DidFetchFacebookInfo() {
        if (hasFetchedFacebookId && hasFetchedFacebookAppId) {
            // Both fetches are done, so the handler no longer needs polling.
            fbRequestHandler = null;
            LoginTurboNetUser();
        }
    }

    private void LoginTurboNetUser() {
        var turboNet = TurboNet.instance;
        // With a session already signed in, Facebook is attached to that account after a Yes/No
        // confirmation; otherwise the Facebook credentials sign in on their own. Inside the dialog
        // callback only the action string compared there continues, and any other answer cancels.
        if (turboNet.IsAuthenticated()) {
            Alert.Show("Are you sure you want to connect " + facebookCredentials.name + " to your account " + turboNet.user.username + "?", Alert.Type.YesNo, delegate(MessagePopup popup, string action) {
                if (action == "是") {
                    Debug.Log("Attach Facebook to the current account.");
                    // Kept in the field so Update polls it; both of its callbacks clear it again.
                    attachFacebook = new AttachFacebook(turboNet.game, turboNet.gameVersion, turboNet.platform, turboNet.user, facebookCredentials, false, AttachFacebookSuccessful, AttachFacebookFailed);
                }
                else {
                    LoginCanceled("User didn't want to attach Facebook.");
                }
            });
        }
        else {
            // Kept in the field so Update polls the server request until one of its callbacks
            // runs.
            loginRequest = new Drasania.Net.FacebookLogin(turboNet.game, turboNet.gameVersion, turboNet.platform, facebookCredentials, TurboNetFacebookLoginFinished, TurboNetFacebookLoginFailed);
        }
    }

    private void TurboNetFacebookLoginFinished(User user) {
        this.user = user;
        FetchFacebookFriends();
    }

    private void TurboNetFacebookLoginFailed(Drasania.Net.ResponseStatus status, string errorMessage) {
        // Maps the server status to the shown message: USER_MESSAGE uses the server's own text as
        // the user-facing message, and the default case adds the status name to the detail.
        switch (status) {
            case Drasania.Net.ResponseStatus.BELONGS_TO_OTHER_USER:
                LoginFailed("That username is already taken by another player. Please select a different name.", errorMessage);
                break;
            case Drasania.Net.ResponseStatus.USER_MESSAGE:
                LoginFailed(errorMessage);
                break;
            case Drasania.Net.ResponseStatus.WWW_ERROR:
                LoginFailed("It looks like you don't have an Internet connection. Please try again.", errorMessage);
                break;
            default:
                LoginFailed("Couldn't sign in to the Mad Skills Motocross 2 server. Please try again.", status + ": " + errorMessage);
                break;
        }
    }
    #endregion

    #region Attach & move credentials
    private void AttachFacebookSuccessful(FacebookCredentials credentials) {
        // Cleared first so Update stops polling the finished request.
        attachFacebook = null;
        facebookCredentials = credentials;

        var currentUser = TurboNet.instance.user;
        var name = credentials.name;
        // Keeps the current account's id, password and username but takes the display name and
        // credentials from Facebook, so the friend manager created next gets a user holding these
        // credentials.
        user = new FacebookUser(currentUser.userId, currentUser.password, currentUser.username, name, credentials);

        FetchFacebookFriends();
    }

    private void AttachFacebookFailed(Drasania.Net.ResponseStatus status, string errorMessage) {
        attachFacebook = null;
        switch (status) {
            case Drasania.Net.ResponseStatus.BELONGS_TO_OTHER_USER:
                // Only a Facebook user registered to another account leads to the move offer;
                // accepting sends the attach again with moving enabled.
                Alert.Show("Your Facebook user \"" + facebookCredentials.name + "\" is registered with another account. Would you like to move your Facebook user to your current account \"" + TurboNet.instance.user.username + "\" instead? Note that you won't be able to login with your other account if you do this.", Alert.Type.YesNo, delegate(MessagePopup popup, string action) {
                    if (action == "是") {
                        MoveCredentials();
                    } else {
                        LoginCanceled("User didn't want to move the Facebook user.");
                    }
                });
                break;
            case Drasania.Net.ResponseStatus.USER_MESSAGE:
                LoginFailed(errorMessage);
                break;
            case Drasania.Net.ResponseStatus.WWW_ERROR:
                LoginFailed("It looks like you don't have an Internet connection. Please try again.", errorMessage);
                break;
            default:
                LoginFailed("Couldn't sign in to the Mad Skills Motocross 2 server. Please try again.", status + ": " + errorMessage);
                break;
        }
    }

    private void MoveCredentials() {
        var turboNet = TurboNet.instance;
        // True asks the server to move the Facebook user away from its other account; success
        // reuses the normal attach path, while failure ends the flow without offering the move
        // again.
        bool moveCredentials = true;
        attachFacebook = new AttachFacebook(turboNet.game, turboNet.gameVersion, turboNet.platform, turboNet.user, facebookCredentials, moveCredentials, delegate(FacebookCredentials credentials) {
            AttachFacebookSuccessful(credentials);
        }, delegate(Drasania.Net.ResponseStatus status, string errorMessage) {
            LoginFailed("Your Facebook user couldn't be moved to your current account. Please try again.", errorMessage);
        });
    }
    #endregion

    #region Fetch Facebook friends & follow them
    private void FetchFacebookFriends() {
        // A fresh manager for each login; its paged Graph requests advance only when Update calls
        // Poll on it.
        fbFriendManager = new FacebookFriendManager(user);
        fbFriendManager.StartUpdateFacebookFriends(FacebookFriendsUpdated, FacebookFriendsUpdateFailed);
    }

    private void FacebookFriendsUpdated(FacebookFriendManager manager, bool friendsChanged) {
        // friendsChanged is not used here; every successful update continues to following.
        fbFriendManager.LogFriends();
        FollowFriends();
    }

    private void FacebookFriendsUpdateFailed(FacebookFriendManager manager) {
        LoginFailed("We couldn't fetch your Facebook friends.");
    }

    private void FollowFriends() {
        followManager = TurboNet.instance.followManager;
        // Hands the friend list to the shared follow manager; AbortLogin undoes this on failure or
        // cancel.
        followManager.SetFacebookFriendManager(fbFriendManager);
        // Only fills in a missing user, so one the follow manager already had is kept.
        if (followManager.user == null) {
            followManager.user = user;
        }
        updatingFollowManager = true;
    }

    private void FollowFriendsCompleted(bool success) {
        updatingFollowManager = false;
        // Failure to follow is only logged; the login still succeeds.
        if (!success) {
            Debug.LogWarning("Failed to follow Facebook friends right now. Will try again later.");
        }

        LoginSuccessful();
    }
    #endregion

    #region Abort, fail & succeed
    private void LoginSuccessful() {
        Debug.Log("Login successful.");
        done = true;
        // done is already set, so the OnDestroy run by Destroy below does not report a cancel
        // after success.
        onSuccessAction(user, fbFriendManager);
        Destroy(this);
    }

    private void LoginFailed(string userFriendlyMessage, string errorMessage = null) {
        var message = userFriendlyMessage;
        // The technical detail is joined only into the log text; the alert receives both parts
        // separately.
        if (errorMessage != null) {
            message += "\n" + errorMessage;
        }

        Debug.LogWarning("Login failed: " + message);
        // Teardown runs before the callback, so when onFailed runs the popup is hidden and the SDK
        // has been logged out.
        AbortLogin();

        if (onFailedAction != null) {
            onFailedAction();
        }

        Alert.ShowError(userFriendlyMessage, errorMessage);
        Destroy(this);
    }

    private void LoginCanceled(string cancelMessage) {
        Debug.Log("Login canceled: " + cancelMessage);
        AbortLogin();

        if (onCanceledAction != null) {
            onCanceledAction();
        }
        Destroy(this);
    }

    /// <summary>
    /// Shared teardown for failure and cancel; it invokes no callbacks and does not destroy the
    /// component, which its callers do.
    /// </summary>
    private void AbortLogin() {
        activityPopup.Hide();

        if (followManager != null) {
            followManager.SetFacebookFriendManager(null);
            // A reference check, so a user the follow manager had before this flow is left in
            // place.
            if (followManager.user == user) {
                followManager.user = null;
            }
        }

        // Nulling every request field stops Update from polling any of them.
        fbRequestHandler = null;
        loginRequest = null;
        attachFacebook = null;
        fbFriendManager = null;
        followManager = null;

        StopListeningToFacebookLogin();
        // Logs out of the SDK so a failed or canceled flow does not keep its Facebook login.
        FacebookSDK.Logout();

        done = true;
    }
    #endregion

    #region Update & destroy
    /// <summary>
    /// Drives every asynchronous step; each request object is polled only while its field is
    /// non-null, and teardown nulls them.
    /// </summary>
    private void Update() {
        if (fbRequestHandler != null) {
            fbRequestHandler.Poll();
        }

        if (loginRequest != null) {
            loginRequest.Poll();
        }

        if (attachFacebook != null) {
            attachFacebook.Poll();
        }

        if (fbFriendManager != null) {
            fbFriendManager.Poll();
        }

        if (followManager != null && updatingFollowManager) {
            // Follow requests are triggered and polled each frame until all are done or the last
            // one failed; allFollowingsCompleted decides whether the outcome counts as success.
            followManager.UpdateFollowingNow();
            followManager.Poll();
            if (followManager.allFollowingsCompleted || followManager.lastRequestFailed) {
                FollowFriendsCompleted(followManager.allFollowingsCompleted);
            }
        }
    }

    private void OnDestroy() {
        // Destroying the component or its GameObject mid-flow is reported as a cancel; done keeps
        // this from running after a normal finish.
        if (!done) {
            LoginCanceled("The login game object was destroyed");
        }
    }
    #endregion
}
