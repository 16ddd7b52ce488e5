using UnityEngine;

namespace LuaFramework
{
	public static class ResManager
	{
		// The URL prefix that WWW reads bundled files from; on Android streamingAssetsPath is a URL already.
		public static string streamingAssetPath
		{
			get
			{
				if (Application.platform == RuntimePlatform.Android)
				{
					return Application.streamingAssetsPath + "/";
				}
				return "file://" + Application.streamingAssetsPath + "/";
			}
		}
	}
}
