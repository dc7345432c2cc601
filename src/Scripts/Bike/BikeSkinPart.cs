/*
 * Describes one skin part: its ids, its placement (position, rotation, scales and an optional
 * hotspot) and its color overlays, each with texture rects and a color. LoadFromFile reads a JSON
 * descriptor whose path GetDescriptorFile builds from the part and id. LoadFromDictionary turns
 * the descriptor values into the placement and the overlay rects, creating default overlays when
 * none were supplied.
 */
using System;
using System.IO;
using UnityEngine;

[Serializable]
public class BikeSkinPart
{
	private int width;

	private int height;

	public Vector2 position;

	public float degRotation;

	public float scaleX = 1f;

	public float scaleY = 1f;

	public float scale = 1f;

	/// <summary>
	/// x and y come from the descriptor's hotspot, and z from its "s" value or 1.
	/// </summary>
	public Vector3? hotspot;

	/// <summary>
	/// Deep copy: the overlay array and each overlay are new objects.
	/// </summary>
	public BikeSkinPart(BikeSkinPart other)
	{
		this.part = other.part;
		this.width = other.width;
		this.height = other.height;
		this.id = other.id;
		this.groupId = other.groupId;
		if (other.colors != null)
		{
			this.colors = new BikeSkinPart.ColorOverlay[other.colors.Length];
			for (int i = 0; i < this.colors.Length; i++)
			{
				this.colors[i] = new BikeSkinPart.ColorOverlay(other.colors[i]);
			}
		}
		this.position = other.position;
		this.degRotation = other.degRotation;
		this.scaleX = other.scaleX;
		this.scaleY = other.scaleY;
		this.scale = other.scale;
		this.hotspot = other.hotspot;
	}

	public BikeSkinPart(BikePart part, int groupId, int id, BikeSkinPart.ColorOverlay[] colors)
	{
		this.part = part;
		this.id = id;
		this.groupId = groupId;
		this.colors = colors;
	}

	public int id { get; set; }

	public int groupId { get; set; }

	public BikePart part { get; private set; }

	public BikeSkinPart.ColorOverlay[] colors { get; private set; }

	/// <summary>
	/// A negative group id marks the part as disabled, and BikeSkin then skips loading its
	/// descriptor.
	/// </summary>
	public bool isEnabled
	{
		get
		{
			return this.groupId >= 0;
		}
	}

	/// <summary>
	/// Returns false for a missing file, and also when reading or parsing throws, after logging the
	/// exception. Fields set before the throw keep their new values.
	/// </summary>
	public bool LoadFromFile(string filepath)
	{
		if (!File.Exists(filepath))
		{
			return false;
		}
		try
		{
			MutableDictionary mutableDictionary = new MutableDictionary(filepath);
			this.LoadFromDictionary(mutableDictionary);
			return true;
		}
		catch (Exception exception)
		{
			Debug.LogException(exception);
		}
		return false;
	}

	protected virtual void LoadFromDictionary(MutableDictionary dict)
	{
		this.degRotation = (float)dict["degRotation"];
		Vector3 vector = Vector3.zero;
		// The offset is scaled by 0.00675, x is negated, and the result is rotated by degRotation
		// about the z axis before being added to posX/posY. E.g. offset (100, 0) gives (-0.675,
		// 0), which becomes (0, -0.675) at 90 degrees.
		vector.x = -((float)dict["offset"]["x"] * 0.00675f);
		vector.y = (float)dict["offset"]["y"] * 0.00675f;
		vector = Quaternion.AngleAxis(this.degRotation, Vector3.forward) * vector;
		this.position.x = (float)dict["posX"] + vector.x;
		this.position.y = (float)dict["posY"] + vector.y;
		// Missing scale keys leave the values at their default of 1.
		if (dict.HasKey("scaleX"))
		{
			this.scaleX = (float)dict["scaleX"];
		}
		if (dict.HasKey("scaleY"))
		{
			this.scaleY = (float)dict["scaleY"];
		}
		if (dict.HasKey("scale"))
		{
			this.scale = (float)dict["scale"];
		}
		if (dict.HasKey("hotspot"))
		{
			this.hotspot = new Vector3?(new Vector3((float)dict["hotspot"]["x"], (float)dict["hotspot"]["y"], dict["hotspot"]["s"].WithDefault(1f)));
		}
		if (dict.HasKey("layers"))
		{
			MutableDictionary mutableDictionary = (MutableDictionary)dict["layers"];
			// The base rect is read from the "base" layer entry for the current texture quality
			// suffix.
			Rect baseRect = new Rect((float)mutableDictionary["base" + Platform.GetTextureQualitySuffix()]["x"], (float)mutableDictionary["base" + Platform.GetTextureQualitySuffix()]["y"], (float)mutableDictionary["base" + Platform.GetTextureQualitySuffix()]["w"], (float)mutableDictionary["base" + Platform.GetTextureQualitySuffix()]["h"]);
			// When no colors were supplied, one overlay is created for every three layer entries
			// beyond the first, e.g. 7 entries give (7 - 1) / 3 = 2. Overlays 0 and 1 get the
			// default primary color and later ones mid grey.
			if (this.colors == null)
			{
				this.colors = new BikeSkinPart.ColorOverlay[(mutableDictionary.Count - 1) / 3];
				for (int i = 0; i < this.colors.Length; i++)
				{
					this.colors[i] = new BikeSkinPart.ColorOverlay((i > 1) ? new Color(0.5f, 0.5f, 0.5f, 1f) : (Color)BikeSkin.defaultPrimaryColor);
				}
			}
			// Overlay j takes its rect from layer entry j plus the quality suffix. A missing entry
			// leaves that overlay's rects unset, and a supplied color array shorter than the layer
			// count limits how many overlays are filled.
			for (int j = 0; j < (mutableDictionary.Count - 1) / 3 && j < this.colors.Length; j++)
			{
				MutableDictionary mutableDictionary2 = (MutableDictionary)mutableDictionary[string.Empty + j + Platform.GetTextureQualitySuffix()];
				if (mutableDictionary2 != null)
				{
					this.colors[j].rect = new Rect((float)mutableDictionary2["x"], (float)mutableDictionary2["y"], (float)mutableDictionary2["w"], (float)mutableDictionary2["h"]);
					this.colors[j].baseRect = baseRect;
				}
			}
		}
	}

	/// <summary>
	/// Resource path without an extension, e.g. Skins/bike3/FrontWheel.
	/// </summary>
	public string GetImageFile()
	{
		return "Skins/" + BikeSkinPart.GetTypeOfPart(this.part) + this.id + "/" + Enum.GetName(typeof(BikePart), this.part);
	}

	/// <summary>
	/// Any part not in the bike list counts as a rider part.
	/// </summary>
	public static string GetTypeOfPart(BikePart part)
	{
		switch (part)
		{
		case BikePart.FrontSuspensionCover:
		case BikePart.Bike:
		case BikePart.RearSuspension:
		case BikePart.FrontSuspension:
		case BikePart.RearWheel:
		case BikePart.FrontWheel:
			return "bike";
		default:
			return "rider";
		}
	}

	/// <summary>
	/// Left and right parts share one descriptor, both wheels share Wheel, and other parts use
	/// their enum name.
	/// </summary>
	public static string GetDescriptorName(BikePart part)
	{
		string result;
		switch (part)
		{
		case BikePart.RightShoulder:
		case BikePart.LeftShoulder:
			result = "Shoulder";
			break;
		case BikePart.RightLeg:
		case BikePart.LeftLeg:
			result = "Leg";
			break;
		case BikePart.RightFoot:
		case BikePart.LeftFoot:
			result = "Foot";
			break;
		case BikePart.RightHand:
		case BikePart.LeftHand:
			result = "Hand";
			break;
		case BikePart.RearWheel:
		case BikePart.FrontWheel:
			result = "Wheel";
			break;
		default:
			result = Enum.GetName(typeof(BikePart), part);
			break;
		}
		return result;
	}

	/// <summary>
	/// E.g. LeftHand with id 2 gives AppContentDataPath/Skins/rider2/Hand.json.
	/// </summary>
	public static string GetDescriptorFile(BikePart part, int id)
	{
		string descriptorName = BikeSkinPart.GetDescriptorName(part);
		return string.Concat(new object[]
		{
			Paths.AppContentDataPath,
			"/Skins/",
			BikeSkinPart.GetTypeOfPart(part),
			id,
			"/",
			descriptorName,
			".json"
		});
	}

	public string GetDescriptorFile()
	{
		return BikeSkinPart.GetDescriptorFile(this.part, this.id);
	}

	/// <summary>
	/// One color layer of a part. rect and baseRect come from the descriptor's layer and base
	/// entries, and color is assigned through BikeSkin.
	/// </summary>
	public class ColorOverlay
	{
		public Rect rect;

		public Rect baseRect;

		public int height;

		public int width;

		public Color color;

		public ColorOverlay(Color color)
		{
			this.color = color;
		}

		public ColorOverlay(BikeSkinPart.ColorOverlay other)
		{
			this.rect = other.rect;
			this.baseRect = other.baseRect;
			this.height = other.height;
			this.width = other.width;
			this.color = other.color;
		}
	}
}
