using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

// The host: plays Unity's part for the game's scripts. Builds the scene the code loads, runs the frames, takes typed
// input (one command a line) and prints what is on screen after each.
public static class Program
{
	public const float Step = 1f / 30f;
	static Vector2 swipe;	// how far the finger on the screen has moved since it touched

	// Folders (the repo's Resources and StreamingAssets unless given) and the scenes the code loads.
	public static void Setup( string dataFolder = null, string resourcesFolder = null )
	{
		string repo = Repo();
		Host.ResourcesFolder = resourcesFolder ?? Path.Combine( repo, "001_Assets", "src", "Resources" );
		Host.StreamingAssetsFolder = Path.Combine( repo, "001_Assets", "src", "StreamingAssets" );
		Host.DataFolder = dataFolder ?? Path.Combine( repo, "PlayerData" );
		Directory.CreateDirectory( Host.DataFolder );
		Host.RegisterScene( "bumper", BumperScene.Build );
		Host.RegisterScene( "main", MainScene.Build );
		Host.RegisterScene( "track", TrackScene.Build );
		Host.RegisterScene( "editor", EditorScene.Build );
	}

	// the repo above the current folder, the program's or (run from elsewhere) the source's
	public static string Repo( [System.Runtime.CompilerServices.CallerFilePath] string source = "" )
	{
		foreach ( string start in new[] { Environment.CurrentDirectory, AppContext.BaseDirectory, Path.GetDirectoryName( source ) } )
			for ( DirectoryInfo d = new DirectoryInfo( start ); d != null; d = d.Parent )
				if ( File.Exists( Path.Combine( d.FullName, "Game.sln" ) ) ) return d.FullName;
		throw new DirectoryNotFoundException( "Game.sln not found above " + Environment.CurrentDirectory );
	}

	// Frames until the condition holds (or the time is up).
	public static bool RunUntil( Func<bool> done, float seconds )
	{
		// Checks before every frame and once more after the time runs out. 30 seconds is about 900
		// frames.
		for ( float t = 0; t < seconds; t += Step )
		{
			if ( done() ) return true;
			Host.Frame( Step );
		}
		return done();
	}

	public static void Main( string[] args )
	{
		bool verbose = args.Contains( "-v" ), editor = args.Contains( "editor" );
		// The first argument that is not a flag is the data folder.
		string data = args.FirstOrDefault( a => a != "-v" && a != "editor" );
		Setup( data );
		// The log is overwritten on every run. AutoFlush keeps it complete if the process dies.
		var log = new StreamWriter( Path.Combine( Host.DataFolder, "player.log" ), false ) { AutoFlush = true };
		Host.LogWriter = new Log( log, verbose );
		Console.WriteLine( "Data folder: " + Host.DataFolder + " (log: player.log). Type 'help' for the commands." );

		if ( editor ) Host.LoadScene( "editor" );	// the developer's track editor instead of the game
		else
		{
			Host.LoadScene( "bumper" );
			Console.WriteLine( "[bumper] playing..." );
			// Waits up to 30 seconds for the bumper scene to hand over to main. Whether that
			// happened is not checked.
			RunUntil( () => Application.loadedLevelName == "main", 30f );
		}
		// Two seconds, 60 frames, to let the first screen settle before it is shown.
		Host.Run( 2f, Step );
		Show();

		string line;
		while ( !Host.QuitRequested && ( line = Console.ReadLine() ) != null )
		{
			line = line.Trim();
			if ( line == "" || line.StartsWith( "#" ) ) continue;
			Console.WriteLine( "> " + line );
			// A false result or a failed command prints nothing more. An exception shows only its
			// message, and the loop goes on.
			try { if ( !Command( line ) ) continue; }
			catch ( Exception e ) { Console.WriteLine( "  " + e.Message ); continue; }
			Show();
		}
		// Input ending without "quit" still closes the app the same way, so the game still saves.
		if ( !Host.QuitRequested ) Command( "quit" );
	}

	// One typed command; false when there is nothing new to show.
	public static bool Command( string line )
	{
		string[] w = line.Split( new[] { ' ' }, 2 );
		string rest = w.Length > 1 ? w[1].Trim() : "";
		switch ( w[0] )
		{
			case "click":
				GameObject go = Named( rest );
				// Refuses the click when a later-drawn part's collideroverlay, outside the
				// target's own parent, sits over the target. It reports which part covers it,
				// since a real tap would land on the overlay instead.
				GameObject cover = go == null ? null : All().FirstOrDefault( g => g.name.ToLower() == "collideroverlay" && !go.transform.IsChildOf( g.transform.parent ) && Order( g.transform ) > Order( go.transform ) );
				if ( go != null && cover != null ) { Console.WriteLine( "  (" + go.name + " is behind " + cover.transform.parent.name + ")" ); return false; }
				if ( go != null ) { Host.Click( go ); UICamera.HostClick( go ); }
				else if ( GUI.Drawn.Any( d => d.Contains( ": " + rest ) ) ) GUI.HostClick( rest );
				else if ( TrackScene.Click( rest ) ) { }
				else { Console.WriteLine( "  (nothing named " + rest + " on screen)" ); return false; }
				break;
			case "call":
				string[] c = rest.Split( new[] { ' ' }, 3 );
				Call( Named( c[0] ) ?? throw new ArgumentException( "no object " + c[0] ), c[1], c.Length > 2 ? c[2] : null );
				break;
			case "type":
				UIInput input = null;
				int cut = rest.IndexOf( ' ' );
				// The first word counts as a field name only if it names an object with a UIInput.
				// Otherwise the whole rest is the text. The lookup is quiet so that ordinary text
				// prints no warnings.
				if ( cut > 0 && Named( rest.Substring( 0, cut ), false ) is GameObject field && field.GetComponent<UIInput>() != null )
				{ input = field.GetComponent<UIInput>(); rest = rest.Substring( cut + 1 ); }
				// OnGUI fields are used only when no named NGUI field was given and no UIInput
				// exists, so NGUI fields always win.
				if ( input == null && !Visible<UIInput>().Any() && GUI.Drawn.Any( d => d.StartsWith( "field: " ) ) )
				{	// an OnGUI text field, by its number (from 1) in the drawing order
					// TryParse sets gui to 0 on failure, so it is reset to 1. "type 2 hi" types
					// "hi" into the second field. "type hi there" types "hi there" into the first.
					if ( !( cut > 0 && int.TryParse( rest.Substring( 0, cut ), out int gui ) ) ) gui = 1;
					else rest = rest.Substring( cut + 1 );
					GUI.HostType( gui, rest );
					break;
				}
				input = input ?? Visible<UIInput>().FirstOrDefault() ?? throw new ArgumentException( "no text field on screen" );
				input.value = rest;
				break;
			case "key":
				KeyCode key = (KeyCode)Enum.Parse( typeof( KeyCode ), rest, true );
				Host.SetKey( key, true );
				Host.SetKey( key, false );
				break;
			case "touch":
				string[] xy = rest.Split( ' ' );
				Vector2 p = new Vector2( float.Parse( xy[0] ), float.Parse( xy[1] ) );
				if ( Input.touchCount > 0 )
				{	// the finger moved: Input.Touches' drag, and NGUI's drag of the scroll view on screen
					// The first touch has no earlier finger and so starts no drag. "touch 100 200"
					// then "touch 100 150" drags by (0,-50), which is added to swipe.
					Vector2 delta = p - Input.GetTouch( 0 ).position;
					swipe += delta;
					Gesture.HostDrag( delta );
					foreach ( UIDragScrollView d in Visible<UIDragScrollView>() ) d.scrollView.MoveRelative( delta );
				}
				Host.SetTouches( p );
				Host.SetMouse( p.x, p.y, true );
				break;
			case "tilt":
				Host.SetAcceleration( new Vector3( float.Parse( rest ), 0, 0 ) );
				break;
			case "release":
				// A swipe is sent only if the finger moved. It is cleared so the next touch starts
				// from zero.
				if ( swipe != Vector2.zero ) Gesture.HostSwipe( swipe );
				swipe = Vector2.zero;
				Host.SetTouches();
				Host.SetMouse( Input.mousePosition.x, Input.mousePosition.y, false );
				break;
			case "quit":
			case "exit":	// the app closed as a phone closes it: left first (the game saves), then OnApplicationQuit, PlayerPrefs saved
				// Pausing first lets the game save as it does when a phone leaves the app.
				// Returning false skips the settle frames and the screen print.
				Host.Pause( true );
				Application.Quit();
				return false;
			case "home":	// the phone's home button, then back to the app
				Host.Pause( true );
				Host.Pause( false );
				break;
			case "scan":
				if ( !EasyCodeScanner.HostAnswer( rest ) ) Console.WriteLine( "  (no scanner open)" );
				break;
			case "wait":
				// Returns before the half-second settle below, so the time waited is exactly the
				// time asked for.
				Host.Run( float.Parse( rest ), Step );
				return true;
			case "show":
				return true;
			case "help":
				Console.WriteLine( "  click <name|path>  call <object> <method> [arg]  type [field|n] <text>  key <KeyCode>\n" +
				                   "  touch <x> <y> (again: the finger moves)  release  tilt <x>  scan <text>  home  wait <seconds>  show  quit" );
				return false;
			default:
				Console.WriteLine( "  unknown command (help lists them)" );
				return false;
		}
		// Each acting command gets half a second, which is 15 frames at Step, before the screen is
		// printed.
		Host.Run( 0.5f, Step );
		return true;
	}

	// The active object so named, or at the end of this path ("a/b"), or the button showing this text; "name#2": the second.
	public static GameObject Named( string name, bool complain = true )
	{
		int nth = 1, hash = name.LastIndexOf( '#' );
		// A '#' at the very start is part of the name. TryParse leaves nth at 0 on failure, so it
		// is put back to 1: "a#x" looks for the first object called "a#x".
		if ( hash > 0 && int.TryParse( name.Substring( hash + 1 ), out nth ) ) name = name.Substring( 0, hash );
		else nth = 1;
		var found = All().Where( g => g.activeInHierarchy && ( g.name == name || PathOf( g ).EndsWith( "/" + name ) ) ).ToList();
		if ( found.Count == 0 ) found = All().Where( g => Clickable( g ) && Texts( g ).Contains( name ) ).ToList();	// a button by its text
		// Warns only when no "#n" was given, because with one the choice was explicit.
		if ( found.Count > 1 && complain && hash < 0 ) Console.WriteLine( "  (" + found.Count + " objects named " + name + "; taking the first, or say " + name + "#2 ...)" );
		return found.Count >= nth ? found[nth - 1] : null;
	}

	static void Call( GameObject go, string method, string arg )
	{
		foreach ( MonoBehaviour b in go.GetComponents<MonoBehaviour>() )
		{
			MethodInfo m = b.GetType().GetMethod( method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );
			if ( m == null ) continue;
			ParameterInfo[] ps = m.GetParameters();
			if ( ps.Length == 0 ) { go.SendMessage( method ); return; }
			Type t = ps[0].ParameterType;
			// The first component that has the method decides how arg is converted: an object by
			// name, an enum ignoring case, or anything else through Convert. SendMessage then
			// reaches every component of go.
			object value = t == typeof( GameObject ) ? Named( arg ) : t.IsEnum ? Enum.Parse( t, arg, true ) : Convert.ChangeType( arg, t );
			go.SendMessage( method, value );
			return;
		}
		throw new ArgumentException( go.name + " has no method " + method );
	}

	// ---- what is on screen ----
	static IEnumerable<GameObject> All() { return UnityEngine.Object.FindObjectsOfType<Transform>().Select( t => t.gameObject ); }
	static IEnumerable<T> Visible<T>() where T : Component { return UnityEngine.Object.FindObjectsOfType<T>(); }
	// where the part holding t comes among the scene root's parts: later parts are drawn over earlier ones
	static int Order( Transform t )
	{
		while ( t.parent != null && t.parent.parent != null ) t = t.parent;
		// The index among the root's children of the part that holds t. A root itself counts as 0.
		for ( int i = 0; t.parent != null && i < t.parent.childCount; i++ ) if ( t.parent.GetChild( i ) == t ) return i;
		return 0;
	}
	static string PathOf( GameObject g ) { return g.transform.parent == null ? "/" + g.name : PathOf( g.transform.parent.gameObject ) + "/" + g.name; }

	public static string Screen()
	{
		var o = new System.Text.StringBuilder();
		GameObject navObject = GameObject.FindWithTag( "NavCtrl" );
		o.Append( "== scene " + Application.loadedLevelName );
		if ( navObject != null )
		{
			NavCtrl nav = navObject.GetComponent<NavCtrl>();
			o.Append( " | screen " + nav.CurrentScreen() );
			// Public GameObject fields ending in "Overlay" that are active are listed without that
			// suffix: a field shopOverlay shows as "shop".
			var overlays = typeof( NavCtrl ).GetFields().Where( f => f.Name.EndsWith( "Overlay" ) && f.GetValue( nav ) is GameObject g && g != null && g.activeSelf ).Select( f => f.Name.Replace( "Overlay", "" ) );
			if ( overlays.Any() ) o.Append( " | overlays " + string.Join( ", ", overlays ) );
			o.Append( " | tutorial " + TutorialCtrl.currentStep );
		}
		o.Append( "\n" );
		// what each part shows (the NavCtrl's children one by one, other roots whole): texts, fields, buttons
		foreach ( GameObject root in All().Where( g => g.transform.parent == null ) )
			foreach ( GameObject part in root == navObject ? Children( root ) : new[] { root } )
			{
				var items = new List<string>();
				Describe( part, items );
				if ( items.Count > 0 ) o.Append( "  " + part.name + ": " + string.Join( "  ", items ) + "\n" );
			}
		if ( eltero.PopupMgr.PopupIsShowing ) o.Append( "  popup: " + eltero.PopupMgr.Title + " - " + eltero.PopupMgr.Text + "\n" );
		if ( GUI.Drawn.Count > 0 ) o.Append( "  gui: " + string.Join( ", ", GUI.Drawn ) + "\n" );
		if ( Application.loadedLevelName == "track" ) o.Append( "  race: " + string.Join( "  ", TrackScene.Drawn().Select( d => d.Key ) ) + "\n" );
		return o.ToString();
	}

	static bool Clickable( GameObject g ) { return g.GetComponent<OBROZOButtonBehavior>() != null || g.GetComponent<UIButton>() != null || g.GetComponent<UIToggle>() != null; }
	static IEnumerable<string> Texts( GameObject g )
	{
		return g.GetComponentsInChildren<TextMesh>().Select( t => t.text ).Concat( g.GetComponentsInChildren<UILabel>().Select( l => l.text ) );
	}

	static IEnumerable<GameObject> Children( GameObject g ) { for ( int i = 0; i < g.transform.childCount; i++ ) yield return g.transform.GetChild( i ).gameObject; }

	static void Describe( GameObject g, List<string> items )
	{
		// An inactive object hides its whole subtree.
		if ( !g.activeInHierarchy ) return;
		OBROZOButtonBehavior b = g.GetComponent<OBROZOButtonBehavior>();
		UIButton u = g.GetComponent<UIButton>();
		UIToggle toggle = g.GetComponent<UIToggle>();
		TextMesh t = g.GetComponent<TextMesh>();
		UILabel l = g.GetComponent<UILabel>();
		UIInput i = g.GetComponent<UIInput>();
		// A toggle is listed as on or off in place of any button state.
		if ( toggle != null ) items.Add( "[" + g.name + ( toggle.value ? " on]" : " off]" ) );
		else if ( b != null && b.enabled ) items.Add( "[" + g.name + ( b.Permitted() ? "]" : " (locked)]" ) );
		else if ( u != null ) items.Add( "[" + g.name + ( u.isEnabled ? "]" : " (disabled)]" ) );
		if ( t != null && t.text != "" && t.GetComponent<Renderer>().enabled ) items.Add( g.name + " \"" + Plain( t.text ) + "\"" );
		if ( l != null && l.enabled && l.text != "" ) items.Add( g.name + " \"" + Plain( l.text ) + "\"" );
		if ( i != null ) items.Add( g.name + " <" + i.value + ">" );
		SpriteRenderer s = g.GetComponent<SpriteRenderer>();	// a picture, by the sprite or texture it shows where that has a name
		UITexture x = g.GetComponent<UITexture>();
		string picture = s != null && s.enabled && s.color.a > 0 ? ( s.sprite != null ? s.sprite.name : "" ) : x != null && x.enabled ? ( x.mainTexture != null ? x.mainTexture.name : "" ) : null;
		// A picture is listed only on objects that are not buttons or text meshes. "" means a
		// picture with no name, and null means no picture. Fully transparent sprites are left out.
		if ( b == null && u == null && t == null && picture != null ) items.Add( "(" + g.name + ( picture != "" ? ": " + picture : "" ) + ")" );
		foreach ( GameObject child in Children( g ) ) Describe( child, items );
	}

	// without line breaks and colour marks (NGUI's and rich text's)
	static string Plain( string text ) { return System.Text.RegularExpressions.Regex.Replace( text, @"\[([0-9a-fA-F]{6}|-)\]|</?color[^>]*>", "" ).Replace( "\n", " " ); }

	static void Show() { Console.Write( Screen() ); }

	// Debug.Log to player.log; errors and exceptions also to the console (everything with -v).
	class Log : TextWriter
	{
		readonly TextWriter file;
		readonly bool verbose;
		public Log( TextWriter file, bool verbose ) { this.file = file; this.verbose = verbose; }
		public override System.Text.Encoding Encoding { get { return file.Encoding; } }
		public override void WriteLine( string s )
		{
			file.WriteLine( s );
			// Only the first line of each message reaches the console. Stack traces stay in the
			// file.
			if ( verbose || s.StartsWith( "Error" ) || s.StartsWith( "Exception" ) ) Console.Error.WriteLine( "  [log] " + s.Split( '\n' )[0] );
		}
	}
}
