using UnityEngine;

// The "bumper" scene, the first: a camera and the BumperSequence that fades the bumpers in and out, then loads the menu.
public static class BumperScene
{
	public static void Build()
	{
		GameObject cam = SceneKit.Make( "Main Camera", null, typeof( Camera ) );
		cam.tag = "MainCamera";
		BumperSequence bumper = SceneKit.Make( "BumperSequence", null, typeof( BumperSequence ) ).GetComponent<BumperSequence>();
		bumper.cam = cam.GetComponent<Camera>();
		bumper.mat = new Material( Shader.Find( "Unlit/Transparent" ) );
		// the game logo (skipped: the intro movie shows it) and the studio's
		bumper.bumpers = new[] { Bumper( Color.black ), Bumper( Color.white ) };
	}

	static BumperSequence.Bumper Bumper( Color color )
	{
		return new BumperSequence.Bumper { texture = new Texture2D( 1024, 768 ), fade_color = color, fade_in_time = 0.5f, hold_time = 1f, fade_out_time = 0.5f };
	}
}
