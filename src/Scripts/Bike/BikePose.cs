/*
 * Saves and loads a single bike pose as one BikePhysFrame in its own file, using a fresh default
 * replay header for both. It can also shift the stored pose so the bike frame sits at a given
 * point.
 */
using System.IO;

public class BikePose
{
	public BikePhysFrame frame = new BikePhysFrame();

	public void SaveToFile(PlayerBike bike, string filepath)
	{
		Replay.Header header = new Replay.Header();
		BinaryWriter binaryWriter = new BinaryWriterNoAlloc(File.Open(filepath, FileMode.Create));
		// Replay time 0 gives the saved frame zero wheel spin and a zero timestamp.
		this.frame.UpdateFromBike(bike, 0f);
		this.frame.SaveToFile(binaryWriter, header);
		binaryWriter.Close();
	}

	public void ReadFromFile(string filepath)
	{
		using (BinaryReader binaryReader = new BinaryReader(File.Open(filepath, FileMode.Open, FileAccess.Read)))
		{
			Replay.Header header = new Replay.Header();
			this.frame.ReadFromFile(binaryReader, header);
		}
	}

	public void CenterBikeAt(float centerX, float centerY)
	{
		// The offset moves the frame part onto the target. E.g. a frame at (3, 1) and a center of
		// (0, 0) give (-3, -1), which is then added to every body part and to both wheels. Dust,
		// engine and arm records are not moved.
		float x = centerX - this.frame.frame.x;
		float y = centerY - this.frame.frame.y;
		this.OffsetBikePart(ref this.frame.frame, x, y);
		this.OffsetWheel(ref this.frame.frontWheel, x, y);
		this.OffsetWheel(ref this.frame.rearWheel, x, y);
		this.OffsetBikePart(ref this.frame.torso, x, y);
		this.OffsetBikePart(ref this.frame.rightCalf, x, y);
		this.OffsetBikePart(ref this.frame.rightLowerArm, x, y);
		this.OffsetBikePart(ref this.frame.rightThigh, x, y);
		this.OffsetBikePart(ref this.frame.rightUpperArm, x, y);
		this.OffsetBikePart(ref this.frame.leftCalf, x, y);
		this.OffsetBikePart(ref this.frame.leftLowerArm, x, y);
		this.OffsetBikePart(ref this.frame.leftThigh, x, y);
		this.OffsetBikePart(ref this.frame.leftUpperArm, x, y);
	}

	/// <summary>
	/// The ref parameter passes the frame's own field, so the offset is written into the stored
	/// part.
	/// </summary>
	private void OffsetBikePart(ref ReplayBikePart part, float x, float y)
	{
		part.x += x;
		part.y += y;
	}

	private void OffsetWheel(ref ReplayWheel wheel, float x, float y)
	{
		wheel.x += x;
		wheel.y += y;
	}
}
