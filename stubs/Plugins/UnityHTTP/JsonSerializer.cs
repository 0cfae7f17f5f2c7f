// Stands in for UnityHTTP's HTTP.JsonSerializer, handing the JSON work on to Newtonsoft.Json: objects as Hashtable, arrays as ArrayList.
using System.Collections;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HTTP
{
	public class JsonSerializer
	{
		public static string Encode (object obj) { return JsonConvert.SerializeObject(obj); }

		// Whole numbers come back as long, others as double; null if the text is not JSON.
		public static object Decode (string json) { return Decode(json, true); }

		internal static object Decode (string json, bool longs)
		{
			try
			{
				using (JsonTextReader r = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
					return From(JToken.ReadFrom(r), longs);
			}
			catch (JsonException)
			{
				return null;
			}
		}

		static object From (JToken t, bool longs)
		{
			switch (t.Type)
			{
				case JTokenType.Object:
					Hashtable h = new Hashtable();
					foreach (JProperty p in ((JObject)t).Properties()) h[p.Name] = From(p.Value, longs);
					return h;
				case JTokenType.Array:
					ArrayList a = new ArrayList();
					foreach (JToken x in t) a.Add(From(x, longs));
					return a;
				case JTokenType.Integer: return longs ? (object)t.Value<long>() : t.Value<double>();
				case JTokenType.Float: return t.Value<double>();
				default: return ((JValue)t).Value;
			}
		}
	}
}
