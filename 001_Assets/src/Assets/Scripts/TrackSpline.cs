/*
 * Keeps a track's center line and its left and right boundaries as three SplineLoops, indexed by
 * Loop values. Track sampling and closest-point queries use the center loop. boundary_sample picks
 * the left or right loop by which side of the center the object lies on. A new spline starts in
 * editor mode and places its boundaries at a fixed offset from the center, while a loaded spline
 * takes the given editor flag. Regenerating boundaries works only in editor mode.
 */
using UnityEngine;
using System.IO;

public class TrackSpline
{
	#region Constants

	private const int VERSION	 = 1;
	private const int NUM_LOOPS = 3;

	#endregion

	#region Structs

	public struct BoundarySample
	{
		public SplineSide	side;
		public Vector3		position;
		public Vector3		forward;
		public Vector3		towards_center;
		public float		soft_width;
		public float		rough_boundary_width;
	}

	public struct Sample
	{
		public Vector3	position;
		public Vector3	forward;
		public Vector3	right;
		public bool		no_obstacles;
	}

	#endregion

	#region Enums

	public enum NodeFlags
	{
		None		 = 0,
		NoObstacles = 1 << 0,
		HardEdge	 = 1 << 1
	}

	public enum Loop
	{
		Center,
		Left,
		Right
	}

	public enum SplineSide
	{
		Left,
		Right
	}

	#endregion

	#region Member Variables

	private bool m_in_editor_mode = false;

	/// <summary>
	/// Order must match the Loop enum, because loop() indexes by the enum's integer value.
	/// </summary>
	private SplineLoop[] m_loops = new SplineLoop[NUM_LOOPS];

	#endregion

	#region Functions

	public TrackSpline()
	{
		m_in_editor_mode = true;

		for ( int i = 0; i < NUM_LOOPS; ++i )
		{
			m_loops[i] = new SplineLoop();
		}

		regen_boundaries();
	}

	public TrackSpline(BinaryReader reader, bool editor)
	{
		m_in_editor_mode = editor;
		int version = reader.ReadInt32();
		if ( version == VERSION )
		{
			load_version_1( reader );
		}
		else
		{
			Debug.LogError( "Unsupported track version: " + version );
		}
	}

	public void save(BinaryWriter writer)
	{
		writer.Write( VERSION );

		for ( int i = 0; i < NUM_LOOPS; ++i )
		{
			m_loops[i].save( writer );
		}
	}

	public Sample sample(float dist)
	{
		Sample s = new Sample();
		SplineLoop.Sample loop_s = loop( Loop.Center ).sample( dist );
		s.position = loop_s.position;
		s.forward = loop_s.forward;
		s.right = loop_s.right;
		// Tests the NoObstacles bit in the center sample's flag mask.
		s.no_obstacles = ( loop_s.flags & (( uint )NodeFlags.NoObstacles) ) != 0;

		return s;
	}

	/// <summary>
	/// The sign of the dot product with the center's right vector picks the side. For example, with
	/// right (1,0,0), an object 2 units at -x gives -2 and so uses the Left loop. z is zeroed first
	/// so that height does not affect the side test or the closest-point search.
	/// </summary>
	public BoundarySample boundary_sample(Vector3 obj_position, Sample sample)
	{
		obj_position.z = 0;

		float dot_prod		 = Vector3.Dot( obj_position - sample.position, sample.right );
		SplineSide soft_side = dot_prod < 0 ? SplineSide.Left : SplineSide.Right;

		SplineLoop soft_loop = loop( ( soft_side == SplineSide.Left ) ? ( Loop.Left ) : ( Loop.Right ) );
		float closest_dist	 = soft_loop.find_closest_dist( obj_position );

		SplineLoop.Sample soft_sample = soft_loop.sample( closest_dist );

		BoundarySample s;
		s.side				  = soft_side;
		s.position			  = soft_sample.position;
		s.forward			  = soft_sample.forward;
		// The left loop sits at -right from the center (see regen_boundary), so its right vector
		// points inward and the right side's vector is negated.
		s.towards_center	  = ( soft_side == SplineSide.Left ) ? ( soft_sample.right ) : ( -soft_sample.right );
		s.soft_width		  = soft_sample.width;
		// Converting to Vector2 drops z, giving the flat distance from the object to its closest
		// boundary point.
		s.rough_boundary_width = Vector2.Distance( obj_position, soft_sample.position );

		return s;
	}

	#region Properties

	public SplineLoop GetSplineLoop( SplineSide splineSide )
	{
		return loop( splineSide == SplineSide.Left ? Loop.Left : Loop.Right );
	}



	public bool in_editor_mode
	{
		get { return m_in_editor_mode; }
	}

	public float length
	{
		get { return loop( Loop.Center ).length; }
	}

	/// <summary>
	/// Used as the offset on each side, so the boundaries are placed 12.5 units apart.
	/// </summary>
	public float default_track_width
	{
		get
		{
			return 6.25f;
		}
	}

	#endregion

	public float find_closest_dist(Vector3 position)
	{
		return loop( Loop.Center ).find_closest_dist( position );
	}

	/// <summary>
	/// Outside editor mode this only logs and leaves the loops unchanged.
	/// </summary>
	public void regen_boundaries()
	{
		if ( in_editor_mode == false )
		{
			Debug.LogError( "trackspline not in editor mode" );
			return;
		}

		regen_boundary( SplineSide.Left );
		regen_boundary( SplineSide.Right );
	}

	public SplineLoop spline(Loop l)
	{
		if ( in_editor_mode == false )
		{
		}

		return loop( l );
	}

	private SplineLoop loop(Loop l)
	{
		return m_loops[( int ) l];
	}

	private void load_version_1(BinaryReader reader)
	{
		for ( int i = 0; i < NUM_LOOPS; ++i )
		{
			m_loops[i] = new SplineLoop( reader );
		}
	}

	/// <summary>
	/// If the boundary's node count differs from the center's, a new loop is grown by inserting
	/// after node 0 and then replaces the old one. Otherwise the existing loop is reused, so only
	/// its node positions are overwritten and its other node properties are kept. For example, a
	/// center node at (10,0,0) with right (0,1,0) gives a left node at (10,-6.25,0) and a right
	/// node at (10,6.25,0).
	/// </summary>
	private void regen_boundary(SplineSide side)
	{
		Loop boundary_loop	= ( side == SplineSide.Left ) ? ( Loop.Left ) : ( Loop.Right );
		SplineLoop center	= loop( Loop.Center );

		SplineLoop boundary = null;
		if ( loop( boundary_loop ).node_count != center.node_count )
		{
			boundary = new SplineLoop();
			while ( boundary.node_count < center.node_count )
			{
				boundary.insert_point_after( 0 );
			}
		}
		else
		{
			boundary = loop( boundary_loop );
		}

		float side_mult = side == SplineSide.Left ? -1f : 1;
		for ( int i = 0; i < center.node_count; ++i )
		{
			SplineLoop.Sample spline_sample = center.sample( center.dist_at_node( i ) );
			Vector3 boundary_position = spline_sample.position +
				spline_sample.right * side_mult * default_track_width;
			boundary_position.z = 0;

			var node_properties			 = boundary.node_properties( i );
			node_properties.position = boundary_position;
			boundary.set_node_properties( i, node_properties );
		}

		m_loops[( int ) boundary_loop] = boundary;
	}

	#endregion
}
