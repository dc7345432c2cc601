/*
 * Turns the heightmap loaded by Track into a drive-area mesh, with two vertices per heightmap
 * column, one at each edge of the drive area, joined by quads. LoadFile runs the base loader, sets
 * up the repeating track texture, builds the vertex, colour, UV and index arrays, and uploads them
 * through ReMesh. After that, each LateUpdate reruns ReMesh when dirty, then replaces the triangle
 * list with only the strips around the camera, rebuilding it only when that window moves.
 * RecalculateMeshTangents is a standalone helper for any mesh with normals and UVs.
 */
using UnityEngine;
using CameraExtensionMethods;

[RequireComponent(typeof(MeshFilter))]
public class TrackMesh : Track
{
    /// <summary>
    /// The initial visible index buffer holds 200 triangles (600 ints); each growth leaves room for
    /// 16 triangles beyond what is needed.
    /// </summary>
    const int startupSize = 200;
    const int growExtraTriangles = 16;

    Mesh mesh;
    bool dirty = false;

    /// <summary>
    /// Set by TrackLayer.SetCameraViewSize; Start falls back to Camera.main only if no camera was
    /// assigned.
    /// </summary>
    public Camera camera;
    
    private int[] visibleTriangleIndices = new int[startupSize * 3];

    // Number of strips between triangles entering and exiting view
    [SerializeField]
    private int sideBufferSize = 5;
    /// <summary>
    /// These hold the last window uploaded. Both start at -1, so for any ordinary camera position
    /// the first UpdateCulling finds a change.
    /// </summary>
    private int lastStripOffset = -1;
    private int lastNumberOfStripsForCamera = -1;
    private int numberOfStripsForCamera;
    
    void Start()
    {
        if (!mesh)
        {
            MeshFilter filter = gameObject.GetComponent<MeshFilter>();
            mesh = filter.mesh;
        }
        if (!camera)
        {
            camera = Camera.main;
        }
    }
    
    /// <summary>
    /// Narrows the mesh's triangles to the strips the camera can see, plus a buffer.
    /// </summary>
    void UpdateCulling()
    {
        Vector3 cameraPos = camera.transform.position;
        // Find rough width of visible track
        float viewWidth = camera.GetViewSizeAtDistance(transform.position.z - cameraPos.z).x;
        // Example: a view width of 30 units with scale.x 2 gives 15 strips.
        numberOfStripsForCamera = Mathf.CeilToInt(viewWidth / scale.x);
        
        int firstIndex = (int)((cameraPos.x / scale.x) - numberOfStripsForCamera) / 2;
        // Round down to nearest sideBufferSize
        firstIndex -= firstIndex % sideBufferSize;
        // Snapping firstIndex to multiples of sideBufferSize means the triangle list is
        // re-uploaded only when the camera crosses a step. With the default of 5, indices 10 to 14
        // all map to 10. Negative indices round toward zero and are clamped below.
        bool changed = firstIndex != lastStripOffset ||
                !(numberOfStripsForCamera == lastNumberOfStripsForCamera);
        if (changed)
        {
            int vertsPerStrip = 2;
            // Visible strips are the camera width plus the buffer, capped at the track's total,
            // and counted in units of 12 indices.
            int stripsInView = Mathf.Min(numberOfStripsForCamera + sideBufferSize, driveAreaIndices.Length / (vertsPerStrip * 2 * 3));
            int indicesPerStrip = vertsPerStrip * 2 * 3;
            int triangleCount = stripsInView * indicesPerStrip;
            int driveIndicesLength = driveAreaIndices.Length;
            // Clamps the start so the copy never runs past the end. Example: with 100 units and 20
            // visible, the start stays between 0 and 80.
            int driveFirstIndex = Mathf.Min(Mathf.Max(0, firstIndex), driveIndicesLength / indicesPerStrip - stripsInView);
            // The buffer grows only when it is too small, with spare room, and is never shrunk.
            if (visibleTriangleIndices == null || visibleTriangleIndices.Length < triangleCount)
            {
                visibleTriangleIndices = new int[triangleCount + growExtraTriangles * 3];
            }
            // Copy appropriate indices from driveAreaIndices to my array
            System.Array.Copy(driveAreaIndices, driveFirstIndex * indicesPerStrip, visibleTriangleIndices, 0, triangleCount);
            
            // Each change reassigns the whole buffer as the mesh's triangle list.
            mesh.triangles = visibleTriangleIndices;
            
            // Stored so the next frame skips the upload when nothing moved.
            lastStripOffset = firstIndex;
            lastNumberOfStripsForCamera = numberOfStripsForCamera;
        }
    }
    
    void LateUpdate()
    {
        // Rebuilding first means culling works on the current index array.
        if (dirty)
        {
            ReMesh();
        }
        UpdateCulling();
    }
    
    /// <summary>
    /// Uploads the full drive-area arrays to the MeshFilter's mesh and recomputes normals.
    /// </summary>
    void ReMesh()
    {
        if (!mesh)
        {
            MeshFilter filter = gameObject.GetComponent<MeshFilter>();
            mesh = filter.mesh;
        }
        
        // Clearing first drops the old triangle list, which could otherwise index past a new,
        // shorter vertex array while the vertices are replaced.
        mesh.Clear();
        mesh.vertices = driveAreaVertices;
        mesh.colors = driveAreaColors;
        mesh.uv = driveAreaTexCoords;
        mesh.triangles = driveAreaIndices;
        // Set after the triangles so the mesh keeps the stored drive-area bounds.
        mesh.bounds = driveAreaBounds;
        mesh.RecalculateNormals();
        // Must follow RecalculateNormals because it edits the computed normals.
        SoftenNormalsInHills(mesh);
    }
    
    /// <summary>
    /// Pulls normals whose x is below -0.3 toward that threshold, keeping 10% of the excess.
    /// Example: x -0.8 becomes -0.3 + (-0.5 × 0.1) = -0.35, and y becomes sqrt(1 - 0.1225) ≈ 0.937.
    /// </summary>
    void SoftenNormalsInHills(Mesh mesh)
    {
        Vector3[] normals = mesh.normals;
        // Soften normals on downward slopes
        float downThreshold = -0.3f;
        float mult = 0.1f;
        for (int i = 0; i < normals.Length; i++)
        {
            if (normals[i].x < downThreshold)
            {
                normals[i].x = downThreshold + (normals[i].x - downThreshold) * mult;
                normals[i].y = Mathf.Sqrt(1-normals[i].x * normals[i].x);
            }
        }
        
        // Mesh.normals returns a copy, so the edits take effect only once assigned back.
        mesh.normals = normals;
    }

    /// <summary>
    /// Calls the base loader first so the data the later steps read has been loaded, then sets up
    /// the material and builds the mesh.
    /// </summary>
    public override void LoadFile(MutableDictionary environmentInfo, TrackData data, int laps, bool endlessMode)
    {
        base.LoadFile(environmentInfo, data, laps, endlessMode);

        Vector2 uvScale, uvOffset;

        Vector2 smudgeScale = new Vector2((float)environmentInfo["smudgeScaleX"], (float)environmentInfo["smudgeScaleY"]);
        uvScale = new Vector2((float)environmentInfo["trackTextureScaleX"], (float)environmentInfo["trackTextureScaleY"]);
        uvOffset = new Vector2((float)environmentInfo["trackTextureOffsetX"], (float)environmentInfo["trackTextureOffsetY"]);

        // A non-positive scale is replaced by 1 only when the matching trackTextureScale key is
        // absent.
        if (smudgeScale.x <= 0f && !environmentInfo.HasKey("trackTextureScaleX"))
        {
            smudgeScale.x = 1f;
        }
        if (smudgeScale.y <= 0f && !environmentInfo.HasKey("trackTextureScaleY"))
        {
            smudgeScale.y = 1f;
        }
        if (uvScale.x <= 0f && !environmentInfo.HasKey("trackTextureScaleX"))
        {
            uvScale.x = 1f;
        }
        if (uvScale.y <= 0f && !environmentInfo.HasKey("trackTextureScaleY"))
        {
            uvScale.y = 1f;
        }
        
        // Example: a full width of 100 and uvScale.x 0.333 give 33 whole repeats, so uvScale.x
        // becomes 0.33.
        if (endlessMode)
        {
            // Make uv a multiple of track's scale
            float nfullwidth = (hmap.xsize-1 + padding);
            // Texture scale
            int ntexscale = (int)(nfullwidth * uvScale.x + 0.5);
            // Smudge scale
            int nsmudgescale = (int)(nfullwidth * smudgeScale.x + 0.5);
            
            uvScale.x = ntexscale / nfullwidth;
            smudgeScale.x = nsmudgescale / nfullwidth;
        }

        string driveAreaTexPath = (string)environmentInfo["trackTexture"];
        Texture2D driveAreaTex = GameResources.LoadTexture(driveAreaTexPath);
        // Repeat wrap is required because UV x runs from 0 up to the column count.
        driveAreaTex.wrapMode = TextureWrapMode.Repeat;
        
        renderer.material.mainTexture = driveAreaTex;
        renderer.material.mainTextureScale = uvScale;
        renderer.material.mainTextureOffset = uvOffset;

        // ReMesh must follow these builds because it uploads the arrays they fill.
        BuildDriveAreaVertices();
        CalculateLighting();

        ReMesh();
    }

    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    private void OnDrawGizmosSelected()
    {
        Gizmos.DrawWireCube(transform.position + driveAreaBounds.center, driveAreaBounds.size);
    }

    /// <summary>
    /// Creates two vertices per heightmap column at x = i × scale.x and y = height × scale.y, one
    /// at z -driveAreaWidth and one at z 0. It also builds bounds covering that box and six indices
    /// per column.
    /// </summary>
    private void BuildDriveAreaVertices()
    {
        const int vertCountPerStrip = 2;
        
        int nPoints = hmap.xsize * vertCountPerStrip;

        driveAreaVertices = new Vector3[nPoints];
        driveAreaTexCoords = new Vector2[nPoints];
        driveAreaColors = new Color[nPoints];

        float ymin, ymax;
        hmap.FindExtremeY(out ymin, out ymax, leftSideWall.Length);

        driveAreaBounds = new Bounds();
        driveAreaBounds.min = new Vector3(0, ymin * scale.y, -driveAreaWidth);
        driveAreaBounds.max = new Vector3(hmap.xsize * scale.x, ymax * scale.y, 0);

        driveAreaIndices = new int[nPoints/2 * 6];

        int[] ydata = hmap.heightData;
        for (int i = 0; i < hmap.xsize; i++)
        {
            int index = i * vertCountPerStrip;
            
            driveAreaVertices[index] = new Vector3(i * scale.x, ydata[i] * scale.y, -driveAreaWidth);
            driveAreaVertices[index+1] = new Vector3(i * scale.x, ydata[i] * scale.y, 0);
            
            driveAreaTexCoords[index] = new Vector2((float)i, 0f);
            driveAreaTexCoords[index+1] = new Vector2((float)(i+1), 1f);
            driveAreaColors[index] = Color.white;
            driveAreaColors[index+1] = Color.white;

            if (i < hmap.xsize - vertCountPerStrip)
            {
                // Two triangles join column i to column i+1. For i = 0 the indices are 0,1,2 and
                // 2,1,3.
                driveAreaIndices[6*i] = index;
                driveAreaIndices[6*i+1] = index+1;
                driveAreaIndices[6*i+2] = index+2;
                driveAreaIndices[6*i+3] = index+2;
                driveAreaIndices[6*i+4] = index+1;
                driveAreaIndices[6*i+5] = index+3;
            }
        }
    }

    private void CalculateLighting()
    {
    }
    
    /// <summary>
    /// Computes per-vertex tangents from positions, UVs and normals and assigns them to the mesh,
    /// which must already have normals and UVs for every vertex.
    /// </summary>
    public static void RecalculateMeshTangents(Mesh mesh)
    {
        //speed up math by copying the mesh arrays
        int[] triangles = mesh.triangles;
        Vector3[] vertices = mesh.vertices;
        Vector2[] uv = mesh.uv;
        Vector3[] normals = mesh.normals;
     
        //variable definitions
        int triangleCount = triangles.Length;
        int vertexCount = vertices.Length;
     
        Vector3[] tan1 = new Vector3[vertexCount];
        Vector3[] tan2 = new Vector3[vertexCount];
     
        var tangents = new Vector4[vertexCount];
     
        for (long a = 0; a < triangleCount; a += 3)
        {
            long i1 = triangles[a + 0];
            long i2 = triangles[a + 1];
            long i3 = triangles[a + 2];
         
            Vector3 v1 = vertices[i1];
            Vector3 v2 = vertices[i2];
            Vector3 v3 = vertices[i3];
         
            Vector2 w1 = uv[i1];
            Vector2 w2 = uv[i2];
            Vector2 w3 = uv[i3];
         
            float x1 = v2.x - v1.x;
            float x2 = v3.x - v1.x;
            float y1 = v2.y - v1.y;
            float y2 = v3.y - v1.y;
            float z1 = v2.z - v1.z;
            float z2 = v3.z - v1.z;
         
            float s1 = w2.x - w1.x;
            float s2 = w3.x - w1.x;
            float t1 = w2.y - w1.y;
            float t2 = w3.y - w1.y;
         
            // Each triangle's tangent and bitangent come from solving its UV deltas against its
            // edge vectors; div is the determinant of that 2×2 UV system.
            float div = s1 * t2 - s2 * t1;
            float r = 1f / div;
         
            Vector3 sdir = new Vector3((t2 * x1 - t1 * x2) * r, (t2 * y1 - t1 * y2) * r, (t2 * z1 - t1 * z2) * r);
            Vector3 tdir = new Vector3((s1 * x2 - s2 * x1) * r, (s1 * y2 - s2 * y1) * r, (s1 * z2 - s2 * z1) * r);
         
            // Tangents are summed per vertex, so a shared vertex ends up with the combined
            // direction of every triangle touching it.
            tan1[i1] += sdir;
            tan1[i2] += sdir;
            tan1[i3] += sdir;
         
            tan2[i1] += tdir;
            tan2[i2] += tdir;
            tan2[i3] += tdir;
        }
     
     
        for (long a = 0; a < vertexCount; a++)
        {
            Vector3 n = normals[a];
            Vector3 t = tan1[a];
         
            // Makes the accumulated tangent perpendicular to the normal and unit length.
            Vector3.OrthoNormalize(ref n, ref t);
            tangents[a].x = t.x;
            tangents[a].y = t.y;
            tangents[a].z = t.z;
         
            // w records handedness: it is -1 when the accumulated bitangent points against normal
            // × tangent, so shaders can mirror the bitangent.
            tangents[a].w = (Vector3.Dot(Vector3.Cross(n, t), tan2[a]) < 0.0f) ? -1.0f : 1.0f;
        }
     
        mesh.tangents = tangents;
    }
}
