using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

// What a scene file holds, made in code: objects with components, inspector references filled with new child objects
// or, where Parts says so, with particular objects (buttons, other scene objects).
public static class SceneKit
{
	public static int Depth = 4;
	public static readonly Font DefaultFont = new Font { name = "Arial", material = new Material( Shader.Find( "GUI/Text Shader" ) ) };

	// What a field's object holds: key "Class.field" (or "Class.member.field" inside a serializable class) or "field";
	// value: elements (array fields) split by ',' (or "x3 ...": three alike), each of space-split tokens: a component type
	// name, "!" (starts inactive), "^a/b" (made under the owner's a/b), "@Name" (the OBROZO button Name, found or made),
	// "+Name" (the object is also the OBROZO button Name), "=Name" (the scene object Name, nearest first); "-": left unset;
	// an asset field's value: anything for a plain sprite, material or texture, a Resources path for a text asset.
	// Without "=" or "@" the object is the owner's child named after the field, made if not there; assets are made plainly.
	public static readonly Dictionary<string, string> Parts = new Dictionary<string, string> { { "NguiHook.target", "-" }, { "NguiHook.arg", "-" } };

	static readonly List<GameObject> roots = new List<GameObject>();
	static readonly List<Action> deferred = new List<Action>();
	static Dictionary<string, Type> types;

	// a new GameObject under parent (or at the root), with these components added in order
	public static GameObject Make( string name, GameObject parent = null, params Type[] components )
	{
		var go = new GameObject( name );
		if ( parent != null ) go.transform.SetParent( parent.transform, false );
		else roots.Add( go );
		foreach ( Type t in components ) if ( go.GetComponent( t ) == null ) go.AddComponent( t );
		return go;
	}

	// lines "key: value" into Parts
	public static void AddParts( string table )
	{
		foreach ( string line in table.Split( '\n' ) )
		{
			int colon = line.IndexOf( ':' );
			if ( colon > 0 ) Parts[line.Substring( 0, colon ).Trim()] = line.Substring( colon + 1 ).Trim();
		}
	}

	// an OBROZO button (what ButtonClick(name) comes from): a sprite with a 2D collider
	public static GameObject Button( string name, GameObject parent )
	{
		GameObject go = Make( name, parent, typeof( SpriteRenderer ), typeof( BoxCollider2D ), typeof( OBROZOButtonBehavior ) );
		go.GetComponent<OBROZOButtonBehavior>().buttonName = name;
		return go;
	}

	// an NGUI button whose On Click hook sends method (with arg; "this": the button) to target (null: upwards); "a/b/Name" puts it under owner's a/b
	public static GameObject Hook( GameObject owner, string path, GameObject target, string method, string arg = null )
	{
		GameObject go = Under( owner, path );
		if ( go.GetComponent<Collider>() == null ) go.AddComponent<BoxCollider>();
		if ( go.GetComponent<UIButton>() == null ) go.AddComponent<UIButton>();
		NguiHook hook = go.AddComponent<NguiHook>();
		hook.target = target;
		hook.method = method;
		hook.arg = arg;
		return go;
	}

	// the object at path under owner, made (with what leads to it) if not there
	public static GameObject Under( GameObject owner, string path )
	{
		foreach ( string part in path.Split( new[] { '/' }, StringSplitOptions.RemoveEmptyEntries ) )
		{
			Transform t = owner.transform.Find( part );
			owner = t != null ? t.gameObject : Make( part, owner );
		}
		return owner;
	}

	// the object named name (or "a/b" path) nearest to near: under it, then under its parents, then anywhere made here
	public static GameObject Find( string name, GameObject near = null )
	{
		for ( Transform t = near != null ? near.transform : null; t != null; t = t.parent )
		{
			GameObject found = FindUnder( t, name );
			if ( found != null ) return found;
		}
		roots.RemoveAll( r => r == null );
		foreach ( GameObject r in roots )
		{
			GameObject found = FindUnder( r.transform, name );
			if ( found != null ) return found;
		}
		return null;
	}

	static GameObject FindUnder( Transform t, string path )
	{
		int cut = path.IndexOf( '/' );
		if ( t.name == ( cut < 0 ? path : path.Substring( 0, cut ) ) )
		{
			Transform found = cut < 0 ? t : t.Find( path.Substring( cut + 1 ) );
			if ( found != null ) return found.gameObject;
		}
		for ( int i = 0; i < t.childCount; i++ )
		{
			GameObject found = FindUnder( t.GetChild( i ), path );
			if ( found != null ) return found;
		}
		return null;
	}

	// every unset public GameObject/Component field (and null array element) of the components under root gets an object;
	// strings get "", lists and serializable classes an instance, as Unity's scene loading gives them
	public static void Fill( GameObject root )
	{
		Fill( root, Depth );
		foreach ( Action fix in deferred.ToArray() ) fix();
		deferred.Clear();
	}

	static void Fill( GameObject go, int depth )
	{
		if ( depth <= 0 ) return;
		var children = new Transform[go.transform.childCount];
		for ( int i = 0; i < children.Length; i++ ) children[i] = go.transform.GetChild( i );
		foreach ( Component c in go.GetComponents( typeof( Component ) ) )
		{
			if ( c is TextMesh && ( (TextMesh)c ).font == null ) ( (TextMesh)c ).font = DefaultFont;
			if ( !( c is Transform ) ) FillFields( c, c.GetType().Name, go, depth );
		}
		foreach ( Transform child in children ) Fill( child.gameObject, depth );
	}

	static void FillFields( object c, string cls, GameObject owner, int depth )
	{
		foreach ( FieldInfo f in Fields( c.GetType() ) )
		{
			string spec;
			if ( !Parts.TryGetValue( cls + "." + f.Name, out spec ) && !Parts.TryGetValue( f.Name, out spec ) ) spec = null;
			if ( spec == "-" ) continue;
			Type t = f.FieldType;
			object value = f.GetValue( c );
			if ( t == typeof( string ) ) { if ( value == null ) f.SetValue( c, "" ); }
			else if ( t.IsArray && ( Serialized( t.GetElementType() ) || spec != null ) )
			{
				Type e = t.GetElementType();
				Array a = (Array)value ?? Array.CreateInstance( e, 0 );
				bool empty = true;
				foreach ( object o in a ) if ( !IsNull( o ) ) empty = false;
				string[] elements = spec != null && empty ? Elements( spec ) : null;
				if ( elements != null ) a = Array.CreateInstance( e, elements.Length );
				f.SetValue( c, a );
				for ( int i = 0; i < a.Length; i++ )
					if ( IsNull( a.GetValue( i ) ) ) { int at = i; Resolve( elements == null ? "" : elements[i], f.Name + i, e, owner, depth, o => a.SetValue( o, at ) ); }
			}
			else if ( t.IsGenericType && t.GetGenericTypeDefinition() == typeof( List<> ) ) { if ( value == null ) f.SetValue( c, Activator.CreateInstance( t ) ); }
			else if ( Serialized( t ) || ( spec != null && typeof( UnityEngine.Object ).IsAssignableFrom( t ) ) ) { if ( IsNull( value ) ) Resolve( spec ?? "", f.Name, t, owner, depth, o => f.SetValue( c, o ) ); }
			else if ( t.IsClass && t.IsDefined( typeof( SerializableAttribute ), false ) && t.GetConstructor( Type.EmptyTypes ) != null && depth > 1 )
			{
				if ( value == null ) f.SetValue( c, value = Activator.CreateInstance( t ) );
				FillFields( value, cls + "." + f.Name, owner, depth - 1 );
			}
		}
	}

	static void Resolve( string spec, string name, Type t, GameObject owner, int depth, Action<object> set )
	{
		if ( !typeof( Component ).IsAssignableFrom( t ) && t != typeof( GameObject ) ) { set( Asset( t, spec.Trim(), name ) ); return; }
		GameObject go = null, parent = owner;
		bool inactive = false;
		var add = new List<Type>();
		foreach ( string token in spec.Split( new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries ) )
		{
			if ( token[0] == '=' ) { string target = token.Substring( 1 ); deferred.Add( () => set( As( Find( target, owner ), t, target ) ) ); return; }
			if ( token[0] == '@' ) go = Find( token.Substring( 1 ), owner ) ?? Button( token.Substring( 1 ), parent );
			else if ( token[0] == '^' ) parent = Under( owner, token.Substring( 1 ) );
			else if ( token[0] == '+' ) { add.Add( typeof( SpriteRenderer ) ); add.Add( typeof( BoxCollider2D ) ); add.Add( typeof( OBROZOButtonBehavior ) ); }
			else if ( token == "!" ) inactive = true;
			else add.Add( TypeNamed( token ) );
		}
		Transform existing = parent.transform.Find( name );
		bool made = go == null && existing == null;
		if ( go == null ) go = existing != null ? existing.gameObject : new GameObject( name );
		if ( made && name.IndexOf( "prefab", StringComparison.OrdinalIgnoreCase ) >= 0 ) Host.Prefab( go );
		else if ( made ) go.transform.SetParent( parent.transform, false );
		foreach ( Type a in add ) if ( go.GetComponent( a ) == null ) go.AddComponent( a );
		foreach ( string token in spec.Split( ' ' ) ) if ( token.StartsWith( "+" ) ) go.GetComponent<OBROZOButtonBehavior>().buttonName = token.Substring( 1 );
		if ( inactive ) go.SetActive( false );
		set( As( go, t, name ) );
		if ( made ) Fill( go, depth - 1 );
	}

	// the plain assets a scene refers to (a text asset: the Resources file the spec names; a sprite: named after its field)
	static object Asset( Type t, string name, string field )
	{
		if ( t == typeof( Sprite ) ) { Sprite sprite = Sprite.Create( new Texture2D( 64, 64 ), new Rect( 0, 0, 64, 64 ), new Vector2( 0.5f, 0.5f ) ); sprite.name = field; return sprite; }
		if ( t == typeof( Material ) ) return new Material( Shader.Find( "Sprites/Default" ) );
		if ( t == typeof( Texture2D ) ) return new Texture2D( 64, 64 );
		if ( t == typeof( Font ) ) return DefaultFont;
		if ( t == typeof( TextAsset ) ) return Resources.Load( name );
		return null;
	}

	// "a, b" or "x3 a" (three of a)
	static string[] Elements( string spec )
	{
		string[] w = spec.Split( new[] { ' ' }, 2 );
		int n;
		if ( w[0].Length > 1 && w[0][0] == 'x' && int.TryParse( w[0].Substring( 1 ), out n ) )
		{
			var list = new string[n];
			for ( int i = 0; i < n; i++ ) list[i] = w.Length > 1 ? w[1] : "";
			return list;
		}
		return spec.Split( ',' );
	}

	static object As( GameObject go, Type t, string name )
	{
		if ( go == null ) { Debug.LogError( "SceneKit: no object " + name ); return null; }
		if ( t == typeof( GameObject ) ) return go;
		if ( t == typeof( Transform ) ) return go.transform;
		return go.GetComponent( t ) ?? go.AddComponent( t );
	}

	static Type TypeNamed( string name )
	{
		if ( types == null )
		{
			types = new Dictionary<string, Type>();
			foreach ( Assembly asm in new[] { typeof( GameObject ).Assembly, typeof( OBROZOButtonBehavior ).Assembly } )
				foreach ( Type t in asm.GetTypes() ) if ( typeof( Component ).IsAssignableFrom( t ) ) types[t.Name] = t;
		}
		return types[name];
	}

	static bool IsNull( object o ) { return o == null || ( o is UnityEngine.Object && (UnityEngine.Object)o == null ); }

	// the fields Unity's inspector shows: public or [SerializeField], not static, readonly or [NonSerialized]
	static List<FieldInfo> Fields( Type t )
	{
		var list = new List<FieldInfo>();
		for ( ; t != null && t.Assembly != typeof( GameObject ).Assembly; t = t.BaseType )
			foreach ( FieldInfo f in t.GetFields( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly ) )
				if ( !f.IsInitOnly && !f.IsDefined( typeof( NonSerializedAttribute ), false ) && ( f.IsPublic || f.IsDefined( typeof( SerializeField ), false ) ) )
					list.Add( f );
		return list;
	}

	static bool Serialized( Type t ) { return t == typeof( GameObject ) || ( typeof( Component ).IsAssignableFrom( t ) && !t.IsAbstract ); }
}

// NGUI's On Click list entry as a scene holds it: a target, a method and its argument (kept right by Instantiate).
public class NguiHook : MonoBehaviour
{
	public GameObject target;
	public string method;
	public string arg;

	void Awake() { GetComponent<UIButton>().onClick = Fire; }

	// no target: the method's receiver above the button
	public void Fire()
	{
		object value = arg == "this" ? (object)gameObject : arg;
		if ( target == null ) SendMessageUpwards( method, value );
		else if ( value == null ) target.SendMessage( method );
		else target.SendMessage( method, value );
	}
}
