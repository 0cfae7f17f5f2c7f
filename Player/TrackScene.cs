using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using eltero;

// The "track" scene: the race. "main" holds GameManager, CarsManager and SoundManager with the view and GUI cameras;
// "TrackUI" holds the HUD, pause, results and unlock screens; the prefabs are what CarsManager instantiates.
public static class TrackScene
{
	// CarProperty per car class (CarResourceManager.VehicleClass order): power on race/city tracks, power off road, turn speed
	static readonly float[,] car_classes = {
		{ 1.10f, 0.85f, 1.00f },	// Racer
		{ 1.05f, 0.90f, 1.05f },	// Sports
		{ 1.00f, 0.95f, 1.00f },	// Sedan
		{ 0.90f, 1.10f, 0.95f },	// OffRoad
		{ 0.85f, 1.05f, 0.90f },	// Truck
		{ 0.80f, 1.10f, 0.85f },	// HugeTruck
		{ 1.10f, 0.80f, 1.15f },	// Motorcyle
		{ 0.95f, 1.00f, 0.90f },	// Van
	};

	// the last race's prefabs: kept across scene loads like all prefabs, so replaced by the next race's
	static readonly List<GameObject> prefabs = new List<GameObject>();

	public static void Build()
	{
		foreach ( GameObject prefab in prefabs ) Object.Destroy( prefab );
		prefabs.Clear();
		SceneKit.AddParts( @"
			CarsManager.carBodyPrefab: Car BoxCollider2D Rigidbody2D CarCollisionBehaviour
			Car.m_Properties: -
			CarCollisionBehaviour.rigid_body: -
			CarsManager.splash_prefab: ParticleSystem
			CarsManager.mud_splash_prefab: ParticleSystem
			CarsManager.mud_spray_prefab: ParticleSystem
			CarsManager.sand_spray_prefab: ParticleSystem
			CarsManager.firey_tracks_prefab: FireyTracks
			CarsManager.sparks_prefab: ParticleSystem
			CarsManager.steering_arrow_prefab: MeshRenderer
			SoundManager.audioSourcePrototype: AudioSource
			TrackUI.main: =main
			TrackUI.gui_camera: =gui_camera" );

		GameObject main = SceneKit.Make( "main", null, typeof( GameManager ), typeof( CarsManager ), typeof( SoundManager ) );
		GameManager game = main.GetComponent<GameManager>();
		game.lapCount = 3;
		game.steering_wheel_mat = new Material( Shader.Find( "Unlit/Transparent" ) );
		game.brake_mat = new Material( Shader.Find( "Unlit/Transparent" ) );

		CarsManager cars = main.GetComponent<CarsManager>();
		cars.car_material = new Material( Shader.Find( "Unlit/Transparent" ) );
		cars.tire_track_materials = new Material[] { new Material( Shader.Find( "Particles/Alpha Blended" ) ), new Material( Shader.Find( "Particles/Alpha Blended" ) ) };
		cars.car_physics_material = new PhysicsMaterial2D();
		cars.turnDampBySpeed = new float[] { 1.0f, 0.85f, 0.7f };
		cars.carProperty = new GameObject[car_classes.GetLength( 0 )];
		for ( int i = 0; i < cars.carProperty.Length; i++ )
		{
			cars.carProperty[i] = Host.Prefab( new GameObject( "car_class_" + (CarResourceManager.VehicleClass)i ) );
			CarProperty property = cars.carProperty[i].AddComponent<CarProperty>();
			for ( int t = 0; t < property.trackProperty.Length; t++ )
			{
				CarProperty.TrackProperty p = property.trackProperty[t];
				float power = car_classes[i, TrackUtil.RemapTrackType( (Track.Type)t ) == Track.Type.Race ? 0 : 1];
				p.power *= power;
				p.powerMax *= power;
				p.turnSpeed *= car_classes[i, 2];
				p.turnSpeedMax *= car_classes[i, 2];
			}
		}
		SceneKit.Fill( main );
		prefabs.AddRange( cars.carProperty );
		foreach ( FieldInfo f in typeof( CarsManager ).GetFields() )
			if ( f.FieldType == typeof( GameObject ) ) prefabs.Add( (GameObject)f.GetValue( cars ) );

		game.view_camera.tag = "MainCamera";
		game.view_camera.cullingMask = ~( 1 << 8 );
		game.gui_camera.gameObject.layer = 8;
		game.gui_camera.cullingMask = 1 << 8;
		game.gui_camera.depth = 1;
		game.gui_camera.orthographicSize = Screen.height / 2.0f;

		GameObject ui_object = SceneKit.Make( "TrackUI", null, typeof( TrackUI ) );
		TrackUI ui = ui_object.GetComponent<TrackUI>();
		ui.font = ui.bold_font = ui.fallback_font = SceneKit.DefaultFont;
		SceneKit.Fill( ui_object );

		foreach ( MonoBehaviour b in new MonoBehaviour[] { main.GetComponent<SoundManager>(), ui } )
			foreach ( FieldInfo f in b.GetType().GetFields() )
				if ( f.FieldType == typeof( AudioClip ) ) f.SetValue( b, AudioClip.Create( f.Name, 22050, 1, 44100, false ) );
	}

	// What TrackUI draws now (SimpleGUI sprites, not objects), with screen points: buttons as "name()", other sprites
	// by name with "#frame" where they have several (star_icon#1: a star won; lap#n: laps done); backgrounds left out.
	public static List<KeyValuePair<string, Vector2>> Drawn()
	{
		var drawn = new List<KeyValuePair<string, Vector2>>();
		TrackUI ui = Object.FindObjectOfType<TrackUI>();
		if ( ui == null ) return drawn;
		foreach ( string gui_name in new[] { "m_hud", "m_pause", "m_results", "m_unlocks" } )
		{
			SimpleGUI gui = (SimpleGUI)Get( ui, gui_name );
			if ( gui == null || !gui.visible ) continue;
			foreach ( object element in (IList)Get( gui, "m_elements" ) )
			{
				Sprites sprites = Get( element, "simple_sprites" ) as Sprites;
				string kind = element.GetType().Name;
				if ( sprites == null || kind == "Background" || !(bool)Property( element, "visible" ) ) continue;
				if ( kind == "Button" && !(bool)Property( element, "enabled" ) ) continue;
				object rect = Get( element, "screen_rect" );
				int frame = sprites.states( (int)Get( element, "sprite_id" ) ).atlas_frame;
				foreach ( var sprite in (Dictionary<string, Sprites.AtlasSprite>)Get( sprites, "m_atlas_sprites" ) )
				{
					int i = frame - sprite.Value.atlas_frame_beg;
					if ( i < 0 || i >= sprite.Value.atlas_frame_count ) continue;
					string name = sprite.Key + ( kind == "Button" ? "()" : sprite.Value.atlas_frame_count > 1 ? "#" + i : "" );
					Vector3 point = rect != null ? ui.gui_camera.WorldToScreenPoint( (Vector2)Property( rect, "center" ) ) : Vector3.zero;
					if ( rect == null || (float)Get( rect, "width" ) > 0 ) drawn.Add( new KeyValuePair<string, Vector2>( name, point ) );	// buttons: once laid out
				}
			}
		}
		return drawn;
	}

	// The buttons drawn now (enabled, laid out) by sprite name, at their screen points.
	public static Dictionary<string, Vector2> Buttons()
	{
		var buttons = new Dictionary<string, Vector2>();
		foreach ( var d in Drawn() ) if ( d.Key.EndsWith( "()" ) ) buttons[d.Key.Substring( 0, d.Key.Length - 2 )] = d.Value;
		return buttons;
	}

	// A tap on the button drawn with this sprite: the mouse goes down and up on it over the next two frames.
	public static bool Click( string sprite_name )
	{
		Vector2 p;
		if ( !Buttons().TryGetValue( sprite_name, out p ) ) return false;
		Host.SetMouse( p.x, p.y, true );
		Host.SetMouse( p.x, p.y, false );
		return true;
	}

	static object Get( object o, string field )
	{
		return o.GetType().GetField( field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic )?.GetValue( o );
	}

	static object Property( object o, string property )
	{
		return o.GetType().GetProperty( property ).GetValue( o );
	}
}
