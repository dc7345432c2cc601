using UnityEngine;

public static class UIAtlasExtensions
{
	// Puts the texture made for the device's texture quality (Platform.GetTextureQualitySuffix) on the atlas, where there is one.
	public static void SetTextureQuality(this UIAtlas atlas)
	{
		// Nothing changes when no such texture exists or the atlas has no sprite material.
		Texture2D texture = GameResources.LoadTextureIfExists("Atlases/" + atlas.name);
		if (texture != null && atlas.spriteMaterial != null) {
			atlas.spriteMaterial.mainTexture = texture;
		}
	}
}
