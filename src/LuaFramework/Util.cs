using System;
using System.IO;
using System.Security.Cryptography;

namespace LuaFramework
{
	public static class Util
	{
		// The MD5 of a file's bytes in the form of the name|md5 lists: 32 lowercase hex digits.
		public static string md5file(string file)
		{
			using (FileStream fs = File.OpenRead(file))
			{
				return Convert.ToHexStringLower(MD5.HashData(fs));
			}
		}
	}
}
