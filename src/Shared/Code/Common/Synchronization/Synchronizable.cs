using System.Collections.Generic;

/// <summary>
/// Data kept both on the device and as user data on TurboNet, merged by the Synchronizer.
/// </summary>
public interface Synchronizable
{
    /// <summary>The user data key.</summary>
    string identifier { get; }

    /// <summary>Whether other users may read it.</summary>
    bool isPublic { get; }

    Dictionary<string, object> AsDictionary();

    void FromDictionary(Dictionary<string, object> dict);

    /// <summary>Merges the server's copy in; true if the local copy has something the server lacks.</summary>
    bool Merge(Dictionary<string, object> dict);

    /// <summary>
    /// The Synchronizer calls this after each successful merge and each wipe. A Merge that throws
    /// makes the local copy be uploaded.
    /// </summary>
    void Save();

    void Wipe();
}
