// Stand-in for the game's TurboNet server, its tracks (PvP levels, Jam round levels, "downloadlevel"): the game's own
// career tracks in StreamingAssets, which Divisions/divisions.msm2 names and Tracks/<id>.zip holds, read once.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using MiniJSON;

namespace GameServer
{
    public partial class GameServerStandIn
    {
        class Track
        {
            public string id, name, environment, file;
            public long laps;
            public byte[] data;   // the .trk/.itrack file, as the game loads a downloaded level
        }

        List<Track> tracks;

        List<Track> Tracks()
        {
            if (tracks != null) return tracks;
            tracks = new List<Track>();
            string root = UnityEngine.Application.streamingAssetsPath, divisions = Path.Combine(root, "Divisions", "divisions.msm2");
            if (!File.Exists(divisions)) return tracks;
            using (ZipArchive archive = OpenPacked(divisions))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    var division = Json.Deserialize(new StreamReader(entry.Open()).ReadToEnd()) as Dictionary<string, object>;
                    foreach (var pair in Dict(division, "tracks"))
                    {
                        string zip = Path.Combine(root, "Tracks", pair.Key + ".zip");
                        if (!File.Exists(zip)) continue;
                        using (ZipArchive trackZip = OpenPacked(zip))
                        {
                            ZipArchiveEntry file = trackZip.Entries.FirstOrDefault(e => e.Name == pair.Key + ".trk" || e.Name == pair.Key + ".itrack");
                            if (file == null) continue;
                            var info = (Dictionary<string, object>)pair.Value;
                            var data = new MemoryStream();
                            file.Open().CopyTo(data);
                            tracks.Add(new Track { id = pair.Key, name = Str(info, "name") ?? pair.Key, environment = Str(info, "environment") ?? "mountain",
                                laps = Num(info, "laps", 1), file = file.Name, data = data.ToArray() });
                        }
                    }
                }
            }
            return tracks;
        }

        // The game packs its data files as a zip behind a 3-byte header, each byte xor 0xA5 (SecurityUtil.FastEncrypt).
        static ZipArchive OpenPacked(string path)
        {
            return new ZipArchive(new MemoryStream(File.ReadAllBytes(path).Skip(3).Select(b => (byte)(b ^ 0xA5)).ToArray()));
        }
    }
}
