/*
 * PreviewTrack stashes the menus and loads the preview scene. In the loader's callback it finds or
 * creates a TrackPreview and calls Show, which builds the track from the environment's JSON and
 * pushes the preview menu. SetSignType only records the sign type for other code to read.
 */
using UnityEngine;

// The track preview scene: shows a track without a race, with the sign type the preview menu picked.
public class TrackPreview : MonoBehaviour
{
    public const string previewScene = "TrackPreview";

    [SerializeField]
    private TrackLayer trackLayerPrefab;

    public Annotations.AnnotationType signType { get; private set; }
    public TrackMesh track { get; private set; }

    public static void PreviewTrack(TrackDescriptor trackDesc, GameSystem.GameMode gameMode)
    {
        MonoSingleton<MenuSystem>.instance.Stash();
        var arguments = new SceneLoader.Arguments { loadingText = trackDesc.name, gameMode = gameMode };
        SceneLoader.Load(previewScene, () => {
            TrackPreview preview = FindObjectOfType<TrackPreview>();
            if (preview == null) {
                preview = new GameObject("TrackPreview").AddComponent<TrackPreview>();
            }
            preview.Show(trackDesc, gameMode);
        }, null, arguments);
    }

    public void Show(TrackDescriptor trackDesc, GameSystem.GameMode gameMode)
    {
        var environmentInfo = new MutableDictionary(Paths.AppContentDataPath + "/Environments/" + trackDesc.environment + ".json");
        TrackLayer layer = Instantiate(trackLayerPrefab) as TrackLayer;
        // The track name's hash is the last argument, so the same name gives the same value within
        // one run of the program.
        track = layer.CreateTrack(environmentInfo, trackDesc, gameMode, trackDesc.name.GetHashCode());
        MonoSingleton<MenuSystem>.instance.Push("PreviewTrack");
    }

    public void SetSignType(Annotations.AnnotationType type)
    {
        signType = type;
    }
}
