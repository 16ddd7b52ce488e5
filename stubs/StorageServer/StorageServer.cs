// A small working replacement for Firebase Storage, which can't be had here: it serves one folder as the bucket
// over HTTP on 127.0.0.1, at /v0/b/<bucket>/o/<escaped object path>: with ?alt=media the object's bytes (a
// "Range: bytes=N-" gives 206 Partial Content), without it the object's metadata as JSON; 404 when it is missing.
// Start: dotnet run --project stubs/StorageServer -- FOLDER PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public sealed class StorageServer : IDisposable
{
	private readonly HttpListener _listener = new HttpListener();

	private readonly string _root;

	public StorageServer(string folder, int port)
	{
		_root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
		_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		_listener.Start();
		Task.Run(Listen);
	}

	public static void Main(string[] args)
	{
		using (new StorageServer(args[0], int.Parse(args[1])))
		{
			Console.WriteLine("Serving " + args[0] + " on http://127.0.0.1:" + args[1]);
			Thread.Sleep(Timeout.Infinite);
		}
	}

	private async Task Listen()
	{
		while (_listener.IsListening)
		{
			HttpListenerContext context = await _listener.GetContextAsync();
			_ = Task.Run(() => Serve(context.Request, context.Response));
		}
	}

	private void Serve(HttpListenerRequest request, HttpListenerResponse response)
	{
		string range = request.Headers["Range"];
		Console.WriteLine(request.HttpMethod + " " + request.RawUrl + (range == null ? "" : " Range: " + range));
		string[] parts = request.RawUrl.Split('?')[0].Split('/');
		// Every bucket name in the path reads the same folder, and the name is only echoed in the
		// metadata; the real service keeps each bucket apart.
		string file = parts.Length == 6 && parts[1] == "v0" && parts[2] == "b" && parts[4] == "o" ? Path.GetFullPath(_root + Uri.UnescapeDataString(parts[5])) : "";
		using (response)
		{
			if (!file.StartsWith(_root) || !File.Exists(file))
			{
				response.StatusCode = 404;
				return;
			}
			byte[] bytes = File.ReadAllBytes(file);
			if (request.QueryString["alt"] != "media")
			{
				response.ContentType = "application/json";
				JsonSerializer.Serialize(response.OutputStream, new Dictionary<string, string>
				{
					["name"] = file.Substring(_root.Length),
					["bucket"] = parts[3],
					["size"] = bytes.Length.ToString(),
					["md5Hash"] = Convert.ToBase64String(MD5.HashData(bytes)),
					["contentType"] = "application/octet-stream",
					["updated"] = File.GetLastWriteTimeUtc(file).ToString("o")
				});
				return;
			}
			int from = 0;
			// Only an open-ended bytes=N- range is honoured here, and any other Range header gets
			// the whole object with 200; the real service also serves bounded ranges such as
			// bytes=0-99.
			if (range != null && range.StartsWith("bytes=") && range.EndsWith("-") && int.TryParse(range[6..^1], out from))
			{
				if (from >= bytes.Length)
				{
					response.StatusCode = 416;
					return;
				}
				response.StatusCode = 206;
				response.AddHeader("Content-Range", "bytes " + from + "-" + (bytes.Length - 1) + "/" + bytes.Length);
			}
			response.ContentType = "application/octet-stream";
			response.ContentLength64 = bytes.Length - from;
			response.OutputStream.Write(bytes, from, bytes.Length - from);
		}
	}

	public void Dispose()
	{
		_listener.Close();
	}
}
