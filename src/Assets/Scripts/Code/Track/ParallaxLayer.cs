/*
 * Builds scrolling background layers from an environment description and keeps them positioned
 * around the camera. Setup reads up to three layer entries and turns each into a horizontal row of
 * identical chunks, each chunk a grid of image sprites. It makes enough chunks to span the view
 * width plus one. Update moves every layer by a fraction of the camera's movement and cycles
 * chunks from one end of the row to the other, so the row stays centred on the camera. In the
 * desert environment, a rarely chosen RV prop is attached to layer 1 and shown only while its
 * chosen chunk slot is placed.
 */
using UnityEngine;
using System.Collections.Generic;

public class ParallaxLayer : MonoBehaviour
{
    private const int MaxParallaxLayers = 3;

    public class BackgroundChunk 
    {
        public GameObject gameObject;

        public BackgroundChunk(string name)
        {
            gameObject = new GameObject(name);
        }


        public Transform transform
        {
            get { return gameObject.transform; }
        }
    }

    /// <summary>
    /// Per-layer state: chunks in left-to-right order, chunk size, vertical offset, the share of
    /// camera motion the layer follows, and the slot index last used to place the row.
    /// </summary>
    public class BackgroundLayer
    {
        public List<BackgroundChunk> backgrounds = new List<BackgroundChunk>();
        public float backgroundWidth;
        public float backgroundHeight;
        public float trackLowestYOffset;
        public Vector2 invSpeed;
        public int slot;
    }

    private List<BackgroundLayer> layers = new List<BackgroundLayer>();

    /// <summary>
    /// One offset is appended per loaded layer in Setup, and Update reads it by the layer's index.
    /// </summary>
    [SerializeField]
    private List<Vector2> layerPositions = new List<Vector2>();

    private BikeCamera bikeCamera;

    private float trackLowestYOffset;

    // RV stuff
    private const int desertRVLayer = 1;

    private GameObject desertRV = null;
    /// <summary>
    /// Chunk slot, from 0 to 4, at which the RV becomes visible; chosen once in Setup.
    /// </summary>
    private int desertRVBackgroundSlot;
    
    /// <summary>
    /// Reads backgroundColor, environment and layers from the environment entry. Each layerN entry
    /// supplies image, cols, rows, x, y, scale, speed, parts and optional effects, and a missing
    /// layer entry is skipped.
    /// </summary>
    public void Setup(MutableDictionary environmentInfo, BikeCamera bikeCamera, Track track) {
        Debug.Log("Loading parallax.");

        this.bikeCamera = bikeCamera;
        bikeCamera.camera.backgroundColor = ColorUtil.HexToColor((string)environmentInfo["backgroundColor"]);

        float lowestY = track.FindLowestY();

        if ((string)environmentInfo["environment"] == "desert" && ShouldShowDesertRV())
        {
            desertRV = LoadDesertRV();
            desertRVBackgroundSlot = SelectRVBackgroundSlot();
        }

        float backgroundLayerZ = 0;
        float backgroundLayerDistFromCamera = backgroundLayerZ - bikeCamera.transform.position.z;
        transform.position = new Vector3(0, 0, backgroundLayerZ);

        Vector2 viewSizeAtDistance = CameraExtensionMethods.CameraExtensions.GetViewSizeAtDistance(bikeCamera.camera, backgroundLayerDistFromCamera);

        string environment = (string)environmentInfo["environment"];

        MutableDictionary layerInfo = (MutableDictionary)environmentInfo["layers"];
        for (int bgLayer = 0; bgLayer < MaxParallaxLayers; bgLayer++) {
            MutableDictionary entry = (MutableDictionary)layerInfo["layer" + bgLayer];
            if (entry == null) {
                continue;
            }

            BackgroundLayer backgroundLayer = new BackgroundLayer();

            layers.Add(backgroundLayer);

            Vector2 speed;
            Vector2 offset;
            string image = (string)entry["image"];
            // Cols and rows are clamped to at least 1, so every chunk has at least one sprite and
            // a nonzero width.
            int cols = Mathf.Max((int)entry["cols"], 1);
            int rows = Mathf.Max((int)entry["rows"], 1);
            offset.x = (float)entry["x"];
            offset.y = (float)entry["y"];
            float scale = (float)entry["scale"];
            speed.x = (float)entry["speed"]["x"];
            speed.y = (float)entry["speed"]["y"];
            // invSpeed is the share of camera movement the layer follows. Speed.x 0.2 gives 0.8,
            // so when the camera moves 10 units the layer moves 8 and appears to drift 2. Speed 1
            // leaves the layer fixed in the world.
            backgroundLayer.invSpeed.x = 1-speed.x;
            backgroundLayer.invSpeed.y = 1-speed.y;
            // Shifts the layer by the track's lowest point scaled by its vertical speed; a speed.y
            // of 0 means no shift.
            backgroundLayer.trackLowestYOffset = lowestY * speed.y;

            float backgroundDistance = backgroundLayerZ - bikeCamera.transform.position.z;
            float distanceScale = backgroundDistance / backgroundLayerDistFromCamera;

            layerPositions.Add(offset);

            scale *= distanceScale;
            int tile = 0;

            // A do-while so at least one chunk is built even when the view is narrower than a
            // chunk. Chunk z is 2 for layer 0 and grows by 2 per layer.
            do {
                BackgroundChunk background = new BackgroundChunk("layer"+bgLayer);
                background.transform.parent = transform;
                background.transform.position += new Vector3(0, 0, 2 + bgLayer*2);
                backgroundLayer.backgrounds.Add(background);

                float x = 0;
                float maxY = 0;
                float col_width = 0f;
                float col_height = 0f;
                for (int col = 0; col < cols; col++) {
                    float y = 0;
                    for (int row = 0; row < rows; row++) {
                        GameRenderQueue renderQueue = GameRenderQueue.Geometry;
                        // Image paths follow Backgrounds/<environment>/<image>_<col>_<row>, and
                        // the part settings are looked up under the key "col row", such as "1 0".
                        string imageFile = image + "_" + col + "_" + row;
                        imageFile = "Backgrounds/" + environment + "/" + imageFile;

                        string constructorShaderPath = null;
                        MutableDictionary.Wrapper_DoNotUseDirectly parts = entry["parts"];
                        MutableDictionary partSettings = (MutableDictionary)parts[col + " " + row];
                        int? partHeight= null;
                        int? partWidth = null;
                        // Parts without settings are alpha blended; parts with settings are opaque
                        // unless they set alpha to true.
                        bool partIsAlpha = true;
                        if (partSettings != null)
                        {
                            partIsAlpha = partSettings["alpha"].WithDefault(false);
                            partHeight = (int?)partSettings["height"];
                            partWidth = (int?)partSettings["width"];
                        }
                        // Alpha parts use the blending material and the layer's transparent queue,
                        // the others use the textured material and the layer's opaque queue.
                        // Indices above 2 share layer 2's queue.
                        if (partIsAlpha)
                        {
                            constructorShaderPath = "Materials/Alpha Blend";
                            switch (bgLayer)
                            {
                                case 0:
                                    renderQueue = GameRenderQueue.BackgroundLayer0;
                                    break;
                                case 1:
                                    renderQueue = GameRenderQueue.BackgroundLayer1;
                                    break;
                                case 2:
                                    renderQueue = GameRenderQueue.BackgroundLayer2;
                                    break;
                                default:
                                    renderQueue = GameRenderQueue.BackgroundLayer2;
                                    break;
                            }
                        }
                        else
                        {
                            constructorShaderPath = "Materials/Textured";
                            switch (bgLayer)
                            {
                                case 0:
                                    renderQueue = GameRenderQueue.BackgroundLayer0_Opaque;
                                    break;
                                case 1:
                                    renderQueue = GameRenderQueue.BackgroundLayer1_Opaque;
                                    break;
                                case 2:
                                    renderQueue = GameRenderQueue.BackgroundLayer2_Opaque;
                                    break;
                                default:
                                    renderQueue = GameRenderQueue.BackgroundLayer2_Opaque;
                                    break;
                            }
                        }
                        var sprite = Sprite.Create(imageFile, imageFile, constructorShaderPath);
                        sprite.anchorPoint = Vector2.zero;
                        sprite.transform.parent = background.transform;
                        sprite.transform.localScale = Vector3.one;
                        // Width and height from the part settings replace the sprite's own size
                        // before the layer scale is applied.
                        sprite.size = new Vector2(partWidth.HasValue ? partWidth.Value : sprite.size.x, partHeight.HasValue ? partHeight.Value : sprite.size.y);
                        sprite.size *= scale;
                        sprite.renderer.material.renderQueue = (int)renderQueue;
                        SVGHandler svg = SVGHandler.Load(Paths.AppContentDataPath + "/" + imageFile + ".svg", sprite.anchorPoint);
                        // When an SVG handler loads for the image, its mesh is scaled and shifted
                        // up by y instead of moving the sprite, so the transform carries only x.
                        if( svg == null ){
                            sprite.transform.localPosition = new Vector3(x, y, 0);
                        } else {
                            sprite.transform.localPosition = new Vector3(x, 0, 0);
                            svg.TransformMesh(new Vector2(scale, scale), new Vector2(0, y));
                            sprite.mesh = svg.mesh;
                        }
                        // Rows stack upward from the bottom-left anchor. Column width and height
                        // come from the row 0 sprite, and x advances by that width.
                        y += sprite.size.y;
                        if (row == 0) {
                            col_width = sprite.size.x;
                            col_height = sprite.size.y;
                        }
                        if (maxY < y + sprite.size.y) {
                            maxY = y + sprite.size.y;
                        }
        
                        // The RV is parented under the column 1, row 0 sprite of layer 1 in each
                        // chunk built.
                        if (desertRV != null && bgLayer == desertRVLayer && row == 0 && col == 1)
                        {
                            GameObjectTools.AddChild(sprite.transform, desertRV.transform);
                        }
                    }
                    x += col_width;
                }

                backgroundLayer.backgroundWidth = x;
                backgroundLayer.backgroundHeight = maxY;

                // Only the cameraflash effect type is created; other types and null entries are
                // ignored.
                MutableDictionary.Array effects = (MutableDictionary.Array)entry["effects"];
                if (effects != null)
                {
                    for (int i = 0; i < effects.Count; i++)
                    {
                        var effect = (MutableDictionary)effects[i];
                        if (effect != null)
                        {
                            var type = (string)effect["type"];
                            switch (type)
                            {
                                case "cameraflash":
                                    CameraFlashEffect.Create(effect, background.transform, col_width, col_height, scale);
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                // The chunk count is one more than the view width divided by the chunk width: a
                // view 30 units wide over 12-unit chunks gives ceil(2.5) + 1 = 4 chunks.
                tile++;
            } while (tile < (1 + Mathf.CeilToInt(viewSizeAtDistance.x/backgroundLayer.backgroundWidth)));
        }
    }

    void Update() {
        float camerax = bikeCamera.positionWithoutZoom.x;
        float cameray = bikeCamera.positionWithoutZoom.y;
        
        bool shouldShowRV = false;

        for( int l = 0; l < layers.Count; l++ ) {
            BackgroundLayer layer = layers[l];
            // The layer origin follows the camera by invSpeed plus the configured offset, and
            // vertically also by the track-lowest offset.
            float backgroundx = camerax * layer.invSpeed.x + layerPositions[l].x;
            float backgroundy = cameray * layer.invSpeed.y + layerPositions[l].y + layer.trackLowestYOffset;

            // With an even chunk count, the half-index shift keeps the camera between the two
            // middle chunks.
            float invertableHalfIndex = layer.backgrounds.Count % 2 == 0 ? 0.5f : 0f;
            // Example with 4 chunks of width 12, camera x 100 and layer x 80: floor(0.5 + 20/12) =
            // 2, so the chunks get slots 0 to 3 at x 80, 92, 104 and 116, spanning the camera.
            int slot = Mathf.FloorToInt(invertableHalfIndex + (camerax - backgroundx) / layer.backgroundWidth);

            // When the slot changes, chunks rotate one step per slot of change: last to front when
            // it drops, first to back when it rises. This keeps each chunk object at the same
            // world slot, so the RV and effects inside it don't jump.
            int slotDiff = layer.slot - slot;
            if (slotDiff != 0) {
                for (int i = 0; i < Mathf.Abs(slotDiff); i += 1) {
                    int removeIndex = slotDiff > 0 ? layer.backgrounds.Count - 1 : 0;
                    int insertIndex = slotDiff > 0 ? 0 : layer.backgrounds.Count - 1;
                    BackgroundChunk tmp = layer.backgrounds[removeIndex];
                    layer.backgrounds.RemoveAt(removeIndex);
                    layer.backgrounds.Insert(insertIndex, tmp);
                }
            }

            layer.slot = slot;

            for( int b = 0; b < layer.backgrounds.Count; b++ ) {
                int bslot = slot - layer.backgrounds.Count / 2 + b;
                BackgroundChunk bg = layer.backgrounds[b];
                bg.transform.localPosition = new Vector3(backgroundx + bslot * layer.backgroundWidth, backgroundy,
                                                         bg.transform.localPosition.z);

                // The RV shows when layer 1 has a chunk placed at its chosen slot.
                if (l == desertRVLayer && bslot == desertRVBackgroundSlot)
                {
                    shouldShowRV = true;
                }
            }
        }

        if (DebugSettings.instance.alwaysShowDesertRV)
        {
            shouldShowRV = true;
        }

        if (desertRV != null)
        {
            desertRV.SetActive(shouldShowRV);
        }
    }

    /// <summary>
    /// Returns true about 5% of the time. The global Unity random generator is reseeded from the
    /// tick count only for this draw, and its previous seed is restored so other random sequences
    /// are undisturbed.
    /// </summary>
    private bool ShouldShowDesertRV() 
    {
        int seed = Random.seed;
        Random.seed = System.Environment.TickCount;
        bool show = Random.value < 0.05f;
        Random.seed = seed;
   
        return show || DebugSettings.instance.alwaysShowDesertRV;
    }

    private GameObject LoadDesertRV()
    {
        var prefab = GameResources.LoadPrefab("Desert/RV") as GameObject;
        var rv = Instantiate(prefab) as GameObject;
        // Keeps the prefab's name instead of the clone suffix, then gives the RV the layer 1
        // doodad render queues.
        rv.name = prefab.name;

        DesertRV rvComponent = rv.GetComponent<DesertRV>();
        rvComponent.Setup(GameRenderQueue.BackgroundLayer1_Doodads0, GameRenderQueue.BackgroundLayer1_Doodads1);

        return rv;
    }

    private int SelectRVBackgroundSlot() {
        int seed = Random.seed;
        Random.seed = System.Environment.TickCount;
        // Integer Range excludes the upper bound, so the slot is 0 to 4; the seed is saved and
        // restored as in ShouldShowDesertRV.
        int slot = Random.Range(0,5);
        Random.seed = seed;

        return slot;
    }
}
