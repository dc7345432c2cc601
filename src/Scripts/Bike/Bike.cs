/*
 * Shared base for a rendered bike and rider: derived classes supply sprite parts, positions and
 * jump state, and this class builds the visuals around them. Awake creates a dust emitter child;
 * Setup, which relies on Awake having run, creates bike and rider shadows, attaches an engine
 * prefab to the bike sprite, tints dust from the environment's dustColor and optionally recolours
 * materials. Each frame Update advances the bike node and shows left-side limbs only after a
 * crash, and LateUpdate moves the shadows to the current positions.
 */
using UnityEngine;

public abstract class Bike : MonoBehaviour
{
    public const int NumBikes = 8;
    public static readonly int defaultClass = 0;

    [SerializeField]
    private DustEmitter dustPrefab;
    
    public MutableDictionary environmentInfo;
    public SimpleShadow bikeShadow;
    public SimpleShadow riderShadow;
    public float loadConstant = 100000f;
    public Engine engine;
    public BikeSound.RiderVoice voice = BikeSound.RiderVoice.Male;
    public bool riderIsInContact;
    public bool riderTorsoIsInContact;
    public BikeNode bikeNode;
    
    public DustEmitter dust { get; private set; }
    public abstract bool isJumping { get; }
    public abstract bool isLanding { get; }
    public Vector2 riderPos { get; protected set; }
    public Vector2 bikePos { get; protected set; }
    public float bikeRotation { get; protected set; }
    public Vector2 riderVelocity { get; protected set; }
    public abstract BikeSprite this[BikePart part] { get; }
    public bool hasCameraFocus { get { return MonoSingleton<GameSystem>.instance.bikeCamera.bikeToFollow == this; } }
    
    private static readonly BikePart[] leftSideParts = new BikePart[] {
        BikePart.LeftFoot,
        BikePart.LeftHand,
        BikePart.LeftLeg,
        BikePart.LeftShoulder
    };

    public int playerStartNumber { get; private set; }
    /// <summary>
    /// Gives each start slot its own block of four render queues so bikes layer consistently: the
    /// bike node at 3001 plus the offset and dust at the next two. Slot 2 gives offset 8, so queues
    /// 3009, 3010 and 3011. The number is clamped to 0 through 8.
    /// </summary>
    public void SetPlayerStartNumber(int value)
    {
        playerStartNumber = Mathf.Clamp(value, 0, 8);
        int offsetBetweenQueues = 4;
        int renderQueueOffset = playerStartNumber * offsetBetweenQueues;
        SetBikeNodeRenderQueue(3001 + renderQueueOffset);

        dust.SetRenderQueue(3002 + renderQueueOffset, 3003 + renderQueueOffset);
    }

    protected void SetBikeNodeRenderQueue(int renderQueue)
    {
        bikeNode.SetRenderQueue(renderQueue);
    }

    public bool isReplay { get; protected set; }

    public bool isThrottling { get; protected set; }
    public bool hasCrashed { get; set; }

    public Transform bikeTransform { get; private set; }

    /// <summary>
    /// Null leaves the bike's materials untinted.
    /// </summary>
    protected System.Nullable<Color> color;
    public int bikeClass;
    
    protected virtual void Awake()
    {
        dust = Instantiate(dustPrefab) as DustEmitter;
        dust.name = "DustEmitter";
        GameObjectTools.AddChild(transform, dust.transform);
    }

    private void OnDestroy()
    {
        if (bikeNode != null)
        {
            bikeNode.OnDestroy();
        }
    }

    /// <summary>
    /// Parts the derived class does not provide are skipped.
    /// </summary>
    protected void ShowLeftSide(bool shouldShowSide)
    {
        for (int i = 0; i < leftSideParts.Length; i++)
        {
            var part = leftSideParts[i];

            var bikeSprite = this[part];
            if (bikeSprite == null)
            {
                continue;
            }

            bikeSprite.spriteTransform.gameObject.SetActive(shouldShowSide);
        }
    }

    public void Setup(Track track, MutableDictionary environmentInfo, int bikeClass = 0, Color? color = null)
    {
        DebugSettings debug = DebugSettings.instance;
        
        this.bikeClass = bikeClass;
        this.bikeTransform = this.transform;
        
        var go = new GameObject("Bike Shadow");
        bikeShadow = go.AddComponent<SimpleShadow>();
        bikeShadow.Setup(track, 1.7f, 2.8f, 5, 1, environmentInfo);
        bikeShadow.offset = new Vector3(-0.1f, 0, -0.05f);
        bikeShadow.gameObject.SetActive(!EasterEggManager.useAracuanBike);

        go = new GameObject("Rider Shadow");
        riderShadow = go.AddComponent<SimpleShadow>();
        riderShadow.Setup(track, 0.5f, 2.0f, 5, 1, environmentInfo);
        riderShadow.offset = new Vector3(0.16f, 0, -0.7f);
        
        dust.track = track;
        
        go = Instantiate(GameResources.LoadPrefab("Engine_4Stroke")) as GameObject;
        engine = go.GetComponent<Engine>();
        
        Transform engineTransform = engine.transform;
        engineTransform.parent = this[BikePart.Bike].sprite.transform;
        engineTransform.position = Vector3.zero;
        
        Color dustColor = new Color();
        // environmentInfo must hold dustColor with x, y and z entries, mapped to red, green and
        // blue.
        dustColor.r = (float) environmentInfo["dustColor"]["x"];
        dustColor.g = (float) environmentInfo["dustColor"]["y"];
        dustColor.b = (float) environmentInfo["dustColor"]["z"];
        dust.SetColor(dustColor);

        this.color = color;
        // With a colour, the bike switches to a coloured alpha-blend shader and both shadows share
        // one tinted material using the same shader.
        if (color != null)
        {
            bikeNode.spriteMaterial.shader = Resources.Load<Shader>("Materials/Alpha Blend Shader No Depth Test Colored");
            bikeNode.spriteMaterial.color = color.Value;
            bikeShadow.renderer.sharedMaterial.color = color.Value;
            bikeShadow.renderer.sharedMaterial.shader = bikeNode.spriteMaterial.shader;
            riderShadow.renderer.sharedMaterial = bikeShadow.renderer.sharedMaterial;
        }
        
        // The hideBikes debug setting deactivates both shadows and the bike itself.
        bikeShadow.gameObject.SetActive(!debug.hideBikes);
        riderShadow.gameObject.SetActive(!debug.hideBikes);
        gameObject.SetActive(!debug.hideBikes);
    }

    /// <summary>
    /// Unlike Setup, only retints without changing shaders; an alpha of 0 also disables the dust.
    /// Null leaves the materials as they are.
    /// </summary>
    public void SetColor(Color? color)
    {
        this.color = color;
        if (color != null)
        {
            bikeNode.spriteMaterial.color = color.Value;
            bikeShadow.renderer.sharedMaterial.color = color.Value;

            dust.enabled = color.Value.a > 0f;
        }
    }

    public void CameraFocusHasChanged()
    {
        dust.SetHasCameraFocus(hasCameraFocus);
    }

    protected virtual void Update()
    {
        if (bikeNode != null)
        {
            bikeNode.Update();
        }

        // Left-side limbs are shown only once the bike has crashed.
        ShowLeftSide(this.hasCrashed);
    }
    
    /// <summary>
    /// LateUpdate runs after every Update, so shadows use positions set earlier in the same frame.
    /// </summary>
    protected virtual void LateUpdate()
    {
        if (bikeShadow)
        {
                bikeShadow.UpdateShadow(new Vector3(bikePos.x, bikePos.y, transform.position.z));
        }
        
        if (riderShadow)
        {
            riderShadow.UpdateShadow(new Vector3(riderPos.x, riderPos.y, transform.position.z));
        }
    }
}
