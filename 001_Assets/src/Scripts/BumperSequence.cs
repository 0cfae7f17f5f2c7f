/*
 * Plays the startup splash screens, then the intro movie, then loads the main scene. Start creates
 * a quad at z 10 and runs the sequence coroutine. For each bumper from index 1 onward, that
 * coroutine gives the quad a copy of mat with the bumper's texture and sets the camera background
 * to the bumper's color. It then fades the quad's vertex alpha in, holds it, and fades it out.
 * Update refits the orthographic camera every frame.
 */
using eltero;
using UnityEngine;
using System.Collections;

public class BumperSequence : MonoBehaviour
{
	#region ===== VARIABLE DECLARATIONS ===== [BumperSequence]

	#region     Public

	#region        Class	
	[System.Serializable]
	public class Bumper
	{
		public Texture2D	texture			= null;
		public Color		fade_color		= default( Color );
		public float		fade_in_time	= 0.0f;
		public float		hold_time		= 0.0f;
		public float		fade_out_time	= 0.0f;
	}
	#endregion

	public Bumper[]	bumpers				= null;
	public Camera	cam					= null;
	public Material mat					= null;

	#endregion

	#region     Private

	private GameObject bumper_obj = null;

	#endregion

	#endregion

	#region ===== UNITY MESSAGES ===== [BUMPERSEQUENCE]
	
	void Start()
	{
		bumper_obj = GameObject.CreatePrimitive( PrimitiveType.Quad );
		bumper_obj.transform.position = new Vector3( 0, 0, 10 );
		
		StartCoroutine( do_sequence() );
	}

	void Update()
	{
		// The orthographic size is half the visible height. A height of 1/aspect makes the visible
		// width exactly 1, the width of the quad primitive.
		cam.orthographicSize = 1f / cam.aspect / 2f;
	}
	
	#endregion

	#region ===== BUILT-INS/OVERRIDES ===== [BUMPERSEQUENCE]
	#endregion

	#region ===== PUBLIC METHODS ===== [BUMPERSEQUENCE]
	#endregion

	#region ===== PRIVATE METHODS ===== [BUMPERSEQUENCE]

	private IEnumerator do_sequence()
	{
		yield return null;

		// skip the game logo bumper because we're showing our log movie
		for ( int i = 1; i < bumpers.Length; ++i )
		{
			Material tmp		  = new Material( mat );
			tmp.mainTexture		  = bumpers[i].texture;
			tmp.color			  = new Color( 1, 1, 1, 0 );

			bumper_obj.renderer.material = tmp;
			cam.backgroundColor   = bumpers[i].fade_color;
			float fade_in_time	  = bumpers[i].fade_in_time;
			float fade_out_time	  = bumpers[i].fade_out_time;
			float hold_time		  = bumpers[i].hold_time;

			float cur_time = 0;
			// Alpha is cur_time/fade_in_time: with 0.5 s, alpha is 0.5 after 0.25 s. A zero fade
			// time skips the loop entirely.
			while ( cur_time < fade_in_time )
			{
				set_quad_color( bumper_obj, new Color( 1, 1, 1, Mathf.Clamp01( cur_time / fade_in_time ) ) );
				cur_time += Time.deltaTime;
				yield return null;
			}

			// The last loop frame leaves alpha below 1, so full opacity is set explicitly before
			// the hold.
			set_quad_color( bumper_obj, new Color( 1, 1, 1, 1 ) );

			yield return new WaitForSeconds( hold_time );

			cur_time = 0;
			while ( cur_time < fade_out_time )
			{
				set_quad_color( bumper_obj, new Color( 1, 1, 1, 1 - Mathf.Clamp01( cur_time / fade_out_time ) ) );
				cur_time += Time.deltaTime;
				yield return null;
			}

			set_quad_color( bumper_obj, new Color( 1, 1, 1, 0 ) );
		}

		yield return StartCoroutine( play_video() );

		Loader.load_main();
	}

	private IEnumerator play_video()
	{
		Handheld.PlayFullScreenMovie( "intro.mp4", Color.black, FullScreenMovieControlMode.Hidden );

		yield return null;
	}

	/// <summary>
	/// Writes four colors, one for each vertex of the quad primitive created in Start.
	/// </summary>
	private static void set_quad_color( GameObject obj, Color color )
	{
		MeshFilter filter = obj.GetComponent<MeshFilter>();
		Mesh mesh		  = filter.mesh;

		mesh.colors = new Color[]
		{
			color,
			color,
			color,
			color
		};
	}

	#endregion
}
