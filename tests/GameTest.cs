using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using Xunit;

// The Unity stand-in is one engine per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts from an empty scene; saves go to a folder of this test run's own.
public abstract class GameTest : IDisposable
{
	/// <summary>
	/// Runs before any test code, so the game reads these variables before it first needs them.
	/// </summary>
	[ModuleInitializer]
	internal static void UseOwnSaveFolder()
	{
		Environment.SetEnvironmentVariable("GAME_DATA_DIR", Path.Combine(Path.GetTempPath(), "motocross-tests-" + Environment.ProcessId));
		Environment.SetEnvironmentVariable("GAME_STREAMING_ASSETS", Path.Combine(RepoRoot(), "StreamingAssets"));
		// One port for every server stand-in of the run, as the game keeps its download server's address once read.
		var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		probe.Start();
		int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		Environment.SetEnvironmentVariable("GAME_SERVER_PORT", port.ToString());
		Environment.SetEnvironmentVariable("GAME_DOWNLOADS_URL", "http://127.0.0.1:" + port);
	}

	static string RepoRoot([CallerFilePath] string thisFile = "")
	{
		// thisFile is tests/GameTest.cs at build time, so two levels up is the repository root.
		return Path.GetDirectoryName(Path.GetDirectoryName(thisFile));
	}

	protected GameTest()
	{
		FrameLoop.Reset();
	}

	public virtual void Dispose()
	{
		FrameLoop.Reset();
	}

	// Runs frames until the condition holds, giving background HTTP time to answer.
	protected static bool RunUntil(Func<bool> condition, int maxFrames = 2000)
	{
		for (int i = 0; i < maxFrames; i++) {
			if (condition())
				return true;
			FrameLoop.RunFrame();
			Thread.Sleep(2);
		}
		// One last check after the final frame.
		return condition();
	}
}
