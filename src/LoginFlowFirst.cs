/*
 * Presents the first login choice. Each button handler pops this popup before calling its matching
 * callback, so anything the callback pushes lands on top of the stack. The vendor button calls
 * onClickGooglePlay. Back input and DoBack both take the cancel path.
 */
using System;
using UnityEngine;

public class LoginFlowFirst : Popup
{
    public Action onClickFacebook;
    public Action onClickTwitter;
    public Action onClickGameCenter;
    public Action onClickGooglePlay;
    public Action onClickGameCircle;
    public Action onClickCancel;
    [SerializeField] private UnityEngine.GameObject buttonVendorSpecific;
    [SerializeField] private UISprite buttonIconVendorSpecific;
    [SerializeField] private UILabel buttonLabelVendorSpecific;

    protected override void Start()
    {
        // Label and icon are set before base.Start.
        buttonLabelVendorSpecific.text = "Google Play";
        buttonIconVendorSpecific.spriteName = "google";

        base.Start();
    }

    private void OnClickFacebook()
    {
        MonoSingleton<PopupSystem>.instance.Pop();

        if ( onClickFacebook != null )
        {
            onClickFacebook();
        }
    }

    private void OnClickTwitter()
    {
        MonoSingleton<PopupSystem>.instance.Pop();

        if ( onClickTwitter != null )
        {
            onClickTwitter();
        }
    }

    private void OnClickVendorSpecific()
    {
        MonoSingleton<PopupSystem>.instance.Pop();
        if( onClickGooglePlay != null )
        {
            onClickGooglePlay();
        }
    }

    private void OnClickCancel()
    {
        MonoSingleton<PopupSystem>.instance.Pop();

        if ( onClickCancel != null )
        {
            onClickCancel();
        }
    }

    protected override void OnClickBack()
    {
        // Back input goes through cancel, so the caller receives onClickCancel however the popup
        // is dismissed.
        OnClickCancel();
    }

    protected override void DoBack()
    {
        OnClickCancel();
    }
}
