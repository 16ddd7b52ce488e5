/*
 * Keeps a persistent singleton component that puts app content into
 * Application.persistentDataPath: it extracts bundled resources on first run, then fetches per-app
 * manifests and changed files from a remote object store. A manifest is a text file of "path|md5"
 * lines. Incremental updates stage files as "name_" and swap them in once all downloads finish;
 * full downloads replace files one at a time. All network work runs as coroutines that share one
 * request, one file stream and a set of flags. CancelDownload resets that shared state and is
 * called before each new update or full download.
 */
using LuaFramework;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

public sealed class AppUpdateAndDownloader : MonoBehaviour
{
	/// <summary>
	/// Mirrors the object-metadata JSON read by JsonUtility in CheckFileMeta; only size and md5Hash
	/// are used, and field names must match the JSON keys.
	/// </summary>
	[Serializable]
	private class FileMeta
	{
		public int metageneration;

		public int size;

		public string name = string.Empty;

		public string bucket = string.Empty;

		public string generation = string.Empty;

		public string contentType = string.Empty;

		public string timeCreated = string.Empty;

		public string updated = string.Empty;

		public string storageClass = string.Empty;

		public string md5Hash = string.Empty;

		public string contentEncoding = string.Empty;

		public string contentDisposition = string.Empty;

		public string crc32c = string.Empty;

		public string etag = string.Empty;

		public string downloadTokens = string.Empty;
	}

	/// <summary>
	/// Streams response bytes straight into a FileStream and reports progress against the full file
	/// size, including bytes already on disk.
	/// </summary>
	private class CustomDownLoadHandler : DownloadHandlerScript
	{
		private FileStream _fs;

		private long _length;

		private long _total;

		public Action<float> onProgressAction;

		private long _tempLen;

		public CustomDownLoadHandler()
		{
		}

		public CustomDownLoadHandler(byte[] buffer)
			: base(buffer)
		{
		}

		/// <summary>
		/// Seeks to the end so new bytes are appended; a resumed download continues after the
		/// existing bytes, while a fresh temp file starts at zero.
		/// </summary>
		public CustomDownLoadHandler(FileStream fs, byte[] buffer, long totalSize = 0L)
			: base(buffer)
		{
			_total = totalSize;
			_fs = fs;
			_length = _fs.Length;
			_tempLen = _length;
			_fs.Seek(_length, SeekOrigin.Begin);
		}

		/// <summary>
		/// Returns 0 while the total is unknown or already exceeded, which keeps the value within
		/// 0..1.
		/// </summary>
		protected override float GetProgress()
		{
			if (_total == 0L)
			{
				return 0f;
			}
			if (_length > _total)
			{
				return 0f;
			}
			return (float)_length / _total;
		}

		/// <summary>
		/// Returning false tells Unity to stop the transfer; that happens on an empty chunk or once
		/// the expected total has been reached.
		/// </summary>
		protected override bool ReceiveData(byte[] bytes, int dataLength)
		{
			if (bytes == null || bytes.Length < 1 || (_total > 0 && _length >= _total))
			{
				return false;
			}
			if (_fs != null)
			{
				_fs.Write(bytes, 0, dataLength);
			}
			_length += dataLength;
			if (onProgressAction != null)
			{
				onProgressAction(GetProgress());
			}
			return true;
		}

		/// <summary>
		/// Adds the bytes already on disk to the response length. Example: 400 bytes on disk plus a
		/// 600-byte ranged response gives a total of 1000, so after 100 new bytes progress is
		/// 500/1000 = 0.5.
		/// </summary>
		protected override void ReceiveContentLength(int contentLength)
		{
			_total = _tempLen + contentLength;
		}
	}

	private static AppUpdateAndDownloader m_instance;

	public Action<float> OnProgress;

	public Action<string> OnComplete;

	public Action<string> OnFail;

	public Action OnNoUpdate;

	/// <summary>
	/// Receives "test/" or "production/" in Awake; every download URL is built from it.
	/// </summary>
	private string _RootUrl = "android/";

	private string _DownloadUrl = string.Empty;

	private int _currentVersion = 1;

	private string _currentSonApp;

	/// <summary>
	/// When true, GetRealWebURL swaps the storage host for the alternate one; set by
	/// CheckFirebaseUrl.
	/// </summary>
	private bool _isCN;

	private const string WebURL = "https://firebasestorage.googleapis.com/v0/b/YOUR_STORAGE_BUCKET/o/";

	/// <summary>
	/// Shared by the manifest fetch and the file downloads, so only one request is tracked at a
	/// time; CancelDownload aborts it.
	/// </summary>
	private UnityWebRequest _request;

	private bool _isDownloading;

	private bool _isError;

	/// <summary>
	/// The stream currently being written; _DownLoad and CancelDownload both close it.
	/// </summary>
	private FileStream _fs;

	/// <summary>
	/// Written by CheckFileMeta and read by _DownLoad to decide whether to skip, resume or
	/// truncate.
	/// </summary>
	private int _totalSize;

	/// <summary>
	/// Creates a host GameObject on first access; Awake then registers it and keeps it across scene
	/// loads.
	/// </summary>
	public static AppUpdateAndDownloader Instance
	{
		get
		{
			if (m_instance == null)
			{
				m_instance = new GameObject().AddComponent<AppUpdateAndDownloader>();
			}
			return m_instance;
		}
	}

	public static bool IsInited()
	{
		return m_instance != null;
	}

	/// <summary>
	/// A second instance destroys itself, so only the first one sets the root folder. On mobile the
	/// SDK's test mode picks the folder; elsewhere AppConst.DebugMode does.
	/// </summary>
	private void Awake()
	{
		if (m_instance != null)
		{
			Destroy(gameObject);
		}
		else
		{
			m_instance = this;
			name = "[AppUpdateAndDownloader]";
			DontDestroyOnLoad(gameObject);
			if (Application.isMobilePlatform)
			{
				if (PluginManager.Instance.internalSDk.isTestMode())
				{
					_RootUrl += "test/";
				}
				else
				{
					_RootUrl += "production/";
				}
			}
			else if (AppConst.DebugMode)
			{
				_RootUrl += "test/";
			}
			else
			{
				_RootUrl += "production/";
			}
		}
	}

	/// <summary>
	/// Returns the base URL with the storage host replaced by the alternate host when _isCN is set.
	/// </summary>
	private string GetRealWebURL()
	{
		if (_isCN)
		{
			return WebURL.Replace("firebasestorage.googleapis.com", "storage-mirror.example");
		}
		return WebURL;
	}

	/// <summary>
	/// Probes the primary host for the main manifest. A 200 keeps the primary host; any other
	/// status switches later requests to the alternate host. Android skips the probe and uses the
	/// primary host.
	/// </summary>
	private IEnumerator CheckFirebaseUrl()
	{
		if (Application.platform == RuntimePlatform.Android)
		{
			_isCN = false;
			yield break;
		}
		string url = _RootUrl + AppConst.wrapVersion + "/mainapp.txt";
		string realUrl = WebURL + url.Replace("/", "%2F");
		print("Check Firebase " + realUrl);
		_request = UnityWebRequest.Get(realUrl);
		_request.disposeDownloadHandlerOnDispose = true;
		yield return _request.Send();
		if (_request.responseCode == 200)
		{
			_request.Dispose();
			_isCN = false;
			yield break;
		}
		_request.Dispose();
		_isCN = true;
	}

	/// <summary>
	/// Counts an app as installed only when its manifest file and its content folder both exist.
	/// </summary>
	public bool IsAppIsInstalled(string app)
	{
		if (!File.Exists(Application.persistentDataPath + "/" + app + ".txt"))
		{
			return false;
		}
		if (!Directory.Exists(Application.persistentDataPath + "/" + app))
		{
			return false;
		}
		return true;
	}

	public void InitGame()
	{
		StartCoroutine(OnExtractResource());
	}

	/// <summary>
	/// Copies bundled streaming assets into persistent storage and records the resource version so
	/// later launches can skip the copy.
	/// </summary>
	private IEnumerator OnExtractResource()
	{
		// Fast path: the manifest exists and the stored version matches, so extraction is skipped
		// and only the luaframework URL is prepared.
		if (File.Exists(Application.persistentDataPath + "/mainapp.txt") && AppConst.resVersion == PlayerPrefs.GetInt("MiniVersion", 0))
		{
			UpdateLuaframework(-1);
			yield break;
		}
		WWW www = new WWW(ResManager.streamingAssetPath + "mainapp.txt");
		yield return www;
		if (www.error != null)
		{
			yield break;
		}
		// Each line is "path|md5"; lines shorter than 2 characters, such as blanks, are skipped,
		// and a file is copied only when its local hash differs.
		string[] files = www.text.Split('\n');
		for (int j = 0; j < files.Length; j++)
		{
			string file = files[j];
			if (file.Length < 2)
			{
				continue;
			}
			string[] keyValue = file.Split('|');
			bool canCopy = true;
			string localfile = Application.persistentDataPath + "/" + keyValue[0];
			if (File.Exists(localfile))
			{
				string localMd5 = Util.md5file(localfile);
				if (keyValue[1].Equals(localMd5))
				{
					canCopy = false;
					yield return new WaitForEndOfFrame();
				}
				else
				{
					File.Delete(localfile);
				}
			}
			if (canCopy)
			{
				if (Application.platform == RuntimePlatform.Android)
				{
					yield return StartCoroutine(CopyFile(ResManager.streamingAssetPath + keyValue[0], Application.persistentDataPath + "/" + keyValue[0]));
				}
				else
				{
					yield return StartCoroutine(CopyFile(Application.streamingAssetsPath + "/" + keyValue[0], Application.persistentDataPath + "/" + keyValue[0]));
				}
			}
			if (OnProgress != null)
			{
				OnProgress((float)j / files.Length);
			}
		}
		// These bundles are deleted and recopied on every extraction, whatever their hash.
		files = new string[]
		{
			"lua/lua.unity3d",
			"lua/lua_cjson.unity3d",
			"lua/lua_comm.unity3d",
			"lua/lua_jit.unity3d",
			"lua/lua_lpeg.unity3d",
			"lua/lua_misc.unity3d",
			"lua/lua_protobuf.unity3d",
			"lua/lua_socket.unity3d",
			"lua/lua_system.unity3d",
			"lua/lua_system_injection.unity3d",
			"lua/lua_system_reflection.unity3d",
			"lua/lua_unityengine.unity3d"
		};
		for (int i = 0; i < files.Length; i++)
		{
			string file = files[i];
			if (File.Exists(Application.persistentDataPath + "/" + file))
			{
				File.Delete(Application.persistentDataPath + "/" + file);
			}
			if (Application.platform == RuntimePlatform.Android)
			{
				yield return StartCoroutine(CopyFile(ResManager.streamingAssetPath + file, Application.persistentDataPath + "/" + file));
			}
			else
			{
				yield return StartCoroutine(CopyFile(Application.streamingAssetsPath + "/" + file, Application.persistentDataPath + "/" + file));
			}
		}
		// The version and manifest are written last, so an interrupted extraction runs again on
		// the next launch.
		PlayerPrefs.SetInt("MiniVersion", AppConst.resVersion);
		PlayerPrefs.Save();
		File.WriteAllText(Application.persistentDataPath + "/mainapp.txt", www.text);
		www.Dispose();
		yield return new WaitForSeconds(0.1f);
		if (OnComplete != null)
		{
			OnComplete("mainapp");
		}
	}

	/// <summary>
	/// On Android streaming assets sit inside the package and are read through WWW; a failed read
	/// writes nothing. Other platforms copy directly with overwrite.
	/// </summary>
	private IEnumerator CopyFile(string srcFile, string desFile)
	{
		Debug.Log("CopyFile: " + srcFile);
		string dir = Path.GetDirectoryName(desFile);
		if (!Directory.Exists(dir))
		{
			Directory.CreateDirectory(dir);
		}
		if (Application.platform == RuntimePlatform.Android)
		{
			WWW www = new WWW(srcFile);
			yield return www;
			if (www.isDone && www.error == null)
			{
				File.WriteAllBytes(desFile, www.bytes);
			}
			www.Dispose();
			yield return 0;
		}
		else
		{
			File.Copy(srcFile, desFile, true);
		}
		yield return new WaitForEndOfFrame();
	}

	/// <summary>
	/// Sets the download folder (a negative version selects AppConst.wrapVersion) and reports
	/// completion at once, without any download.
	/// </summary>
	public void UpdateLuaframework(int version)
	{
		if (version < 0)
		{
			_DownloadUrl = _RootUrl + AppConst.wrapVersion + "/";
		}
		else
		{
			_DownloadUrl = _RootUrl + version + "/";
		}
		_currentVersion = version;
		_currentSonApp = "luaframework";
		if (OnComplete != null)
		{
			OnComplete(_currentSonApp);
		}
	}

	/// <summary>
	/// Cancels any running transfer, then starts an incremental update of the app from the chosen
	/// version folder.
	/// </summary>
	public void UpdateGame(string app, int version)
	{
		_currentVersion = version;
		_currentSonApp = app;
		CancelDownload();
		if (version < 0)
		{
			_DownloadUrl = _RootUrl + AppConst.wrapVersion + "/";
		}
		else
		{
			_DownloadUrl = _RootUrl + version + "/";
		}
		StartCoroutine(OnUpdateResource(app));
	}

	/// <summary>
	/// Compares the remote manifest with the local one and downloads changed files into "_" staging
	/// files, then swaps them in. A negative or unreachable manifest reports both OnFail and
	/// OnComplete.
	/// </summary>
	private IEnumerator OnUpdateResource(string app)
	{
		if (!AppConst.UpdateMode)
		{
			yield return new WaitForEndOfFrame();
			if (OnComplete != null)
			{
				OnComplete(app);
			}
			yield break;
		}
		// Host selection has to finish before the manifest URL is built.
		yield return CheckFirebaseUrl();
		// Hashes recorded by the last successful update, keyed by relative path.
		Dictionary<string, string> oldFileKV = new Dictionary<string, string>();
		string localConfig = Application.persistentDataPath + "/" + app + ".txt";
		if (File.Exists(localConfig))
		{
			string[] lines = File.ReadAllLines(localConfig);
			for (int i = 0; i < lines.Length; i++)
			{
				if (lines[i].Length >= 3)
				{
					string[] kv = lines[i].Split('|');
					oldFileKV[kv[0]] = kv[1];
				}
			}
		}
		// Slashes are encoded as %2F because the whole path is one object name; alt=media requests
		// the file content.
		string listUrl = _DownloadUrl + app + ".txt?alt=media";
		_request = UnityWebRequest.Get(GetRealWebURL() + listUrl.Replace("/", "%2F"));
		_request.disposeDownloadHandlerOnDispose = true;
		yield return _request.Send();
		if (_request.responseCode != 200)
		{
			_request.Dispose();
			Debug.LogError("AppUpdateAndDownload>> 更新失败:" + listUrl);
			if (OnFail != null)
			{
				OnFail(app);
			}
			if (OnComplete != null)
			{
				OnComplete(app);
			}
		}
		else
		{
			string[] files = _request.downloadHandler.text.Split('\n');
			_request.Dispose();
			int updateCount = 0;
			string dataPath = Application.persistentDataPath + "/";
			// First pass counts changes cheaply, comparing against recorded hashes rather than
			// hashing local files, except for a staged file, which is hashed. It is skipped for
			// mainapp, so mainapp sends no analytics events.
			if (app != "mainapp" && files != null && files.Length > 0)
			{
				for (int j = 0; j < files.Length; j++)
				{
					if (files[j].Length >= 3)
					{
						string[] kv = files[j].Split('|');
						string key = kv[0];
						string localfile = (dataPath + key).Trim();
						if (!IsInsideFolder(dataPath, localfile))
						{
							continue;
						}
						bool canUpdate = !File.Exists(localfile);
						if (!canUpdate)
						{
							string md5 = kv[1].Trim();
							if (oldFileKV.ContainsKey(key))
							{
								if (File.Exists(localfile + "_"))
								{
									canUpdate = !md5.Equals(Util.md5file(localfile + "_"));
								}
								else
								{
									canUpdate = !md5.Equals(oldFileKV[key]);
								}
							}
							else
							{
								canUpdate = true;
							}
						}
						if (canUpdate)
						{
							updateCount++;
						}
					}
				}
				// More than 12 changed files switches to a full download; DownloadSonApp calls
				// CancelDownload, which also stops this coroutine.
				if (updateCount > 12)
				{
					DownloadSonApp(app, _currentVersion);
					yield break;
				}
			}
			// Processes manifest entries last-to-first; the reversed array is also what gets saved
			// as the local manifest.
			Array.Reverse(files);
			List<string> updateFiles = new List<string>();
			bool haveUpdate = false;
			if (files != null && files.Length > 0)
			{
				if (updateCount > 0)
				{
					Dictionary<string, string> fields = new Dictionary<string, string>();
					fields["food_id"] = app;
					PluginManager.Instance.analyticsPlugin.SendEvent("update_start", fields);
				}
				int len = files.Length;
				for (int i = 0; i < len; i++)
				{
					if (files[i].Length < 3)
					{
						continue;
					}
					string[] keyValue = files[i].Split('|');
					string f = keyValue[0];
					string localfile = (dataPath + f).Trim();
					if (!IsInsideFolder(dataPath, localfile))
					{
						continue;
					}
					updateFiles.Add(localfile);
					string path = Path.GetDirectoryName(localfile);
					if (!Directory.Exists(path))
					{
						Directory.CreateDirectory(path);
					}
					string fileUrl = _DownloadUrl + f;
					// A valid staged file from an interrupted earlier run counts as up to date
					// here and is moved into place below.
					bool canUpdate = !File.Exists(localfile);
					if (!canUpdate)
					{
						string md5 = keyValue[1].Trim();
						if (oldFileKV.ContainsKey(f))
						{
							if (File.Exists(localfile + "_"))
							{
								canUpdate = !md5.Equals(Util.md5file(localfile + "_"));
							}
							else
							{
								canUpdate = !md5.Equals(Util.md5file(localfile));
							}
						}
						else
						{
							canUpdate = true;
						}
					}
					if (canUpdate)
					{
						haveUpdate = true;
						// Repeats the download until _DownLoad finishes without error; OnFail
						// fires for each failed attempt.
						do
						{
							yield return _DownLoad(fileUrl, localfile);
						}
						while (_isError);
						if (OnProgress != null)
						{
							OnProgress((float)i / len);
						}
					}
				}
			}
			yield return new WaitForEndOfFrame();
			// Replaces originals only after every download has finished, so an interrupted update
			// leaves the previous files in use.
			for (int i = 0; i < updateFiles.Count; i++)
			{
				string file = updateFiles[i];
				if (File.Exists(file + "_"))
				{
					if (File.Exists(file))
					{
						File.Delete(file);
					}
					File.Move(file + "_", file);
				}
			}
			yield return new WaitForEndOfFrame();
			updateFiles.Clear();
			updateFiles = null;
			yield return new WaitForEndOfFrame();
			// Saving the manifest after the swap records the new hashes for the next comparison.
			File.WriteAllLines(localConfig, files);
			oldFileKV.Clear();
			oldFileKV = null;
			if (updateCount > 0)
			{
				Dictionary<string, string> fields = new Dictionary<string, string>();
				fields["food_id"] = app;
				PluginManager.Instance.analyticsPlugin.SendEvent("update_completed", fields);
			}
			if (!haveUpdate && OnNoUpdate != null)
			{
				OnNoUpdate();
			}
			if (OnComplete != null)
			{
				OnComplete(app);
			}
		}
	}

	/// <summary>
	/// Resolves both paths and requires the file to start with the folder plus a separator, so
	/// "../" entries or a sibling such as "dataX" are rejected; any path error also counts as
	/// outside.
	/// </summary>
	private static bool IsInsideFolder(string folder, string file)
	{
		try
		{
			string root = Path.GetFullPath(folder);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
			{
				root += Path.DirectorySeparatorChar;
			}
			return Path.GetFullPath(file).StartsWith(root, StringComparison.Ordinal);
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Cancels current work and starts a full download of the app's manifest.
	/// </summary>
	public void DownloadSonApp(string sonAppName, int version)
	{
		CancelDownload();
		print("Download Son App:" + sonAppName);
		_currentVersion = version;
		if (version < 0)
		{
			_DownloadUrl = _RootUrl + AppConst.wrapVersion + "/";
		}
		else
		{
			_DownloadUrl = _RootUrl + version + "/";
		}
		_currentSonApp = sonAppName;
		StartCoroutine(DownloadNextApp());
	}

	/// <summary>
	/// Downloads every file whose actual local hash differs. Each file goes to a temp file and is
	/// moved into place immediately, and the manifest is saved at the end. A failed manifest fetch
	/// reports OnFail and ends.
	/// </summary>
	private IEnumerator DownloadNextApp()
	{
		if (!AppConst.UpdateMode)
		{
			yield return new WaitForEndOfFrame();
			if (OnFail != null)
			{
				OnFail(_currentSonApp);
			}
			yield break;
		}
		string[] files = null;
		string listUrl = _DownloadUrl + _currentSonApp + ".txt?alt=media";
		string url = GetRealWebURL() + listUrl.Replace("/", "%2F");
		bool isFail = false;
		do
		{
			UnityWebRequest request = UnityWebRequest.Get(url);
			yield return request.Send();
			if (request.isDone && request.responseCode == 200)
			{
				files = request.downloadHandler.text.Split('\n');
				if (files != null && files.Length > 0)
				{
					isFail = false;
				}
			}
			else
			{
				Debug.LogError("AppUpdateAndDownload>> 下载失败:" + listUrl);
				isFail = true;
				request.Dispose();
				if (OnFail != null)
				{
					OnFail(_currentSonApp);
				}
				yield break;
			}
			request.Dispose();
			yield return new WaitForEndOfFrame();
		}
		while (isFail);
		// CancelDownload clears _isDownloading before this coroutine starts, so the guard normally
		// passes.
		if (!_isDownloading && !string.IsNullOrEmpty(_currentSonApp))
		{
			if (files != null && files.Length > 0)
			{
				int len = files.Length;
				string dataPath = Application.persistentDataPath + "/";
				for (int i = 0; i < len; i++)
				{
					if (files[i].Length < 3)
					{
						continue;
					}
					string[] keyValue = files[i].Split('|');
					string f = keyValue[0];
					string localfile = (dataPath + f).Trim();
					if (!IsInsideFolder(dataPath, localfile))
					{
						continue;
					}
					string path = Path.GetDirectoryName(localfile);
					if (!Directory.Exists(path))
					{
						Directory.CreateDirectory(path);
					}
					string fileUrl = _DownloadUrl + f;
					bool canUpdate = !File.Exists(localfile);
					if (!canUpdate)
					{
						string md5 = keyValue[1].Trim();
						// Mismatched files are deleted first, so a failed retry never leaves an
						// old file beside a new manifest.
						string localMd5 = Util.md5file(localfile);
						canUpdate = !md5.Equals(localMd5);
						if (canUpdate)
						{
							File.Delete(localfile);
						}
					}
					if (canUpdate)
					{
						// Waits a frame before each attempt, then retries until a download
						// succeeds.
						do
						{
							yield return new WaitForEndOfFrame();
							yield return _DownLoad(fileUrl, localfile, null, null, null, false, true);
						}
						while (_isError);
					}
					if (OnProgress != null)
					{
						OnProgress((float)i / len);
					}
				}
				File.WriteAllLines(Application.persistentDataPath + "/" + _currentSonApp + ".txt", files);
			}
			yield return new WaitForEndOfFrame();
			if (OnComplete != null)
			{
				OnComplete(_currentSonApp);
			}
		}
	}

	/// <summary>
	/// Stops every coroutine on this component, including running updates, then resets the flags so
	/// a new transfer starts clean.
	/// </summary>
	public void CancelDownload()
	{
		if (_fs != null)
		{
			_fs.Close();
			_fs.Dispose();
			_fs = null;
		}
		StopAllCoroutines();
		_isDownloading = false;
		_isError = false;
		try
		{
			// Exceptions are ignored here; _request is disposed elsewhere without being cleared,
			// so it can still point to a finished request.
			if (_request != null)
			{
				_request.Abort();
				_request.Dispose();
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Removes the app's manifest, content and raw folders and its zip archives; the name is
	/// lowercased first.
	/// </summary>
	public void DeleteApp(string app)
	{
		app = app.ToLower();
		if (File.Exists(Application.persistentDataPath + "/" + app + ".txt"))
		{
			File.Delete(Application.persistentDataPath + "/" + app + ".txt");
		}
		if (Directory.Exists(Application.persistentDataPath + "/" + app))
		{
			Directory.Delete(Application.persistentDataPath + "/" + app, true);
		}
		if (Directory.Exists(Application.persistentDataPath + "/" + app + "raw"))
		{
			Directory.Delete(Application.persistentDataPath + "/" + app + "raw", true);
		}
		if (File.Exists(Application.persistentDataPath + "/" + app + "lua.zip"))
		{
			File.Delete(Application.persistentDataPath + "/" + app + "lua.zip");
		}
		if (File.Exists(Application.persistentDataPath + "/" + app + ".zip"))
		{
			File.Delete(Application.persistentDataPath + "/" + app + ".zip");
		}
		if (File.Exists(Application.persistentDataPath + "/" + app + "raw.zip"))
		{
			File.Delete(Application.persistentDataPath + "/" + app + "raw.zip");
		}
	}

	/// <summary>
	/// Overwrites _DownloadUrl with a path under the root folder and downloads one file with
	/// automatic move.
	/// </summary>
	public void DownloadAFile(string fileUrl, string localUrl, Action<float> onProgress = null, Action onComplete = null, Action onFail = null, bool continueDownload = false)
	{
		_DownloadUrl = _RootUrl + fileUrl;
		StartCoroutine(_DownLoad(_DownloadUrl, localUrl, onProgress, onComplete, onFail, continueDownload, true));
	}

	/// <summary>
	/// Downloads one file through the shared request and stream. Without continueDownload it writes
	/// to a fresh "_" temp file; with it, it appends to the local file using a Range request. On
	/// failure it sets _isError, deletes both the temp and local files, and fires OnFail and
	/// loadFail.
	/// </summary>
	private IEnumerator _DownLoad(string fileUrl, string localUrl, Action<float> loadProgress = null, Action loadComplete = null, Action loadFail = null, bool continueDownload = false, bool autoMoveFile = false)
	{
		Debug.Log("Download..." + fileUrl + "   " + localUrl);
		_isDownloading = true;
		_isError = false;
		fileUrl = fileUrl.Replace("/", "%2F");
		// Relative local paths are resolved under persistent storage.
		if (localUrl.IndexOf(Application.persistentDataPath) == -1)
		{
			localUrl = Application.persistentDataPath + "/" + localUrl;
		}
		string folder = Path.GetDirectoryName(localUrl);
		if (!Directory.Exists(localUrl))
		{
			Directory.CreateDirectory(folder);
		}
		_totalSize = 0;
		// Resuming first fetches metadata to learn the full size and to discard stale partial
		// data.
		if (continueDownload && File.Exists(localUrl))
		{
			yield return CheckFileMeta(fileUrl, localUrl);
		}
		string tempLocalUrl = localUrl + "_";
		if (_fs != null)
		{
			_fs.Close();
			_fs.Dispose();
		}
		if (continueDownload)
		{
			_fs = new FileStream(localUrl, FileMode.OpenOrCreate, FileAccess.Write);
		}
		else
		{
			if (File.Exists(tempLocalUrl))
			{
				File.Delete(tempLocalUrl);
			}
			_fs = new FileStream(tempLocalUrl, FileMode.OpenOrCreate, FileAccess.Write);
		}
		// When the local length already equals the metadata size, no request is sent.
		if (_totalSize == 0 || _totalSize != _fs.Length)
		{
			string url = GetRealWebURL() + fileUrl + "?alt=media";
			_request = UnityWebRequest.Get(url);
			_request.disposeDownloadHandlerOnDispose = true;
			if (continueDownload)
			{
				// Example: size 1000 and 400 bytes on disk sends "bytes=400-"; a local file longer
				// than the size is truncated and downloaded again from zero.
				if (_totalSize > _fs.Length)
				{
					_request.SetRequestHeader("Range", "bytes=" + _fs.Length + "-");
				}
				else if (_totalSize < _fs.Length && File.Exists(localUrl))
				{
					_fs.SetLength(0);
				}
			}
			CustomDownLoadHandler handler = new CustomDownLoadHandler(_fs, new byte[1024])
			{
				onProgressAction = loadProgress
			};
			_request.downloadHandler = handler;
			_request.Send();
			// Polls each fixed update until the request finishes, fails, or is cancelled, and
			// stops early when the network becomes unavailable.
			while (_isDownloading && !_isError && !_request.isDone)
			{
				yield return new WaitForFixedUpdate();
				if (!PluginManager.netAvailable)
				{
					break;
				}
			}
		}
		if (_fs != null)
		{
			_fs.Close();
			_fs.Dispose();
		}
		_fs = null;
		try
		{
			// 206 is accepted as a successful ranged response.
			if (!_request.isDone || (_request.responseCode != 200 && _request.responseCode != 206))
			{
				_isDownloading = false;
				_isError = true;
				Debug.Log("Download Fail..." + _request.responseCode + "   " + fileUrl + "   " + localUrl);
				_request.Dispose();
				if (File.Exists(tempLocalUrl))
				{
					File.Delete(tempLocalUrl);
				}
				if (File.Exists(localUrl))
				{
					File.Delete(localUrl);
				}
				if (OnFail != null)
				{
					OnFail(_currentSonApp);
				}
				if (loadFail != null)
				{
					loadFail();
				}
				yield break;
			}
			if (_request != null)
			{
				_request.Dispose();
			}
		}
		catch (Exception)
		{
		}
		// Moves the temp file into place only in non-resume mode when asked; otherwise the "_"
		// file stays for the caller to swap.
		if (autoMoveFile && !_isError && !continueDownload && File.Exists(tempLocalUrl))
		{
			if (File.Exists(localUrl))
			{
				File.Delete(localUrl);
			}
			File.Move(tempLocalUrl, localUrl);
		}
		_isDownloading = false;
		_isError = false;
		if (loadComplete != null)
		{
			loadComplete();
		}
	}

	/// <summary>
	/// Fetches object metadata (the URL without alt=media) and keeps the expected md5 per relative
	/// path in PlayerPrefs, so a resumed file whose remote content changed is discarded.
	/// </summary>
	private IEnumerator CheckFileMeta(string fileUrl, string localUrl)
	{
		string dataPath = Application.persistentDataPath + "/";
		string localFile = localUrl.Replace(dataPath, string.Empty);
		bool isFail = true;
		do
		{
			isFail = true;
			UnityWebRequest request = UnityWebRequest.Get(GetRealWebURL() + fileUrl);
			request.disposeDownloadHandlerOnDispose = true;
			yield return request.Send();
			if (request.isDone && request.responseCode == 200)
			{
				try
				{
					FileMeta meta = JsonUtility.FromJson<FileMeta>(request.downloadHandler.text);
					if (meta != null)
					{
						_totalSize = meta.size;
						isFail = false;
						// A changed hash deletes the partial file and records the new hash; a
						// matching hash keeps it unless it is longer than the remote size.
						if (!PlayerPrefs.GetString(localFile, string.Empty).Equals(meta.md5Hash))
						{
							if (File.Exists(localUrl))
							{
								File.Delete(localUrl);
							}
							PlayerPrefs.SetString(localFile, meta.md5Hash);
						}
						else if (File.Exists(localUrl))
						{
							FileStream fs = new FileStream(localUrl, FileMode.Open);
							long length = fs.Length;
							fs.Close();
							if (meta.size < length)
							{
								File.Delete(localUrl);
							}
						}
					}
				}
				catch (Exception ex)
				{
					Debug.LogError(ex.ToString());
				}
			}
			else
			{
				// Any non-200 response ends the loop and deletes the local file, so the download
				// restarts from zero; a parse error or null result retries.
				isFail = false;
				if (File.Exists(localUrl))
				{
					File.Delete(localUrl);
				}
			}
			request.Dispose();
			yield return new WaitForEndOfFrame();
		}
		while (isFail);
	}
}
