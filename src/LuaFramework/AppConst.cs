namespace LuaFramework
{
	public static class AppConst
	{
		public static bool DebugMode = false;

		public static bool UpdateMode = true;

		// The app shell's version: the folder android/production/<wrapVersion>/ in the bucket.
		public static int wrapVersion = 1;

		// The version of the bundled resources, compared with PlayerPrefs "MiniVersion".
		public static int resVersion = 1;
	}
}
