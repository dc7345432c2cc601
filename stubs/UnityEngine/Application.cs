// Stand-in for UnityEngine.Application (Unity engine, not available here): a desktop player. Save and cache
// folders live under GAME_DATA_DIR (default: <temp>/motocross-game); StreamingAssets is GAME_STREAMING_ASSETS or
// the repo's StreamingAssets/ folder (found next to Game.sln, walking up from the program). Scenes are not
// written: loading one unloads the current scene, records the name and tells the host through levelLoaded.
using System;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13
    }

    public enum SystemLanguage
    {
        Chinese = 6, Danish = 8, Dutch = 9, English = 10, Finnish = 13, French = 14, German = 15, Italian = 21,
        Japanese = 22, Korean = 23, Norwegian = 25, Polish = 26, Portuguese = 27, Russian = 30, Spanish = 34,
        Swedish = 35, Turkish = 37, Unknown = 42
    }

    public static class Application
    {
        static string streamingAssets;
        static AsyncOperation pendingLoad;

        // Set by Quit(); the host reads it to end its frame loop.
        public static bool quitRequested { get; private set; }

        // Called with the scene's name after a level load has unloaded the previous scene (the host builds it).
        public static event Action<string> levelLoaded;

        public static RuntimePlatform platform
        {
            get
            {
                if (OperatingSystem.IsWindows()) return RuntimePlatform.WindowsPlayer;
                return OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
            }
        }

        public static int targetFrameRate { get; set; } = -1;

        public static SystemLanguage systemLanguage
        {
            get
            {
                switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "zh": return SystemLanguage.Chinese;
                    case "da": return SystemLanguage.Danish;
                    case "nl": return SystemLanguage.Dutch;
                    case "fi": return SystemLanguage.Finnish;
                    case "fr": return SystemLanguage.French;
                    case "de": return SystemLanguage.German;
                    case "it": return SystemLanguage.Italian;
                    case "ja": return SystemLanguage.Japanese;
                    case "ko": return SystemLanguage.Korean;
                    case "nb": case "nn": case "no": return SystemLanguage.Norwegian;
                    case "pl": return SystemLanguage.Polish;
                    case "pt": return SystemLanguage.Portuguese;
                    case "ru": return SystemLanguage.Russian;
                    case "es": return SystemLanguage.Spanish;
                    case "sv": return SystemLanguage.Swedish;
                    case "tr": return SystemLanguage.Turkish;
                    case "en": case "iv": return SystemLanguage.English;
                    default: return SystemLanguage.Unknown;
                }
            }
        }

        static string DataRoot
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
                return string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "motocross-game") : dir;
            }
        }

        static string Ensure(string dir)
        {
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string persistentDataPath { get { return Ensure(Path.Combine(DataRoot, "persistent")); } }
        public static string temporaryCachePath { get { return Ensure(Path.Combine(DataRoot, "cache")); } }

        public static string streamingAssetsPath
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("GAME_STREAMING_ASSETS");
                if (!string.IsNullOrEmpty(env)) return Path.GetFullPath(env);
                if (streamingAssets == null)
                {
                    for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null && streamingAssets == null; d = d.Parent)
                        if (Directory.Exists(Path.Combine(d.FullName, "StreamingAssets")) && File.Exists(Path.Combine(d.FullName, "Game.sln")))
                            streamingAssets = Path.Combine(d.FullName, "StreamingAssets");
                    streamingAssets = streamingAssets ?? Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
                }
                return streamingAssets;
            }
        }

        // As in a player, the folder that holds StreamingAssets.
        public static string dataPath { get { return Path.GetDirectoryName(streamingAssetsPath.TrimEnd('/', '\\')); } }

        public static string loadedLevelName { get; private set; } = "";

        public static bool isLoadingLevel
        {
            get
            {
                if (pendingLoad != null) pendingLoad.Poll();
                return pendingLoad != null;
            }
        }

        public static void LoadLevel(string name)
        {
            pendingLoad = null;
            FinishLoad(name);
        }

        // The scene switches in the first frame after this one, when the operation is next looked at.
        public static AsyncOperation LoadLevelAsync(string name)
        {
            AsyncOperation op = null;
            op = new AsyncOperation(() =>
            {
                if (pendingLoad != op) return;
                pendingLoad = null;
                FinishLoad(name);
            });
            pendingLoad = op;
            return op;
        }

        static void FinishLoad(string name)
        {
            Debug.Log("Loading level " + name);
            FrameLoop.UnloadScene();
            loadedLevelName = name;
            if (levelLoaded != null) levelLoaded(name);
        }

        public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }

        public static void Quit() { quitRequested = true; }
    }
}
