/*
 * A Head-type bike skin part that adds a head offset. The copy constructor copies the offset, and
 * loading reads it from the headX and headY entries after the base fields load.
 */
using System;
using UnityEngine;


[Serializable]
public class HeadSkinPart : BikeSkinPart
{
	public Vector2 headPosition;

	public HeadSkinPart(int groupId, int id, ColorOverlay[] colors)
		: base(BikePart.Head, groupId, id ,colors)
	{
	}

	public HeadSkinPart(HeadSkinPart other)
		: base(other)
	{
		this.headPosition = other.headPosition;
	}

	protected override void LoadFromDictionary(MutableDictionary dict)
	{
		base.LoadFromDictionary(dict);
		this.headPosition.x = (float)dict["headX"];
		this.headPosition.y = (float)dict["headY"];
	}
}
