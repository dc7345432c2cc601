/*
 * Packs five flags into one byte, in field order from bit 0. Merge ORs another frame in, so a
 * state set in any merged frame stays set; Clear resets every flag before accumulating.
 */
using System.IO;

// Which states a replay frame had (or any frame merged into it).
public struct ReplayFrameFlags
{
	public bool throttling;
	public bool crashing;
	public bool usingRocket;
	public bool frontWheelContact;
	public bool rearWheelContact;

	public void Clear()
	{
		this = new ReplayFrameFlags();
	}

	public void Merge(ReplayFrameFlags other)
	{
		throttling |= other.throttling;
		crashing |= other.crashing;
		usingRocket |= other.usingRocket;
		frontWheelContact |= other.frontWheelContact;
		rearWheelContact |= other.rearWheelContact;
	}

	public void SaveToFile(BinaryWriter writer)
	{
		// For example, throttling plus rear wheel contact gives 1|16 = 17.
		int bits = (throttling ? 1 : 0) | (crashing ? 2 : 0) | (usingRocket ? 4 : 0) | (frontWheelContact ? 8 : 0) | (rearWheelContact ? 16 : 0);
		writer.Write((byte)bits);
	}

	public void ReadFromFile(BinaryReader reader)
	{
		// Bits 5 to 7 are ignored.
		int bits = reader.ReadByte();
		throttling = (bits & 1) != 0;
		crashing = (bits & 2) != 0;
		usingRocket = (bits & 4) != 0;
		frontWheelContact = (bits & 8) != 0;
		rearWheelContact = (bits & 16) != 0;
	}
}
