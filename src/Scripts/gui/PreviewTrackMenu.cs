/*
 * Lets the player pick which annotation type (Green, Blue or Red) the track preview places, using
 * three square buttons. The chosen type's button shows the highlight sprite and the other two show
 * the normal sprite. Start finds the scene's TrackPreview and selects Green before running the
 * base start. Going back loads the menu scene and pops the menu system's stash once loading
 * completes.
 */
using UnityEngine;
using Drasania.Net;

public class PreviewTrackMenu : Menu
{
    [SerializeField] private UIImageButton greenButton;
    [SerializeField] private UIImageButton blueButton;
    [SerializeField] private UIImageButton redButton;
    
    TrackPreview preview;
    
    UIPanel panel;
    
    protected override void Start() 
    {
        // ChangeSignType calls straight into this preview, so a TrackPreview must already be in
        // the scene before Start runs.
        preview = GameObject.FindObjectOfType<TrackPreview>();
        panel = GetComponent<UIPanel>();
        ChangeSignType(Annotations.AnnotationType.Green);

        base.Start();
    }
    
    private void ChangeSignType(Annotations.AnnotationType type)
    {
        preview.SetSignType(type);
        
        string normal = "btn_square_01";
        string highlight = "btn_squareYellow_01";
        // Normal and hover sprites are both set so hovering never shows the old look. Each button
        // is compared against its own type, so at most one of the three is highlighted.
        greenButton.normalSprite = greenButton.hoverSprite = (type == Annotations.AnnotationType.Green) ? highlight : normal;
        blueButton.normalSprite = blueButton.hoverSprite = (type == Annotations.AnnotationType.Blue) ? highlight : normal;
        redButton.normalSprite = redButton.hoverSprite = (type == Annotations.AnnotationType.Red) ? highlight : normal;
        
        ForceUpdateButtonImage(greenButton);
        ForceUpdateButtonImage(blueButton);
        ForceUpdateButtonImage(redButton);
    }
    
    /// <summary>
    /// Turns isEnabled off and back on, leaving its final value unchanged. The toggle is what is
    /// relied on to make the button show the sprite names just assigned.
    /// </summary>
    private void ForceUpdateButtonImage(UIImageButton button) {
        bool wasEnabled = button.isEnabled;
        button.isEnabled = !wasEnabled;
        button.isEnabled = wasEnabled;
    }
    
    void OnClickSelect()
    {
        ChangeSignType(Annotations.AnnotationType.Green);
    }
    
    void OnClickAdd()
    {
        ChangeSignType(Annotations.AnnotationType.Blue);
    }
    
    void OnClickRemove()
    {
        ChangeSignType(Annotations.AnnotationType.Red);
    }

    protected override void OnClickBack() 
    {
        DoBack();
    }

    protected override void DoBack() 
    {
         // StashPop runs inside the load callback, so the stashed menu state is restored only
         // after the menu scene has loaded.
         SceneLoader.Load(Scenes.menuScene, () =>
            { 
                 MonoSingleton<MenuSystem>.instance.StashPop();
            }, null, null);
    }
}
