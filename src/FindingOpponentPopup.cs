/*
 * Shows progress while an opponent is sought, and is driven from outside. Show creates and pushes
 * it. SetSuccess fills in the opponent's name and avatar, SetFailure stores a retry action, and
 * SetRetryCount labels the attempt. The Animator bools Loading and Success select what is
 * displayed. Back input is ignored, so the popup closes through Hide.
 */
using System;
using UnityEngine;

public class FindingOpponentPopup : Popup
{
    private Animator animator;
    public UILabel nameLabel;
    [SerializeField] private UILabel retryLabel;
    public UITexture profilePicture;
    private Action onRetry;

    private AvatarManager avatarManager = new AvatarManager();

    protected override void Start()
    {
        base.Start();

        // Grab the first animator we can find.
        animator = GetComponent<Animator>();
    }

    public static FindingOpponentPopup Show()
    {
        PopupSystem popupSystem = MonoSingleton<PopupSystem>.instance;
        FindingOpponentPopup popup = popupSystem.CreatePopup<FindingOpponentPopup>( "FindingOpponent" );
        popupSystem.Push( popup );

        return popup;
    }

    void OnClickRetry()
    {
        // Returns the animator to loading before running onRetry, which SetFailure must have
        // supplied first.
        animator.SetBool( "Loading", true );
        onRetry();
    }

    void OnClickCancel()
    {
        Hide();
    }

    public void SetSuccess( Profile profile )
    {
        animator.SetBool( "Loading", false );
        animator.SetBool( "Success", true );
        nameLabel.text = profile.name;

        // The avatar callback arrives through avatarManager.Poll in Update. A null texture leaves
        // the current picture in place.
        avatarManager.GetAvatar( profile, avatar =>
        {
            if ( avatar.texture != null )
            {
                profilePicture.mainTexture = avatar.texture;
            }
        } );
    }

    public void SetFailure( Action onRetry )
    {
        this.onRetry = onRetry;
        animator.SetBool( "Loading", false );
        animator.SetBool( "Success", false );
    }

    public void SetRetryCount( int count )
    {
        // A count of 0 clears the label; 2 shows "Retry 2".
        if ( count == 0 )
        {
            retryLabel.text = string.Empty;
        }
        else
        {
            retryLabel.text = "Retry " + count;
        }
    }

    public void Hide()
    {
        MonoSingleton<PopupSystem>.instance.Pop();
    }

    protected override void DoBack()
    {
        // Do nothing
    }

    protected override void OnClickBack()
    {
        // Do nothing
    }

    protected override void Update()
    {
        base.Update();
        avatarManager.Poll();
    }
}
