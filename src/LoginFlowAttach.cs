/*
 * Lets a player link Facebook, Twitter or Google Play, and offers like and follow actions for
 * linked social accounts. On a successful login, the user is connected, the public profile is
 * copied from it, and GiveBonusRockets runs if that provider's bonus has not been granted.
 * GiveBonusRockets forces a synchronization first. Once it completes, it grants five free rockets
 * for every linked account whose bonus flag is still unset. Update polls that synchronization each
 * frame and disables the button of any provider already logged in.
 */
using System;
using System.Collections.Generic;
using Drasania.Net;
using UnityEngine;

public class LoginFlowAttach : Popup
{
    public Action onClickDone;

    [SerializeField] private UIButton facebookButton;
    [SerializeField] private UIButton facebookLikeButton;
    [SerializeField] private UIButton twitterButton;
    [SerializeField] private UIButton twitterFollowButton;
    [SerializeField] private UIButton vendorSpecificButton;
    [SerializeField] private UISprite vendorSpecificButtonIcon;

    private SharedActivityPopup activityPopup = new SharedActivityPopup();
    private ForcedSynchronization forcedSync;
    private string openedFromMenu = "unknown";

    private void Awake()
    {
        deactivateOnPushOut = false;

        // The vendor button's label and icon are set here in code.
        vendorSpecificButton.GetComponentInChildren<UILabel>().text = "Google Play";
        vendorSpecificButtonIcon.spriteName = "google";

        ShowOrHideSocialLikeButtons();
    }

    private void ShowOrHideSocialLikeButtons()
    {
        User user = TurboNet.instance.user;

        // Each button appears only if its preference says the action has not been taken and the
        // user is logged into that network.
        facebookLikeButton.gameObject.SetActive( !GamePrefs.isFacebookLiked && user.IsLoggedIn<FacebookCredentials>() );
        twitterFollowButton.gameObject.SetActive( !GamePrefs.isTwitterFollowed && user.IsLoggedIn<TwitterCredentials>() );
    }

    public void Init(string openedFromMenu)
    {
        this.openedFromMenu = openedFromMenu;
    }

    private void OnClickFacebook()
    {
        TrackStage( "facebook", "start" );
        FacebookLoginFlow.Login(gameObject, activityPopup,
            (user, fbFriendManager) => {
                // OnSuccess
                TurboNet tn = TurboNet.instance;
                // The friend manager is passed on only when the flow returned one. The user is
                // connected before the profile copy, so the copy reads the newly connected user.
                if ( fbFriendManager != null ) { tn.SetFacebookFriendManager( fbFriendManager, true ); }
                tn.ConnectUser( user );
                PublicProfile me = PublicProfile.GetMe();
                me.CopyFromUser( tn.user );

                // GiveBonusRockets hides the activity popup itself once syncing ends; otherwise it
                // is hidden here.
                if (!MonoSingleton<PrivateProfile>.instance.gotFacebookRockets)
                {
                    GiveBonusRockets();
                }
                else
                {
                    activityPopup.Hide();
                }

                // A new login can make the like or follow button eligible, so visibility is
                // recomputed.
                ShowOrHideSocialLikeButtons();
                TrackStage( "facebook", "success" );
            },
            () => {
                TrackStage( "facebook", "fail" );
            },
            () => {
                TrackStage( "facebook", "cancel" );
            });
    }

    private void OnClickFacebookLike()
    {
        // The liked preference is recorded when the alert is dismissed and the page opened, not
        // when a like is confirmed.
        Alert.Show("We will now direct you to our facebook page. Just tap on the thumbs up there to like us and then start the game again", Alert.Type.Ok, (popup, action) =>
        {
            Application.OpenURL("https://social.example/game-page");
            GamePrefs.isFacebookLiked = true;
            GamePrefs.Save();

            ShowOrHideSocialLikeButtons();
        });
    }

    private void OnClickTwitter()
    {
        TrackStage( "twitter", "start" );
        TwitterLoginFlow.Login(gameObject, activityPopup,
            (user, twFriendManager) => {
                // OnSuccess
                TurboNet tn = TurboNet.instance;
                Debug.Log( "OnClickTwitter: SUCCESS" );
                if ( twFriendManager != null ) { tn.SetTwitterFriendManager( twFriendManager, true ); }
                tn.ConnectUser( user );
                PublicProfile me = PublicProfile.GetMe();
                me.CopyFromUser( tn.user );

                if( !MonoSingleton<PrivateProfile>.instance.gotTwitterRockets )
                {
                    GiveBonusRockets();
                }
                else
                {
                    activityPopup.Hide();
                }

                ShowOrHideSocialLikeButtons();
                TrackStage( "twitter", "success" );
            },
            () => {
                TrackStage( "twitter", "fail" );
            },
            () => {
                TrackStage( "twitter", "cancel" );
            });
    }

    private void OnClickTwitterFollow()
    {
        // The request's outcome is not awaited; the follow preference is set right after sending.
        TwitterSDK.PerformRequest("post", "/1.1/friendships/create.json", new Dictionary<string, string> {
            { "screen_name", "example_game" },
            { "follow", "true" }
        } );

        GamePrefs.isTwitterFollowed = true;
        GamePrefs.Save();

        ShowOrHideSocialLikeButtons();
    }

    private void OnClickVendorSpecific()
    {
        TrackStage( "googleplay", "start" );
        GooglePlayLoginFlow.Login(gameObject, activityPopup,
            (user, friendManager) => {
                // OnSuccess
                TurboNet tn = TurboNet.instance;
                if ( friendManager != null ) { tn.SetGooglePlayFriendManager( friendManager, true ); }
                tn.ConnectUser( user );
                PublicProfile me = PublicProfile.GetMe();
                me.CopyFromUser( tn.user );

                if( !MonoSingleton<PrivateProfile>.instance.gotGooglePlayRockets )
                {
                    GiveBonusRockets();
                }
                else
                {
                    activityPopup.Hide();
                }

                TrackStage( "googleplay", "success" );
            },
            () => {
                TrackStage( "googleplay", "fail" );
            },
            () => {
                TrackStage( "googleplay", "cancel" );
            });
    }

    private void GiveBonusRockets()
    {
        // The grants happen only in the success callback, after the forced sync finishes. Update's
        // polling of forcedSync lets it progress.
        activityPopup.Show( "Synchronizing...", null );
        var saveToDisk = true;
        forcedSync = MonoSingleton<Synchronizer>.instance.ForceSynchronization(
            saveToDisk,
            () => {
                var pp = MonoSingleton<PrivateProfile>.instance;
                var purchases = MonoSingleton<Purchases>.instance;
                var user = MonoSingleton<TurboNet>.instance.user;

                activityPopup.Hide();

                // Each provider is checked separately, so one pass can grant several bonuses.
                // Logged into Facebook and Google Play with both flags unset gives 5 + 5 = 10
                // rockets.
                var updated = false;
                if( user.IsLoggedIn<FacebookCredentials>() )
                {
                    if( !pp.gotFacebookRockets )
                    {
                        // The flag is set and saved before rockets are added, so a later pass for
                        // this provider finds it set and grants nothing.
                        pp.gotFacebookRockets = true;
                        pp.UpdateModificationDateAndSave();

                        purchases.AddFreeRockets(5, "facebook_login");
                        purchases.Save();

                        updated = true;
                    }
                }
                if( user.IsLoggedIn<TwitterCredentials>() )
                {
                    if( !pp.gotTwitterRockets )
                    {
                        pp.gotTwitterRockets = true;
                        pp.UpdateModificationDateAndSave();

                        purchases.AddFreeRockets(5, "twitter_login");
                        purchases.Save();

                        updated = true;
                    }                    
                }
                if( user.IsLoggedIn<GameCenterCredentials>() )
                {
                    if( !pp.gotGameCenterRockets )
                    {
                        pp.gotGameCenterRockets = true;
                        pp.UpdateModificationDateAndSave();

                        purchases.AddFreeRockets(5, "game_center_login");
                        purchases.Save();

                        updated = true;
                    }
                }
                if( user.IsLoggedIn<GooglePlayCredentials>() )
                {
                    if( !pp.gotGooglePlayRockets )
                    {
                        pp.gotGooglePlayRockets = true;
                        pp.UpdateModificationDateAndSave();

                        purchases.AddFreeRockets(5, "google_play_login");
                        purchases.Save();

                        updated = true;
                    }
                }
                if ( user.IsLoggedIn<GameCircleCredentials>() )
                {
                    if ( !MonoSingleton<PrivateProfile>.instance.gotGameCircleRockets )
                    {
                        MonoSingleton<PrivateProfile>.instance.gotGameCircleRockets = true;
                        MonoSingleton<PrivateProfile>.instance.UpdateModificationDateAndSave();

                        MonoSingleton<Purchases>.instance.AddFreeRockets( 5, "gamecircle_login" );
                        MonoSingleton<Purchases>.instance.Save();

                        updated = true;
                    }
                }

                // When anything was granted and cloud sync is on, the profile and purchases are
                // uploaded; both replies are ignored.
                if( updated && DebugSettings.instance.syncWithTurboCloud )
                {
                    var client = MonoSingleton<TurboNet>.instance.InstantiateAuthenticatedClient();
                    client.SetUserData(
                        () =>{ },
                        (s, m) =>{ },
                        MonoSingleton<PrivateProfile>.instance );
                    client.SetUserData(
                        () =>{ },
                        (s, m) =>{ },
                        MonoSingleton<Purchases>.instance );
                }
            },
            (status, message) => {
                // On sync failure, the activity popup is hidden and no rockets are granted.
                activityPopup.Hide();
            } );
    }

    protected override void Update()
    {
        base.Update();

        if( forcedSync != null )
        {
            forcedSync.Poll();
        }

        User user = TurboNet.instance.user;
        if( user != null )
        {
            // Update button colors based on login status.
            facebookButton.isEnabled = !user.IsLoggedIn<FacebookCredentials>();
            twitterButton.isEnabled = !user.IsLoggedIn<TwitterCredentials>();
            vendorSpecificButton.isEnabled = !user.IsLoggedIn<GooglePlayCredentials>();
        }

    }

    private void OnClickDone()
    {
        // DoBack closes first, then onClickDone runs.
        DoBack();

        if ( onClickDone != null )
        {
            onClickDone();
        }
    }

    private void TrackStage( string loginMethod, string stage )
    {
    }
}
