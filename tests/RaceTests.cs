/*
 * Runs the physics, track, replay, sound and career code against the data shipped in
 * StreamingAssets, with plain GameObjects built up in place of the game's prefabs. LoadTrack
 * unpacks a track's .trk entry from its zip, parses it and meshes it with the mountain
 * environment. BikeAtStart registers that track and a bike with MadSkillsPhysics and places the
 * bike at the start line. Ride then steps the physics at Time.fixedDeltaTime with full throttle
 * until a time limit, a crash or the finish. Replay tests record while riding and read the file
 * back, and career tests wipe saved progress before reloading the divisions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

public class RaceTests : GameTest
{
	static MutableDictionary Mountain()
	{
		return new MutableDictionary(Path.Combine(Application.streamingAssetsPath, "Environments", "mountain.json"));
	}

	// The track as TrackLayer.CreateTrack builds it, on a blank TrackMesh in place of the track prefab.
	static TrackMesh LoadTrack(TrackDescriptor desc, out TrackData data)
	{
		// The entry is unpacked into memory, and the stream is then rewound to position 0 because
		// writing leaves it at the end, where the loader would read nothing.
		var unpacked = new MemoryStream();
		using (FileStream zip = File.OpenRead(desc.dataPath))
			Assert.True(ZipUtil.UnpackFile(desc.filename + ".trk", zip, unpacked, true));
		unpacked.Seek(0, SeekOrigin.Begin);
		data = TrackLoader.LoadStream(unpacked, ".trk");
		var go = new GameObject("Track");
		go.AddComponent<MeshFilter>();
		go.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Diffuse"));
		TrackMesh track = go.AddComponent<TrackMesh>();
		// The mountain environment is loaded fresh from its JSON each time, and the descriptor's
		// lap count is passed through.
		track.LoadFile(Mountain(), data, desc.laps, false);
		return track;
	}

	static TrackMesh Novice01()
	{
		TrackData data;
		// Callers here need only the mesh, so the parsed data is discarded.
		return LoadTrack(Divisions.instance.divisions[0].tracks[0], out data);
	}

	/// <summary>
	/// GetField without FlattenHierarchy does not find private fields declared on a base class, so
	/// callers pass the declaring type, as with typeof(Bike) for a PlayerBike.
	/// </summary>
	static void SetPrivate(object target, Type type, string name, object value)
	{
		type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
	}

	static DustParticleSystem Particles(string name)
	{
		var go = new GameObject(name);
		go.AddComponent<ParticleSystem>();
		return go.AddComponent<DustParticleSystem>();
	}

	static BikeCamera BikeCamera()
	{
		var go = new GameObject("BikeCamera");
		go.AddComponent<Camera>();
		return go.AddComponent<BikeCamera>();
	}

	// A bike with its dust emitter, as the bike prefabs hold them.
	static T BikeWithDust<T>(string name) where T : Bike
	{
		// The dust object stays inactive while its private prefab fields are set, so that when it
		// becomes active, its Awake in Unity runs with them already filled; the bike is built the
		// same way below.
		var dustGo = new GameObject("Dust");
		dustGo.SetActive(false);
		DustEmitter emitter = dustGo.AddComponent<DustEmitter>();
		SetPrivate(emitter, typeof(DustEmitter), "dustPrefab", Particles("DustPrefab"));
		SetPrivate(emitter, typeof(DustEmitter), "lumpsPrefab", Particles("LumpsPrefab"));
		dustGo.SetActive(true);
		var go = new GameObject(name);
		go.SetActive(false);
		T bike = go.AddComponent<T>();
		// The bike's private dustPrefab field holds the emitter component rather than a particle
		// system.
		SetPrivate(bike, typeof(Bike), "dustPrefab", emitter);
		go.SetActive(true);
		return bike;
	}

	// A player bike at the start line, as GameSystem.LoadLevel and ResetLevel leave it, built without its prefab.
	static PlayerBike BikeAtStart(Track track)
	{
		PlayerBike bike = BikeWithDust<PlayerBike>("PlayerBike");
		GameObject go = bike.gameObject;
		bike.engine = go.AddComponent<Engine>();
		// bikeTransform is a property that is assigned by reflection here.
		typeof(Bike).GetProperty("bikeTransform").SetValue(bike, go.transform);
		bike.dust.track = track;
		MadSkillsPhysics.AddTrack(track);
		MadSkillsPhysics.AddBike(bike);
		// The bike is placed at the start x and at the track height there; the later tests reset
		// with the same call to restart a run.
		MadSkillsPhysics.ResetBike(bike, track.startLapPosition, track.GetInterpolatedHeightAt(track.startLapPosition), true);
		return bike;
	}

	// Full throttle steps as GameSystem.FixedUpdate runs them (keepLevel: lean to hold the bike parallel to the ground) until time, crash or finish.
	static float Ride(PlayerBike bike, Track track, bool keepLevel, float seconds, Action<float> eachStep = null)
	{
		float time = 0f;
		while (time < seconds && !bike.hasCrashed && bike.bikePos.x < track.finishLinePosition)
		{
			// The tilt is the bike's angle from rear to front wheel minus the ground's angle,
			// where rotating the normal (nx, ny) gives the ground direction (ny, -nx); on flat
			// ground with the bike level, the tilt is 0.
			Vector2 axis = bike.frontWheel.pos - bike.rearWheel.pos;
			Vector2 normal = track.GetPlaneAt(bike.bikePos.x).normal;
			float tilt = Mathf.Atan2(axis.y, axis.x) - Mathf.Atan2(-normal.x, normal.y);
			// The lean input is three times the tilt, clamped, so a tilt of 0.1 rad gives a lean
			// of 0.3 and any tilt beyond about 0.33 rad saturates at ±1.
			float lean = keepLevel ? Mathf.Clamp(3f * tilt, -1f, 1f) : 0f;
			// Time advances before the step, so the recorder and the callback see the time at the
			// end of this step.
			time += Time.fixedDeltaTime;
			bike.throttling = true;
			MadSkillsPhysics.UpdatePhysics(new Vector2(lean, 0f), true, false);
			// Frames are saved only for a bike whose recorder has its file open, so plain rides
			// skip recording.
			if (bike.replayRecorder != null && bike.replayRecorder.isWriteFileOpen)
				bike.replayRecorder.SaveFrame(time, Time.fixedDeltaTime);
			bike.soundController.Update(true);
			if (eachStep != null)
				eachStep(time);
		}
		// The loop stops at the first check past the limit, a crash or the finish, so the returned
		// time is a whole number of steps, possibly just over the limit.
		return time;
	}

	// A bike whose replay is being recorded, with the race sounds set up as GameSystem.LoadLevel does.
	static PlayerBike RecordingBikeAtStart(Track track)
	{
		PlayerBike bike = BikeAtStart(track);
		// The recorder has to exist before the race sounds are set up, because SetupRaceSounds is
		// given it to log sound events into.
		bike.replayRecorder = new ReplayRecorder(bike);
		MonoSingleton<GameSoundManager>.instance.SetupRaceSounds(Mountain(), bike.replayRecorder);
		bike.replayRecorder.OpenFileForWriting("novice01", 1);
		return bike;
	}

	static Replay ReadBack(ReplayRecorder recorder, float finishTime)
	{
		// The finish time is set before the files are closed so that it is written into the
		// replay; -1 is passed for a run that ended in a crash.
		recorder.finishTime = finishTime;
		recorder.CloseAllFiles();
		var replay = new Replay();
		Assert.True(replay.LoadFromFile(recorder.filepath));
		replay.eventPlayer = null;
		return replay;
	}

	static List<ReplayEvent> Events(Replay replay)
	{
		var events = new List<ReplayEvent>();
		// The event list is private to Replay, so it is read by reflection and copied into a plain
		// list for the assertions.
		foreach (ReplayEvent e in (ReplayEventList)typeof(Replay).GetField("events", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(replay))
			events.Add(e);
		return events;
	}

	[Fact]
	public void CareerTrackLoadsFromItsZipInStreamingAssets()
	{
		TrackDescriptor desc = Divisions.instance.divisions[0].tracks[0];
		TrackData data;
		TrackMesh track = LoadTrack(desc, out data);

		Assert.Equal("novice01", desc.filename);
		// These values are taken from the shipped novice01 data: 160 height samples, the start and
		// finish x, and a height of 10 at the start.
		Assert.Equal(160, data.heights.Length);
		Assert.Equal(41.4f, track.startLapPosition, 0.001f);
		Assert.Equal(336.6f, track.finishLinePosition, 0.001f);
		Assert.Equal(10f, track.GetInterpolatedHeightAt(track.startLapPosition), 0.001f);
	}

	[Fact]
	public void TrackLoaderRejectsMissingEntriesAndOtherFiles()
	{
		string zip = Divisions.instance.divisions[0].tracks[0].dataPath;
		using (FileStream input = File.OpenRead(zip))
			Assert.False(ZipUtil.UnpackFile("novice02.trk", input, new MemoryStream()));
		// A blank 64-byte buffer is not a valid track, and neither are the raw zip bytes read as
		// ".zip", so the loader has to throw on both.
		Assert.ThrowsAny<Exception>(() => TrackLoader.LoadStream(new MemoryStream(new byte[64]), ".trk"));
		Assert.ThrowsAny<Exception>(() => TrackLoader.LoadStream(new MemoryStream(File.ReadAllBytes(zip)), ".zip"));
	}

	[Fact]
	public void BikeKeptLevelFinishesNovice01()
	{
		Track track = Novice01();
		PlayerBike bike = BikeAtStart(track);
		float start = bike.bikePos.x;

		Ride(bike, track, true, 2f);
		// After 2 s from a standing start, the bike should be 10 to 30 units along.
		Assert.InRange(bike.bikePos.x - start, 10f, 30f);
		// The second ride runs until the finish, and adding the 2 s already ridden gives the total
		// race time, expected to be 12 to 25 s.
		float time = 2f + Ride(bike, track, true, 40f);

		Assert.False(bike.hasCrashed);
		Assert.True(bike.bikePos.x >= track.finishLinePosition);
		Assert.InRange(time, 12f, 25f);
	}

	[Fact]
	public void FullThrottleWithoutLeanCrashesButNotPastTheFinishLine()
	{
		Track track = Novice01();
		PlayerBike bike = BikeAtStart(track);

		// Without lean correction, the bike is expected to crash within 3 to 8 s.
		Assert.InRange(Ride(bike, track, false, 20f), 3f, 8f);
		Assert.True(bike.hasCrashed);

		// Resetting the bike clears the crash flag.
		MadSkillsPhysics.ResetBike(bike, track.startLapPosition, track.GetInterpolatedHeightAt(track.startLapPosition), true);
		Assert.False(bike.hasCrashed);
		MadSkillsPhysics.CrossedFinishLine(bike);
		// Once the bike is flagged as past the finish, the same unleaned ride lasts the full 8 s
		// without a crash.
		Assert.Equal(8f, Ride(bike, track, false, 8f), 0.05f);
		Assert.False(bike.hasCrashed);
	}

	[Fact]
	public void RocketPushesTheBikeForTwoAndAHalfSeconds()
	{
		Track track = Novice01();
		PlayerBike bike = BikeAtStart(track);
		Ride(bike, track, true, 1.5f);
		// The distance reached in 1.5 s without the rocket is the baseline for the boosted run.
		float plain = bike.bikePos.x;

		MadSkillsPhysics.ResetBike(bike, track.startLapPosition, track.GetInterpolatedHeightAt(track.startLapPosition), true);
		bike.bikeNode.rocketEnabled = true;
		bike.UseRocket();
		Ride(bike, track, true, 1.5f);
		// The rocket is still on after 1.5 s and off after a further 1.1 s, so its push ends
		// between 1.5 and 2.6 s.
		Assert.True(bike.bikeNode.rocketEnabled);
		Assert.True(bike.bikePos.x > plain + 5f);
		Ride(bike, track, true, 1.1f);
		Assert.False(bike.bikeNode.rocketEnabled);
	}

	[Fact]
	public void RecordedReplayReadsBackFrameByFrame()
	{
		Track track = Novice01();
		PlayerBike bike = RecordingBikeAtStart(track);
		var bikeX = new Dictionary<int, float>();
		// Keys are step counts at 50 steps per second, so the time t = 5 s maps to key 250; this
		// matches Ride only while fixedDeltaTime is 0.02.
		float time = Ride(bike, track, true, 40f, t => bikeX[Mathf.RoundToInt(t * 50f)] = bike.playerBikeNode.GetSprite(BikePart.Bike).physicsPosition.x);
		Replay replay = ReadBack(bike.replayRecorder, time);

		// Replay frames are stored at about 30 per second, so a 20 s ride gives 599 to 601 frames.
		Assert.InRange(replay.header.numberOfFrames, (int)(time * 30f) - 1, (int)(time * 30f) + 1);
		Assert.Equal("novice01", replay.header.trackFilename);
		Assert.Equal(time, replay.opponentFinishTime);
		foreach (float t in new[] { 1f, 5f, 10f, 15f })
			Assert.Equal(bikeX[Mathf.RoundToInt(t * 50f)], replay.LoadFrame(t).frame.x, 0.05f);
		Assert.NotEmpty(Events(replay));
	}

	[Fact]
	public void BikePoseRoundTripsThroughItsFile()
	{
		Track track = Novice01();
		PlayerBike bike = BikeAtStart(track);
		Ride(bike, track, true, 3f);
		string path = Path.Combine(Application.persistentDataPath, "pose.bin");
		var saved = new BikePose();
		saved.SaveToFile(bike, path);
		var read = new BikePose();
		read.ReadFromFile(path);

		// The pose file holds exactly one frame and nothing else.
		Assert.Equal(BikePhysFrame.StorageSize, new FileInfo(path).Length);
		Assert.Equal(saved.frame.frame.x, read.frame.frame.x, 0.001f);
		Assert.Equal(saved.frame.torso.y, read.frame.torso.y, 0.001f);
		// CenterBikeAt moves the read pose so that its frame x sits at the given point.
		read.CenterBikeAt(0f, 0f);
		Assert.Equal(0f, read.frame.frame.x, 0.001f);
	}

	[Fact]
	public void CrashSoundsAreRecordedInTheReplay()
	{
		Track track = Novice01();
		PlayerBike bike = RecordingBikeAtStart(track);
		float crashTime = Ride(bike, track, false, 20f);
		Assert.True(bike.hasCrashed);
		// A finish time of -1 marks the run as one that ended in a crash.
		List<ReplayEvent> events = Events(ReadBack(bike.replayRecorder, -1f));

		// Exactly one rider-cry event is expected, at the crash time, along with at least one
		// wheel-crunch event of positive strength before it.
		ReplayEvent argh = Assert.Single(events, e => e.type == ReplayEventType.RiderArgh);
		Assert.Equal(crashTime, argh.time, 0.05f);
		Assert.Contains(events, e => e.type == ReplayEventType.WheelCrunch && e.time < crashTime && e.strength > 0f);
	}

	// The career opponent and ace as GameSystem.LoadReplays loads them from the track's zip.
	[Fact]
	public void CareerOpponentAndAceRideTheTrackFromItsZip()
	{
		TrackDescriptor desc = Divisions.instance.divisions[0].tracks[0];
		Track track = Novice01();
		// A GameSystem with a replay bike prefab and a camera is set up before any replay is
		// loaded from the zip.
		GameSystem game = new GameObject("GameSystem").AddComponent<GameSystem>();
		game.replayBikePrefab = BikeWithDust<ReplayBike>("ReplayBike");
		game.bikeCamera = BikeCamera();

		// The ace's time comes from the entry named with an "_ace" suffix, and it must be at least
		// 10 s and at least 1 s faster than the opponent's time.
		float? aceTime = ReplayBike.LoadFinishTimeFromZipFile(desc.dataPath, desc.filename + "_ace");
		ReplayBike opponent = ReplayBike.LoadFromZipFile(desc.dataPath, desc.filename);
		float opponentTime = opponent.replay.opponentFinishTime;
		Assert.InRange(aceTime.Value, 10f, opponentTime - 1f);

		opponent.LoadFrame(2f);
		float early = opponent.bikePos.x;
		opponent.LoadFrame(6f);
		// Between 2 s and 6 s, the opponent gains at least 20 units and stays short of the finish.
		Assert.InRange(opponent.bikePos.x, early + 20f, track.finishLinePosition);
		opponent.LoadFrame(opponentTime);
		// At its own finish time, the opponent's rider is at most 1 unit past the finish line.
		Assert.InRange(opponent.riderPos.x, track.finishLinePosition, track.finishLinePosition + 1f);
	}

	[Fact]
	public void ShippedEnvironmentSetsUpItsParallaxLayers()
	{
		Track track = Novice01();
		BikeCamera bikeCamera = BikeCamera();
		ParallaxLayer parallax = new GameObject("Parallax").AddComponent<ParallaxLayer>();
		// Setup builds one child per environment layer, and each child must hold at least one
		// piece.
		parallax.Setup(Mountain(), bikeCamera, track);

		var chunks = new List<string>();
		for (int i = 0; i < parallax.transform.childCount; i++)
		{
			Transform chunk = parallax.transform.GetChild(i);
			Assert.True(chunk.childCount > 0);
			chunks.Add(chunk.name);
		}
		Assert.Contains("layer0", chunks);
		Assert.Contains("layer1", chunks);
		// The camera's background colour has to equal the environment's hex colour converted to a
		// Color.
		Assert.Equal((Color)ColorUtil.HexToColor("9cc7e6"), bikeCamera.camera.backgroundColor);
	}

	// Loads the career afresh from StreamingAssets with no saved progress.
	static Divisions LoadCareer(bool unlockAllTracks)
	{
		// The debug flag is set before loading, so the unlock state computed on load takes it into
		// account.
		DebugSettings.instance.unlockAllTracks = unlockAllTracks;
		var career = new Divisions();
		career.LoadDivisions(Divisions.defaultDivisionName);
		// The first load exists only to wipe each division's saved progress; the second load then
		// reads the career with no progress.
		career.divisions.ForEach(d => d.Wipe());
		career = new Divisions();
		career.LoadDivisions(Divisions.defaultDivisionName);
		return career;
	}

	[Fact]
	public void DivisionUnlocksWhenAllItsRegularTracksAreWon()
	{
		Divisions career = LoadCareer(false);
		DivisionDescriptor novice = career.divisions[0], amateur = career.divisions[1];
		// At the start, only the first three novice tracks are open.
		Assert.Equal(new[] { true, true, true, false, false }, novice.tracks.GetRange(0, 5).ConvertAll(t => t.unlocked));
		Assert.False(amateur.unlocked);

		for (int i = 0; i < 3; i++)
			career.CheckDivisionUnlocked(novice.tracks[i], true, false, true, false, novice);
		Assert.Equal(new[] { false, true, true, true, false }, novice.tracks.GetRange(3, 5).ConvertAll(t => t.unlocked));
		Assert.False(career.CheckDivisionUnlocked(novice.tracks[0], true, true, true, true, novice).unlockedBonusTrack);
		career.CheckDivisionUnlocked(novice.tracks[1], true, true, true, true, novice);
		// Repeating the three wins with all four flags true reports the bonus track only on the
		// third call, and track 3 opens.
		Assert.True(career.CheckDivisionUnlocked(novice.tracks[2], true, true, true, true, novice).unlockedBonusTrack);
		Assert.True(novice.tracks[3].unlocked);

		var results = new List<bool>();
		// Track 7 is not among these wins, yet the division still unlocks on track 10, and only
		// that last call reports it.
		foreach (int i in new[] { 4, 5, 6, 8, 9, 10 })
			results.Add(career.CheckDivisionUnlocked(novice.tracks[i], true, false, true, false, novice).unlockedDivision);
		Assert.Equal(new[] { false, false, false, false, false, true }, results);
		Assert.True(amateur.unlocked);

		// A fresh load has to read the amateur unlock and the completion of track 10 back from
		// saved progress, while division 2 stays locked.
		var reloaded = new Divisions();
		reloaded.LoadDivisions(Divisions.defaultDivisionName);
		Assert.True(reloaded.divisions[1].unlocked);
		Assert.True(reloaded.divisions[0].tracks[10].completed);
		Assert.False(reloaded.divisions[2].unlocked);
		// Wiping the reloaded career removes the progress this test saved.
		reloaded.divisions.ForEach(d => d.Wipe());
	}

	[Fact]
	public void UnlockAllTracksDebugSettingOpensTheWholeCareer()
	{
		Divisions career = LoadCareer(true);
		Assert.All(career.divisions, d => Assert.True(d.unlocked));
		Assert.All(career.divisions, d => Assert.All(d.tracks, t => Assert.True(t.unlocked)));
	}

	[Fact]
	public void EngineDrivesTheSoundEventOfItsFmoodProject()
	{
		string project = Path.Combine(Application.persistentDataPath, "engine.fdp");
		// This project defines one event whose rpm parameter spans 1800 to 12500 and whose load
		// parameter spans 0 to 1.
		File.WriteAllText(project, @"<project>
  <name>bike</name>
  <eventgroup>
    <name>engines</name>
    <event>
      <name>engine_4stroke</name>
      <parameter><name>rpm</name><rangemin>1800</rangemin><rangemax>12500</rangemax></parameter>
      <parameter><name>load</name><rangemin>0</rangemin><rangemax>1</rangemax></parameter>
      <layer>
        <name>low</name>
        <controlparameter>rpm</controlparameter>
        <sound><name>idle</name><x>0.5</x><width>0.5</width></sound>
        <envelope><controlparameter>load</controlparameter></envelope>
      </layer>
    </event>
  </eventgroup>
  <sounddeffolder>
    <name>master</name>
    <sounddef><name>idle</name><waveform><filename>engine/idle.wav</filename></waveform></sounddef>
  </sounddeffolder>
</project>");
		var go = new GameObject("Engine_4Stroke");
		FMOOD_Event sound = go.AddComponent<FMOOD_Event>();
		SetPrivate(sound, typeof(FMOOD_Event), "projectName", project);
		SetPrivate(sound, typeof(FMOOD_Event), "eventName", "engine_4stroke");
		// With playOnStart set, the first frame's Start begins playing the event.
		SetPrivate(sound, typeof(FMOOD_Event), "playOnStart", true);
		Engine engine = go.AddComponent<Engine>();
		FrameLoop.RunFrame();

		engine.UpdateEngine(null, true, false, true, false, 0f, 0f, 0.1f, 0f, 0f);
		// This engine update is expected to leave the engine at 3400 rpm, and the sound parameter
		// mirrors that rpm and the load.
		Assert.Equal(3400f, engine.RPM, 0.01f);
		Assert.Equal(engine.RPM, sound.GetParameter("rpm"), 0.01f);
		Assert.Equal(engine.load, sound.GetParameter("load"), 0.001f);
		// The stored value is normalised to the parameter's range: (3400 - 1800) / (12500 - 1800)
		// = 1600 / 10700, about 0.1495.
		Assert.Equal((3400f - 1800f) / (12500f - 1800f), sound.GetParameters()["rpm"].value, 0.001f);
		// Events are looked up by event name, so the group name "engines" finds nothing.
		Assert.Null(FMOOD.Internal.MonoSingleton<FMOOD_EventSystem>.instance.LoadProject(project).GetEvent("engines"));
	}

	[Fact]
	public void SoundProjectWithNoWhitespaceBetweenElementsKeepsEveryElement()
	{
		string project = Path.Combine(Application.persistentDataPath, "compact.fdp");
		// The elements here have no whitespace between them, and the empty notes element sits
		// before rangemin, so the parser has to keep reading siblings after a self-closing tag.
		File.WriteAllText(project, "<project><name>bike</name><eventgroup><name>engines</name>"
			+ "<event><name>engine_4stroke</name><parameter><name>rpm</name><notes/><rangemin>1800</rangemin></parameter></event>"
			+ "<event><name>engine_2stroke</name></event></eventgroup></project>");
		FMOOD.EventProject loaded = FMOOD.Internal.MonoSingleton<FMOOD_EventSystem>.instance.LoadProject(project);
		Assert.Equal(1800f, loaded.GetEvent("engine_4stroke").parameters["rpm"].rangeMin);
		Assert.NotNull(loaded.GetEvent("engine_2stroke"));
	}
}
