// Stands in for UnityHTTP's HTTP.Request: one HTTP call run on a background task, yieldable from a coroutine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace HTTP
{
	public class Response
	{
		public int status;
		public byte[] bytes;

		public string Text { get { return Encoding.UTF8.GetString(bytes); } }
	}

	public class Request
	{
		static readonly HttpClient client = new HttpClient();

		public string method;
		public string uri;
		public byte[] bytes;
		public Response response;
		public Exception exception;
		public volatile bool isDone;
		Dictionary<string, string> headers = new Dictionary<string, string>();

		public Request (string method, string uri)
		{
			this.method = method;
			this.uri = uri;
		}

		public string Text
		{
			get { return bytes == null ? null : Encoding.UTF8.GetString(bytes); }
			set { bytes = Encoding.UTF8.GetBytes(value); }
		}

		public void AddHeader (string name, string value) { headers[name] = value; }

		// Starts the call; the enumerator yields until it is done (response or exception set),
		// each frame waiting up to its time for the answer, as the engine's frame does for WWW.
		public IEnumerator Send ()
		{
			Task task = Task.Run(Run);
			while (!task.Wait(TimeSpan.FromSeconds(Math.Max(UnityEngine.Time.deltaTime, 0.001f)))) yield return null;
		}

		async Task Run ()
		{
			try
			{
				HttpRequestMessage msg = new HttpRequestMessage(new HttpMethod(method), uri);
				if (bytes != null) msg.Content = new ByteArrayContent(bytes);
				foreach (KeyValuePair<string, string> h in headers)
					if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null)
						msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
				HttpResponseMessage res = await client.SendAsync(msg);
				response = new Response { status = (int)res.StatusCode, bytes = await res.Content.ReadAsByteArrayAsync() };
			}
			catch (Exception e)
			{
				exception = e;
			}
			isDone = true;
		}
	}
}
