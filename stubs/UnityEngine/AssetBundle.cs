// Stand-in for UnityEngine.AssetBundle (Unity engine, not available here): Unity's bundle format cannot be read,
// so a bundle here is a ZIP archive of asset files (text, PNG/JPEG, WAV) named by asset; a file in any other
// format does not load (null), as a corrupt bundle would not.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        ZipArchive archive;

        public static AssetBundle CreateFromFile(string path)
        {
            try
            {
                return new AssetBundle { archive = ZipFile.OpenRead(path), name = Path.GetFileName(path) };
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
            {
                Debug.LogError("AssetBundle " + path + " could not be read: " + e.Message);
                return null;
            }
        }

        public Object Load(string name, Type type)
        {
            if (archive == null) return null;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string entryName = entry.FullName.Substring(0, entry.FullName.Length - Path.GetExtension(entry.FullName).Length);
                if (!string.Equals(entryName, name, StringComparison.OrdinalIgnoreCase)) continue;
                using (Stream s = entry.Open())
                using (MemoryStream m = new MemoryStream())
                {
                    s.CopyTo(m);
                    return Resources.FromBytes(Path.GetFileName(name), Path.GetExtension(entry.FullName), m.ToArray(), type);
                }
            }
            return null;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (archive != null) archive.Dispose();
            archive = null;
        }
    }
}
