/*
 * Builds and edits the set of skin parts for a bike and its rider, reading JSON settings files
 * stored per type and id under the content Skins folder. The constructors either merge the bike
 * and rider settings or take a prepared dictionary. SetupSkin reads the number plate, the override
 * groups and the per-part entries, and passes each part through SetupSkinPart and LoadPart, which
 * resolve the id to load and read the part's descriptor. Override groups in partOverrideGroups
 * remap a part's loaded id according to the bike or rider id. Colors can be set per part or per
 * side and copied between skins, and ToDictionary writes the skin back out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class BikeSkin
{
	/// <summary>
	/// Default overlay colors used by the id-based constructor. The primary one also seeds new
	/// overlays in BikeSkinPart.
	/// </summary>
	public static Color32 defaultPrimaryColor = ColorUtil.HexToColor("ffd800");

	public static Color32 defaultSecondaryBikeColor = ColorUtil.HexToColor("4156a3");

	public static Color32 defaultTertiaryBikeColor = ColorUtil.HexToColor("7f7f7f");

	public static Color32 defaultSecondaryRiderColor = ColorUtil.HexToColor("ffffff");

	public static readonly string skinPath = Paths.AppContentDataPath + "/Skins/";

	/// <summary>
	/// One entry per loaded part, including parts disabled after a failed load. The head is stored
	/// here as well as in the head field.
	/// </summary>
	public Dictionary<BikePart, BikeSkinPart> skinParts = new Dictionary<BikePart, BikeSkinPart>();

	public HeadSkinPart head;

	/// <summary>
	/// Maps a group id to a table from base bike or rider id to the id actually loaded; see
	/// SubstitutePart.
	/// </summary>
	public Dictionary<int, Dictionary<int, int>> partOverrideGroups = new Dictionary<int, Dictionary<int, int>>();

	/// <summary>
	/// Set from the bike id given to a constructor. It stays 0 when the composite constructor has
	/// to guess the bike id.
	/// </summary>
	public int bikeClass;

	public string numberPlateText;

	/// <summary>
	/// Copies the parts and the head deeply. partOverrideGroups is assigned by reference, so both
	/// skins share one override dictionary and see each other's changes.
	/// </summary>
	public BikeSkin(BikeSkin other)
	{
		this.head = ((other.head != null) ? new HeadSkinPart(other.head) : null);
		this.bikeClass = other.bikeClass;
		this.numberPlateText = other.numberPlateText;
		foreach (KeyValuePair<BikePart, BikeSkinPart> keyValuePair in other.skinParts)
		{
			this.skinParts.Add(keyValuePair.Key, new BikeSkinPart(keyValuePair.Value));
		}
		this.partOverrideGroups = other.partOverrideGroups;
	}

	public BikeSkin(MutableDictionary composite, int? bikeId = null, int? riderId = null)
	{
		// An explicit bikeId wins over the composite's "bikeId". Only a known id sets bikeClass; a
		// guessed one is used just for loading.
		bikeId = ((bikeId == null) ? (int?)composite["bikeId"] : bikeId);
		if (bikeId != null)
		{
			this.bikeClass = bikeId.Value;
		}
		else
		{
			bikeId = PlayerSkin.GuestimateBikeId(composite);
		}
		// riderId likewise comes from the argument, then from the composite's "riderId", and
		// otherwise defaults to 0.
		riderId = new int?((riderId == null) ? (composite["riderId"].WithDefault<int>(0)) : riderId.Value);
		this.SetupSkin(composite, bikeId.Value, riderId.Value);
	}

	public BikeSkin(int? bikeId, int? riderId = null, Dictionary<int, Dictionary<int, int>> partOverrideGroups = null, string numberPlateText = null)
	{
		this.numberPlateText = numberPlateText;
		// Merges one settings dictionary into another. New top-level keys are copied and the
		// "parts" dictionaries are merged key by key. On any clash the value already in the target
		// is kept and the key is logged, so bike settings, merged first, win over rider settings.
		Action<MutableDictionary, MutableDictionary> action = delegate(MutableDictionary from, MutableDictionary to)
		{
			foreach (KeyValuePair<string, object> keyValuePair in from.hashtable)
			{
				if (!to.hashtable.ContainsKey(keyValuePair.Key))
				{
					to.hashtable[keyValuePair.Key] = keyValuePair.Value;
				}
				else if (keyValuePair.Key == "parts")
				{
					Dictionary<string, object> dictionary = (Dictionary<string, object>)keyValuePair.Value;
					Dictionary<string, object> dictionary2 = (Dictionary<string, object>)to.hashtable[keyValuePair.Key];
					foreach (KeyValuePair<string, object> keyValuePair2 in dictionary)
					{
						if (!dictionary2.ContainsKey(keyValuePair2.Key))
						{
							dictionary2[keyValuePair2.Key] = keyValuePair2.Value;
						}
						else
						{
							Debug.Log("clash on " + keyValuePair2.Key);
						}
					}
				}
				else
				{
					Debug.Log("clash on " + keyValuePair.Key);
				}
			}
		};
		MutableDictionary mutableDictionary = new MutableDictionary();
		if (partOverrideGroups != null)
		{
			// A passed override map is used as is, not copied.
			this.partOverrideGroups = partOverrideGroups;
		}
		if (bikeId != null)
		{
			action(BikeSkin.LoadSettingsDictionary(bikeId.Value, "bike"), mutableDictionary);
			this.bikeClass = bikeId.Value;
		}
		if (riderId != null)
		{
			action(BikeSkin.LoadSettingsDictionary(riderId.Value, "rider"), mutableDictionary);
		}
		// A missing id is passed as -1. SetupSkin replaces any rider id that has no settings file
		// with 0.
		this.SetupSkin(mutableDictionary, (bikeId == null) ? -1 : bikeId.Value, (riderId == null) ? -1 : riderId.Value);
		// Default colors then overwrite the leading colors of every part on each side that was
		// requested, replacing colors taken from the settings files.
		if (bikeId != null)
		{
			this.SetColor(false, new Color?[]
			{
				(Color)BikeSkin.defaultPrimaryColor,
				(Color)BikeSkin.defaultSecondaryBikeColor,
				(Color)BikeSkin.defaultTertiaryBikeColor
			});
		}
		if (riderId != null)
		{
			this.SetColor(true, new Color?[]
			{
				(Color)BikeSkin.defaultPrimaryColor,
				(Color)BikeSkin.defaultSecondaryRiderColor
			});
		}
	}

	/// <summary>
	/// Loads skinPath + type + id + "/settings.json", e.g. bike 3 reads
	/// .../Skins/bike3/settings.json. If that fails for any reason, the id 0 file of the same type
	/// is loaded instead and its "id" and "pid" are set to the requested id. A failure on that
	/// second load is not caught.
	/// </summary>
	public static MutableDictionary LoadSettingsDictionary(int id, string type)
	{
		MutableDictionary mutableDictionary;
		try
		{
			mutableDictionary = new MutableDictionary(BikeSkin.skinPath + type + id + "/settings.json");
		}
		catch
		{
			Debug.LogError(string.Concat(new object[]
			{
				BikeSkin.skinPath,
				type,
				id,
				"/settings.json not found, using id=0 instead"
			}));
			mutableDictionary = new MutableDictionary(string.Concat(new object[]
			{
				BikeSkin.skinPath,
				type,
				0,
				"/settings.json"
			}));
			mutableDictionary["id"] = id;
			mutableDictionary["pid"] = id;
		}
		return mutableDictionary;
	}

	/// <summary>
	/// True only when the settings file for this type and id exists; callers use it to fall back to
	/// another id.
	/// </summary>
	public static bool SupportSkin(int id, string type)
	{
		return File.Exists(BikeSkin.skinPath + type + id + "/settings.json");
	}

	/// <summary>
	/// Swaps one part for the version in another skin's settings while keeping the part's current
	/// colors. The old color array is taken before SetupSkinPart replaces the entry, then copied
	/// onto the new part. Nothing happens if the part is not loaded yet or if the settings have no
	/// entry under the part's enum name.
	/// </summary>
	public void ReplacePart(BikePart part, int id, string type, int bikeId, int riderId)
	{
		string text = Enum.GetName(typeof(BikePart), part);
		MutableDictionary mutableDictionary = BikeSkin.LoadSettingsDictionary(id, type);
		MutableDictionary mutableDictionary2 = (MutableDictionary)mutableDictionary["parts"];
		if (mutableDictionary2 != null && this.skinParts.ContainsKey(part))
		{
			BikeSkinPart.ColorOverlay[] colors = this.skinParts[part].colors;
			MutableDictionary mutableDictionary3 = (MutableDictionary)mutableDictionary2[text];
			if (mutableDictionary3 != null)
			{
				this.SetupSkinPart(mutableDictionary3, text, bikeId, riderId);
				BikeSkin.SetColors(colors, this.skinParts[part]);
			}
		}
	}

	/// <summary>
	/// Copies colors pairwise up to the shorter array, so overlays beyond that keep their own
	/// color. A null array on either side leaves everything unchanged.
	/// </summary>
	private static void SetColors(BikeSkinPart.ColorOverlay[] sourceColors, BikeSkinPart destination)
	{
		if (sourceColors != null && destination.colors != null)
		{
			int num = Mathf.Min(destination.colors.Length, sourceColors.Length);
			for (int i = 0; i < num; i++)
			{
				destination.colors[i].color = sourceColors[i].color;
			}
		}
	}

	/// <summary>
	/// Only parts present in both skins that have colors here are changed.
	/// </summary>
	public void CopyColorsFromSkin(BikeSkin otherSkin)
	{
		foreach (KeyValuePair<BikePart, BikeSkinPart> keyValuePair in this.skinParts)
		{
			if (otherSkin.skinParts.ContainsKey(keyValuePair.Key) && keyValuePair.Value.colors != null)
			{
				BikeSkinPart bikeSkinPart = otherSkin.skinParts[keyValuePair.Key];
				BikeSkin.SetColors(bikeSkinPart.colors, keyValuePair.Value);
			}
		}
	}

	public void SetColor(BikePart bikePart, Color color, int index)
	{
		BikeSkinPart skinPart = this.GetSkinPart(bikePart);
		BikeSkinPart.ColorOverlay[] colors = skinPart.colors;
		// An index past the end of the overlay array is ignored.
		if (colors != null && index < colors.Length)
		{
			colors[index].color = color;
		}
	}

	/// <summary>
	/// Null entries leave that overlay's color unchanged, so SetColor(part, null, c) changes only
	/// the second overlay. Colors beyond the part's overlay count are dropped.
	/// </summary>
	public void SetColor(BikePart bikePart, params Color?[] paramColors)
	{
		BikeSkinPart skinPart = this.GetSkinPart(bikePart);
		BikeSkinPart.ColorOverlay[] colors = skinPart.colors;
		if (colors != null)
		{
			for (int i = 0; i < Mathf.Min(paramColors.Length, colors.Length); i++)
			{
				if (paramColors[i] != null)
				{
					colors[i].color = paramColors[i].Value;
				}
			}
		}
	}

	/// <summary>
	/// Applies the colors to each enum value on the chosen side. With rider false this covers every
	/// part that IsRiderPart rejects, not only the listed bike parts.
	/// </summary>
	public void SetColor(bool rider, params Color?[] paramColors)
	{
		foreach (object obj in Enum.GetValues(typeof(BikePart)))
		{
			BikePart bikePart = (BikePart)obj;
			if (rider == BikeSkin.IsRiderPart(bikePart))
			{
				this.SetColor(bikePart, paramColors);
			}
		}
	}

	public static bool IsRiderPart(BikePart part)
	{
		switch (part)
		{
		case BikePart.RightHand:
		case BikePart.RightShoulder:
		case BikePart.RightFoot:
		case BikePart.RightLeg:
		case BikePart.Head:
		case BikePart.Body:
		case BikePart.LeftHand:
		case BikePart.LeftShoulder:
		case BikePart.LeftFoot:
		case BikePart.LeftLeg:
			return true;
		}
		return false;
	}

	public static bool IsBikePart(BikePart part)
	{
		switch (part)
		{
		case BikePart.FrontSuspensionCover:
		case BikePart.Bike:
		case BikePart.RearSuspension:
		case BikePart.FrontSuspension:
		case BikePart.RearWheel:
		case BikePart.FrontWheel:
			return true;
		}
		return false;
	}

	/// <summary>
	/// Parts in neither list give null, whereas BikeSkinPart.GetTypeOfPart treats them as rider
	/// parts.
	/// </summary>
	public static string GetSkinTypeFromBikePart(BikePart part)
	{
		if (BikeSkin.IsRiderPart(part))
		{
			return "rider";
		}
		if (BikeSkin.IsBikePart(part))
		{
			return "bike";
		}
		return null;
	}

	/// <summary>
	/// Removes the parts named in target's "parts" (the keys of a dictionary or the entries of an
	/// array) and then reruns SetupSkin on target, so parts not named keep their current setup. A
	/// target without "parts" leaves the skin unchanged.
	/// </summary>
	public void ReplaceSkinSet(MutableDictionary target, int bikeId, int riderId)
	{
		MutableDictionary mutableDictionary = (MutableDictionary)target["parts"];
		MutableDictionary.Array array = (MutableDictionary.Array)target["parts"];
		IEnumerable enumerable = null;
		if (mutableDictionary != null)
		{
			enumerable = mutableDictionary.Keys;
		}
		else if (array != null)
		{
			enumerable = array;
		}
		if (enumerable != null)
		{
			foreach (object obj in enumerable)
			{
				BikePart bikePart;
				if (BikeSkin.EnumTryParse<BikePart>(obj as string, out bikePart))
				{
					this.skinParts.Remove(bikePart);
				}
			}
			this.SetupSkin(target, bikeId, riderId);
		}
	}

	/// <summary>
	/// Before loading, bike ids above 7 are clamped to 7 and a rider id without a settings file
	/// becomes 0.
	/// </summary>
	private void SetupSkin(MutableDictionary skin, int bikeId, int riderId)
	{
		bikeId = Mathf.Min(bikeId, 7);
		riderId = ((!BikeSkin.SupportSkin(riderId, "rider")) ? 0 : riderId);
		// The current number plate is kept when the dictionary has none.
		this.numberPlateText = skin["number plate"].WithDefault(this.numberPlateText);
		// Group keys and their inner keys must parse as integers; other keys are skipped, as are
		// null values. Each parsed group replaces any earlier group with the same id.
		MutableDictionary mutableDictionary = (MutableDictionary)skin["override groups"];
		if (mutableDictionary != null)
		{
			foreach (string text in mutableDictionary.Keys)
			{
				int num;
				if (int.TryParse(text, out num))
				{
					MutableDictionary mutableDictionary2 = (MutableDictionary)mutableDictionary[text];
					if (mutableDictionary2 != null)
					{
						Dictionary<int, int> dictionary = new Dictionary<int, int>();
						foreach (string text2 in mutableDictionary2.Keys)
						{
							int num2;
							if (int.TryParse(text2, out num2))
							{
								int? num3 = (int?)mutableDictionary2[text2];
								if (num3 != null)
								{
									dictionary[num2] = num3.Value;
								}
							}
						}
						this.partOverrideGroups[num] = dictionary;
					}
				}
			}
		}
		// Each listed part is set up by name, and parts not listed keep their current entry.
		MutableDictionary mutableDictionary3 = (MutableDictionary)skin["parts"];
		if (mutableDictionary3 != null)
		{
			foreach (object obj in mutableDictionary3.Keys)
			{
				string text3 = (string)obj;
				MutableDictionary mutableDictionary4 = (MutableDictionary)mutableDictionary3[text3];
				this.SetupSkinPart(mutableDictionary4, text3, bikeId, riderId);
			}
		}
		else
		{
			Debug.LogError("parts must be either stored in a list or dictionary");
		}
	}

	/// <summary>
	/// If partId names an override group, returns the group's replacement for baseId, or baseId
	/// itself when the group has none. Otherwise partId is kept. E.g. groups {5: {2: 9}} give (5,
	/// 2) → 9, (5, 3) → 3 and (4, 2) → 4.
	/// </summary>
	private int SubstitutePart(int partId, int baseId)
	{
		if (this.partOverrideGroups.ContainsKey(partId))
		{
			Dictionary<int, int> dictionary = this.partOverrideGroups[partId];
			if (dictionary.ContainsKey(baseId))
			{
				partId = dictionary[baseId];
			}
			else
			{
				partId = baseId;
			}
		}
		return partId;
	}

	/// <summary>
	/// Resolves which ids to load for one part entry, then loads the part. "pid", when present,
	/// takes precedence over "id".
	/// </summary>
	private void SetupSkinPart(MutableDictionary part, string partName, int bikeId, int riderId)
	{
		int num = (int)part["id"];
		num = part["pid"].WithDefault(num);
		BikePart bikePart;
		string text = null;
		int num2 = 0;
		// A front suspension with id 0 is loaded as the suspension cover part instead.
		if (partName == "FrontSuspension" && num == 0)
		{
			partName = "FrontSuspensionCover";
		}
		if (BikeSkin.EnumTryParse<BikePart>(partName, out bikePart))
		{
			if (BikeSkin.IsBikePart(bikePart))
			{
				text = "bike";
				num2 = bikeId;
			}
			else if (BikeSkin.IsRiderPart(bikePart))
			{
				text = "rider";
				num2 = riderId;
			}
			// A non-negative id with no settings file falls back to the skin's bike or rider id.
			// Negative ids are kept and produce a disabled part.
			if (text != null && num >= 0 && !BikeSkin.SupportSkin(num, text))
			{
				num = num2;
			}
		}
		else
		{
			Debug.LogError("part: " + bikePart + " could not be parsed");
		}
		BikeSkinPart.ColorOverlay[] array = null;
		// Colors are given as hex strings. An absent or empty list leaves the array null, so
		// LoadFromDictionary creates default overlays.
		MutableDictionary.Array array2 = (MutableDictionary.Array)part["colors"];
		if (array2 != null && array2.Count > 0)
		{
			array = new BikeSkinPart.ColorOverlay[array2.Count];
			for (int i = 0; i < array2.Count; i++)
			{
				array[i] = new BikeSkinPart.ColorOverlay(ColorUtil.HexToColor((string)array2[i]));
			}
		}
		// Only parts recognised as bike or rider parts are loaded. E.g. pid 5, bikeId 2, an
		// existing bike5 settings file and groups {5: {2: 9}} give groupId 5 and id 9.
		if (text != null)
		{
			this.LoadPart(bikePart, num, this.SubstitutePart(num, num2), array);
		}
	}

	/// <summary>
	/// Creates the part (a HeadSkinPart for the head, also kept in head) and, if it is enabled,
	/// reads its descriptor. A failed read sets both ids to -1, which disables the part, and the
	/// part is still stored, replacing any previous entry.
	/// </summary>
	private void LoadPart(BikePart part, int groupId, int id, BikeSkinPart.ColorOverlay[] colors)
	{
		BikeSkinPart bikeSkinPart = null;
		if (part == BikePart.Head)
		{
			bikeSkinPart = (this.head = new HeadSkinPart(groupId, id, colors));
		}
		else
		{
			bikeSkinPart = new BikeSkinPart(part, groupId, id, colors);
		}
		if (bikeSkinPart.isEnabled)
		{
			string descriptorFile = bikeSkinPart.GetDescriptorFile();
			if (!bikeSkinPart.LoadFromFile(descriptorFile))
			{
				bikeSkinPart.groupId = -1;
				bikeSkinPart.id = -1;
			}
		}
		this.skinParts[part] = bikeSkinPart;
	}

	/// <summary>
	/// A missing front suspension part returns a new disabled placeholder that is not stored; any
	/// other missing part returns null.
	/// </summary>
	public BikeSkinPart GetSkinPart(BikePart part)
	{
		BikeSkinPart bikeSkinPart = null;
		if (this.skinParts.ContainsKey(part))
		{
			bikeSkinPart = this.skinParts[part];
		}
		else if (part == BikePart.FrontSuspensionCover || part == BikePart.FrontSuspension)
		{
			bikeSkinPart = new BikeSkinPart(part, -1, -1, null);
		}
		return bikeSkinPart;
	}

	/// <summary>
	/// Wraps a case-sensitive Enum.Parse so any failure, including a null or unknown name, returns
	/// false with the default value. Numeric strings also parse.
	/// </summary>
	public static bool EnumTryParse<TEnum>(string value, out TEnum result) where TEnum : struct
	{
		try
		{
			Type typeFromHandle = typeof(TEnum);
			result = (TEnum)((object)Enum.Parse(typeFromHandle, value));
			return true;
		}
		catch
		{
			result = default(TEnum);
			return false;
		}
	}

	/// <summary>
	/// Builds the dictionary form that SetupSkin reads back: per-part "id", "pid" and hex "colors"
	/// under "parts", plus "bike class", "number plate" if set, and "override groups".
	/// </summary>
	public Dictionary<string, object> ToDictionary()
	{
		Dictionary<string, object> dictionary = new Dictionary<string, object>();
		Dictionary<string, object> dictionary2 = new Dictionary<string, object>();
		dictionary["parts"] = dictionary2;
		HashSet<int> hashSet = new HashSet<int>();
		foreach (KeyValuePair<BikePart, BikeSkinPart> keyValuePair in this.skinParts)
		{
			Dictionary<string, object> dictionary3 = new Dictionary<string, object>();
			if (BikeSkin.IsRiderPart(keyValuePair.Key))
			{
				// Rider parts store id 0 unless the group id is 1337, and bike parts store the
				// group id capped at 6. "pid" always holds the real group id, which SetupSkinPart
				// prefers on load; e.g. a bike part with groupId 9 writes id 6 and pid 9.
				dictionary3["id"] = ((keyValuePair.Value.groupId != 1337) ? 0 : keyValuePair.Value.groupId);
			}
			else
			{
				dictionary3["id"] = Mathf.Min(keyValuePair.Value.groupId, 6);
			}
			dictionary3["pid"] = keyValuePair.Value.groupId;
			hashSet.Add(keyValuePair.Value.groupId);
			if (keyValuePair.Value.colors != null)
			{
				List<object> list = new List<object>(keyValuePair.Value.colors.Length);
				for (int i = 0; i < keyValuePair.Value.colors.Length; i++)
				{
					list.Add(ColorUtil.ColorToHex(keyValuePair.Value.colors[i].color));
				}
				dictionary3["colors"] = list;
			}
			string name = Enum.GetName(typeof(BikePart), keyValuePair.Key);
			dictionary2[name] = dictionary3;
		}
		dictionary["bike class"] = this.bikeClass;
		if (this.numberPlateText != null)
		{
			dictionary["number plate"] = this.numberPlateText;
		}
		Dictionary<string, object> dictionary4 = new Dictionary<string, object>();
		// Only override groups whose id is used by some part are written, with their integer keys
		// turned into strings.
		foreach (KeyValuePair<int, Dictionary<int, int>> keyValuePair2 in this.partOverrideGroups)
		{
			if (hashSet.Contains(keyValuePair2.Key))
			{
				Dictionary<string, object> dictionary5 = new Dictionary<string, object>();
				foreach (KeyValuePair<int, int> keyValuePair3 in keyValuePair2.Value)
				{
					dictionary5[keyValuePair3.Key.ToString()] = keyValuePair3.Value;
				}
				dictionary4[keyValuePair2.Key.ToString()] = dictionary5;
			}
		}
		dictionary["override groups"] = dictionary4;
		return dictionary;
	}
}
