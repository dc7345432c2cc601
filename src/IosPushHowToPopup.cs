/*
 * A popup whose back input and back action both close it through the base DoBack, then call
 * onClose if one is set.
 */
using System;

public class IosPushHowToPopup : Popup
{
    [NonSerialized]
    public Action onClose;

    protected override void OnClickBack()
    {
        DoBack();
    }

    protected override void DoBack()
    {
        base.DoBack();
        if( onClose != null )
        {
            onClose();
        }
    }
}
