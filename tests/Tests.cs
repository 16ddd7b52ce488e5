using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

// The engine stand-in is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AppUpdateAndDownloaderTests
{
	/// <summary>
	/// Four folders above the test binaries, so example/StreamingAssets serves as the bundled
	/// files.
	/// </summary>
	private static readonly string Sample = Path.GetFullPath(AppContext.BaseDirectory + "../../../../example/StreamingAssets");

	/// <summary>
	/// Static, so all tests share one bucket; its path ends in android/production/1/, the folder
	/// named for wrapVersion 1.
	/// </summary>
	private static readonly string Bucket = Directory.CreateTempSubdirectory().FullName + "/android/production/1/";

	private readonly string _persistent = Directory.CreateTempSubdirectory().FullName;

	/// <summary>
	/// The same instance in every test, which is why the constructor cancels it and rewires its
	/// callbacks.
	/// </summary>
	private readonly AppUpdateAndDownloader _app = AppUpdateAndDownloader.Instance;

	private readonly List<string> _events = new List<string>();

	// The storage replacement serves Bucket, and the engine stand-in sends every request to it.
	static AppUpdateAndDownloaderTests()
	{
		// Binding port 0 makes the system pick a free port, which is released again for the server
		// to take.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		// The server's root is three folders above Bucket, so object paths begin with
		// android/production/1/.
		new StorageServer(Bucket + "../../..", port);
		Environment.SetEnvironmentVariable("UNITY_WEB_HOST", "http://127.0.0.1:" + port);
	}

	public AppUpdateAndDownloaderTests()
	{
		Application.persistentDataPath = _persistent;
		Application.streamingAssetsPath = Sample;
		_app.CancelDownload();
		_app.OnComplete = name => _events.Add("complete " + name);
		_app.OnFail = name => _events.Add("fail " + name);
		_app.OnNoUpdate = () => _events.Add("noupdate");
		// Progress values are dropped, so tests can only count progress calls.
		_app.OnProgress = p => _events.Add("progress");
	}

	// Steps frames until the condition holds, no coroutine is left running or ten seconds have passed.
	private static void RunFrames(Func<bool> until)
	{
		DateTime deadline = DateTime.UtcNow.AddSeconds(10);
		// until is checked before each frame, so a job that has already reported needs no step;
		// StepFrame giving false means nothing is left running.
		while (!until() && DateTime.UtcNow < deadline && MonoBehaviour.StepFrame())
		{
			Thread.Sleep(1);
		}
	}

	private void Run(Action job, string expected)
	{
		_events.Clear();
		job();
		RunFrames(() => _events.Contains(expected));
		Assert.Contains(expected, _events);
	}

	// Puts app/data/<i>.txt with contents[i] in the bucket, and its list with an entry outside the data folder.
	private void Publish(string app, params string[] contents)
	{
		Directory.CreateDirectory(Bucket + app + "/data");
		List<string> list = new List<string>();
		for (int i = 0; i < contents.Length; i++)
		{
			string name = app + "/data/" + i + ".txt";
			byte[] bytes = Encoding.UTF8.GetBytes(contents[i]);
			File.WriteAllBytes(Bucket + name, bytes);
			list.Add(name + "|" + Convert.ToHexStringLower(MD5.HashData(bytes)));
		}
		// This entry leads outside the data folder: taken as written, it would land beside the
		// persistent folder as <persistent>.txt, which the update test checks is absent.
		list.Add("../" + Path.GetFileName(_persistent) + ".txt|0");
		File.WriteAllLines(Bucket + app + ".txt", list);
	}

	[Fact]
	public void InitGameCopiesTheBundledFilesOnFirstStartAndNothingLater()
	{
		Run(_app.InitGame, "complete mainapp");
		Assert.Equal(12, Directory.GetFiles(_persistent + "/lua").Length);
		Assert.Equal(File.ReadAllText(Sample + "/config/settings.json"), File.ReadAllText(_persistent + "/config/settings.json"));
		Assert.Equal(File.ReadAllText(Sample + "/mainapp.txt"), File.ReadAllText(_persistent + "/mainapp.txt"));

		// The second start reports luaframework and does not restore the deleted file, so bundled
		// files are copied only on the first start.
		File.Delete(_persistent + "/lua/lua.unity3d");
		Run(_app.InitGame, "complete luaframework");
		Assert.False(File.Exists(_persistent + "/lua/lua.unity3d"));
	}

	[Fact]
	public void InitGameCopiesAgainWhatDiffersFromTheListAndNothingWithoutAList()
	{
		Run(_app.InitGame, "complete mainapp");
		File.Delete(_persistent + "/mainapp.txt");
		File.WriteAllText(_persistent + "/version.txt", "changed");
		// With mainapp.txt gone, the copy runs again and overwrites the changed version.txt from
		// the sample.
		Run(_app.InitGame, "complete mainapp");
		Assert.Equal(File.ReadAllText(Sample + "/version.txt"), File.ReadAllText(_persistent + "/version.txt"));

		Application.streamingAssetsPath = Directory.CreateTempSubdirectory().FullName;
		Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
		_events.Clear();
		_app.InitGame();
		// An empty bundle folder has no list, so no event comes and RunFrames waits until nothing
		// runs or ten seconds pass.
		RunFrames(() => false);
		Assert.Empty(_events);
		Assert.Empty(Directory.GetFileSystemEntries(Application.persistentDataPath));
	}

	[Fact]
	public void IsAppIsInstalledNeedsTheListAndTheFolder()
	{
		Assert.False(_app.IsAppIsInstalled("game1"));
		File.WriteAllText(_persistent + "/game1.txt", "");
		// The list file alone is not enough; the app's folder must exist too.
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
		// Called with Game1, yet the lowercase game1 folders, list and zips are removed, while
		// game2.txt stays.
		_app.DeleteApp("Game1");
		Assert.Equal(new[] { _persistent + "/game2.txt" }, Directory.GetFileSystemEntries(_persistent));
	}

	[Fact]
	public void UpdateGameFetchesWhatChangedAndNothingOutsideTheDataFolder()
	{
		Publish("upd", "a", "b", "c");
		Run(() => _app.UpdateGame("upd", 1), "complete upd");
		// One progress per fetched file: three files, three events.
		Assert.Equal(3, _events.Count(e => e == "progress"));
		Assert.Equal("b", File.ReadAllText(_persistent + "/upd/data/1.txt"));
		Assert.False(File.Exists(_persistent + ".txt"));

		Run(() => _app.UpdateGame("upd", 1), "complete upd");
		// With nothing changed, noupdate still comes before complete.
		Assert.Equal(new[] { "noupdate", "complete upd" }, _events);

		Publish("upd", "a", "B", "c");
		Run(() => _app.UpdateGame("upd", 1), "complete upd");
		// Only the changed 1.txt is fetched, giving one progress.
		Assert.Equal(new[] { "progress", "complete upd" }, _events);
		Assert.Equal("B", File.ReadAllText(_persistent + "/upd/data/1.txt"));
	}

	[Fact]
	public void UpdateGameOfAVersionMissingFromTheBucketFailsThenCompletes()
	{
		Run(() => _app.UpdateGame("upd", 9), "complete upd");
		Assert.Equal(new[] { "fail upd", "complete upd" }, _events);
	}

	[Fact]
	public void UpdateGameHandsMoreThanTwelveFilesToDownloadSonApp()
	{
		Publish("many", Enumerable.Range(0, 13).Select(i => "x" + i).ToArray());
		Run(() => _app.UpdateGame("many", 1), "complete many");
		Assert.Equal("x12", File.ReadAllText(_persistent + "/many/data/12.txt"));
	}

	[Fact]
	public void DownloadSonAppFetchesTheWholeAppUnderTheFilesOwnNames()
	{
		Publish("dl", "a", "b");
		Run(() => _app.DownloadSonApp("dl", 1), "complete dl");
		Assert.Equal("b", File.ReadAllText(_persistent + "/dl/data/1.txt"));
		Assert.True(_app.IsAppIsInstalled("dl"));

		Run(() => _app.DownloadSonApp("dl", 9), "fail dl");
	}

	[Fact]
	public void DownloadAFileCompletesACutCopyAndFailsOnAMissingFile()
	{
		byte[] bytes = RandomNumberGenerator.GetBytes(100000);
		File.WriteAllBytes(Bucket + "blob.bin", bytes);
		for (int run = 0; run < 2; run++)
		{
			// The first run finds an empty file, fetches it anew and records its md5; the second resumes from the cut.
			using (FileStream cut = File.OpenWrite(_persistent + "/blob.bin"))
			{
				// Run 0 cuts the file to 0 bytes and run 1 to 30000, so the second run has 70000
				// of the 100000 bytes left to resume.
				cut.SetLength(30000 * run);
			}
			// The last argument true asks to continue a partial file.
			Run(() => _app.DownloadAFile("1/blob.bin", "blob.bin", null, () => _events.Add("done"), null, true), "done");
			Assert.Equal(bytes, File.ReadAllBytes(_persistent + "/blob.bin"));
		}
		Run(() => _app.DownloadAFile("1/none.bin", "none.bin", null, null, () => _events.Add("failed")), "failed");
		// A missing remote file leaves no local file behind.
		Assert.False(File.Exists(_persistent + "/none.bin"));
		File.WriteAllText(_persistent + "/none.bin", "cut");
		// A cut local copy does not turn a missing remote file into success.
		Run(() => _app.DownloadAFile("1/none.bin", "none.bin", null, null, () => _events.Add("failed"), true), "failed");
	}

	[Fact]
	public void CancelDownloadStopsADownload()
	{
		Publish("cut", "a", "b", "c", "d", "e");
		_events.Clear();
		_app.DownloadSonApp("cut", 1);
		RunFrames(() => _events.Contains("progress"));
		// Cancelled after the first progress; with five files to fetch, the last must not arrive
		// and no complete may follow.
		_app.CancelDownload();
		RunFrames(() => false);
		Assert.DoesNotContain("complete cut", _events);
		Assert.False(File.Exists(_persistent + "/cut/data/4.txt"));
	}
}
