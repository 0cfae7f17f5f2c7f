public partial class Tealium {
	/// <summary>
	/// The body is empty, so every call returns without doing anything.
	/// </summary>
	public static void Tag(string event_id, string event_category_id) {
	}
}
