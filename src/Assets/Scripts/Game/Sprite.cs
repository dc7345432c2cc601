using UnityEngine;
using System.Collections.Generic;
using Drasania.Net;

/// <summary>
/// Basic sprite class that directly references all the necessary NGUI classes.
/// Rather than copying all the code from UISprite, it uses Sprite directly.
/// Ideal for backgrounds or other objects that don't get resized often, saving
/// you extra processing.
/// </summary>
[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public class Sprite : MonoBehaviour
{
	/// <summary>
	/// When true, ReMesh and CreateQuadMesh leave the mesh untouched.
	/// </summary>
	protected bool customMesh = false;
	public struct Triangle
	{
	   public int v1, v2, v3;
	    
	   public Triangle(int v1, int v2, int v3)
	   {
	       this.v1 = v1;
	       this.v2 = v2;
	       this.v3 = v3;
	   }
	}
	
	protected UISpriteData nguiSprite;
	protected UIAtlas atlas;
	
	/// The UV coordinates of the sprite
   internal Vector2[] uv;
   /// The vertices of the sprite.
   protected Vector3[] vertices;
   /// The vertex colors
   protected Color32[] colors32;

   /// The bounds of the sprite.
   protected Bounds bounds;
   /// The mesh that will be added.
   protected Mesh m_mesh;
	
   /// Whether or not the Sprite is initialized. This determines whether ArrayAwake will run.
   public bool initialized = false;

   /// The size of the sprite.
   public Vector2 size = new Vector2();
   
   /// <summary>
   /// Anchor as a fraction of size: (0,0) puts the bottom-left corner at the origin, and (0.5,0.5)
   /// centres the sprite.
   /// </summary>
   public Vector2 anchorPoint = new Vector2( 0.5f, 0.5f );
   
   /// The boundsOffsetZ of the bounds of the sprite.
   public float boundsOffsetZ;

	/// <summary>
    /// Sets the mesh (only available when customMesh is true).
    /// </summary>

    /// <value>
    /// The new mesh.
    /// </value>
    public Mesh mesh
	{
		set
		{
			// Null returns the sprite to a generated quad. Clearing vertices makes ReMesh rebuild
			// it from scratch.
			if (value == null)
			{
				customMesh = false;
				this.vertices = null;
				this.gameObject.GetComponent<MeshFilter>().mesh = new Mesh();
				ReMesh();
			}
			else
			{
				customMesh = true;
				MeshFilter meshFilter = this.gameObject.GetComponent<MeshFilter>();
				meshFilter.mesh = m_mesh = value;
			}
		}
	}
	
	/// <summary>
    /// Returns the scaled size of the sprite. Scale is dependent on the scale of the transform.
    /// </summary>

    /// <value>
    /// The size of the scaled.
    /// </value>
    public Vector2 scaledSize
    {
        get
        {
            // Uses only this transform's localScale. Parent scaling is not included.
            return new Vector2( this.size.x * this.transform.localScale.x, this.size.y * this.transform.localScale.y );
        }
    }
	
	/// <summary>
    /// Create an exact duplicate of the sprite passed in as an param, renderer properties are copied, but not the transform properties.
    ///
    /// note: static function, results are passed back on the returned Sprite.
    /// </summary>

    /// <param name='sprite'>
    /// The sprite that will be replicated.
    /// </param>
    /// 
    /// <returns></returns>
    /// The newly replicated sprite.
    public static Sprite Create( Sprite sprite )
	{
		GameObject go = new GameObject(sprite.name);
		
		Sprite output;
		// Atlas-backed sprites are rebuilt from the atlas. Any other sprite has its mesh data
		// copied vertex by vertex.
		if(sprite.atlas != null && sprite.nguiSprite != null && !sprite.customMesh)
		{
			output = CreateComponent(go, sprite.atlas, sprite.nguiSprite);
			output.renderer.sharedMaterial = sprite.renderer.sharedMaterial;
			output.renderer.castShadows = sprite.renderer.castShadows;
			output.renderer.receiveShadows = sprite.renderer.receiveShadows;
			return output;
		}
		else
		{
			output = go.AddComponent<Sprite>();
			output.renderer.sharedMaterial = sprite.renderer.sharedMaterial;
			output.renderer.castShadows = sprite.renderer.castShadows;
			output.renderer.receiveShadows = sprite.renderer.receiveShadows;
			output.customMesh = sprite.customMesh;
			output.nguiSprite = sprite.nguiSprite;
			output.atlas = sprite.atlas;
			
			MeshFilter meshFilter;
			meshFilter = output.gameObject.GetComponent<MeshFilter>();
	
			// MeshFilter.mesh hands back this filter's own mesh instance, so Clear does not touch
			// the source sprite's mesh.
			output.m_mesh = meshFilter.mesh;
			output.m_mesh.Clear();
			output.m_mesh.vertices = output.vertices = sprite.m_mesh.vertices;
			output.m_mesh.uv = output.uv = sprite.m_mesh.uv;
			output.m_mesh.colors32 = output.colors32 = sprite.m_mesh.colors32;
			output.m_mesh.bounds = output.bounds = sprite.m_mesh.bounds;
			output.m_mesh.triangles = sprite.m_mesh.triangles;
			
			output.initialized = sprite.initialized;
	 
			
			output.anchorPoint = sprite.anchorPoint;
			output.size = sprite.size;
			
			output.renderer.sharedMaterial.renderQueue = sprite.renderer.sharedMaterial.renderQueue;
			
			return output;
		}
	}
	
	/// <summary>
    /// Create a sprite with default settings (obj-relative positioning, TL-0,0 anchor). The texture it's rendering is
    /// copied, and stored in the material.
    ///
    /// note: static function, results are passed back on the returned Sprite.
    /// </summary>

    /// <param name='file'>
    /// the file path of the texture, relative to the resources folder. Eg:
    ///         "non-kool-aide/background/beauty-shot"
    /// in windows this would resolve to "\resources\non-kool-aide\background\beauty-shot.png"
    /// </param>
    /// 
    /// <returns></returns>
    /// The newly replicated sprite.
    public static Sprite Create( string file )
    {
        GameObject go = new GameObject( file );

        return CreateComponent( go, file );
    }
	
	
    /// <summary>
    /// Create a basic sprite (obj-relative positioning, TL-0,0 anchor). 
    /// Sets the materials _main texture based on the file parameter.
    /// The new Material will be a copy of the default Material at Resources/Materials/Alpha Blend No Depth Test.mat,
    /// If you want to use a material not in Resources/Materials, use the other Create functions.
    ///
    /// note: static function, results are passed back on the returned Sprite.
    /// </summary>
    /// 
    /// 
    /// <param name='file'>
    ///
    /// optional, pass in null to skip setting the main texture.
    /// the file path of the texture, relative to the resources folder. Eg:
    ///         "backgrounds/beauty-shot"
    /// in windows this would resolve to "\resources\backgrounds\beauty-shot.png"
    /// </param>
    /// 
    /// <returns></returns>
    /// The newly replicated sprite.
    public static Sprite Create( string name, string file )
    {
     	return Create(name, file, "Materials/Alpha Blend No Depth Test");
    }
    
    public static Sprite Create( string name, string file, string materialPath)
    {
        GameObject go = new GameObject( name );

        return CreateComponent( go, file, materialPath );
    }    
    public static Sprite Create(UIAtlas atlas, UISpriteData sprite)
	{
		GameObject go = new GameObject(sprite.name);
		return CreateComponent(go,atlas,sprite);
	}
    
    public static Sprite Create( UIAtlas atlas, UISpriteData sprite, string materialPath )
    {
        // Takes a copy so that setting its texture leaves the loaded material asset unchanged.
        Material material = new Material(GameResources.LoadMaterial(materialPath));
        
        return Create( atlas, sprite, material );
    }
    
    public static Sprite Create( UIAtlas atlas, UISpriteData sprite, Material material )
    {
        Sprite output = CreateComponent( new GameObject( sprite.name ), atlas, sprite );
		
		material.mainTexture = atlas.spriteMaterial.mainTexture;
        output.renderer.sharedMaterial = material;

        return output;
    }

    /// <summary>
    /// Creates the actual sprite component, useful if you want to dynamically add a sprite to an existing GameObject.
    /// Sets the materials _main texture based on the file parameter.
    ///
    /// note: static function, results are passed back on the returned Sprite.
    /// </summary>

    /// <param name='go'>
    /// Go.
    /// </param>
    ///
    /// 
    /// <param name='file'>
    ///
    /// optional, pass in null to skip setting the main texture.
    /// the file path of the texture, relative to the resources folder. Eg:
    ///         "non-kool-aide/background/beauty-shot"
    /// in windows this would resolve to "\resources\non-kool-aide\background\beauty-shot.png"
    /// </param>
    /// 
    /// <returns></returns>
    /// The newly replicated sprite.
    public static Sprite CreateComponent( GameObject go, string file )
    {
        return CreateComponent( go, file, "Materials/Alpha Blend No Depth Test" );
    }
    
    public static Sprite CreateComponent( GameObject go, string file, string materialPath )
    {
        // Each sprite gets its own copy of the material, and the texture is set on that copy.
        Material material = new Material(GameResources.LoadMaterial(materialPath));

        if (file != null)
        {
            Texture2D tex = GameResources.LoadTexture(file);
            material.mainTexture = tex;
        }

        Sprite sprite = go.AddComponent<Sprite>();
        sprite.renderer.sharedMaterial = material;
        // Must run after the material is assigned, because the size is read from its texture.
        sprite.SetSizeFromTexture();

        sprite.renderer.castShadows = false;
        sprite.renderer.receiveShadows = false;

        return sprite;
    }
	public static Sprite CreateComponent(GameObject go, UIAtlas atlas, UISpriteData sprite)
	{
		Sprite output = go.AddComponent<Sprite>();
		output.nguiSprite = sprite;
		// The atlas material is shared, not copied. Changes to it affect every sprite drawn from
		// this atlas.
		output.renderer.sharedMaterial = atlas.spriteMaterial;
		output.atlas = atlas;
		output.SetSizeFromTexture();
		
		return output;
	}
	
    /// <summary>
    /// Sets the size of the Sprite from the texture.
    /// </summary>
    protected virtual void SetSizeFromTexture() {
        Texture mainTex = this.renderer.material.mainTexture;

		if (nguiSprite != null) {
			// Priority: atlas sprite size first, then the texture size, then a 100x100 fallback.
			this.size = new Vector2( Platform.GetOriginalTextureSize(nguiSprite.width), Platform.GetOriginalTextureSize(nguiSprite.height) );    
		}else if( mainTex != null ) {
            this.size = new Vector2( Platform.GetOriginalTextureSize(mainTex.width), Platform.GetOriginalTextureSize(mainTex.height) );    
        }
		//Default size of a 'square'
		else
		{
			this.size = new Vector2(100, 100);   
		}
    }
    
    /// <summary>
    /// Creates the colors for the sprite.
    /// </summary>
    public void EnableVertexColors()
    {
        //create the Quad, just in case its not already done.
        if (this.vertices == null) {
            CreateQuadMesh();
        }
        // One colour per vertex, all set to white to start.
        this.colors32 = new Color32[this.vertices.Length];
        this.SetColor( Color.white );
    }

    /// <summary>
    /// Sets the alpha of the current vertex colors.
    /// </summary>
    ///
    /// <param name='alpha'>
    /// The new alpha value.
    /// </param>
    public void SetAlpha( byte alpha )
    {
        // Requires EnableVertexColors to have run first, so that colors32 and m_mesh exist.
        for (int i = 0; i < this.colors32.Length; i++) {
            this.colors32[i].a = alpha;
        }
        this.m_mesh.colors32 = this.colors32;
    }

    /// <summary>
    /// Sets the color of the sprite.
    /// </summary>
    ///
    /// <param name='color'>
    /// The new color.
    /// </param>
    public void SetColor( Color32 color )
    {
        for (int i = 0; i < this.colors32.Length; i++) {
            this.colors32[i] = color;
        }
        this.m_mesh.colors32 = this.colors32;
    }
    
    public void SetZ( float z )
    {
    	if (this.vertices == null) {
            CreateQuadMesh();
        }
        
         for (int i = 0; i < this.vertices.Length;i++) {
            this.vertices[i].z = z;
        }
        this.m_mesh.vertices = this.vertices;
    }

    /// <summary>
    /// Sets the scale of the sprites texture.
    /// </summary>
    ///
    /// <param name='scale'>
    /// The new scale, where 0,0 is bottom left and 1,1 is top right.
    /// </param>
    public void SetTextureScale( Vector2 scale )
    {
        Vector2[] uvs = this.m_mesh.uv;

        // Scales the mesh's current UVs in place, so repeated calls compound. Two calls with 0.5
        // give 0.25.
        for (int i = uvs.Length - 1; i >= 0; i--) {
            uvs[i].x = uvs[i].x * scale.x;
            uvs[i].y = uvs[i].y * scale.y;
        }
        this.m_mesh.uv = uvs;
    }

    /// <summary>
    /// Redraws the sprite, maintaining the correct texture anchor and dimensions.
    /// Calls CreateQuadMesh when the vertices are null.
    /// </summary>
    public void ReMesh()
    {
        if (!this.customMesh) {
            if (this.vertices == null) {
                CreateQuadMesh();
            }
            // Example: size 100x50 with anchor (0.5,0.5) gives x from -50 to 50 and y from -25 to
            // 25. With anchor (0,0) it gives x from 0 to 100 and y from 0 to 50.
            float pLeft = -anchorPoint.x * size.x;
            float pRight = (1 - anchorPoint.x) * size.x;
            float pBottom = -anchorPoint.y * size.y;
            float pTop = (1 - anchorPoint.y) * size.y;

            // Vertex order is bottom-left, top-left, bottom-right, top-right. It must match the UV
            // order and the triangles in CreateQuadMesh.
            this.vertices[0].Set( pLeft, pBottom, this.vertices[0].z );
            this.vertices[1].Set( pLeft, pTop, this.vertices[1].z );
            this.vertices[2].Set( pRight, pBottom, this.vertices[2].z );
            this.vertices[3].Set( pRight, pTop, this.vertices[3].z );

            this.m_mesh.vertices = this.vertices;
            this.m_mesh.RecalculateBounds();

            //recalculate the bounds, keeping z present for 3D sprites.
            Bounds meshBounds = this.m_mesh.bounds;
            Vector3 center = meshBounds.center;
            Vector3 boundsSize = meshBounds.size;
            // Replaces the flat depth with boundsOffsetZ, centred halfway. A value of 10 spans z
            // from 0 to 10.
            boundsSize.z = this.boundsOffsetZ;
            center.z = this.boundsOffsetZ / 2;
            meshBounds.size = boundsSize;
            meshBounds.center = center;
            this.m_mesh.bounds = meshBounds;
        }
    }

    /// <summary>
    /// Creates the quad mesh.
    /// Essentially translates the provided UV coordinates with the pixel width and height.
    /// </summary>
    protected void CreateQuadMesh() {
        if (!this.customMesh) {
			// Vertices start at zero. Their positions are only filled in by ReMesh.
			this.vertices = new Vector3[4];
			
			if(nguiSprite == null)
			{
				this.uv = new Vector2[]
				{
					new Vector2(0f,0f),
					new Vector2(0, 1),
					new Vector2(1, 0),
					new Vector2(1, 1),
				};
			}
			else
			{
				Texture texture = atlas.texture;
				Rect ngui_uv = new Rect(nguiSprite.x, nguiSprite.y, nguiSprite.width, nguiSprite.height);
				// Converts the sprite's pixel rectangle in the atlas into 0..1 texture
				// coordinates.
				ngui_uv = NGUIMath.ConvertToTexCoords(ngui_uv, texture.width, texture.height);
				
				this.uv = new Vector2[]
				{
					new Vector2(ngui_uv.x,			ngui_uv.y),
					new Vector2(ngui_uv.x,			ngui_uv.y + ngui_uv.height),
					new Vector2(ngui_uv.x + ngui_uv.width, ngui_uv.y),
					new Vector2(ngui_uv.x + ngui_uv.width, ngui_uv.y + ngui_uv.height),
				};
			}

            // Two triangles over the four corners. Their winding decides which side of the quad
            // faces the camera.
            Triangle[] triangles = new Triangle[] {
                new Triangle( 0, 1, 2 ),
                new Triangle( 1, 3, 2 ),
            };

            int[] tris = new int[triangles.Length * 3];
            for (int i = 0; i < triangles.Length; i++) {
                Triangle tri = triangles[i];
                tris[i * 3] = tri.v1;
                tris[i * 3 + 1] = tri.v2;
                tris[i * 3 + 2] = tri.v3;
            }

            MeshFilter meshFilter;
            meshFilter = this.gameObject.GetComponent<MeshFilter>();
            m_mesh = meshFilter.mesh;
            m_mesh.Clear();
            m_mesh.vertices = this.vertices;
            m_mesh.uv = this.uv;
            m_mesh.triangles = tris;
        }
    }
	
	// NOTE: Sprites of differing textures will be merged into the first sprite's texture. Sprites of differing materials will be set to use the first sprite's material.
	/** Merges the textures and uvs of the sprites toghether to create a 
	 * new Atlas with the sprites placed inside the merged Atlas. */
	public static UnityEngine.Rect[] MergeTexturesToAtlas(List<Sprite> sprites)
	{	
		// The 1x1 texture is resized by PackTextures, which uses 1 pixel of padding and a 2048
		// size limit. The rects it returns are in 0..1 UV space.
		Texture2D newTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false);

		Texture2D[] textures = new Texture2D[sprites.Count];
		
		for (int i = 0; i < sprites.Count; ++i)
		{
			textures[i] = (Texture2D) sprites[i].renderer.sharedMaterial.mainTexture;
		}
		
		//We should be able to do this without the use of a mutable default renderer.material
		//but that brings up artifacts expecting a pot texture somwhere.
		UnityEngine.Rect[] rects = newTexture.PackTextures(textures, 1, 2048, false);
		// The first sprite's own material instance becomes the single material that every merged
		// sprite shares.
		Material newMaterial = sprites[0].renderer.material;
		newMaterial.mainTexture = newTexture;


		for (int spriteIndex = 0; spriteIndex < sprites.Count; ++spriteIndex)
		{
			//All sprites use the first sprite's material
			sprites[spriteIndex].renderer.sharedMaterial =  newMaterial;
			
			// This is the sprite's own uv array, so rewriting it below also changes the sprite's
			// uv field.
			Vector2[] spriteUVS = sprites[spriteIndex].uv;
			if (spriteUVS == null)
			{
				//ReMesh can generate the correct uv data, but it looks like it's only called from Sprite.Start
				//But calling Start manually seemed to cause corrputed sprites (warped offscreen or something).
				//Automatically calling ReMesh simulates this sprite.
				sprites[spriteIndex].ReMesh();
				spriteUVS = sprites[spriteIndex].uv;
				if (spriteUVS == null)
				{
					spriteUVS = sprites[spriteIndex].m_mesh.uv;
				}
			}
			
			for (int k = 0; k < spriteUVS.Length; ++k)
			{
				//All texture data is copied into the first sprite's texture, so rescale the uv coords to fit in that bounds.
				Vector2 newUVS = new Vector2(spriteUVS[k].x * rects[spriteIndex].width + rects[spriteIndex].x, 
				                             spriteUVS[k].y * rects[spriteIndex].height + rects[spriteIndex].y);
				spriteUVS[k] = newUVS;
			}
			//Set sprite's uvs to the new rescaled ones
			sprites[spriteIndex].m_mesh.uv = spriteUVS;
			
		}
		
		return rects;
	}
	
    /// <summary>
    /// Draws a wire box around the sprite's mesh bounds.
    /// </summary>
    [System.Diagnostics.Conditional( "UNITY_EDITOR" )]
    void OnDrawGizmosSelected() {
        if (DebugSettings.instance.drawSpriteAABB) {
            Bounds bounds = this.m_mesh.bounds;
            Gizmos.DrawWireCube( this.transform.position + bounds.center, bounds.size );
        }
    }

	protected virtual void Start()
	{
		// Sprites copied with initialized already true skip this first ReMesh.
		if (!initialized)
        {
        	ReMesh();
            initialized = true;
        }
	}
}
