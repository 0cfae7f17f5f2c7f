/*
 * Holds one track's size, three-loop spline, surface map and obstacle list, and reads and writes
 * them as a binary stream. A new track starts at 100x100 with a default spline. A loaded track
 * reads a leading int and passes the rest of the stream to the matching layout reader. Both
 * constructors then build the background from the name and size, and take the track type from the
 * resource manager's environment for that name. save always writes layout 3, so a track read from
 * layout 1 or 2 is written back in the newest layout. The size setter keeps the surface and
 * background sizes in step with the track.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using eltero;

public class Track
{
	#region Classes

	/// <summary>
	/// Obstacle size is stored only in layout 3; obstacles read from layouts 1 and 2 keep size 0.
	/// </summary>
	public struct Obstacle
	{
		public track.ObstacleManager.ObstacleType type;
		public Vector2 position;
		public float size;
	}

	public static class SurfaceMap
	{
		public enum Layer { WATER, OIL, MUD, GRAVEL }
	}

	#endregion

	#region Enums

	public enum Type
	{
		Race,
		OffRoad,
		City,
		Workshop,
		/// <summary>
		/// Starter shares value 0 with Race, so the two cannot be told apart once stored or
		/// compared.
		/// </summary>
		Starter = Race
	}

	#endregion

	#region Constants

	/// <summary>
	/// Written by save and must match the newest case handled in the loading constructor's switch.
	/// </summary>
	private const int VERSION = 3;

	#endregion

	#region Member Variables

	private Type m_type					 = default( Type );
	private Vector2 m_track_size		 = default( Vector2 );
	private float m_track_width			 = default( float );
	private TrackSpline m_track_spline	 = null;
	private TrackBackground m_background = null;
	private TrackSurface m_surface		 = null;
	private string m_track_name			 = null;
	
	private List<Obstacle> m_obstacles = null;

	#endregion

	#region Functions



	public Track(string track_name)
	{
		m_track_name	= track_name;
		m_track_size	= new Vector2( 100, 100 );
		m_track_spline	= new TrackSpline();
		m_background	= new TrackBackground( track_name, m_track_size, true );
		m_surface		= new TrackSurface( m_track_size );
		m_obstacles		= new List<Obstacle>();
		m_type			= get_track_type( m_track_name );
	}

	/// <summary>
	/// The background is built after the layout reader runs because it needs the size that was
	/// read.
	/// </summary>
	public Track(string track_name, BinaryReader reader, bool editor)
	{
		m_obstacles		= new List<Obstacle>();
		m_track_name	= track_name;

		int version = reader.ReadInt32();
		switch ( version )
		{
			case 1:
				load_version_1( reader, editor );
				break;
			case 2:
				load_version_2( reader, editor );
				break;
			case 3:
				load_version_3( reader, editor );
				break;

			default:
				Debug.LogError( "Unsupported track version: " + version );
				break;
		}

		m_background = new TrackBackground( m_track_name, m_track_size, editor );

		m_type = get_track_type( m_track_name );
	}

	public void cleanup()
	{
		if ( m_background != null )
		{
			m_background.cleanup();
		}
	}

	/// <summary>
	/// Write order mirrors load_version_3: version, size x and y, spline, surface, obstacle count,
	/// then type, x, y and size for each obstacle.
	/// </summary>
	public void save(BinaryWriter writer)
	{
		// save version
		writer.Write( VERSION );

		// save track size
		writer.Write( m_track_size.x );
		writer.Write( m_track_size.y );

		// save spline
		m_track_spline.save( writer );

		// save surface
		m_surface.save( writer );

		// save obstacles
		writer.Write( m_obstacles.Count );

		foreach ( var o in m_obstacles )
		{
			writer.Write( ( int ) o.type );
			writer.Write( o.position.x );
			writer.Write( o.position.y );
			writer.Write( o.size );
		}
	}

	public Type type
	{
		get { return m_type; }
	}
	
	public TrackSpline spline
	{
		get { return m_track_spline; }
	}

	public TrackSurface surface
	{
		get
		{
			return m_surface;
		}
	}

	public Vector2 size
	{
		get { return m_track_size; }
		// Setting the field alone would leave the surface and background at the old size.
		set
		{
			m_track_size = value;
			m_surface.size = value;
			m_background.size = value;
		}
	}

	public int obstacle_count
	{
		get{ return m_obstacles.Count; }
	}

	public Obstacle obstacle(int index)
	{
		return m_obstacles[index];
	}

	/// <summary>
	/// Returns the new entry's index, for example 3 when three obstacles already exist. Indices
	/// shift after delete_obstacle: removing index 1 moves every later entry down by one.
	/// </summary>
	public int add_obstacle(Obstacle obstacle)
	{
		m_obstacles.Add( obstacle );
		return m_obstacles.Count - 1;
	}

	public void update_obstacle(int ind, Obstacle obstacle)
	{
		m_obstacles[ind] = obstacle;
	}

	public void delete_obstacle(int ind)
	{
		m_obstacles.RemoveAt( ind );
	}

	public void update(Camera cam)
	{
		m_background.update( cam );
	}

	/// <summary>
	/// Maps the four listed environments one to one, and any other value falls back to Race.
	/// </summary>
	public static Type env_to_type(TrackResourceManager.Environment environment)
	{
		Type track_type = Type.Race;

		switch ( environment )
		{
			case TrackResourceManager.Environment.Race:
				track_type = Type.Race;
				break;

			case TrackResourceManager.Environment.OffRoad:
				track_type = Type.OffRoad;
				break;

			case TrackResourceManager.Environment.City:
				track_type = Type.City;
				break;

			case TrackResourceManager.Environment.Workshop:
				track_type = Type.Workshop;
				break;
		}

		return track_type;
	}

	#region Load

	/// <summary>
	/// Layout 1 stores one spline loop, then the surface, then three booleans per node that are
	/// read and discarded, then obstacles without a size. A fresh TrackSpline is in editor mode
	/// whatever the editor flag says. Its center loop is grown by inserting after node 0 until it
	/// has at least as many nodes as the stored loop. The stored node properties are then copied in
	/// order, and the boundaries are regenerated from the center.
	/// </summary>
	void load_version_1(BinaryReader reader, bool editor)
	{
		m_track_size = Vector2.zero;
		m_track_size.x = reader.ReadSingle();
		m_track_size.y = reader.ReadSingle();

		SplineLoop spline_loop = new SplineLoop( reader );
		m_surface = new TrackSurface( reader, m_track_size );

		for ( int i = 0; i < spline_loop.node_count; ++i )
		{
			reader.ReadBoolean();
			reader.ReadBoolean();
			reader.ReadBoolean();
		}

		int obstacle_count = reader.ReadInt32();
		for ( int i = 0; i < obstacle_count; ++i )
		{
			Obstacle o = new Obstacle();
			o.type		= ( track.ObstacleManager.ObstacleType ) reader.ReadInt32();
			o.position.x = reader.ReadSingle();
			o.position.y = reader.ReadSingle();

			m_obstacles.Add( o );
		}

		m_type = get_track_type( m_track_name );


		m_track_spline = new TrackSpline();

		SplineLoop center_loop = m_track_spline.spline( TrackSpline.Loop.Center );
		while ( center_loop.node_count < spline_loop.node_count )
		{
			center_loop.insert_point_after( 0 );
		}
		
		for ( int i = 0; i < spline_loop.node_count; ++i )
		{
			SplineLoop.NodeProperties node_properties = spline_loop.node_properties(i);
			center_loop.set_node_properties( i, node_properties );
		}

		m_track_spline.regen_boundaries();
	}

	/// <summary>
	/// Same as layout 3 except that obstacles carry no size.
	/// </summary>
	void load_version_2(BinaryReader reader, bool editor)
	{
		m_track_size = Vector2.zero;
		m_track_size.x = reader.ReadSingle();
		m_track_size.y = reader.ReadSingle();

		m_track_spline = new TrackSpline( reader, editor );
		m_surface = new TrackSurface( reader, m_track_size );

		int obstacle_count = reader.ReadInt32();
		for ( int i = 0; i < obstacle_count; ++i )
		{
			Obstacle o = new Obstacle();
			o.type = ( track.ObstacleManager.ObstacleType ) reader.ReadInt32();
			o.position.x = reader.ReadSingle();
			o.position.y = reader.ReadSingle();

			m_obstacles.Add( o );
		}
	}

	void load_version_3(BinaryReader reader, bool editor)
	{
		m_track_size = Vector2.zero;
		m_track_size.x = reader.ReadSingle();
		m_track_size.y = reader.ReadSingle();

		m_track_spline = new TrackSpline( reader, editor );
		m_surface = new TrackSurface( reader, m_track_size );

		int obstacle_count = reader.ReadInt32();
		for ( int i = 0; i < obstacle_count; ++i )
		{
			Obstacle o = new Obstacle();
			o.type = ( track.ObstacleManager.ObstacleType ) reader.ReadInt32();
			o.position.x = reader.ReadSingle();
			o.position.y = reader.ReadSingle();
			o.size = reader.ReadSingle();

			m_obstacles.Add( o );
		}
	}

	#endregion

	/// <summary>
	/// Looks up the name's properties in TrackResourceManager and converts their environment.
	/// </summary>
	static Type get_track_type(string name)
	{
		return env_to_type( TrackResourceManager.properties( name ).environment );
	}

	#endregion
}
