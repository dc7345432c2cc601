using UnityEngine;

/// <summary>
/// Sprite that plays a sheet of frames by swapping the mesh UVs, moving on one frame each time
/// timeBetweenFrames has passed.
/// </summary>
public class AnimatedSprite : Sprite
{
    protected Settings settings;
    
    /// <summary>
    /// One UV set per frame, indexed by frame number. Stays null until BuildAnimation runs.
    /// </summary>
    protected Vector2[][] uvs;
    
    public float timeBetweenFrames = 0.2f;
    
    private float nextFrame;
    private int currentFrame = 0;
    
	public AnimatedSprite() : base() {}
	
	/// <summary>
	/// Creates a new gameobject, and a new component, then loads from resources
	/// </summary>
	/// <param name='file'>
	/// If string, then it will try to load from resources
	/// </param> 
	public new static Sprite Create(string file)
    {
        return CreateComponent(new GameObject(file), file);
    }

    /// <summary>
    /// Creates a new gameobject with the specified name, and a new component with a default material
    /// and loads the file specified.
    /// </summary>
    /// <param name="name">
    /// The name of the new game object.
    /// </param>
    /// <param name="file">
    /// The file to load from resources.
    /// </param>
    public new static Sprite Create(string name, string file)
    {
        return Create(name, file, "Materials/Alpha Blend No Depth Test");
    }

    /// <summary>
    /// Creates a new gameobject with the specified name and a new component with the specified material,
    /// and loads the file specified.
    /// </summary>
    /// <param name="name">
    /// The name of the new game object.
    /// </param>
    /// <param name="file">
    /// The texture to load.
    /// </param>
    /// <param name="materialPath">
    /// The material to apply to the renderer of the new animated sprite object.
    /// </param>
    public new static Sprite Create(string name, string file, string materialPath)
    {
        return CreateComponent(new GameObject(name), file, materialPath);
    }

    public new static Sprite Create(UIAtlas atlas, UISpriteData sprite)
    {
        return CreateComponent(new GameObject(sprite.name), atlas, sprite);
    }
	
    /// <summary>
    /// Creates a new component with the specified file, using the default material.
    /// </summary>
	public new static Sprite CreateComponent(GameObject go, string file)
	{
		return CreateComponent(go, file, "Materials/Alpha Blend No Depth Test");
	}
    
    /// <summary>
    /// Creates a new component with the specified file and material.
    /// </summary>
    /// <param name="go">
    /// The gameobject to add the component to.
    /// </param>
    /// <param name="file">
    /// The Texture file to assign to the material of the renderer of the game object. Loaded from resources.
    /// </param>
    /// <param name="materialPath">
    /// The path of the material to instantiate and assign to the renderer of the resulting sprite.
    /// </param>
	public new static Sprite CreateComponent(GameObject go, string file, string materialPath)
	{
		Texture2D texture = GameResources.LoadTexture(file);
		// Copies the loaded material so setting mainTexture only affects this sprite.
		Material material = new Material(GameResources.LoadMaterial(materialPath));
        material.mainTexture = texture;
		
		AnimatedSprite sprite = go.AddComponent<AnimatedSprite>();
		sprite.renderer.material = material;
		sprite.SetSizeFromTexture();
        
        sprite.renderer.castShadows = false;
        sprite.renderer.receiveShadows = false;
        
		return sprite; 
	}

    public new static Sprite CreateComponent(GameObject go, UIAtlas atlas, UISpriteData sprite)
    {
        AnimatedSprite s = go.AddComponent<AnimatedSprite>();
        s.nguiSprite = sprite;
        // The atlas material is shared, not copied, so every sprite from this atlas uses the same
        // instance.
        s.renderer.sharedMaterial = atlas.spriteMaterial;
        s.atlas = atlas;
        s.SetSizeFromTexture();
        
        return s;
    }
    
    /// <summary>
    /// Generates the UVs that will be used to animate the sprite.
    /// </summary>
    /// <param name="settings">
    /// The Settings class describing the number of frames, columns and rows in the texture.
    /// </param>
    public void BuildAnimation(Settings settings)
    {
        this.settings = settings;
        
        // The quad's uv and vertices must exist before they are divided into cells.
        if (vertices == null)
        {
            CreateQuadMesh();
        }
        
        Texture mainTexture = renderer.material.mainTexture;
        
        if (mainTexture)
        {
            // Shrinks the quad to one cell of the sheet. For example, 512x256 with 4 columns and 2
            // rows gives 128x128. Each call divides the current size again.
            size = new Vector2((float)size.x / settings.columns, (float)size.y / settings.rows);
            ReMesh();
        }
        
        uvs = new Vector2[settings.frameCount][];
        
        for (int i = 0; i < settings.rows; i++)
        {
            for (int j = 0; j < settings.columns; j++)
            {
                // Frames run row by row: frame = column + row * columns. With 4 columns, row 1
                // column 2 is frame 6.
                int frame = j + (i * settings.columns);
                // Cells past frameCount on the last row get no frame.
                if (frame >= settings.frameCount)
                    return;
                
                uvs[frame] = new Vector2[uv.Length];
                
                for (int k = 0; k < uv.Length; k++)
                {
                    // Scales each base UV into one cell and offsets it by the cell's position.
                    // With 4 columns, u = 1 in column 2 becomes 0.25 + 0.5 = 0.75. Row 0 starts at
                    // v = 0, the bottom of the texture in Unity.
                    uvs[frame][k] = new Vector2(uv[k].x / settings.columns + (float)j / settings.columns, 
                        uv[k].y / settings.rows + (float)i / settings.rows);
                }
            }
        }
        
        SetFrame(0);  
    }
    
    /// <summary>
    /// frame must be in [0, frameCount), and BuildAnimation must already have filled uvs. Restarts
    /// the timer so the chosen frame stays up for a full interval.
    /// </summary>
    public void SetFrame(int frame)
    {
        currentFrame = frame;
        nextFrame = Time.time + timeBetweenFrames;
        
        m_mesh.uv = uvs[currentFrame];
    }
    
    /// <summary>
    /// Moves forward at most one frame per rendered frame, wrapping to 0 after the last. If
    /// timeBetweenFrames is shorter than a render frame, playback slows down rather than skipping
    /// frames. Needs settings from BuildAnimation.
    /// </summary>
    void LateUpdate()
    {
        if (Time.time > nextFrame)
        {
            currentFrame++;
            
            if (currentFrame >= settings.frameCount)
                currentFrame = 0;
            
            SetFrame(currentFrame);
        }
    }
    
    /// <summary>
    /// Settings class that describes the animation of an AnimatedSprite.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// The number of columns in the texture. Total width divided by the width of each frame.
        /// </summary>
        public int columns = 1;
        /// <summary>
        /// The number of rows in the texture. Total height divided by the height of each frame.
        /// </summary>
        public int rows = 1;
        /// <summary>
        /// The number of frames in the animation.
        /// </summary>
        public int frameCount = 1;  
    }
        
}
