// The host: plays Unity's part and the game's. It sets the engine's paths, takes the component as the game does,
// calls the public job that the command names and runs 30 frames a second until OnComplete or OnFail.
using System;
using System.IO;
using System.Threading;
using UnityEngine;

static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

Application.persistentDataPath = Path.GetFullPath(Setting("UNITY_PERSISTENT_PATH", "persistent"));
Application.streamingAssetsPath = Path.GetFullPath(Setting("UNITY_STREAMING_ASSETS", "example/StreamingAssets"));
// Enum.Parse throws on a name RuntimePlatform lacks, so UNITY_PLATFORM must be LinuxPlayer,
// Android, IPhonePlayer or one of their numbers.
Application.platform = Enum.Parse<RuntimePlatform>(Setting("UNITY_PLATFORM", "LinuxPlayer"));
Directory.CreateDirectory(Application.persistentDataPath);

bool ended = false, cancelled = false;
// The last whole percent the file job printed, so each value shows once: progress 0.121 and then
// 0.129 both give 12 and print a single line.
int percent = -1;
AppUpdateAndDownloader app = AppUpdateAndDownloader.Instance;
app.OnProgress = p => Console.WriteLine("OnProgress " + p);
app.OnComplete = name => { Console.WriteLine("OnComplete " + name); ended = true; };
app.OnFail = name => { Console.WriteLine("OnFail " + name); ended = true; };
app.OnNoUpdate = () => Console.WriteLine("OnNoUpdate");
// Setting e.Cancel keeps the process alive after Ctrl+C, so the frame loop can call CancelDownload
// before it returns.
Console.CancelKeyPress += (sender, e) => { e.Cancel = true; cancelled = true; };

switch (args.Length > 0 ? args[0] : "")
{
	case "init":
		app.InitGame();
		break;
	case "update":
		// args[1] and args[2] must be present, and the version must parse as an int or int.Parse
		// throws.
		app.UpdateGame(args[1], int.Parse(args[2]));
		break;
	case "download":
		app.DownloadSonApp(args[1], int.Parse(args[2]));
		break;
	case "file":
		app.DownloadAFile(args[1], args[2],
			p => { if ((int)(p * 100) != percent) Console.WriteLine("onProgress " + (percent = (int)(p * 100)) + "%"); },
			() => { Console.WriteLine("onComplete"); ended = true; },
			() => { Console.WriteLine("onFail"); ended = true; },
			args.Length > 3 && args[3] == "continue");
		break;
	case "installed":
		// installed and delete finish at once and return before the frame loop.
		Console.WriteLine(app.IsAppIsInstalled(args[1]));
		return;
	case "delete":
		app.DeleteApp(args[1]);
		Console.WriteLine("deleted " + args[1]);
		return;
	default:
		Console.WriteLine("usage: init | update APP VERSION | download APP VERSION | file REMOTE LOCAL [continue] | installed APP | delete APP");
		return;
}
for (int frame = 0; !ended; frame++)
{
	if (cancelled)
	{
		app.CancelDownload();
		Console.WriteLine("cancelled");
		return;
	}
	// At 30 frames a second, 30 * 60 frames is about one minute.
	if (frame == 30 * 60)
	{
		Console.WriteLine("gave up after 1800 frames");
		return;
	}
	// StepFrame gives false once no coroutine is left; ended is read again because a callback run
	// in that same frame may have just set it.
	if (!MonoBehaviour.StepFrame() && !ended)
	{
		Console.WriteLine("nothing left to run");
		return;
	}
	Thread.Sleep(1000 / 30);
}
