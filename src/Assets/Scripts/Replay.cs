using System;
using System.Linq;

using System.IO;

using UnityEngine;

// Loads a replay file, containing serialized BikePhysFrame objects and 
// other information collected during a Bike object's update functions.
// These frames can then be played back without running physics
// calculations in our GameSystem or Bike objects.
public class Replay
{
	public class Wheel
	{
		public Vector2 pos;
		public Vector2 vel;
		public float angVel;
		public bool inContact;
		public float dustStrength;
	}

	private BikePhysFrame lastFrame;
	public BikePhysFrame middleFrame;
    private BikePhysFrame nextFrame;

	private Vector2 offset;
	
	private uint loadBufferReadIndex;

	/// <summary>
	/// Append new versions at the end and move CurrentVersion to the last one; ReadHeader gates
	/// fields on these values.
	/// </summary>
	public enum Versions
	{
		FirstVersion = 0,
		VoiceFirstIntroduced,
		CurrentVersion = VoiceFirstIntroduced,
	};
	
	public class Header
	{
		public const uint ReplayMagicNumber = 0xC2055;	// Make sure to change the last digit if the format changes!
		public const ushort ReplayVersionNumber = (ushort)Versions.CurrentVersion;

		public string trackFilename	= null;
		public byte trackVersion	= 0;
		public byte bikeClass		= 0;
		public long startPositionFrames, startPositionEvents, startPositionSkin;
		public int numberOfFrames, numberOfEvents;
		public float minRPM, maxRPM, minLoad, maxLoad;
		public float finishTime;
		public byte voice;
	};

	private Header theHeader = new Header();

	public Header header {
		get
		{
			return theHeader;
		}
	}

	public float opponentFinishTime
	{
		get
		{
			return header.finishTime;
		}
	}

	/// <summary>
	/// Any byte that is not a defined RiderVoice, including a check that throws, falls back to
	/// Male.
	/// </summary>
	public BikeSound.RiderVoice voice
	{
		get
		{
			try
			{
				if(Enum.IsDefined(typeof(BikeSound.RiderVoice), header.voice))
				{
					return (BikeSound.RiderVoice)header.voice;
				}
				else
				{
					return BikeSound.RiderVoice.Male;
				}
			}
			catch
			{
				return BikeSound.RiderVoice.Male;
			}
		}
	}
	
	// File reading related.
	private bool fileOpen;

	// New frame loading functions
	private BikePhysFrame[] loadBuffer;

	// Player's bike for comparison while playing a replay.
	public Vector2 bikePos;
	public Vector2 riderPos;
	public Vector2 riderVelocity;

	public Replay.Wheel rearWheel;
	public Replay.Wheel frontWheel;

	public Replay() {
		middleFrame = new BikePhysFrame();
		rearWheel = new Replay.Wheel();
		frontWheel = new Replay.Wheel();

		fileOpen = false;
		loadBuffer = null;

		// finishTime stays -1 until a header is read.
		header.finishTime = -1f;
		header.trackVersion = 0;
		header.trackFilename = string.Empty;

		skin = null;
		events = null;
		nextEvent = new ReplayEvent(ReplayEventType.None);
		eventPlayer = new ReplayEventPlayer();

		bikePos.Set(0, 0);
		riderPos.Set(0, 0);
		riderVelocity.Set(0, 0);

		offset.Set(0, 0);

		RestartFromBeginning();
	}

	/// <summary>
	/// Index 0 makes the next LoadFrame reseed lastFrame and nextFrame from the first frame; the
	/// event enumerator restarts too.
	/// </summary>
	public void RestartFromBeginning()
	{
		loadBufferReadIndex = 0;
		middleFrame.timeSinceStart = 0f;
		middleFrame.flags.Clear();

		// Reset events
		nextEvent = new ReplayEvent(ReplayEventType.None);
		if(events != null)
		{
			eventsEnum = events.GetEnumerator();
		}
	}

	///////////// BikePhysFrames we can load and read //////////////////
	private ReplayEventList events;
	private ReplayEvent nextEvent;
	private ReplayEventListEnum eventsEnum;

	public ReplayEventPlayer eventPlayer;

	public BikeSkin skin;

	public bool IsReadFileOpen()
	{
		return fileOpen;
	}

	// Files close automatically. You don't need to call this.
	public void CloseAllFiles()
	{
		if (fileOpen)
		{
			loadBuffer = null;

			events = null;
			eventsEnum = null;
			nextEvent = new ReplayEvent(ReplayEventType.None);

			fileOpen = false;
		}
	}

	// "Zip": the zip file path
	// "replay": the one-word replay name without the extension
	public bool LoadFromZipFile(string zip, string replay)
	{
		// The entry's size only sets the initial buffer capacity, with 4096 when it is zero or
		// negative. The zip stream is rewound first because measuring the size has already read
		// from it.
		Debug.Log("Opening replay " + replay);

		try
		{
			// Open the file for reading
			using(FileStream inStream = File.OpenRead(zip))
			{
				// Determine the file size
				int fileSize = (int)ZipUtil.GetFileSize(replay + ".replay", inStream, true);
				
				// Reset input stream
				inStream.Seek(0, System.IO.SeekOrigin.Begin);
				
				// Create output stream
				Stream outStream = new MemoryStream(fileSize > 0 ? fileSize : 4096);
				
				// Unpack folder from zip
				bool result = ZipUtil.UnpackFile(replay + ".replay", inStream, outStream, false);
				if(!result)
				{
					return false;
				}

				// Read replay from output stream
				return LoadFromStream(outStream);
			}
		}
		catch (Exception ex)
		{
			Debug.LogWarning("Failed to load replay: " + ex.ToString());
			fileOpen = false;
			return false;
		}
	}

	// Load a replay file.
	public bool LoadFromFile(string path)
	{
		using (FileStream inputStream = File.Open(path, FileMode.Open)) {
			return LoadFromStream(inputStream);
		}
	}

	/// <summary>
	/// Fields must be read in exactly the order they were written. A stream with the wrong magic
	/// number is closed here, and no other header field is read.
	/// </summary>
	private bool ReadHeader(BinaryReader reader)
	{
		// Magic number
		uint navigator = reader.ReadUInt32();
		if (navigator != Replay.Header.ReplayMagicNumber)
		{
			Debug.LogWarning("Replay has wrong magic number: " + navigator);
			reader.Close();
			fileOpen = false;
			return false;
		}
		
		// Get the version
		ushort readerVersion = reader.ReadUInt16();
		
		// Header
		header.finishTime 			= reader.ReadSingle();		// how long did it take the other player to finish?
		header.numberOfFrames 		= reader.ReadInt32();
		header.numberOfEvents 		= reader.ReadInt32();
		
		header.startPositionSkin 	= reader.ReadInt64();
		header.startPositionFrames 	= reader.ReadInt64();
		header.startPositionEvents	= reader.ReadInt64();

		// Track filename and version we were recorded with
		header.trackFilename		= reader.ReadString();
		header.trackVersion			= reader.ReadByte();

		// Bike graphics and engine info
		header.bikeClass			= reader.ReadByte();		// bike class Id
		header.minRPM				= reader.ReadSingle();
		header.maxRPM				= reader.ReadSingle();
		header.minLoad				= reader.ReadSingle();
		header.maxLoad				= reader.ReadSingle();

		// Version dependent data
		if(readerVersion >= (int)Versions.VoiceFirstIntroduced)
		{
			// Older files lack this byte, so voice keeps its default of 0.
			header.voice			= reader.ReadByte();
		}

		return true;
	}

	private void ReadEvents(BinaryReader reader)
	{
		// Each section is located by an absolute offset from the header, so the read order here
		// need not match the file order.
		reader.BaseStream.Seek(header.startPositionEvents, SeekOrigin.Begin);
		events = new ReplayEventList(header.numberOfEvents);
		events.ReadFromFile(reader);
	}
	
	private void ReadSkin(BinaryReader reader)
	{
		reader.BaseStream.Seek(header.startPositionSkin, SeekOrigin.Begin);
		try
		{
			string skinDictionaryString = reader.ReadString();
			// Bad skin data does not fail the load; the default skin is used instead.
			skin = new BikeSkin(new MutableDictionary(JSON.DeserializeString(skinDictionaryString)));
		}
		catch (System.Exception ex)
		{
			Debug.LogException(ex);
			Debug.LogWarning("using default skin instead...");
			skin = new BikeSkin(0, 0);
		}
	}
	
	private void ReadFrames(BinaryReader reader)
	{
		reader.BaseStream.Seek(header.startPositionFrames, SeekOrigin.Begin);
		loadBuffer = new BikePhysFrame[header.numberOfFrames];
		for (int i = 0; i < loadBuffer.Length; i++)
		{
			BikePhysFrame frame = new BikePhysFrame();
			frame.ReadFromFile(reader, header);
			loadBuffer[i] = frame;
		}
	}
	
	public bool LoadFromStream(Stream stream)
	{
		if(stream == null)
		{
			Debug.LogError("null Stream");
			fileOpen = false;
			return false;
		}
		
		// Reset read position
		stream.Seek(0, System.IO.SeekOrigin.Begin);
		
		// Create reader
		BinaryReader reader = new BinaryReader(stream);
		
		// Read header
		bool success = ReadHeader(reader);
		
		// At least one frame is required, because LoadFrame and GetReplayTimeLength index
		// loadBuffer directly.
		if (!success || header.numberOfFrames < 1)
		{
			return false;
		}

		// Every frame and event takes up at least one byte of the stream
		long streamLength = stream.Length;
		// This runs before ReadFrames allocates numberOfFrames entries, so a corrupt count cannot
		// request an array larger than the data.
		if (header.numberOfFrames > streamLength || header.numberOfEvents < 0 || header.numberOfEvents > streamLength)
		{
			Debug.LogWarning("Replay has invalid frame or event count: " + header.numberOfFrames + ", " + header.numberOfEvents);
			fileOpen = false;
			return false;
		}

		ReadFrames(reader);
		ReadSkin(reader);
		ReadEvents(reader);

		// This must follow ReadEvents so eventsEnum picks up the loaded list. Negative infinity
		// never advances the read-ahead and plays no events.
		RestartFromBeginning();
		LoadFrame(float.NegativeInfinity); // load the first frame

		fileOpen = true;

		return true;
	}
	
	// Get the amount of time this replay lasts, in seconds.
	public float GetReplayTimeLength()
	{
		// This assumes frames are stored in time order.
		return loadBuffer[loadBuffer.Length - 1].timeSinceStart;
	}

	// Pass in the time on the clock at the time of the ghost bike playing this replay.
	public BikePhysFrame LoadFrame(float replayTime)
	{
		// Requires a successful load, since only that sets loadBuffer and eventsEnum. Playback
		// only moves forward, so replayTime must not go back without RestartFromBeginning.
		if(loadBufferReadIndex == 0)
		{
			lastFrame = nextFrame = loadBuffer[loadBufferReadIndex++];
			middleFrame.flags = lastFrame.flags;
		}

		// read ahead by one frame
		if(nextFrame.timeSinceStart < replayTime)
		{
			middleFrame.flags.Clear();
			while (nextFrame.timeSinceStart < replayTime)
			{
				lastFrame = nextFrame;
				// Flags are merged over every frame skipped in one call, so a flag set on a single
				// skipped frame still shows.
				middleFrame.flags.Merge(lastFrame.flags);
				if(loadBufferReadIndex < loadBuffer.Length)
				{
					nextFrame = loadBuffer[loadBufferReadIndex++];
				}
				else
				{
					// Past the end, lastFrame and nextFrame are the same frame, so the zero-time
					// branch below holds the final pose.
					break;
				}
			}
		}

		// Reset any velocity & spin when crashing into something (like finishing)
		float blend;
		// This is the moment a crash ends, which is a reset. The writes below change the stored
		// frame in loadBuffer, so they remain after a restart.
		bool crashing = lastFrame.flags.crashing && !nextFrame.flags.crashing;
		bool frameIsZeroTime = (nextFrame.timeSinceStart == lastFrame.timeSinceStart);
		if (crashing || frameIsZeroTime) // Hacky: Avoid 0/0
		{
			// When crashing do not:
			// * interpolate frame (teleport)
			blend = 0f;
			// * interpolate velocities
			riderVelocity.Set(0f, 0f);
			rearWheel.vel.Set(0f, 0f);
			frontWheel.vel.Set(0f, 0f);
			nextFrame.rearDust.strength = 0f;
			nextFrame.frontDust.strength = 0f;
			// * interpolate spin anymore
			nextFrame.rearWheel.angVel = 0f;
            nextFrame.frontWheel.angVel = 0f;
		}
		else
		{
			// Interpolate time based values
			float t = nextFrame.timeSinceStart - lastFrame.timeSinceStart;
			// For example, with frames at 1.0 and 1.5 and replayTime 1.2, t is 0.5 and blend is
			// 0.4; a torso that moved 2 units gets a velocity of 4 per second.
			blend = (replayTime - lastFrame.timeSinceStart) / t;
			riderVelocity.x = (nextFrame.torso.x - lastFrame.torso.x) / t;
			riderVelocity.y = (nextFrame.torso.y - lastFrame.torso.y) / t;
			rearWheel.vel.x = (nextFrame.rearWheel.x - lastFrame.rearWheel.x) / t;
			rearWheel.vel.y = (nextFrame.rearWheel.y - lastFrame.rearWheel.y) / t;
			frontWheel.vel.x = (nextFrame.frontWheel.x - lastFrame.frontWheel.x) / t;
			frontWheel.vel.y = (nextFrame.frontWheel.y - lastFrame.frontWheel.y) / t;
		}
		
		middleFrame.Interpolate(lastFrame, nextFrame, blend);

		// Apply offset to interpolated positions
		middleFrame.frame.x += offset.x;
		middleFrame.frame.y += offset.y;
		middleFrame.torso.x += offset.x;
		middleFrame.torso.y += offset.y;

		// Positions
		bikePos.x			= middleFrame.frame.x;
		bikePos.y			= middleFrame.frame.y;
		riderPos.x			= middleFrame.torso.x;
		riderPos.y			= middleFrame.torso.y;

		rearWheel.pos.x		= middleFrame.rearWheel.x;
		rearWheel.pos.y		= middleFrame.rearWheel.y;
		frontWheel.pos.x	= middleFrame.frontWheel.x;
		frontWheel.pos.y	= middleFrame.frontWheel.y;

		// Angular velocity
		rearWheel.angVel	= middleFrame.rearWheel.angVel;
		frontWheel.angVel	= middleFrame.frontWheel.angVel;

		// Flags
		rearWheel.inContact	= middleFrame.flags.rearWheelContact;
		frontWheel.inContact	= middleFrame.flags.frontWheelContact;

		rearWheel.dustStrength	= middleFrame.rearDust.strength;
		frontWheel.dustStrength	= middleFrame.frontDust.strength;

		// play all events up to current replay time
		while(true)
		{
			// Prepare
			if(nextEvent.type == ReplayEventType.None)
			{
				// Only one event is buffered in nextEvent, and type None marks the slot as empty.
				// Events must be stored in time order, because playback stops at the first future
				// event.
				if(eventsEnum.MoveNext())
				{
					nextEvent = eventsEnum.Current;
				}
				else
				{
					// All events in list played
					break;
				}
			}

			// Play only if next event is old enough
			if(nextEvent.time <= replayTime)
			{
				if(eventPlayer != null)
				{
					eventPlayer.PlayEvent(nextEvent);
				}

				nextEvent = new ReplayEvent(ReplayEventType.None);
			}
			else
			{
				// Next event not old enough
				break;
			}
		}

		return middleFrame;
	}
}
