/*
 * Builds a grid mesh carrying a multiply-blended shadow texture and moves it along the track
 * surface under a given point. The public Setup must run first. It loads the texture and material,
 * sizes the vertex, UV and index arrays from the slice counts, and uploads UVs and triangles.
 * After that, each UpdateShadow call rewrites only the vertex positions and bounds from sampled
 * track heights.
 */
using Prime31;
using System.Globalization;
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public class SimpleShadow : MonoBehaviour 
{
	private Texture2D msm_texture;
	
	private Track m_track;
	[SerializeField]
	private float m_length;
	[SerializeField]
	private float m_width;
	
	private int m_lengthSlices;
	private int m_widthSlices;
	
	private float m_invLengthSlices;
	private float m_invWidthSlices;
	
	private float m_stepZ;
	
	private int[] m_indices;
	private Vector3[] m_vertices;
	private Vector2[] m_uv;
	
	[SerializeField]
	private Vector3 m_offset = Vector3.zero;
	
	private Mesh mesh;

	private Color shadowColor = Color.black;
	
	public Vector3 offset
	{
		set 
		{
			m_offset = value;
		}
	}
	
	private void Setup(MutableDictionary environmentInfo) 
	{
		if (mesh == null)
		{
			// filter.mesh gives this object its own mesh instance, which is kept and reused on
			// later calls.
			MeshFilter filter = GetComponent<MeshFilter>();
			if (filter != null)
				mesh = filter.mesh;
		}

		msm_texture = GameResources.LoadTexture("biker_shadow");
		
		Material material = GameResources.LoadMaterial("Materials/Alpha Blend Multiply No Depth Test");
		renderer.material = material;
		
		renderer.material.mainTexture = msm_texture;
		renderer.material.renderQueue = 2458;
	}
	
	public void UpdateShadow(Vector3 pos)
	{
		m_stepZ = m_width * m_invWidthSlices;
		
		float tessellationPortion = 4;
			
		float pivot = pos.x;
		float pivotFront = pivot - tessellationPortion/2.0f;
		float pivotBack = pivot + tessellationPortion/2.0f;
		
		// The span covers m_length plus 4 units of padding around pos.x, shifted by m_offset.x.
		// For example, length 2 at x 10 runs from 7 to 13.
		float startZ = pivotFront - m_length * 0.5f + m_offset.x;
		float endZ = pivotBack + m_length * 0.5f + m_offset.x;
			
		float length = endZ - startZ;
		float stepZ = length * m_invLengthSlices;
		
		float startX = pos.z - m_width * 0.5f + m_offset.z;
		
		Vector3 loc = new Vector3(startZ, 0.0f, 0.0f);
		
		int j = 0;
		// Each of the lengthSlices+1 rows writes two vertices, at startX and one width step beyond
		// it, both at the track height for that row's x.
		for (int i = 0; i < m_lengthSlices + 1; ++i)
		{
			loc.y = m_offset.y + m_track.GetInterpolatedHeightAt(loc.x);
			loc.z = startX;
			m_vertices[j++] = loc;
			loc.z = startX + m_stepZ;
			m_vertices[j++] = loc;
			loc.x += stepZ;
		}
		
		mesh.vertices = m_vertices;
		mesh.RecalculateBounds();
	}
	
	public void Setup(Track track, float length, float width, int lengthSlices, int widthSlices, MutableDictionary environmentInfo)
	{	
		Setup(environmentInfo);
		
		m_track = track;
		m_length = length;
		m_width = width;
		m_lengthSlices = lengthSlices;
		m_widthSlices = widthSlices;
		
		m_invLengthSlices = 1.0f / lengthSlices;
		m_invWidthSlices = 1.0f / widthSlices;
		
		// The grid has (lengthSlices+1) by (widthSlices+1) vertices and two triangles per cell.
		// For example, 4 by 1 slices gives 10 vertices and 24 indices.
		int nVertices = (m_lengthSlices + 1) * (m_widthSlices + 1);
		int nIndices = 6 * m_lengthSlices * m_widthSlices;
		
		m_uv = new Vector2[nVertices];
		m_vertices = new Vector3[nVertices];
		m_indices = new int[nIndices];
		
		int j = 0;
		int p = 0;
		
		// First pass, count the number of current quad vertices, and generate indices
		for (int i = 0; i < m_lengthSlices; ++i)
		{
			for (int k = 0; k < m_widthSlices; ++k)
			{
				// Rows are widthSlices+1 vertices apart. Each cell emits (cur+k, cur+k+1, next+k)
				// and (next+k, cur+k+1, next+k+1).
				int currIdx = i * (m_widthSlices + 1);
				int nextIdx = currIdx + (m_widthSlices + 1);
				
				m_indices[p*6 + 0] = currIdx + k;
				m_indices[p*6 + 1] = currIdx + k + 1;
				m_indices[p*6 + 2] = nextIdx + k;
				
				m_indices[p*6 + 1 + 2] = nextIdx + k;
				m_indices[p*6 + 2 + 2] = currIdx + k + 1;
				m_indices[p*6 + 3 + 2] = nextIdx + k + 1;
				p++;
				
				j += 6;
			}
		}
		
		float x = 0;
		float y = 0;
		
		int n = 0;
		
		// Second pass, generate quad vertices
		for (int i = 0; i < m_lengthSlices + 1; ++i)
		{
			x = i * m_invLengthSlices;
			
			for (int k = 0; k < m_widthSlices + 1; ++k)
			{
				y = k * m_invWidthSlices;
				
				m_uv[n].x = x;
				m_uv[n].y = y;
				n += 1;
			}
		}
		
		setShadowColor(environmentInfo);

		mesh.Clear();
		mesh.vertices = m_vertices;
		mesh.uv = m_uv;
		mesh.triangles = m_indices;
	}	

	private void setShadowColor(MutableDictionary environmentInfo)
	{
		// Expects RRGGBB hex: "FF8000" gives r 1, g about 0.502, b 0, and alpha is forced to 1. A
		// null value gives black.
		string hex = (string)environmentInfo["bikeShadowColor"];
		if (hex == null)
		{
			shadowColor = Color.black;
		}
		else
		{
			shadowColor.r = byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber) / 255f;
			shadowColor.g = byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber) / 255f;
			shadowColor.b = byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber) / 255f;
			shadowColor.a = 1.0f;
		}
	}
}
