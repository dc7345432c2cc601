/*
 * Thin static helpers over MiniJSON. Reading text, a file or a stream always ends in
 * DeserializeString, which only accepts a top-level object. Saving serializes and writes UTF-8
 * bytes to a stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using MiniJSON;

/// <summary>
/// JSON of dictionaries, strings and files (MiniJSON underneath).
/// </summary>
public static class JSON
{
    public static string Serialize(object obj)
    {
        return Json.Serialize(obj);
    }

    /// <summary>
    /// Parses a JSON object; throws if the text isn't one.
    /// </summary>
    public static Dictionary<string, object> DeserializeString(string json)
    {
        // A top-level array, a number or anything else that isn't a Dictionary fails the cast and
        // throws below, with the whole text in the message.
        var dict = Json.Deserialize(json) as Dictionary<string, object>;
        if (dict == null)
        {
            throw new InvalidDataException("Not a JSON object: " + json);
        }
        return dict;
    }

    public static Dictionary<string, object> LoadFromFile(string path)
    {
        return DeserializeString(File.ReadAllText(path));
    }

    public static Dictionary<string, object> LoadFromStream(Stream stream)
    {
        // The encoding is UTF-8 unless a byte order mark says otherwise. leaveOpen is true, so the
        // caller's stream stays open and remains the caller's to dispose.
        using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
        {
            return DeserializeString(reader.ReadToEnd());
        }
    }

    public static void SaveToFile(string path, Dictionary<string, object> dict)
    {
        using (var stream = AtomicFileWriter.Open(path))
        {
            SaveToStream(stream, dict);
        }
    }

    public static void SaveToStream(Stream stream, Dictionary<string, object> dict)
    {
        // UTF8Encoding(false) writes no byte order mark. The stream is neither flushed nor closed
        // here.
        byte[] data = new UTF8Encoding(false).GetBytes(Serialize(dict));
        stream.Write(data, 0, data.Length);
    }
}
