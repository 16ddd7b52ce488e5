using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

// The engine stand-in is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AppUpdateAndDownloaderTests
{
	private static readonly string Sample = Path.GetFullPath(AppContext.BaseDirectory + "../../../../example/StreamingAssets");

	private readonly string _persistent = Directory.CreateTempSubdirectory().FullName;

	private readonly AppUpdateAndDownloader _app = AppUpdateAndDownloader.Instance;

	private readonly List<string> _events = new List<string>();

	public AppUpdateAndDownloaderTests()
	{
		Application.persistentDataPath = _persistent;
		Application.streamingAssetsPath = Sample;
		_app.CancelDownload();
		_app.OnComplete = name => _events.Add("complete " + name);
		_app.OnFail = name => _events.Add("fail " + name);
		_app.OnNoUpdate = () => _events.Add("noupdate");
		_app.OnProgress = p => _events.Add("progress");
	}

	// Steps frames until the condition holds, no coroutine is left running or ten seconds have passed.
	private static void RunFrames(Func<bool> until)
	{
		DateTime deadline = DateTime.UtcNow.AddSeconds(10);
		while (!until() && DateTime.UtcNow < deadline && MonoBehaviour.StepFrame())
		{
			Thread.Sleep(1);
		}
	}

	private void InitGame(string expected)
	{
		_events.Clear();
		_app.InitGame();
		RunFrames(() => _events.Contains(expected));
		Assert.Contains(expected, _events);
	}

	[Fact]
	public void InitGameCopiesTheBundledFilesOnFirstStartAndNothingLater()
	{
		InitGame("complete mainapp");
		Assert.Equal(12, Directory.GetFiles(_persistent + "/lua").Length);
		Assert.Equal(File.ReadAllText(Sample + "/config/settings.json"), File.ReadAllText(_persistent + "/config/settings.json"));
		Assert.Equal(File.ReadAllText(Sample + "/mainapp.txt"), File.ReadAllText(_persistent + "/mainapp.txt"));

		File.Delete(_persistent + "/lua/lua.unity3d");
		InitGame("complete luaframework");
		Assert.False(File.Exists(_persistent + "/lua/lua.unity3d"));
	}

	[Fact]
	public void InitGameCopiesAgainWhatDiffersFromTheListAndNothingWithoutAList()
	{
		InitGame("complete mainapp");
		File.Delete(_persistent + "/mainapp.txt");
		File.WriteAllText(_persistent + "/version.txt", "changed");
		InitGame("complete mainapp");
		Assert.Equal(File.ReadAllText(Sample + "/version.txt"), File.ReadAllText(_persistent + "/version.txt"));

		Application.streamingAssetsPath = Directory.CreateTempSubdirectory().FullName;
		Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
		_events.Clear();
		_app.InitGame();
		RunFrames(() => false);
		Assert.Empty(_events);
		Assert.Empty(Directory.GetFileSystemEntries(Application.persistentDataPath));
	}

	[Fact]
	public void IsAppIsInstalledNeedsTheListAndTheFolder()
	{
		Assert.False(_app.IsAppIsInstalled("game1"));
		File.WriteAllText(_persistent + "/game1.txt", "");
		Assert.False(_app.IsAppIsInstalled("game1"));
		Directory.CreateDirectory(_persistent + "/game1");
		Assert.True(_app.IsAppIsInstalled("game1"));
	}

	[Fact]
	public void DeleteAppRemovesEveryPartOfTheAppAndNothingElse()
	{
		Directory.CreateDirectory(_persistent + "/game1/sub");
		Directory.CreateDirectory(_persistent + "/game1raw/sub");
		foreach (string file in new[] { "game1.txt", "game1lua.zip", "game1.zip", "game1raw.zip", "game2.txt" })
		{
			File.WriteAllText(_persistent + "/" + file, "");
		}
		_app.DeleteApp("Game1");
		Assert.Equal(new[] { _persistent + "/game2.txt" }, Directory.GetFileSystemEntries(_persistent));
	}
}
