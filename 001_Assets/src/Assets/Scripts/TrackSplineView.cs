/*
 * Draws a Track's splines through seven LineRenderers. refresh resamples the center loop, the
 * center offset by the default width on each side, the two boundary loops, and soft boundaries
 * moved inward by each sample's width at z 1. edges_are_visible switches between the center-offset
 * edges and the four boundary lines, and reports the state of the left boundary.
 */
using UnityEngine;

public class TrackSplineView : MonoBehaviour
{
	public LineRenderer center;
	public LineRenderer left_edge;
	public LineRenderer right_edge;
	public LineRenderer left_boundary;
	public LineRenderer left_boundary_soft;
	public LineRenderer right_boundary;
	public LineRenderer right_boundary_soft;

	public void refresh(Track track)
	{
		SplineLoop center_spline = track.spline.spline( TrackSpline.Loop.Center );
		SplineLoop left_spline = track.spline.spline( TrackSpline.Loop.Left );
		SplineLoop right_spline = track.spline.spline( TrackSpline.Loop.Right );

		create_line( center, center_spline, 0, 0, false );
		create_line( left_edge, center_spline, -track.spline.default_track_width, 0, false );
		create_line( right_edge, center_spline, track.spline.default_track_width, 0, false );
		
		// Update hard boundaries based on track loops
		create_line( left_boundary, left_spline, 0, 0, false );
		create_line( right_boundary, right_spline, 0, 0, false );

		// A factor of +1 on the left and -1 on the right moves both soft lines toward the center
		// by the sample's width.
		create_line( left_boundary_soft, left_spline, 1, 1, true );
		create_line( right_boundary_soft, right_spline, -1, 1, true );
	}
	
	public bool edges_are_visible
	{
		get
		{
			return left_boundary.enabled;
		}
		set
		{
			left_edge.enabled = !value;
			right_edge.enabled = !value;
			
			left_boundary.enabled = value;
			left_boundary_soft.enabled = value;
			right_boundary.enabled = value;
			right_boundary_soft.enabled = value;
		}
	}
	
	/// <summary>
	/// Uses about one vertex per unit of length. For example, a length of 37.6 gives 37 vertices at
	/// i/37*37.6, so the last vertex stops short of the start. A length under 1 gives no vertices.
	/// </summary>
	private void create_line(LineRenderer line_renderer, SplineLoop spline, float lateral_offset, float z, bool add_width = false)
	{
		float spacing = 1;

		int node_count = (int) (spline.length / spacing);

		line_renderer.SetVertexCount( node_count );
		
		for (int i = 0; i < node_count; ++i)
		{
			float dist = (float)i / (float)node_count * spline.length;
			SplineLoop.Sample spline_sample = spline.sample( dist );
			Vector3 p = spline_sample.position + spline_sample.right * lateral_offset * ( add_width ? ( spline_sample.width ) : ( 1 ) );
			p.z = z;
			line_renderer.SetPosition( i, p );
		}
	}
}
