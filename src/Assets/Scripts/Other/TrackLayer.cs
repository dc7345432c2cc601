/*
 * Builds a playable track scene from a track descriptor and an environment dictionary. The public
 * CreateTrack entry reads track data from a plain file or stream, or from an entry inside a zip
 * archive. It hands the parsed TrackData to the second CreateTrack, which creates the lighting,
 * the TrackMesh, the environment's side meshes, rocks, fences or stadium blocks and the finish
 * line, and registers the track with MadSkillsPhysics. The side meshes and fences are kept in
 * fields so SetCameraViewSize can later pass one camera to whichever of them exist. Several
 * builders reseed UnityEngine.Random first, so the same seed places the same decoration.
 */
using System.IO;
using UnityEngine;
using Drasania.Net;

public class TrackLayer : MonoBehaviour
{
    [SerializeField]
    private TrackMesh trackPrefab;
    [SerializeField]
    private TrackSideMesh trackSideFarPrefab;
    [SerializeField]
    private TrackSideMesh trackSideNearPrefab;
    [SerializeField]
    private Shader finishLineShader;

    private UIAtlas doodadAtlas;
    /// <summary>
    /// These hold the pieces built by the last CreateTrack call, and each stays null when the
    /// environment does not create it: stadium tracks set only trackSideNearSkirt, and fences exist
    /// only on mountain tracks with a GameSystem instance.
    /// </summary>
    private TrackSideMesh trackSideFar;
    private TrackSideMesh trackSideNear;
    private TrackSideMesh trackSideNearSkirt;
    private Fence nearFence;
    private Fence farFence;
    /// <summary>
    /// Each CreateTrack call overwrites this, so SetCameraViewSize only reaches the most recent
    /// track.
    /// </summary>
    private TrackMesh track;

    /// <summary>
    /// Loads TrackData for trackDesc and builds it. Jam and Challenge modes, or movie recording,
    /// read a raw track file; every other mode reads an entry from the zip at trackDesc.dataPath. A
    /// raw file that yields no track throws, but a zip holding neither entry returns null.
    /// </summary>
    public TrackMesh CreateTrack(MutableDictionary environmentInfo, TrackDescriptor trackDesc, GameSystem.GameMode gameMode, int seed, JamEvent evnt = null)
    {
        TrackMesh result = null;
        if (gameMode == GameSystem.GameMode.Jam || gameMode == GameSystem.GameMode.Challenge || DebugSettings.instance.recordMovie)
        {
            // A stream already supplied on the descriptor takes priority over opening the file;
            // either way the using block below disposes it.
            Stream stream = trackDesc.stream;
            if (stream == null)
            {
                stream = File.OpenRead(trackDesc.filename);
            }
            using (stream)
            {
                // The raw file carries no known format, so each parser is tried in turn: .trk
                // first, then .itrack.
                string[] extensions = new string[] { ".trk", ".itrack" };
                result = null;
                foreach (string ext in extensions)
                {
                    // Rewinds before each attempt because a failed parse may have consumed part of
                    // the stream.
                    stream.Seek(0, SeekOrigin.Begin);
                    try
                    {
                        TrackData data = TrackLoader.LoadStream(stream, ext);
                        if (data == null)
                        {
                            // A null result is turned into an exception so it is logged and the
                            // next extension is tried, just like a parser error.
                            throw new System.Exception("Unable to load track");
                        }
                        result = CreateTrack(environmentInfo, trackDesc, data, seed, false, evnt);
                        break;
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
                // When both formats fail, the file at trackDesc.filename is deleted before the
                // exception is thrown.
                if (result == null)
                {
                    File.Delete(trackDesc.filename);
                    throw new System.Exception("Unable to load track");
                }
            }
        }
        else
        {
            Stream stream = trackDesc.stream;
            if (stream == null)
            {
                // Here the file is a zip archive whose entries are named trackDesc.filename plus
                // an extension.
                stream = File.OpenRead(trackDesc.dataPath);
            }
            using (stream)
            {
                string[] extensions = new string[] { ".trk", ".itrack" };
                foreach (string ext in extensions)
                {
                    // Example: filename "t" gives the entry names "t.trk" and then "t.itrack".
                    string entryName = trackDesc.filename + ext;
                    stream.Seek(0, SeekOrigin.Begin);
                    // The stream is rewound before each lookup so the position left by the
                    // previous one does not matter. A size of zero or less means the entry is
                    // absent or empty, and the next extension is tried.
                    int size = (int)ZipUtil.GetFileSize(entryName, stream, true);
                    if (size <= 0)
                    {
                        continue;
                    }
                    // The entry is unpacked into a memory buffer sized from the reported length,
                    // then rewound so TrackLoader reads it from its first byte.
                    using (MemoryStream unpacked = new MemoryStream(size))
                    {
                        ZipUtil.UnpackFile(entryName, stream, unpacked, false);
                        unpacked.Seek(0, SeekOrigin.Begin);
                        TrackData data = TrackLoader.LoadStream(unpacked, ext);
                        result = CreateTrack(environmentInfo, trackDesc, data, seed, false, evnt);
                    }
                    // Only the first entry found is used; a load error there is not caught and
                    // propagates to the caller.
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Builds every scene object for already parsed data. endlessMode is passed on to
    /// TrackMesh.LoadFile, and evnt only reaches the sponsor billboards.
    /// </summary>
    public TrackMesh CreateTrack(MutableDictionary environmentInfo, TrackDescriptor trackDesc, TrackData data, int seed, bool endlessMode = false, JamEvent evnt = null)
    {
        // Lighting is set up first so the track mesh can be handed the TrackLight right after it
        // loads.
        TrackLight light = SetupLighting(environmentInfo);
        // A non-positive lap count is replaced and written back to trackDesc, using the .trk
        // data's own lap count if it has one and otherwise 1. Example: laps 0 with data that is
        // not TrkTrackData ends as 1.
        if (trackDesc.laps <= 0)
        {
            if (data is TrkTrackData)
            {
                trackDesc.laps = (data as TrkTrackData).laps;
            }
            if (trackDesc.laps <= 0)
            {
                trackDesc.laps = 1;
            }
        }

        track = Instantiate(trackPrefab) as TrackMesh;
        // The track is parented under this layer. LoadFile builds its geometry, which the side,
        // rock and fence builders below read, so it must run first.
        track.transform.parent = transform;
        track.LoadFile(environmentInfo, data, trackDesc.laps, endlessMode);
        track.SetupLighting(light);

        // The environment name picks the decoration. "stadium" gets a skirt and blocks; any other
        // name loads the atlas at "Atlases/" plus that name for side meshes, with rocks and fences
        // for some names.
        string environment = (string)environmentInfo["environment"];
        if (environment == "stadium")
        {
            CreateStadiumTrackSides(environmentInfo, seed, track);
        }
        else
        {
            UIAtlas atlas = GameResources.LoadAtlas("Atlases/" + environment);
            CreateTrackSides(environmentInfo, atlas, seed, track);
            // Fences are built only for "mountain" and only when a GameSystem singleton exists.
            if (MonoSingleton<GameSystem>.hasInstance && environment == "mountain")
            {
                CreateFences(environmentInfo, atlas, seed, track);
            }
            // A billboard failure is logged and does not stop the track from being built.
            try
            {
                SponsorBillboard.CreateBillboards(track, evnt);
            }
            catch (System.Exception e)
            {
                Debug.LogError(e);
            }
        }

        // The finish line lives on its own new GameObject, which is not parented to this layer.
        GameObject lapLines = new GameObject("Lap Lines");
        FinishLine finishLine = lapLines.AddComponent<FinishLine>();
        finishLine.Init(environmentInfo, finishLineShader, track);
        // Registers the finished track with the physics system before returning it.
        MadSkillsPhysics.AddTrack(track);
        return track;
    }

    /// <summary>
    /// Instantiates the TrackLight prefab named by environmentInfo["light"] and applies its ambient
    /// colour to the global RenderSettings, so the last track built decides the scene's ambient
    /// light.
    /// </summary>
    private TrackLight SetupLighting(MutableDictionary environmentInfo)
    {
        string lightPath = (string)environmentInfo["light"];
        Object lightPrefab = GameResources.Load(lightPath, typeof(TrackLight));
        TrackLight light = Instantiate(lightPrefab) as TrackLight;
        RenderSettings.ambientLight = light.ambientLight;
        return light;
    }

    /// <summary>
    /// Hands one camera to every piece built so far. Each piece is checked with Unity's implicit
    /// bool because some pieces exist only for some environments.
    /// </summary>
    public void SetCameraViewSize(Camera camera)
    {
        if (track)
        {
            track.camera = camera;
        }
        if (trackSideFar)
        {
            trackSideFar.SetCameraViewSize(camera);
        }
        if (trackSideNear)
        {
            trackSideNear.SetCameraViewSize(camera);
        }
        if (trackSideNearSkirt)
        {
            trackSideNearSkirt.SetCameraViewSize(camera);
        }
        if (nearFence)
        {
            nearFence.SetCameraViewSize(camera);
        }
        if (farFence)
        {
            farFence.SetCameraViewSize(camera);
        }
    }

    /// <summary>
    /// Builds a far side strip at the back edge of the track, and a near side plus a coloured skirt
    /// shifted to the front edge. It then adds rocks for mountain or desert environments when a
    /// GameSystem exists.
    /// </summary>
    private void CreateTrackSides(MutableDictionary environmentInfo, UIAtlas atlas, int seed, Track track)
    {
        // Adding the hash of a fixed string gives the far and near sides different random streams
        // that both still depend on seed.
        int sideSeed = seed + "(far)".GetHashCode();
        trackSideFar = Instantiate(trackSideFarPrefab) as TrackSideMesh;
        MutableDictionary sideSprites = (MutableDictionary)environmentInfo["trackSideSprites"];
        trackSideFar.BuildSide(environmentInfo, track, sideSeed, 0f, (float)sideSprites["backOffsetY"], 2f, false, Color.black, false);
        trackSideFar.renderer.material.renderQueue = 2462;
        trackSideFar.renderer.material.shader = Shader.Find("Drasania/Alpha Blend");

        sideSeed = seed + "(near)".GetHashCode();
        trackSideNear = Instantiate(trackSideNearPrefab) as TrackSideMesh;
        trackSideNearSkirt = Instantiate(trackSideNearPrefab) as TrackSideMesh;
        Transform skirtTransform = trackSideNearSkirt.transform;
        Transform parent = transform;
        trackSideNear.transform.parent = parent;
        skirtTransform.parent = parent;
        // Moving by -driveAreaWidth in z puts both near pieces on the front edge of the drive
        // area, which spans z from -driveAreaWidth to 0 in TrackMesh.
        trackSideNear.transform.position = trackSideNear.transform.position - new Vector3(0f, 0f, track.driveAreaWidth);
        trackSideNearSkirt.transform.position = trackSideNearSkirt.transform.position - new Vector3(0f, 0f, track.driveAreaWidth);
        trackSideNear.BuildSide(environmentInfo, track, sideSeed, 0f, (float)sideSprites["frontOffsetY"], 50f, false, Color.black, true);
        // The near side's shader ignores the depth buffer, so its draw order depends only on its
        // render queue.
        trackSideNear.renderer.material.shader = Shader.Find("Drasania/Alpha Blend No Depth Test");
        // The skirt's colour comes from the hex string trackNearSideSkirtColor in the environment.
        trackSideNearSkirt.BuildSide(environmentInfo, track, sideSeed, 0f, 0f, 200f, true, (Color)ColorUtil.HexToColor((string)environmentInfo["trackNearSideSkirtColor"]), true);
        // Lower render queues draw first: the skirt at 1999, the far side at 2462, then the near
        // side at 3033, so the near side draws over the others.
        trackSideNear.renderer.material.renderQueue = 3033;
        trackSideNearSkirt.renderer.material.renderQueue = 1999;

        string environment = (string)environmentInfo["environment"];
        // Rocks need a GameSystem singleton; without one, only the side meshes are built.
        if (MonoSingleton<GameSystem>.hasInstance)
        {
            if (environment == "mountain")
            {
                CreateMountainRocks(track, atlas, seed);
            }
            else if (environment == "desert")
            {
                CreateDesertRocks(track, atlas, seed);
            }
        }
    }

    /// <summary>
    /// Places two rock layers along the track: far rocks at z 0.1, behind the drive area's back
    /// edge, and near rocks 3.5 units in front of its front edge.
    /// </summary>
    private void CreateMountainRocks(Track track, UIAtlas atlas, int randomSeed)
    {
        // Reseeding makes the two per-layer seeds drawn by Random.Range below repeat for the same
        // seed.
        Random.seed = randomSeed;
        TrackDoodadLayer.TrackDoodadLayerDescriptor desc = new TrackDoodadLayer.TrackDoodadLayerDescriptor();
        desc.xSpacing = 21f;
        desc.xVariation = 10f;
        desc.scaleMin = 0.75f;
        desc.scaleMax = 1f;
        desc.yMin = -1.8f;
        desc.yMax = -0.5f;
        desc.trackMaxHeightDiff = 2.5f;
        desc.trackHeightDiffChecks = 9;
        desc.atlas = atlas;
        bool flip = false;

        desc.doodadDescriptors = new TrackDoodadLayer.TrackDoodadDescriptor[]
        {
            new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("mountain_rock_back_00"), 0f, 7f, new Vector2(0.5f, 0f)),
            new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("mountain_rock_back_01"), 0f, 7f, new Vector2(0.5f, 0f)),
            new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("mountain_rock_back_02"), 0f, 7f, new Vector2(0.5f, 0f))
        };
        desc.zMax = desc.zMin = 0.1f;
        desc.name = "Stones (far)";
        TrackDoodadLayer farLayer = new GameObject(desc.name).AddComponent<TrackDoodadLayer>();
        farLayer.transform.parent = transform;
        farLayer.SetupTrackDoodadLayer(desc, track, Random.Range(0, int.MaxValue), flip, GameRenderQueue.DoodadLayerFar, "Drasania/Alpha Blend");

        // The same descriptor is edited for the near layer, so spacing, scale and height-check
        // settings carry over; only the sprites, yMin, z and name change.
        desc.doodadDescriptors = new TrackDoodadLayer.TrackDoodadDescriptor[]
        {
            new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("mountain_rock_front_00"), 0f, 7f, new Vector2(0.5f, 0f)),
            new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("mountain_rock_front_01"), 0f, 7f, new Vector2(0.5f, 0f))
        };
        // Raises the lowest placement by 0.5, so yMin -1.8 becomes -1.3 for the near rocks.
        desc.yMin += 0.5f;
        // Example: driveAreaWidth 10 puts the near layer at z -13.5.
        desc.zMax = desc.zMin = -track.driveAreaWidth - 3.5f;
        desc.name = "Stones (near)";
        TrackDoodadLayer nearLayer = new GameObject(desc.name).AddComponent<TrackDoodadLayer>();
        nearLayer.transform.parent = transform;
        // Near rocks use the no-depth-test shader and the near doodad queue, matching the near
        // side mesh.
        nearLayer.SetupTrackDoodadLayer(desc, track, Random.Range(0, int.MaxValue), flip, GameRenderQueue.DoodadLayerNear, "Drasania/Alpha Blend No Depth Test");
    }

    /// <summary>
    /// Uses the same two-layer layout as the mountain rocks, but with desert bush and rock sprites,
    /// a lower height band and a smaller allowed track height difference.
    /// </summary>
    private void CreateDesertRocks(Track track, UIAtlas atlas, int randomSeed)
    {
        Random.seed = randomSeed;
        TrackDoodadLayer.TrackDoodadLayerDescriptor desc = new TrackDoodadLayer.TrackDoodadLayerDescriptor();
        desc.xSpacing = 21f;
        desc.xVariation = 10f;
        desc.scaleMin = 0.75f;
        desc.scaleMax = 1f;
        desc.yMin = -1.9f;
        desc.yMax = -1.2f;
        desc.trackMaxHeightDiff = 2.25f;
        desc.trackHeightDiffChecks = 9;
        desc.atlas = atlas;
        bool flip = false;

        // Both bush sprites are listed twice and each rock sprite once.
        desc.doodadDescriptors = new TrackDoodadLayer.TrackDoodadDescriptor[]
        {
            new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_bush_1"), 0f, 7f, new Vector2(0.5f, 0.1f)),
            new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_bush_1"), 0f, 7f, new Vector2(0.5f, 0.1f)),
            new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_bush_2"), 0f, 7f, new Vector2(0.5f, 0.1f)),
            new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_bush_2"), 0f, 7f, new Vector2(0.5f, 0.1f)),
            new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_rock_1"), 0f, 7f, new Vector2(0.5f, 0.5f)),
            new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_rock_2"), 0f, 7f, new Vector2(0.5f, 0.1f))
        };
        desc.zMax = desc.zMin = 0.1f;
        desc.name = "Stones (far)";
        TrackDoodadLayer farLayer = new GameObject(desc.name).AddComponent<TrackDoodadLayer>();
        farLayer.transform.parent = transform;
        farLayer.SetupTrackDoodadLayer(desc, track, Random.Range(0, int.MaxValue), flip, GameRenderQueue.DoodadLayerFar, "Drasania/Alpha Blend");

        desc.doodadDescriptors = new TrackDoodadLayer.TrackDoodadDescriptor[]
        {
            new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_bush_1"), 0f, 7f, new Vector2(0.5f, 0.1f)),
            new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_bush_1"), 0f, 7f, new Vector2(0.5f, 0.1f)),
            new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_bush_2"), 0f, 7f, new Vector2(0.5f, 0.1f)),
            new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_bush_2"), 0f, 7f, new Vector2(0.5f, 0.1f)),
            new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_rock_1"), 0f, 7f, new Vector2(0.5f, 0.5f)),
            new TrackDoodadLayer.TrackDoodadDescriptor(atlas.GetSprite("desert_trackprops_rock_2"), 0f, 7f, new Vector2(0.5f, 0.1f))
        };
        // yMin -1.9 becomes -1.4 for the near layer.
        desc.yMin += 0.5f;
        desc.zMax = desc.zMin = -track.driveAreaWidth - 3.5f;
        desc.name = "Stones (near)";
        TrackDoodadLayer nearLayer = new GameObject(desc.name).AddComponent<TrackDoodadLayer>();
        nearLayer.transform.parent = transform;
        nearLayer.SetupTrackDoodadLayer(desc, track, Random.Range(0, int.MaxValue), flip, GameRenderQueue.DoodadLayerNear, "Drasania/Alpha Blend No Depth Test");
    }

    /// <summary>
    /// Passes -driveAreaWidth to the near fence and 0 to the far one, which are the two edges of
    /// the drive area.
    /// </summary>
    private void CreateFences(MutableDictionary environmentInfo, UIAtlas atlas, int seed, Track track)
    {
        GameObject nearObject = new GameObject("Fence (near)");
        GameObject farObject = new GameObject("Fence (far)");
        nearFence = nearObject.AddComponent<Fence>();
        farFence = farObject.AddComponent<Fence>();
        // Reseeding before both builds makes the fence randomness repeat for the same seed.
        Random.seed = seed;
        nearFence.BuildFence(Fence.Type.Near, atlas, environmentInfo, track, -track.driveAreaWidth);
        farFence.BuildFence(Fence.Type.Far, atlas, environmentInfo, track, 0f);
    }

    /// <summary>
    /// Creates a sun ray layer from the two mountain sun ray sprites, seeded by seed.
    /// </summary>
    private void CreateMountainSunRays(MutableDictionary environmentInfo, UIAtlas atlas, int seed, Track track)
    {
        UISpriteData[] sprites = new UISpriteData[] { atlas.GetSprite("mountain_sun_ray_00"), atlas.GetSprite("mountain_sun_ray_01") };
        SunRayLayer sunRays = SunRayLayer.Create();
        sunRays.BuildSunRays(atlas, sprites, track, seed);
    }

    /// <summary>
    /// Stadium tracks get only a skirt that follows the track shape, drawn in the same queue 1999
    /// as other skirts, plus blocks that TrackBlock places from seed.
    /// </summary>
    private void CreateStadiumTrackSides(MutableDictionary environmentInfo, int seed, Track track)
    {
        trackSideNearSkirt = Instantiate(trackSideNearPrefab) as TrackSideMesh;
        trackSideNearSkirt.transform.parent = transform;
        trackSideNearSkirt.BuildSkirtFollowingTrack(environmentInfo, track, 200f, (Color)ColorUtil.HexToColor((string)environmentInfo["trackNearSideSkirtColor"]));
        trackSideNearSkirt.renderer.material.renderQueue = 1999;
        TrackBlock.BuildBlocks(track, seed);
    }
}
