using UnityEngine;
using System;
using System.IO;

/// <summary>
/// File layout: fixed header with zeroed counts, then track and engine fields, skin JSON, frames,
/// and events. On close the leading fields are patched with real values.
/// </summary>
public class ReplayRecorder {
    public float finishTime {
        get { return header.finishTime; }
        set { header.finishTime = value; }
    }

    public ReplayFrameFlags frameFlags {
        get { return replayFrame.flags; }
    }

    public string filepath { get; private set; }

    public ReplayRecorder(PlayerBike bike)
    {
        this.bike = bike;
        this.events = new ReplayEventList(100);
        this.replayFrame = new BikePhysFrame();

        Reset();
    }

    public void Reset() {
        if (fileWriter != null) {
            fileWriter.Flush();
            fileWriter.Close();
            fileWriter = null;
        }

        if (frameWriter != null) {
            frameWriter.Close();
            frameWriter = null;
        }

        // Starting at SaveFrequency means the first update that passes the time checks saves a
        // frame immediately.
        dtSinceLastSavedFrame = SaveFrequency;
        lastReplayTime = 0;
        finishTime = -1;
        replayFrame.flags.Clear();

        header.minLoad = bike.engine.minLoad;
        header.maxLoad = bike.engine.maxLoad;
        header.minRPM = bike.engine.idleRPM;
        header.maxRPM = Mathf.Max(bike.engine.maxRPMAir, bike.engine.maxRPMGround);
        header.voice = (byte)bike.voice;

        events.Clear();

        this.fileOpen = false;
        header.numberOfFrames = 0;
    }

    public void Restart() {
        // Restart reuses the open file by seeking back to the first frame. Bytes left from the
        // longer take are cut off by the SetLength in CloseAllFiles.
        if (fileOpen) {
            dtSinceLastSavedFrame = SaveFrequency;
            lastReplayTime = 0;
            finishTime = -1;

            brokenFrames = 0;

            replayFrame.flags.Clear();

            events.Clear();
            header.numberOfFrames = 0;

            // Go back to the beginning!
            fileWriter.BaseStream.Seek(header.startPositionFrames, SeekOrigin.Begin);
        } else {
            OpenFileForWriting(header.trackFilename, header.trackVersion);
        }
    }

    public bool isWriteFileOpen {
        get { return fileOpen; }
    }

    /// <summary>
    /// These leading zeros are overwritten in place by PatchHeader, so both methods must keep the
    /// same field order and widths.
    /// </summary>
    void WriteHeader() {
        fileWriter.BaseStream.Seek(0, SeekOrigin.Begin);
        fileWriter.Write((UInt32)0);    // magic header.
        fileWriter.Write((UInt16)0);    // version.
        fileWriter.Write((float)0);     // finish time.
        fileWriter.Write((Int32)0);     // number of frames.
        fileWriter.Write((Int32)0);     // number of events.
        fileWriter.Write((Int64)0);     // position of skin.
        fileWriter.Write((Int64)0);     // position of first frame.
        fileWriter.Write((Int64)0);     // position of events.
        fileWriter.Write(this.header.trackFilename ?? String.Empty);      // track file name.
        fileWriter.Write(this.header.trackVersion); // track file version.
        fileWriter.Write((byte)bike.bikeClass);  // bike class.
        Engine engine = bike.engine;
        fileWriter.Write(engine.idleRPM);
        fileWriter.Write(Mathf.Max(engine.maxRPMGround, engine.maxRPMAir));
        fileWriter.Write(engine.minLoad);
        fileWriter.Write(engine.maxLoad);
        fileWriter.Write(this.header.voice);
    }

    void PatchHeader() {
        fileWriter.BaseStream.Seek(0, SeekOrigin.Begin);
        // Magic and version are written only here, so a file that was never closed keeps a zero
        // magic.
        fileWriter.Write((UInt32)0x000C2055);                   // magic header.
        fileWriter.Write((UInt16)1);                            // version.
        fileWriter.Write((float)header.finishTime);             // finish time.
        fileWriter.Write((Int32)header.numberOfFrames);         // number of frames.
        fileWriter.Write((Int32)events.numEvents);              // number of events.
        fileWriter.Write((Int64)header.startPositionSkin);      // position of skin.
        fileWriter.Write((Int64)header.startPositionFrames);    // position of first frame.
        fileWriter.Write((Int64)header.startPositionEvents);    // position of events.
    }

    void WriteEvents() {
        header.startPositionEvents = fileWriter.BaseStream.Position;
        events.SaveToFile(fileWriter);
    }

    void WriteSkin() {
        header.startPositionSkin = fileWriter.BaseStream.Position;
        fileWriter.Write(JSON.Serialize(PublicProfile.GetMe().playerSkin.ToDictionary()));
    }

    /// <summary>
    /// Write data and close all files that are currently open.
    /// </summary>
    public void CloseAllFiles() {
        if (fileOpen) {
            header.startPositionEvents = fileWriter.BaseStream.Position;
            WriteEvents();
            long endPosition = fileWriter.BaseStream.Position;

            // Go back to filepath and write header (post processing stuff).
            PatchHeader();
            fileWriter.Flush();

            try {
                // This truncates leftovers from a previous, longer take. A failure is only logged.
                fileWriter.BaseStream.SetLength(endPosition);
            } catch(Exception exception) {
                Debug.LogException(exception);
            }

            fileWriter.Close();
            fileWriter = null;

            frameWriter.Close();
            frameWriter = null;

            fileOpen = false;
        }
    }

    /// <summary>
    /// Save a frame to the currently open files.
    /// </summary>
    /// <param name="replayTime">Current time of the race.</param>
    /// <param name="dt">Time since last update of ghost racer.</param>
    public void SaveFrame(float replayTime, float dt) {
        // Ignore the first update.
        if (replayTime == 0) {
            // Time 0 only primes replayFrame; nothing is written.
            replayFrame.UpdateFromBike(bike, replayTime);
            return;
        }

        // Always write the first frame.
        if (lastReplayTime == 0) {
            replayFrame.SaveToFile(fileWriter, header);
            replayFrame.flags.Clear();
        }

        // Ignore frames in post-race, but don't report as error.
        if (replayTime <= lastReplayTime)
            return;

        lastReplayTime = replayTime;

        dtSinceLastSavedFrame += dt;

        // At 60 fps (dt ≈ 0.0167) a frame is saved about every second update. Subtracting, rather
        // than zeroing, keeps the remainder so the average stays at 30 fps.
        if (dtSinceLastSavedFrame < SaveFrequency)
            return;

        dtSinceLastSavedFrame -= SaveFrequency;

        replayFrame.UpdateFromBike(bike, replayTime);
        try {
            // frameWriter writes into the fixed frameBuffer through a non-growable MemoryStream. A
            // frame larger than the buffer throws and is counted as broken.
            frameWriter.BaseStream.Seek(0, SeekOrigin.Begin);
            replayFrame.SaveToFile(frameWriter, header);
            var numBytes = frameWriter.BaseStream.Position;

            fileWriter.Write(frameBuffer, 0, (int)numBytes);
            fileWriter.Flush();

            header.numberOfFrames += 1;
        } catch(Exception exception) {
            ++brokenFrames;

            // Only the first 10 failures are logged, so a persistent error cannot flood the log.
            if (brokenFrames <= 10) {
                Debug.LogException(exception);
            }
        }

        replayFrame.flags.Clear();
    }

    /// <summary>
    /// Records a single event to the replay files.
    /// </summary>
    /// <param name="replayEvent">The event to record.</param>
    public void SaveEvent(ReplayEvent replayEvent) {
        // Events are stamped with the last frame time, not the time of the call.
        replayEvent.time = lastReplayTime;
        events.AddEvent(replayEvent);
    }

    /// <summary>
    /// Prepare the passed files for writing.
    /// </summary>
    public void OpenFileForWriting(string trackFilename, byte trackVersion) {
        this.header.trackFilename = trackFilename;
        this.header.trackVersion = trackVersion;
        this.brokenFrames = 0;
        if (!isWriteFileOpen) {
            // A new temp file is created only when none is open; otherwise the same path is
            // truncated and reused.
            filepath = Paths.CreateTempFile();
            Debug.Log("Record replay: " + filepath);
        }
        Reset();

        fileWriter = new BinaryWriterNoAlloc(File.Open(filepath, FileMode.Create, FileAccess.Write, FileShare.None));
        
        // Yes, super-special case, but thrilled that this actually works.
        this.frameWriter = new BinaryWriterNoAlloc(new MemoryStream(this.frameBuffer));

        WriteHeader();
        WriteSkin();

        // Frames start right after the skin. Restart seeks back to this position.
        header.startPositionFrames = fileWriter.BaseStream.Position;
        fileOpen = true;
    }

    /// <summary>
    /// Delete the current in-memory local replay.
    /// </summary>
    public void DeleteFile()
    {
        Debug.Log("Deleting replay: " + filepath);

        // Reset closes the writers so the file is no longer held open when it is deleted.
        if (isWriteFileOpen)
        {
            Reset();
        }
        File.Delete(filepath);
        filepath = null;
    }

    #region private.

    private const float SaveFrequency = 0.033333335f;   // 30 fps.

    // Internal State.
    PlayerBike bike;
    float dtSinceLastSavedFrame;
    float lastReplayTime;
    BinaryWriter fileWriter;
    BikePhysFrame replayFrame;
    bool fileOpen;
    ReplayEventList events;

    Replay.Header header = new Replay.Header();
    int brokenFrames;
    byte[] frameBuffer = new byte[162];
    BinaryWriterNoAlloc frameWriter;

    #endregion
}
