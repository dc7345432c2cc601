/*
 * Builds a UI atlas for a Jam event from files on disk and caches it in the event's EventData, so
 * later calls return the same atlas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Drasania.Net
{

public partial class JamEventManager
{
	// The event's atlas: made once from the atlas.png and atlas.json that BuildAtlas wrote (sprite rectangles
	// as fractions of the texture, y from the top), or null while they aren't there.
	public UIAtlas GetAtlas(JamEvent evnt)
	{
		if(evnt == null || !evnt.exists) return null;
		EventData eventData = null;
		// An event with no entry in eventDataDict gets no atlas, even when its files exist.
		if(!eventDataDict.TryGetValue(evnt.id, out eventData)) return null;
		if(eventData.atlas != null) return eventData.atlas;
		if(!HasAtlasFile(evnt)) return null;

		string eventDir = GetEventDirectory(evnt.id);
		try {
			var texture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
			// A file that isn't a readable image gives null. Nothing is cached, so the next call
			// tries again.
			if(!texture.LoadImage(File.ReadAllBytes(Path.Combine(eventDir, atlasFilename)))) return null;

			UIAtlas atlas = new GameObject("EventAtlas " + evnt.id).AddComponent<UIAtlas>();
			atlas.spriteMaterial = new Material(Shader.Find("Unlit/Transparent Colored"));
			atlas.spriteMaterial.mainTexture = texture;
			var sprites = JSON.LoadFromFile(Path.Combine(eventDir, atlasJsonFilename)).GetRequiredValue<List<object>>("sprites");
			foreach(IDictionary<string, object> sprite in sprites) {
				atlas.spriteList.Add(new UISpriteData {
					name = sprite.GetRequiredValue<string>("name"),
					x = Mathf.RoundToInt(Convert.ToSingle(sprite["x"]) * texture.width),
					y = Mathf.RoundToInt(Convert.ToSingle(sprite["y"]) * texture.height),
					width = Mathf.RoundToInt(Convert.ToSingle(sprite["w"]) * texture.width),
					height = Mathf.RoundToInt(Convert.ToSingle(sprite["h"]) * texture.height)
				});
			}
			eventData.atlas = atlas;
			return atlas;
		} catch(Exception e) {
			Debug.LogException(e);
			return null;
		}
	}
}

}
