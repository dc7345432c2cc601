// Stand-in for UnityEngine.Resources (Unity engine, not available here). The game's data files come from
// <StreamingAssets>/Resources/<path>.<ext> (text, PNG/JPEG, WAV). Art the repo does not hold is a blank
// placeholder of the asked type (Texture2D, Material, AudioClip, Font, Mesh, Shader, AnimationClip); prefabs,
// components and text the data lacks are null. Loads are cached, so one path gives one asset.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();
        static readonly string[] textExtensions = { ".txt", ".json", ".bytes", ".xml", ".csv", ".html", ".yaml" };

        public static Object Load(string path) { return Load(path, typeof(Object)); }

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

        public static Object Load(string path, Type systemTypeInstance)
        {
            Object asset;
            if (cache.TryGetValue((path, systemTypeInstance), out asset) && asset) return asset;
            string file = FindFile(path);
            string name = Path.GetFileName(path);
            asset = file != null ? FromBytes(name, Path.GetExtension(file), File.ReadAllBytes(file), systemTypeInstance) : null;
            if (asset == null) asset = Placeholder(name, systemTypeInstance);
            if (asset != null) cache[(path, systemTypeInstance)] = asset;
            return asset;
        }

        static string FindFile(string path)
        {
            string full = Path.Combine(Application.streamingAssetsPath, "Resources", path);
            string dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            foreach (string f in Directory.GetFiles(dir, Path.GetFileName(full) + ".*"))
                if (Path.GetFileNameWithoutExtension(f) == Path.GetFileName(full)) return f;
            return null;
        }

        // An asset of the asked type (or, for Object, of the kind the extension tells) made from a file's bytes.
        internal static Object FromBytes(string name, string extension, byte[] data, Type type)
        {
            extension = extension.ToLowerInvariant();
            bool any = type == typeof(Object);
            if ((any || type == typeof(TextAsset)) && Array.IndexOf(textExtensions, extension) >= 0) return new TextAsset(name, data);
            if ((any || type == typeof(Texture2D) || type == typeof(Texture)) && (extension == ".png" || extension == ".jpg" || extension == ".jpeg"))
            {
                Texture2D tex = new Texture2D(2, 2, TextureFormat.ARGB32, false) { name = name };
                return tex.LoadImage(data) ? tex : null;
            }
            if ((any || type == typeof(AudioClip)) && extension == ".wav") return AudioClip.FromWav(name, data);
            return null;
        }

        static Object Placeholder(string name, Type type)
        {
            Object asset;
            if (type == typeof(Texture2D) || type == typeof(Texture))
            {
                asset = Texture2D.Blank(4, 4, new Color32(255, 255, 255, 255));
            }
            else if (type == typeof(Material)) asset = new Material(Shader.Find("Diffuse"));
            else if (type == typeof(Shader)) return Shader.Find(name);
            else if (type == typeof(AudioClip)) asset = AudioClip.FromWav(name, null);
            else if (type == typeof(Font)) asset = new Font();
            else if (type == typeof(Mesh)) asset = new Mesh();
            else if (type == typeof(AnimationClip)) asset = new AnimationClip();
            else return null;
            asset.name = name;
            return asset;
        }

        // Loaded assets of the type, and the scene's objects of it.
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (Object o in cache.Values)
                if (type.IsInstanceOfType(o) && o && !found.Contains(o)) found.Add(o);
            found.AddRange(Object.FindObjectsOfType(type));
            return found.ToArray();
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            return new AsyncOperation(GC.Collect);
        }
    }
}
