using UnityEngine;
using System;
using System.IO;

// Bike that syncs up with a replay file.
// Bike model and physics is loaded from the file.
public class ReplayBike : Bike
{
	/// <summary>
	/// This is set in LoadFrame and read by the engine update.
	/// </summary>
	private bool isOnLastFrame;
	
	public Replay replay = null;

	// Properties
	public ReplayBikeNode replayBikeNode
	{
		get
		{
			return (ReplayBikeNode)bikeNode;
		}
	}

	// If the loading fails, null is returned
	public static ReplayBike LoadFromFile(string replayFile, PlayerBikeNode playerNode)
	{
		Replay replay = new Replay();
		if (!replay.LoadFromFile(replayFile))
		{
			// failed to open file
			return null;
		}

		return LoadReplay(replay, null, playerNode);
	}

	// "Zip": the zip file path
	// "replayFile": the replay name without the extension
	public static ReplayBike LoadFromZipFile(string zip, string replayFile, BikeSkin skin = null)
	{
		Replay replay = new Replay();
		if (!replay.LoadFromZipFile(zip, replayFile))
		{
			// failed to open file
			return null;
		}

		// The separate .skin entry is read only when the caller passes no skin. If reading it
		// fails, skin stays null and LoadReplay uses the skin stored in the replay.
		if(skin == null)
		{
			// Load skin
			using (FileStream inputStream = File.OpenRead(zip))
			{
				using (MemoryStream stream = new MemoryStream())
				{
					bool success = ZipUtil.UnpackFile(replayFile + ".skin", inputStream, stream, false);
					stream.Seek(0, SeekOrigin.Begin);
					if (success)
					{
						try
						{
							skin = new BikeSkin(new MutableDictionary(stream));
						}
						catch(Exception)
						{
							Debug.LogError("Failed to read skinfile");
						}
					}
				}
			}
		}

		return LoadReplay(replay, skin, null);
	}

	// A GhostInfo with a slightly different file format.
	public static ReplayBike LoadFromStream(Stream stream, BikeSkin useSkin = null)
	{
		Replay replay = new Replay();
		if (!replay.LoadFromStream(stream))
		{
			return null;
		}

		return LoadReplay(replay, useSkin);
	}
	
	private static ReplayBike LoadReplay(Replay replay, BikeSkin useSkin = null, PlayerBikeNode playerNode = null)
	{
		BikeSkin skin = replay.skin;

		ReplayBike bike = (ReplayBike)Instantiate(GameSystem.instance.replayBikePrefab);
		bike.name = GameSystem.instance.replayBikePrefab.name;
		
		// Apply voice before sound is initialized
		bike.voice = replay.voice;

		bike.replay = replay;
		// A caller's skin wins over the replay's skin. When playerNode is given, ReplayBikeNode
		// uses the player's skin anyway.
		bike.bikeNode = new ReplayBikeNode(bike.transform, useSkin ?? skin, true, playerNode);
		// The event player acts on this bike when it plays events.
		replay.eventPlayer.bike = bike;

		return bike;
	}

	public static float? LoadFinishTimeFromZipFile(string zip, string replayFile)
	{
		// Load replay
		Replay replay = new Replay();
		if (!replay.LoadFromZipFile(zip, replayFile))
		{
			return null;
		}

		float time = replay.opponentFinishTime;
		// Only the header's finish time is needed, so the loaded frames are released right away.
		replay.CloseAllFiles();
		return time;
	}

	public void RestartFromBeginning()
	{
		replay.RestartFromBeginning();
		replayBikeNode.RestartFromBeginning();
		UpdateBikeState();
	}

	protected override void Awake()
	{
		base.Awake();

		isReplay = true;
	}

	public void LoadFrame(float replayTime)
	{
		// Read this before LoadFrame, which overwrites middleFrame's flags. A crash flag going
		// from set to clear triggers a reset.
		bool prevCrashFlag = replay.middleFrame.flags.crashing;
		BikePhysFrame frame = replay.LoadFrame(replayTime);
		isOnLastFrame = (replayTime >= replay.GetReplayTimeLength());
		
		if(prevCrashFlag && !frame.flags.crashing)
		{
			replayBikeNode.BikeReset();
			GameSystem.instance.BikeResetInReplay(this);
		}

		UpdateBikeState();
	}

	public void UpdateGraphics()
	{
		replayBikeNode.UpdateGraphics(replay.middleFrame);
	}

	public void UpdateReplay(float replayTime)
	{
		// Dust
		if(dust.enabled)
		{
			dust.UpdateWithReplay(replay, Time.deltaTime);
		}

		// Colorize
		if(color.HasValue)
		{
			Color col = color.Value;

			// The fade covers the last second of replay time. For example, with maxTime 30 and
			// replayTime 29.5, alpha is halfway to zero, and from 30 on it is 0.
			float maxTime = replay.GetReplayTimeLength();
			
			// - blend in the last 1-2 frames
			// - assume that both frames linear speed doesn#t change
			//   so interpolating alpha linearly gives us a nice fade out
			float alpha = Mathf.Lerp(color.Value.a, 0.0f, Mathf.Clamp01(replayTime - (maxTime-1.0f)));
			col.a = alpha;

			// Update colors
			bikeNode.spriteMaterial.color = col;
			bikeShadow.renderer.sharedMaterial.color = col;
		}
	}

	private void UpdateBikeState()
	{
		riderPos = replay.riderPos;
		bikePos = replay.bikePos;
		bikeRotation = replay.middleFrame.frame.rot;
		riderVelocity = replay.riderVelocity;
		isThrottling = replay.middleFrame.flags.throttling;
		hasCrashed = replay.middleFrame.flags.crashing;
		bikeNode.rocketEnabled = replay.middleFrame.flags.usingRocket;

		// Throttle is 1 within 60 units of the camera and falls to 0 at 120; at 90 it is 0.5.
		// Clutch is 0 within 30 units, then grows with the sign of the offset; at 45 it is 0.5,
		// and it is capped at 0.8 from 54 on. On the last frame, RPM and load shrink by 2% per
		// call.
		if(engine)
		{
			// We want to roughly match the level of load and RPM of the replay
			// bike if it's somewhat close to the player's bike.  We do this
			// by changing the throttle and clutch engagement.

			// Distance from the replay bike to the camera (horizontal).
			float horizDist = bikePos.x - GameSystem.instance.bikeCamera.position.x;

			// Throttle fades out beyond 60 units
			float throttle = 1.0f - (Mathf.Clamp(Mathf.Abs(horizDist) / 60.0f, 1.0f, 2.0f) - 1.0f);

			// Clutch only engages beyond 30 units
			float clutch = Mathf.Clamp(horizDist / 30.0f, -1.8f, 1.8f);
			if(clutch > 0.0f)
			{
				clutch = Mathf.Clamp(clutch - 1.0f, 0.0f, 1.0f);
			}
			else
			{
				clutch = Mathf.Clamp(clutch + 1.0f, -1.0f, 0.0f);
			}
			
			// Update engine
			if(isOnLastFrame)
			{
				// Slowly approx. current state
				engine.UpdateEngineTo(engine.RPM*0.98f, engine.load*0.98f, throttle, clutch);
			}
			else
			{
				// Mirror replayed state
				engine.UpdateEngineTo(replay.middleFrame.engine.rpm, replay.middleFrame.engine.load, throttle, clutch);
			}
		}

		ShowLeftSide(hasCrashed);
	}

	// Access bike sprite by part enum constant
	public override BikeSprite this [BikePart part]
	{
		get
		{
			return replayBikeNode[part];
		}
	}
	
	public override bool isJumping {
		get { return false; }
	}
	
	public override bool isLanding {
		get { return false; }
	}
}
