using UnityEngine;

// The "editor" scene: the developer's TrackEditor (nothing in the game loads it; the Player's "editor" argument does),
// its view camera and the TrackSplineView's lines. Its icons are blank, named after their fields.
public static class EditorScene
{
	public static void Build()
	{
		GameObject go = SceneKit.Make( "TrackEditor", null, typeof( TrackEditor ) );
		SceneKit.Fill( go );
		TrackEditor editor = go.GetComponent<TrackEditor>();
		editor.view_camera.orthographicSize = 50;
		foreach ( var f in typeof( TrackEditor ).GetFields() )
			if ( f.FieldType == typeof( Texture2D ) ) f.SetValue( editor, new Texture2D( 64, 64 ) { name = f.Name.Replace( "obs_", "" ).Replace( "_texture", "" ) } );
	}
}
