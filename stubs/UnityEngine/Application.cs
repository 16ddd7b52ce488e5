// A plain stand-in for the Unity engine, which does not run here: the application's settings, PlayerPrefs,
// the log, JsonUtility and WWW, with only the members the game's code calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UnityEngine
{
	public enum RuntimePlatform
	{
		LinuxPlayer = 13,
		Android = 11,
		IPhonePlayer = 8
	}

	// Set by the host.
	public static class Application
	{
		public static RuntimePlatform platform = RuntimePlatform.LinuxPlayer;

		public static string persistentDataPath = "";

		public static string streamingAssetsPath = "";

		public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
	}

	// Kept in PlayerPrefs.json in persistentDataPath, written at each change (Unity writes them at the latest on quit).
	public static class PlayerPrefs
	{
		private static string _file;

		private static Dictionary<string, string> _prefs;

		private static Dictionary<string, string> Prefs
		{
			get
			{
				string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
				if (file != _file)
				{
					_file = file;
					_prefs = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
				}
				return _prefs;
			}
		}

		public static int GetInt(string key, int defaultValue)
		{
			return Prefs.TryGetValue(key, out string value) ? int.Parse(value) : defaultValue;
		}

		public static string GetString(string key, string defaultValue)
		{
			return Prefs.TryGetValue(key, out string value) ? value : defaultValue;
		}

		public static void SetInt(string key, int value)
		{
			SetString(key, value.ToString());
		}

		public static void SetString(string key, string value)
		{
			Prefs[key] = value;
			Save();
		}

		public static void Save()
		{
			Dictionary<string, string> prefs = Prefs;
			Directory.CreateDirectory(Application.persistentDataPath);
			File.WriteAllText(_file, JsonSerializer.Serialize(prefs));
		}
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Console.WriteLine(message);
		}

		public static void LogError(object message)
		{
			Console.Error.WriteLine(message);
		}
	}

	public static class JsonUtility
	{
		private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true, NumberHandling = JsonNumberHandling.AllowReadingFromString };

		public static T FromJson<T>(string json)
		{
			return JsonSerializer.Deserialize<T>(json, Options);
		}
	}

	// Reads a file:// URL or a plain path, all at once.
	public class WWW : IDisposable
	{
		public readonly byte[] bytes = new byte[0];

		public readonly string error;

		public WWW(string url)
		{
			try
			{
				bytes = File.ReadAllBytes(url.StartsWith("file://") ? url.Substring(7) : url);
			}
			catch (Exception e)
			{
				error = e.Message;
			}
		}

		public bool isDone => true;

		public string text => Encoding.UTF8.GetString(bytes);

		public void Dispose()
		{
		}
	}
}
