// Stands in for MiniJSON, handing the JSON work on to Newtonsoft.Json: objects as Hashtable, arrays as ArrayList, numbers as double.
public class MiniJSON
{
	public static object jsonDecode (string json) { return HTTP.JsonSerializer.Decode(json, false); }

	public static string jsonEncode (object json) { return HTTP.JsonSerializer.Encode(json); }
}
