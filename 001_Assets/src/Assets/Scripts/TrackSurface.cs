/*
 * Stores a per-meter grid of byte cells over a track, where each bit marks whether one of eight
 * layers covers that cell. World positions centered on the origin go through calc_coord, which
 * turns them into clamped cell indices. The modify overloads then set or clear one layer bit
 * across a cell, disc or box. sample reads a cell back. save and the reading constructor share one
 * binary layout.
 */
using UnityEngine;
using System.IO;
using System.Linq;

public class TrackSurface
{
	#region Structs

	public struct Sample
	{
		#region Member Variables

		/// <summary>
		/// Each bit is one layer, so a cell holds at most eight layers.
		/// </summary>
		private byte val;

		#endregion

		public Sample(byte v)
		{
			val = v;
		}

		/// <summary>
		/// Layer 0 is the lowest bit; val 5 (binary 101) reports layers 0 and 2 present.
		/// </summary>
		public bool layer_present(int layer)
		{
			return ( val >> layer & 1 ) != 0;
		}
	}

	struct Coord
	{
		public int x;
		public int y;

		public Coord(int x_in, int y_in)
		{
			x = x_in;
			y = y_in;
		}
	}

	#endregion

	#region Member Variables

	/// <summary>
	/// One int per layer bit; filled only by the reading constructor and written by save, otherwise
	/// left at zero.
	/// </summary>
	private int[] m_layer_values = new int[8];
	private byte[,] m_map;
	private Vector2 m_size;
	private Vector2 m_meters_per_element;

	#endregion

	public TrackSurface(Vector2 size)
	{
		// One element per meter, rounded up: a 10.5 by 4 surface gets an 11 by 4 grid, so each
		// element spans 10.5/11 ≈ 0.955 by 1 meters.
		float elements_per_meter	 = 1;
		int map_width_elements		 = Mathf.CeilToInt( size.x * elements_per_meter );
		int map_height_elements		 = Mathf.CeilToInt( size.y * elements_per_meter );
		m_map						 = new byte[map_width_elements, map_height_elements];
		m_size						 = size;
		m_meters_per_element		 = new Vector2( size.x / map_width_elements, size.y / map_height_elements );
	}

	/// <summary>
	/// Reads exactly what save writes: eight layer ints, width, height, then bytes with the inner
	/// loop over height. Size is not stored, so the caller must supply it.
	/// </summary>
	public TrackSurface(BinaryReader reader, Vector2 size)
	{
		for ( int i = 0; i < 8; ++i )
		{
			m_layer_values[i]	= reader.ReadInt32();
		}

		int map_width_elements  = reader.ReadInt32();
		int map_height_elements = reader.ReadInt32();
		m_map					= new byte[map_width_elements, map_height_elements];

		Debug.Log( "surface: " + map_width_elements + ", " + map_height_elements );
		for ( int i = 0; i < map_width_elements; ++i )
		{
			for ( int j = 0; j < map_height_elements; ++j )
			{
				m_map[i, j] = reader.ReadByte();
			}
		}

		m_size					= size;
		m_meters_per_element	= new Vector2( size.x / map_width_elements, size.y / map_height_elements );
	}

	public void save (BinaryWriter writer)
	{
		for ( int i = 0; i < 8; ++i )
		{
			writer.Write( m_layer_values[i] );
		}

		int map_width_elements  = m_map.GetLength( 0 );
		int map_height_elements = m_map.GetLength( 1 );

		writer.Write( map_width_elements );
		writer.Write( map_height_elements );
		for ( int i = 0; i < map_width_elements; ++i)
		{
			for ( int j = 0; j < map_height_elements; ++j )
			{
				writer.Write( m_map[i, j] );
			}
		}
	}

	public Vector2 size
	{
		get { return m_size; }
		set
		{
			m_size = value;
			// Rescales the existing cells without resizing the grid, so each cell now covers a
			// different area.
			m_meters_per_element = new Vector2( value.x / m_map.GetLength( 0 ), value.y / m_map.GetLength( 1 ) );
		}
	}

	public int layer_value(int layer)
	{
		return m_layer_values[layer];
	}

	public Sample sample(Vector3 position)
	{
		Coord c = calc_coord( position );
		return new Sample( m_map[c.x, c.y] );
	}

	public void modify(int layer, Vector3 p0, bool on)
	{
		modify( layer, calc_coord( p0 ), on );
	}

	public void modify(int layer, Vector3 p0, float radius, bool on)
	{
		// Scans the square around p0 in one-element steps and keeps only points within radius.
		// Repeated hits on the same cell are harmless, because setting a bit twice changes
		// nothing.
		float left_bound = p0.x - radius;
		float bottom_bound = p0.y - radius;

		float right_bound = p0.x + radius;
		float top_bound = p0.y + radius;

		for ( float x = left_bound; x <= right_bound; x += m_meters_per_element.x )
		{
			for ( float y = bottom_bound; y <= top_bound; y += m_meters_per_element.y )
			{
				// make sure we're within the radius
				if ( Vector2.Distance( new Vector2( x, y ), new Vector2( p0.x, p0.y ) ) > radius )
					continue;

				modify( layer, calc_coord( new Vector2( x, y ) ), on );
			}
		}
	}

	public void modify(int layer, Vector3 p0, Vector3 p1, Vector3 p2, bool on)
	{
		// Every cell in the triangle's axis-aligned bounding box is marked, including cells
		// outside the triangle itself.
		float left_bound   = Mathf.Min( Mathf.Min( p0.x, p1.x ), p2.x );
		float bottom_bound = Mathf.Min( Mathf.Min( p0.y, p1.y ), p2.y );

		float right_bound = Mathf.Max( Mathf.Max( p0.x, p1.x ), p2.x );
		float top_bound   = Mathf.Max( Mathf.Max( p0.y, p1.y ), p2.y );

		for ( float x = left_bound; x <= right_bound; x += m_meters_per_element.x )
		{
			for ( float y = bottom_bound; y <= top_bound; y += m_meters_per_element.y )
			{
				modify( layer, calc_coord( new Vector2( x, y ) ), on );
			}
		}
	}

	public void modify(int layer, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, bool on)
	{
		// Marks the bounding boxes of triangles p0,p1,p2 and p1,p2,p3 in turn.
		modify( layer, p0, p1, p2, on );
		modify( layer, p1, p2, p3, on );
	}

	private Coord calc_coord(Vector3 position)
	{
		// Adding half the size moves the origin-centered position onto the grid. For example, with
		// size 20 by 10 and 1 m cells, (-3, 2) becomes (7, 7). Clamping sends any off-grid
		// position to the nearest edge cell instead of throwing.
		Vector3 offset = m_size * 0.5f;
		position += offset;

		int x = Mathf.FloorToInt( Mathf.Clamp( position.x / m_meters_per_element.x, 0, m_map.GetLength( 0 ) - 1 ) );
		int y = Mathf.FloorToInt( Mathf.Clamp( position.y / m_meters_per_element.y, 0, m_map.GetLength( 1 ) - 1 ) );

		return new Coord( x, y );
	}

	/// <summary>
	/// Sets or clears bit layer in the cell: with layer 3, on turns 0001 into 1001, and off turns
	/// it back.
	/// </summary>
	void modify(int layer, Coord coord, bool on)
	{
		if ( on )
		{
			// turn bit on
			m_map[coord.x, coord.y] = ( byte ) ( m_map[coord.x, coord.y] | ( 1 << layer ) );
		}
		else
		{
			// turn bit off
			m_map[coord.x, coord.y] = ( byte ) ( m_map[coord.x, coord.y] & ~( 1 << layer ) );
		}
	}
}
