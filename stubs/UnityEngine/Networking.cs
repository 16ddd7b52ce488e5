// A plain stand-in for Unity's UnityWebRequest, which does not run here: real HTTP through HttpClient, run to
// its end inside Send(). When the environment variable UNITY_WEB_HOST is set (e.g. http://127.0.0.1:8777),
// every request goes to that address instead, path and query kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;

namespace UnityEngine.Networking
{
	public class UnityWebRequest : IDisposable
	{
		private static readonly HttpClient Client = new HttpClient();

		private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

		public string url;

		public DownloadHandler downloadHandler = new DownloadHandlerBuffer();

		public bool disposeDownloadHandlerOnDispose;

		public bool isDone;

		private long _responseCode;

		private bool _disposed;

		// 0 while nothing has answered. Like Unity's, a disposed request throws when it is read.
		public long responseCode => _disposed ? throw new ObjectDisposedException(url) : _responseCode;

		public static UnityWebRequest Get(string url)
		{
			return new UnityWebRequest { url = url };
		}

		public void SetRequestHeader(string name, string value)
		{
			_headers[name] = value;
		}

		public AsyncOperation Send()
		{
			try
			{
				string host = Environment.GetEnvironmentVariable("UNITY_WEB_HOST");
				HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, string.IsNullOrEmpty(host) ? url : host.TrimEnd('/') + new Uri(url).PathAndQuery);
				foreach (KeyValuePair<string, string> header in _headers)
				{
					message.Headers.TryAddWithoutValidation(header.Key, header.Value);
				}
				using (HttpResponseMessage response = Client.Send(message, HttpCompletionOption.ResponseHeadersRead))
				using (Stream body = response.Content.ReadAsStream())
				{
					_responseCode = (long)response.StatusCode;
					if (response.Content.Headers.ContentLength.HasValue)
					{
						downloadHandler.ContentLength((int)response.Content.Headers.ContentLength.Value);
					}
					byte[] buffer = downloadHandler.buffer;
					int read;
					while ((read = body.Read(buffer, 0, buffer.Length)) > 0 && downloadHandler.Receive(buffer, read))
					{
					}
				}
			}
			catch (Exception e)
			{
				Debug.Log("UnityWebRequest " + url + ": " + e.Message);
			}
			isDone = true;
			return new AsyncOperation { isDone = true };
		}

		// The request has already ended inside Send(): there is nothing left to stop.
		public void Abort()
		{
		}

		public void Dispose()
		{
			_disposed = true;
		}
	}

	public class DownloadHandler
	{
		internal byte[] buffer = new byte[8192];

		public virtual string text => null;

		protected virtual bool ReceiveData(byte[] data, int dataLength)
		{
			return true;
		}

		protected virtual void ReceiveContentLength(int contentLength)
		{
		}

		protected virtual float GetProgress()
		{
			return 0f;
		}

		internal bool Receive(byte[] data, int dataLength)
		{
			return ReceiveData(data, dataLength);
		}

		internal void ContentLength(int contentLength)
		{
			ReceiveContentLength(contentLength);
		}
	}

	public class DownloadHandlerBuffer : DownloadHandler
	{
		private readonly MemoryStream _data = new MemoryStream();

		public override string text => Encoding.UTF8.GetString(_data.ToArray());

		protected override bool ReceiveData(byte[] data, int dataLength)
		{
			_data.Write(data, 0, dataLength);
			return true;
		}
	}

	public class DownloadHandlerScript : DownloadHandler
	{
		public DownloadHandlerScript()
		{
		}

		public DownloadHandlerScript(byte[] preallocatedBuffer)
		{
			buffer = preallocatedBuffer;
		}
	}
}
