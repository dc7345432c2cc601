/*
 * Holds an opponent's profile, display name and optional replay stream, built from a profile
 * alone, from an existing stream, or from a replay file path. Rewind seeks the stream back to its
 * start.
 */
using System.IO;

public class OpponentDetails {
    public OpponentDetails(Profile profile) {
        this.profile = profile;
        this.name = profile.name;
    }

    public OpponentDetails(Profile profile, MemoryStream stream)
        : this(profile) {
        this.stream = stream;
    }

    public OpponentDetails(Profile profile, string replayPath)
        : this(profile) {
        this.stream = GameSystem.ReadReplayBlobFile(replayPath);
        // A failed read is logged and leaves stream null, which Rewind tolerates.
        if (stream == null) {
            UnityEngine.Debug.LogError("Failed to read replay at path=" + replayPath);
        }
    }

    public Profile profile { get; private set; }
    public MemoryStream stream { get; private set; }
    public string name { get; set; }

    public void Rewind() {
        if (stream != null) {
            stream.Seek(0, SeekOrigin.Begin);
        }
    }
}
