/*
 * Holds a player's bike id, rider id, number plate text and per-part mesh and colour overrides,
 * and builds a BikeSkin from them lazily. The setters and override methods only mark the state
 * dirty. Reading bikeSkin rebuilds the cached skin: it applies part overrides first, then colour
 * overrides. LoadFromDictionary repairs a saved dictionary, settles the bike id, and recovers
 * overrides by comparing the loaded skin with a default one. ToDictionary writes the rebuilt skin
 * back out together with the ids and plate text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PlayerSkin
{
	public class SkinColors : Dictionary<int, Color> {}

	private int m_bikeId, m_riderId;
	private string m_plateText;
	/// <summary>
	/// Set by id changes and override edits, and cleared only by RebuildSkinIfNeeded.
	/// </summary>
	private bool isDirty;
	private BikeSkin cachedBikeSkin;

	private Dictionary<BikePart, int> partOverrides = new Dictionary<BikePart, int>();
	/// <summary>
	/// The constructor fills in every BikePart, so colorOverrides[part] never misses a key.
	/// </summary>
	private Dictionary<BikePart, SkinColors> colorOverrides = new Dictionary<BikePart, SkinColors>();

	public PlayerSkin()
	{
		foreach (BikePart part in Enum.GetValues(typeof(BikePart)))
			colorOverrides.Add(part, new SkinColors());
	}

	public int bikeId {
		get { return m_bikeId; }
		set {
			// OR-ing keeps a pending change dirty; setting the same value again does not clear it.
			isDirty |= m_bikeId != value;
			m_bikeId = value;
		}
	}

	public int riderId {
		get { return m_riderId; }
		set {
			isDirty |= m_riderId != value;
			m_riderId = value;
		}
	}

	public string plateText
	{
		get { return m_plateText; }
		// Reading bikeSkin here rebuilds the skin first if anything is dirty, then pushes the text
		// into it.
		set { m_plateText = value; bikeSkin.numberPlateText = value; }
	}

	public BikeSkin bikeSkin
	{
		get
		{
			RebuildSkinIfNeeded();
			return cachedBikeSkin;
		}
	}

	/// <summary>
	/// Mutates the passed dictionary in place. It repairs the mesh ids of each listed part and
	/// preserves the resolved id as "pid".
	/// </summary>
	private static void SanitizeSkinDictionary(MutableDictionary dict)
	{
		// Check if id's supplied in the parts are correct for the part Mesh included.

		MutableDictionary parts = (MutableDictionary)dict["parts"];
		foreach (BikePart part in Enum.GetValues(typeof(BikePart)))
		{
			string partID = Enum.GetName(typeof(BikePart), part);
			if (parts.HasKey(partID))
			{
				MutableDictionary pd = (MutableDictionary)parts[partID];
				if (pd != null) {
					// Extract the deprecated pid if is exists, else use id
					int pid = pd["pid"].WithDefault((int)pd["id"]);

					// Check whether the descriptor file for this part exists
					string partDescriptorFile = BikeSkinPart.GetDescriptorFile(part, pid);
					// When the part's descriptor file is missing, the part falls back to the root
					// rider or bike id.
					bool exits = System.IO.File.Exists(partDescriptorFile);

					// If we are a rider mesh without a descriptor, use the root rider id
					if (!exits && BikeSkin.IsRiderPart(part))	{
						pid = (int)dict["riderId"];
					} 
					// else try to use valid bikeid
					else if (!exits && BikeSkin.IsBikePart(part)) {
						pid = (int)dict["bikeId"];
					}

					// Write back to the part dictionary
					if (BikeSkin.IsRiderPart(part)) {
						// Rider parts always get id 0, whatever their pid.
						pd["id"] = 0;
					}
					else if (!exits && BikeSkin.IsBikePart(part)) {
						// Only bike parts without a descriptor are clamped: a fallback bikeId of 7
						// gives id 6 and pid 7.
						pd["id"] = Mathf.Min(pid, 6);
					}

					pd["pid"] = pid; // always write back pid
					
				}
			}
		}
	}


    /// <summary>
    /// Tries the root "bikeId", then "bike class", then the Bike part's pid or id if it lies in
    /// 0..7. After that it takes the highest pid below 8 among bike parts, and finally falls back
    /// to 7 with a warning.
    /// </summary>
    public static int GuestimateBikeId(MutableDictionary dict) {
		// Try to extract bikeid from root dictionary
		int? bikeId = dict["bikeId"];
		if (bikeId != null)	return bikeId.Value;

		// Try to extract bike class
		int? bikeClass = dict["bike class"];
		if (bikeClass != null) return bikeClass.Value;

		// otherwise go hunting!

		// try hunting for a valid bike part
		MutableDictionary pd = (MutableDictionary)dict["parts"]["Bike"];
		if (pd != null) {
			int? pid = pd["pid"];
			pid = pid != null ? pid.Value : (int)pd["id"];
			if (pid != null && pid >= 0 && pid < 8) return pid.Value;
		}

		// fallback to searching any bike part, find the highest id
		MutableDictionary parts = (MutableDictionary)dict["parts"];
		int? highest = null;
		foreach (var item in parts.hashtable) {
			string key = item.Key;
			BikePart part;
			if (BikeSkin.EnumTryParse(key, out part) && BikeSkin.IsBikePart(part) && item.Value is Dictionary<string, object>) {
				pd = new MutableDictionary((Dictionary<string, object>)item.Value);
				int? pid = pd["pid"];
				pid = pid != null ? pid.Value : (int)pd["id"];
				// With bike parts at pid 3, 5 and 9, the 9 is skipped and 5 wins.
				if (pid != null && ((highest != null && pid > highest) || highest == null) && pid < 8) {
					highest = pid;
				}
			}
		}

		if (highest != null) 
			return highest.Value;

		int fallback = 7;
		Debug.LogWarning("no idea, guessing on: " + fallback);
		return fallback;
	}

	public void LoadFromDictionary(MutableDictionary dict)
	{
		// Runs first so the ids read below are already repaired.
		SanitizeSkinDictionary(dict);

		int? bikeId = dict["bikeId"];

		this.bikeId = (bikeId != null) ? bikeId.Value : GuestimateBikeId(dict);

		riderId = dict["riderId"].WithDefault(0);
		// Assigned directly from the dictionary. The later plateText assignment reads bikeSkin,
		// and if anything was marked dirty that rebuilds the skin from the ids and the overrides
		// captured here.
		cachedBikeSkin = new BikeSkin(dict, this.bikeId, riderId);

		BikeSkin defaultSkin = new BikeSkin (this.bikeId, riderId, null, null);

		// deal with any cached part overrides
		partOverrides.Clear();
		foreach (BikePart x in Enum.GetValues(typeof(BikePart))) {
			BikeSkinPart part = cachedBikeSkin.GetSkinPart(x);
			int defaultId = BikeSkin.IsRiderPart (x) ? riderId : this.bikeId;
			// Records an override only where the loaded part's group differs from the default for
			// its kind (riderId for rider parts, otherwise bikeId) and is not negative.
			if (part.groupId != defaultId && part.groupId >= 0) {
				SetOverride (x, part.groupId);
			}

			colorOverrides[x].Clear();
			BikeSkinPart defaultPart = defaultSkin.GetSkinPart(x);
			for (int i = 0; part.colors != null && i < part.colors.Length; i++) {
				// Records a colour where the default part has no colour at that index or a
				// different one. For example, a loaded part with 3 colours against a default with
				// 2 always records index 2.
				if (defaultPart.colors == null || i >= defaultPart.colors.Length || part.colors [i].color != defaultPart.colors[i].color) {
					SetColor(x, part.colors[i].color, i);
				}
			}
		}

		plateText = dict["number plate"].WithDefault(string.Empty);
	}

	public Dictionary<string, object> ToDictionary()
	{
		// Going through bikeSkin forces a rebuild first, so pending overrides are included.
		var dict = bikeSkin.ToDictionary ();
		dict["bikeId"] = bikeId;
		dict["riderId"] = riderId;
		dict["number plate"] = plateText;
		return dict;
	}

	public void SetOverride(BikePart part, int id)
	{
		// Marks dirty only for a new part or a changed id.
		isDirty |= !partOverrides.ContainsKey(part) || partOverrides[part] != id;
		partOverrides[part] = id;
	}

	// Support for aliasing a skin id to skin variants sharing the same tag
	public void AddOverrideGroup (int referenceId, Dictionary<int, int> targetIds) {
		string[] val = new string[targetIds.Count];
		int i = 0;
		foreach (int item in targetIds.Keys) val[i++] = item.ToString();
		// Writes into the current cached skin without marking it dirty; rebuilds carry
		// partOverrideGroups forward, so the entry survives them.
		bikeSkin.partOverrideGroups[referenceId] = targetIds;
	}

	public void RemoveOverride(BikePart part)
	{
		if (partOverrides.Remove(part))
			isDirty = true;
	}

	public int? GetOverride(BikePart part)
	{
		int val;
		return partOverrides.TryGetValue (part, out val) ? (int?)val : null;
	}

	public void SetColor(BikePart part, Color color, params int[] indices)
	{
		// Marks dirty for every index given, even when the colour is unchanged; an empty index
		// list changes nothing.
		foreach (int index in indices) {
			colorOverrides [part][index] = color;
			isDirty = true;
		}
	}

	public void RemoveColor(BikePart part, params int[] indices)
	{
		foreach (int index in indices) {
			if (colorOverrides [part].Remove (index))
				isDirty = true;
		}
	}

	public Color? GetColor(BikePart part, int index)
	{
		Color color;
		return colorOverrides[part].TryGetValue(index, out color) ? (Color?)color : null;
	}

	private void RebuildSkinIfNeeded()
	{
		// Skips the rebuild only when nothing changed and a skin already exists.
		if (!isDirty && cachedBikeSkin != null) return;


		if (cachedBikeSkin == null) {
			cachedBikeSkin = new BikeSkin (bikeId, riderId, null, plateText);
		} else {
			// The skin is rebuilt from scratch, but the override groups are carried over from the
			// previous one.
			cachedBikeSkin = new BikeSkin (bikeId, riderId, cachedBikeSkin.partOverrideGroups, plateText);
		}


		// Parts that are neither rider nor bike parts pass an empty type.
		foreach (KeyValuePair<BikePart, int> kvPair in partOverrides) {
			string type = string.Empty;
			if (BikeSkin.IsRiderPart(kvPair.Key)) {
				type = "rider";
			} else if (BikeSkin.IsBikePart(kvPair.Key)) {
				type = "bike";
			}
			cachedBikeSkin.ReplacePart (kvPair.Key, kvPair.Value, type, bikeId, riderId);
		}



		// Colours are applied after part replacement, so they land on the replaced parts.
		foreach (BikePart part in colorOverrides.Keys) {
			SkinColors colors = colorOverrides[part];
			foreach (int index in colors.Keys) {
				Color color = colors[index];
				cachedBikeSkin.SetColor(part, color, index);
			}
		}

		isDirty = false;
	}
}
