/*
 * Scrolls one shared texture across every OverlayObject in the scene so they read as one
 * continuous moving pattern. Init shifts each object's mesh UVs by its world position (scaled by
 * scale, sheared by scew) and zeroes the material offset. Update waits out delayTimer, then
 * advances the offset along one axis, and restarts the delay after each full pass. Init is retried
 * every frame until at least one OverlayObject exists.
 */
using UnityEngine;

using Drasania;

public class TrackSelectOverlays : MonoBehaviour
{
	public float delayTime;
	
	float delayTimer;
	
	public float scale = 0.4f;
	public float scew = 0.2f;
	
	public float animationSpeed = 0.6f;
	
	public bool	horizontal = true;
	
	bool initialized;
	
	Material sharedMaterial;
	
	OverlayObject[] meshObjects;
	
	void Init()
	{
		meshObjects = FindObjectsOfType<OverlayObject>();
	
		if (meshObjects.Length > 0)
		{
			// All objects are assumed to share the first object's material, so the one offset set
			// in Update moves them all together.
			sharedMaterial = meshObjects[0].renderer.sharedMaterial;
			
			foreach (var ob in meshObjects)
			{
				var filter = ob.GetComponent<MeshFilter>();

				// Reading MeshFilter.mesh gives this object its own mesh instance, so the UV edits
				// below stay on this object.
				Mesh mesh = filter.mesh;

				var uvs = mesh.uv;
				
				for (var i = 0; i < uvs.Length; i++)
				{
					if(horizontal)
					{
						uvs[i].x -= (ob.transform.position.x * scale) - (ob.transform.position.y * scew);
					}
					else
					{
						uvs[i].y -= (ob.transform.position.y * scale) - (ob.transform.position.x * scew);
					}
				}

				mesh.uv = uvs;
			}
			
			sharedMaterial.SetTextureOffset("_MainTex", Vector2.zero);
		
			initialized = true;
		}
	}
	
	void OnEnable()
	{
		delayTimer = delayTime;
	}
	
	void Update()
	{
		if (delayTimer > 0)
		{
			delayTimer -= Time.deltaTime;
			return;
		}
	
		if (initialized)
		{
			var offset = sharedMaterial.GetTextureOffset("_MainTex");
			
			if(horizontal)
			{
				offset.x += animationSpeed * Time.deltaTime;
			
				// The offset is tested before wrapping, so the pause starts once per pass. For
				// example, 0.98 plus 0.6 × 0.05 is 1.01, which restarts the delay and wraps to
				// 0.01.
				if (offset.x < -1 || offset.x > 1)
				{
					delayTimer = delayTime;
				}
			
				offset.x = offset.x - (int)offset.x;
			}
			else
			{
				offset.y += animationSpeed * Time.deltaTime;
				
				if (offset.y < -1 || offset.y > 1)
				{
					delayTimer = delayTime;
				}
				
				offset.y = offset.y - (int)offset.y;
			}
			
			sharedMaterial.SetTextureOffset("_MainTex", offset);
		}
		else
		{
			Init();
		}
	}
}
