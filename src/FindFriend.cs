/*
 * Drives a username search popup. OnClickSearch validates the typed name, asks the server for that
 * user, and then asks whether the signed-in player follows them; the popup switches between its
 * working, result and error nodes as the replies arrive. From a result the player can follow or
 * unfollow through OnClickFollow, which keeps isFollowed and the button label in step, or open the
 * user's profile. Update polls the current network client and the avatar manager every frame, and
 * plays a one-time grow animation of the background after the first search. On close, onClickClose
 * learns whether any follow state changed.
 */
using System;
using System.Linq;
using Drasania.Net;
using static Drasania.Net.Client;
using UnityEngine;

public class FindFriend : Popup
{
    /// <summary>
    /// Selects which result area is visible. None hides all three, and ShowNode never touches the
    /// search node.
    /// </summary>
    private enum Node
    {
        None, Working, Friend, Error
    }

    /// <summary>
    /// Receives true if a follow or unfollow succeeded while this popup was open, so the caller can
    /// refresh what depends on followings.
    /// </summary>
    public Action<bool> onClickClose;

    [SerializeField] private UIInput inputField;
    [SerializeField] private GameObject searchNode;
    [SerializeField] private GameObject workingNode;
    [SerializeField] private GameObject friendNode;
    [SerializeField] private GameObject errorNode;
    [SerializeField] private UILabel errorLabel;
    [SerializeField] private UISprite bgSprite;
    [SerializeField] private UIButton followButton;
    [SerializeField] private UILabel followButtonLabel;
    [SerializeField] private UILabel usernameLabel;
    [SerializeField] private UISprite imageSprite;
    [SerializeField] private GameObject followSpinner;
    [SerializeField] private GameObject imageSpinner;
    [SerializeField] private UIPanel workingPanel;
    [SerializeField] private MenuButton profileButton;

    /// <summary>
    /// A new client is created on every search and every follow click. Update polls only the client
    /// held here.
    /// </summary>
    private AuthenticatedClient client;
    /// <summary>
    /// The background height as laid out, captured in Awake before shrinking. It is the target of
    /// the grow animation.
    /// </summary>
    private int fullHeight;
    private int smallHeight = 250;
    private bool isAnimatingBackground;
    /// <summary>
    /// Animation progress from 0 to 1. It is never reset, so the grow plays only once.
    /// </summary>
    private float tAnim;
    private bool isFirstSearch = true;

    private bool isFollowed;
    private string userId;
    /// <summary>
    /// Set only after a confirmed follow or unfollow, and reported through onClickClose.
    /// </summary>
    private bool didModifyFollowings = false;

    private AvatarManager avatarManager = new AvatarManager();

    private void Awake()
    {
        // Caps typing at the same maximum length that ValidateString enforces.
        inputField.characterLimit = maxLength;
        inputField.label.color = Color.white;

        // Hide all nodes
        ShowNode( Node.None );

        // Shrink the background at first
        fullHeight = bgSprite.height;
        bgSprite.height = smallHeight;
    }

    /// <summary>
    /// At most one of the three nodes is active after this call.
    /// </summary>
    private void ShowNode( Node node )
    {
        workingNode.SetActive( node == Node.Working );
        friendNode.SetActive( node == Node.Friend );
        errorNode.SetActive( node == Node.Error );
    }

    private void OnClickCancel()
    {
        // DoBack closes the popup first; only then does the callback receive the modification
        // flag.
        DoBack();

        if ( onClickClose != null )
        {
            onClickClose( didModifyFollowings );
        }
    }

    private void OnClickSearch()
    {
        // Surrounding spaces are dropped before validation, so " bob " searches for "bob".
        string username = inputField.value.Trim();
        if ( !ValidateString(username, validUsernamesChars) )
        {
            Alert.Show( "Invalid username", String.Format( "Enter a username between {0}-{1} characters long that only includes the letters a-z, numbers, dashes, and underscores.", minLength, maxLength ), Alert.Type.Ok, null );
            return;
        }

        // Only the first search starts the background grow; later searches keep the expanded
        // layout.
        if ( isFirstSearch )
        {
            isAnimatingBackground = true;
        }

        ShowNode( Node.Working );
        // Cleared so the previous result's follow state is not carried into this search.
        isFollowed = false;

        client = TurboNet.instance.InstantiateAuthenticatedClient();

        // Two requests are chained: the user lookup, then on success a following check for that
        // user's id. A failure at either step shows the server's message in the error node.
        client.GetUserWithUsername( username, userdata =>
        {
            // The avatar load starts at once and runs alongside the following check.
            GetPicture( userdata );
            client.IsFollowing( following =>
            {
                ShowNode( Node.Friend );

                usernameLabel.text = userdata.username;
                profileButton.SetArgument( 0, userdata.userId );
                // Hides the follow button when the found user is the signed-in player.
                followButton.gameObject.SetActive( isFollowed || PublicProfile.GetMe().userId != userdata.userId );
                followSpinner.SetActive( false );

                // The check was made for one id only, so the first entry holds the answer for this
                // user.
                isFollowed = following.First().Value;
                followButtonLabel.text = isFollowed ? "Unfollow" : "Follow";

                // Stored for OnClickFollow, which always acts on the user shown last.
                userId = userdata.userId;
            },
            (status, msg) =>
            {
                ShowNode( Node.Error );
                errorLabel.text = msg;
            },
            new string[] { userdata.userId } );
        },
        (status, msg) =>
        {
            ShowNode( Node.Error );
            errorLabel.text = msg;
        });

        isFirstSearch = false;
    }

    private void OnClickFollow()
    {
        // The spinner replaces the button while the request is in flight, so it cannot be pressed
        // twice. Every reply path, success or failure, brings the button back.
        followSpinner.SetActive( true );
        followButton.gameObject.SetActive( false );
        client = TurboNet.instance.InstantiateAuthenticatedClient();

        if ( isFollowed )
        {
            client.SetUnfollowed( userId, () =>
            {
                isFollowed = false;
                followButtonLabel.text = "Follow";
                followSpinner.SetActive( false );
                followButton.gameObject.SetActive( true );
                didModifyFollowings = true;
            },
            (status, msg) =>
            {
                Alert.ShowError( "Failed", msg, Alert.Type.Ok, null );
                followSpinner.SetActive( false );
                followButton.gameObject.SetActive( true );
            });
        }
        else
        {
            client.SetFollowing( processedUsers =>
            {
                // SetFollowing reports the users it actually processed. If userId is not among
                // them, the state and label are left unchanged.
                if ( processedUsers.Any( pu => pu.userId == userId ) )
                {
                    // Successfully followed!
                    isFollowed = true;
                    followButtonLabel.text = "Unfollow";
                    followSpinner.SetActive( false );
                    followButton.gameObject.SetActive( true );
                    didModifyFollowings = true;
                }
                else
                {
                    // This user is already followed
                    followSpinner.SetActive( false );
                    followButton.gameObject.SetActive( true );
                }
            },
            (status, msg) =>
            {
                Alert.ShowError( "Failed", msg, Alert.Type.Ok, null );
                followSpinner.SetActive( false );
                followButton.gameObject.SetActive( true );
            },
            new string[] { userId } );
        }
    }

    private void OnClickProfile( MenuButton.ClickEvent e )
    {
        // The profile button gets the found user's id as argument 0 when a result is shown; with
        // no argument nothing opens.
        if ( e.arguments.Count > 0 )
        {
            PlayerProfilePopup.Show( e.arguments[0] );
        }
    }

    private void GetPicture( UserData userData )
    {
        // Shows the spinner and hides the placeholder sprite until the avatar arrives. The
        // callback depends on avatarManager being polled in Update.
        imageSpinner.SetActive( true );
        imageSprite.enabled = false;

        Profile profile = new Profile( userData );
        avatarManager.GetAvatar( profile, avatar =>
        {
            SetPicture( avatar.texture );
            imageSpinner.SetActive( false );
        } );
    }

    private void SetPicture( Texture2D texture )
    {
        int width = 90;
        int height = 90;
        int depth = 0;
        Material material = null;
        UITexture uiTexture = imageSprite.GetComponent<UITexture>();
        // A null texture shows the sprite and disables any texture overlay. A real texture is
        // drawn by a UITexture on the same object, with the sprite hidden.
        if (texture == null)
        {
            // HIDE the avatar picture and SHOW the question mark when there is no texture
            if (uiTexture != null)
            {
                uiTexture.enabled = false;
            }
            imageSprite.enabled = true;
        }
        else
        {
            // SHOW the avatar picture and HIDE the question mark
            imageSprite.enabled = false;

            width = imageSprite.width;
            height = imageSprite.height;
            material = imageSprite.material;
            depth = imageSprite.depth;
            if (uiTexture == null)
            {
                // Created only on first use, copying the sprite's size and depth so the picture
                // covers the same spot at the same draw order. Later calls reuse it.
                uiTexture = imageSprite.gameObject.AddComponent<UITexture>();
                uiTexture.width = width;
                uiTexture.height = height;
                // The material is copied so that setting mainTexture below changes only this
                // overlay, not the sprite's material.
                uiTexture.material = new Material(material);
                uiTexture.depth = depth;
            }

            uiTexture.material.mainTexture = texture;
            uiTexture.enabled = true;
        }
    }

    protected override void Update()
    {
        if ( client != null )
        {
            client.Poll();
        }

        if ( avatarManager != null )
        {
            avatarManager.Poll();
        }

        if ( isAnimatingBackground )
        {
            // Advancing by four times the frame time makes the grow last about a quarter of a
            // second.
            tAnim += Time.deltaTime * 4;

            // Clamped to exactly 1 so the final frame lands on the full height, after which
            // animation stops.
            if ( tAnim >= 1 )
            {
                tAnim = 1;
                isAnimatingBackground = false;
            }

            // Example: halfway through (tAnim 0.5), the height is midway between 250 and
            // fullHeight. The working panel's clip offset is half its clip height and reaches zero
            // at the end.
            bgSprite.height = (int)Mathf.Lerp( smallHeight, fullHeight, tAnim );
            workingPanel.clipOffset = new Vector2( 0, workingPanel.baseClipRegion.w * (1 - tAnim) );
        }

        base.Update();
    }

    /// <summary>
    /// Routes input submission through the same path as the search button.
    /// </summary>
    public void OnSubmit()
    {
        OnClickSearch();
    }

    static readonly int minLength = 3;
    static readonly int maxLength = 15;
    private static readonly string validUsernamesChars = "abcdefghijklmnopqrstuvwxyz-_0123456789";

    /// <summary>
    /// Accepts 3 to 15 characters drawn only from validChars, ignoring case. Trimming every valid
    /// character from the front of the lowercased string leaves an empty result only when all
    /// characters are valid. For example, "Ab_9" becomes "" and is accepted, while "ab cd" stops at
    /// the space, leaves " cd" and is rejected. Null is rejected.
    /// </summary>
    public static bool ValidateString(string s, string validChars)
    {
        if (s == null || s.Length < minLength || s.Length > maxLength)
        {
            return false;
        }

        return String.IsNullOrEmpty(s.ToLower().TrimStart(validChars.ToCharArray()));
    }

    private bool isValid( string username )
    {
        if ( username.Length < minLength )
        {
            inputField.label.color = Color.red;
            return false;
        }

        if ( username.Length > maxLength )
        {
            inputField.label.color = Color.red;
            return false;
        }

        if ( !ValidateString(username, validUsernamesChars) )
        {
            inputField.label.color = Color.red;
            return false;
        }

        return true;
    }
}
