/*
 * An in-game editor for a Track. Each frame, Update turns mouse and key input into a mode
 * (scrolling the camera, dragging a spline node, or placing or dragging an obstacle) and applies
 * the edit. OnGUI draws node and obstacle icons plus buttons, text fields and property sliders for
 * the current selection. Both methods share the selection held in m_target_loop,
 * m_target_node_index and m_target_obstacle, which the click hit tests set. Spline edits are
 * followed by update_track, so track_spline_view is rebuilt from m_track. Only the GUI works until
 * New or Load creates m_track.
 */
using UnityEngine;
using Math = System.Math;
using System.IO;
using eltero;

public class TrackEditor : MonoBehaviour
{
	// -------------------------------------------------------------------------
	public Camera view_camera = null;
	public TrackSplineView track_spline_view = null;
	public Texture2D node_point_texture = null;
	public Texture2D obs_water_texture = null;
	public Texture2D obs_mud_texture = null;
	public Texture2D obs_gravel_texture = null;
	public Texture2D obs_barrel_texture = null;
	public Texture2D obs_ramp_texture = null;
	public Texture2D obs_oil_texture = null;
	public Texture2D obs_speedboost_texture = null;
	public float node_size = 10.0f;
	public float node_prop_handle_len = 256.0f;
	public float default_width = 6.25f;
	/// <summary>
	/// Index of the selected node within the loop named by m_target_loop, or -1 when no node is
	/// selected; it is tested before m_target_obstacle, so node selection takes precedence.
	/// </summary>
	private int m_target_node_index = -1;
	private Track m_track = null;
	/// <summary>
	/// Screen-space gap between the mouse and the grabbed icon's centre at press time; drags
	/// subtract it so the item keeps its grab point instead of jumping under the cursor.
	/// </summary>
	private Vector3 m_node_drag_offset = new Vector3();
	private enum Mode
	{
		None,
		Scrolling,
		DraggingNode,
		PlacingObstacle
	}
	private Mode m_mode = Mode.None;
	private TrackSpline.Loop m_target_loop = TrackSpline.Loop.Center;
	/// <summary>
	/// Converts the size text fields to track units and back: entering 800 gives 800/40 = 20, and a
	/// size of 20 shows again as 800.
	/// </summary>
	private const float pixels_per_meter = 40f;
	private Vector3 m_last_scroll_pos = new Vector3();
	private bool m_hide_edges = false;
	// -----
	private string m_track_name = string.Empty;
	private string m_width_string = string.Empty;
	private string m_height_string = string.Empty;
	// -------------------------------------------------------------------------
	private track.ObstacleManager.ObstacleType m_obstacle_type;
	/// <summary>
	/// Selected obstacle index, or -1. In PlacingObstacle mode, -1 means the next press creates a
	/// new obstacle, while a value of 0 or more means that existing obstacle is being dragged.
	/// </summary>
	private int m_target_obstacle = -1;
	
	// -------------------------------------------------------------------------
	void Awake()
	{
	}
	
	// -------------------------------------------------------------------------
	void Start()
	{
	}
	
	// -------------------------------------------------------------------------
	void Update()
	{
		if(m_track == null)
			return;
		
		Vector3 mouse_position = Input.mousePosition;
		mouse_position.z = 0.0f;
		
		// -------------------------------------------------------------------------
		if(Input.GetMouseButtonUp(0))
		{
			// A release ends every mode except placing a new obstacle, so releasing the palette
			// button does not cancel the placement; the next press places it.
			if(m_mode != Mode.PlacingObstacle || m_target_obstacle >= 0)
				m_mode = Mode.None;
		}
		else if(m_mode == Mode.Scrolling)
		{
			// Both the previous and the current mouse positions are mapped to world space, and the
			// camera moves back by their difference, so the world point under the cursor stays
			// there while panning.
			Vector3 old_screen = view_camera.ScreenToWorldPoint(m_last_scroll_pos);
			Vector3 new_screen = view_camera.ScreenToWorldPoint(mouse_position);
			Vector3 diff = new_screen - old_screen;
			// Zeroing z keeps the camera at its depth.
			diff.z = 0.0f;
			view_camera.gameObject.transform.position -= diff;
			
			m_last_scroll_pos = mouse_position;
		}
		else if(m_mode == Mode.DraggingNode)
		{
			SplineLoop spline = m_track.spline.spline(m_target_loop);
			SplineLoop.NodeProperties prop = spline.node_properties(m_target_node_index);
			prop.position = view_camera.ScreenToWorldPoint(mouse_position - m_node_drag_offset);
			spline.set_node_properties(m_target_node_index, prop);
			// The view is refreshed on every frame of the drag so the spline follows the node
			// live.
			update_track();
		}
		else if(m_mode == Mode.PlacingObstacle)
		{
			if(m_target_obstacle < 0)
			{
				// A press creates the obstacle at the cursor and ends placement, so each palette
				// click places one obstacle.
				if(Input.GetMouseButtonDown(0))
				{
					Debug.Log("obstacle placed");
					Track.Obstacle obs = new Track.Obstacle();
					obs.position = (Vector2)view_camera.ScreenToWorldPoint(mouse_position);
					obs.type = m_obstacle_type;
					m_track.add_obstacle(obs);
					m_mode = Mode.None;
				}
			}
			else
			{
				// Dragging an existing obstacle continues until the mouse release at the top of
				// Update resets the mode.
				Track.Obstacle obs = m_track.obstacle(m_target_obstacle);
				obs.position = (Vector2)view_camera.ScreenToWorldPoint(mouse_position - m_node_drag_offset);
				m_track.update_obstacle(m_target_obstacle, obs);
			}
			
		}
		else if(Input.GetMouseButtonDown(0))
		{
			// Holding Shift makes a press grab and drag a node or obstacle, or pan when nothing is
			// hit; without Shift, a press only selects.
			bool scroll_modifier = Input.GetKey (KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
			if(scroll_modifier)
			{
				// Loops are tried in the order centre, left, right, and each later check requires
				// mode None, so the first loop with a hit wins. check_nodes_click also records the
				// selection and the drag offset.
				if(m_mode == Mode.None && check_nodes_click(TrackSpline.Loop.Center, mouse_position))
				{
					m_mode = Mode.DraggingNode;
				}
				if(m_mode == Mode.None && check_nodes_click(TrackSpline.Loop.Left, mouse_position))
				{
					m_mode = Mode.DraggingNode;
				}
				if(m_mode == Mode.None && check_nodes_click(TrackSpline.Loop.Right, mouse_position))
				{
					m_mode = Mode.DraggingNode;
				}
				
				if(m_mode == Mode.None)
				{
					// There is no break, so when obstacles overlap, the highest index within
					// node_size is the one chosen.
					for(int i=0;i<m_track.obstacle_count;++i)
					{
						Vector3 obs_pos = get_obstacle_screen_pos(i);
						if(Vector3.Distance(obs_pos, mouse_position) < node_size)
						{
							m_mode = Mode.PlacingObstacle;
							m_target_obstacle = i;
							m_target_node_index = -1;
							m_node_drag_offset = mouse_position - obs_pos;
						}
					}
				}
			}
			else
			{
				// The short-circuit OR stops at the first loop with a hit, which also selects that
				// node. Obstacles are only tried when no node was hit, and a press on empty space
				// leaves the previous selection unchanged.
				if(m_mode == Mode.None && !(
					check_nodes_click(TrackSpline.Loop.Center, mouse_position) 
					|| check_nodes_click(TrackSpline.Loop.Left, mouse_position) 
						|| check_nodes_click(TrackSpline.Loop.Right, mouse_position)))
				{
					for(int i=0;i<m_track.obstacle_count;++i)
					{
						Vector3 obs_pos = get_obstacle_screen_pos(i);
						if(Vector3.Distance(obs_pos, mouse_position) < node_size)
						{
							m_target_obstacle = i;
							m_node_drag_offset = mouse_position - obs_pos;
							m_target_node_index = -1;
						}
					}
				}
			}
			
			// Reaching here with mode still None means Shift was held and nothing was hit, so the
			// press starts panning from this position.
			if(scroll_modifier && m_mode == Mode.None)
			{
				m_mode = Mode.Scrolling;
				m_last_scroll_pos = mouse_position;
			}		
		}
		else if(m_target_node_index >= 0)
		{
			SplineLoop spline = m_track.spline.spline(m_target_loop);
			if(Input.GetKeyDown(KeyCode.I))
			{
				Debug.Log("insert");
				spline.insert_point_after(m_target_node_index);
				update_track();
			}
			else if(Input.GetKeyDown(KeyCode.Backspace))
			{
				Debug.Log("delete");
				spline.delete_point(m_target_node_index);
				// The index is cleared after deletion because it no longer names a valid node.
				m_target_node_index = -1;
				update_track();
			}
		}
		else if(m_target_obstacle >= 0)
		{
			if(Input.GetKeyDown(KeyCode.Backspace))
			{
				Debug.Log("delete");
				m_track.delete_obstacle(m_target_obstacle);
				m_target_obstacle = -1;
			}
		}
		
		// Called every frame after any edit above, with the camera used for its view.
		m_track.update(view_camera);
	}
	
	
	// -------------------------------------------------------------------------
	void OnGUI()
	{
		Vector3 mouse_position = Input.mousePosition;
		mouse_position.z = 0.0f;
	
		if(m_track != null)
		{
			// Centre nodes are always drawn; edge nodes are hidden together with the boundaries
			// toggle, which also makes them unclickable in check_nodes_click.
			for(int i=0;i<m_track.spline.spline(TrackSpline.Loop.Center).node_count;++i)
			{
				draw_icon(get_node_screen_pos(TrackSpline.Loop.Center, i), node_point_texture);
			}
			if(!m_hide_edges)
			{
				for(int i=0;i<m_track.spline.spline(TrackSpline.Loop.Left).node_count;++i)
				{
					draw_icon(get_node_screen_pos(TrackSpline.Loop.Left, i), node_point_texture);
				}
				for(int i=0;i<m_track.spline.spline(TrackSpline.Loop.Right).node_count;++i)
				{
					draw_icon(get_node_screen_pos(TrackSpline.Loop.Right, i), node_point_texture);
				}
			}
			for(int i=0;i<m_track.obstacle_count;++i)
			{
				draw_icon(get_obstacle_screen_pos(i), obstacle_texture(m_track.obstacle(i).type));
			}
		}
		
		m_width_string = GUI.TextField(
			new Rect(560.0f, 10.0f, 150.0f, 50.0f), 
			m_width_string);
		
		m_height_string = GUI.TextField(
			new Rect(720.0f, 10.0f, 150.0f, 50.0f), 
			m_height_string);
		
		// Property controls show only while no drag or placement is in progress, and only for the
		// current selection, with a node taking precedence over an obstacle.
		if(m_mode == Mode.None)
		{
			if(m_target_node_index >= 0)
			{
				SplineLoop spline = m_track.spline.spline(m_target_loop);
				SplineLoop.NodeProperties prop = spline.node_properties(m_target_node_index);
				SplineLoop.NodeProperties new_prop = prop;
				
				bool no_obs 	 = (prop.flags & (uint)TrackSpline.NodeFlags.NoObstacles) != 0u;
				bool hard_edge = (prop.flags & (uint)TrackSpline.NodeFlags.HardEdge) != 0u;
				
				no_obs = GUI.Toggle(new Rect(900, 10, 64, 64), no_obs, "no obs");
				hard_edge = GUI.Toggle(new Rect(1000, 10, 64, 64), hard_edge, "hard edge");
				
				// The flags are rebuilt from zero, so the written value holds only the two toggle
				// bits.
				new_prop.flags = 0u;
				
				if(no_obs) new_prop.flags |= (uint)TrackSpline.NodeFlags.NoObstacles;
				if(hard_edge) new_prop.flags |= (uint)TrackSpline.NodeFlags.HardEdge;
				
				new_prop.bias = GUI.HorizontalSlider(new Rect(900, 128, 256, 64), prop.bias, -1.0f, 1.0f);
				new_prop.tension = GUI.HorizontalSlider(new Rect(900, 128 + 60, 256, 64), prop.tension, -1.0f, 1.0f);
				
				// Width is only editable on the left and right loops, within 0 to 100.
				if(m_target_loop != TrackSpline.Loop.Center)
				{
					new_prop.width = GUI.HorizontalSlider(new Rect(900, 128 + 140, 256, 64), prop.width, 0.0f, 100.0f);
				}
				
				
				// Writing and refreshing only when a value changed avoids rebuilding the view on
				// every OnGUI call.
				if(new_prop.bias != prop.bias || new_prop.tension != prop.tension || new_prop.width != prop.width || new_prop.flags != prop.flags)
				{
					m_track.spline.spline(m_target_loop).set_node_properties(m_target_node_index, new_prop);
					update_track();
				}
			}
			else if(m_target_obstacle >= 0)
			{
				Track.Obstacle obs = m_track.obstacle(m_target_obstacle);
				// The obstacle size slider ranges from 1 to 6.25, and the value is written back on
				// every OnGUI call.
				obs.size = GUI.HorizontalSlider(new Rect(900, 128, 256, 64), obs.size, 1.0f, 6.25f);
				m_track.update_obstacle(m_target_obstacle, obs);
			}
		}
		
		// Each palette button arms placement of its type with m_target_obstacle at -1, so Update
		// creates a new obstacle on the next press instead of dragging one.
		if(m_mode == Mode.None && GUI.Button(new Rect(10,10+500,120,50), "Water"))
		{
			m_mode = Mode.PlacingObstacle;
			m_obstacle_type = track.ObstacleManager.ObstacleType.Water;
			m_target_obstacle = -1;
		}
		
		if(m_mode == Mode.None && GUI.Button(new Rect(10,70+500,120,50), "Mud"))
		{
			m_mode = Mode.PlacingObstacle;
			m_obstacle_type = track.ObstacleManager.ObstacleType.Mud;
			m_target_obstacle = -1;
		}
		
		if(m_mode == Mode.None && GUI.Button(new Rect(10,130+500,120,50), "Gravel"))
		{
			m_mode = Mode.PlacingObstacle;
			m_obstacle_type = track.ObstacleManager.ObstacleType.Gravel;
			m_target_obstacle = -1;
		}
		
		if(m_mode == Mode.None && GUI.Button(new Rect(10,190+500,120,50), "Oil"))
		{
			m_mode = Mode.PlacingObstacle;
			m_obstacle_type = track.ObstacleManager.ObstacleType.Oil;
			m_target_obstacle = -1;
		}
		
		// -----------------
		
		if(m_mode == Mode.None && GUI.Button(new Rect(150,10+500,120,50), "Barrel"))
		{
			Debug.Log("ramp button");
			m_mode = Mode.PlacingObstacle;
			m_obstacle_type = track.ObstacleManager.ObstacleType.Barrel;
			m_target_obstacle = -1;
		}
		
		if(m_mode == Mode.None && GUI.Button(new Rect(150,70+500,120,50), "SpeedBoost"))
		{
			m_mode = Mode.PlacingObstacle;
			m_obstacle_type = track.ObstacleManager.ObstacleType.SpeedBoost;
			m_target_obstacle = -1;
		}
		
		if(m_mode == Mode.None && GUI.Button(new Rect(150,130+500,120,50), "Ramp"))
		{
			m_mode = Mode.PlacingObstacle;
			m_obstacle_type = track.ObstacleManager.ObstacleType.Ramp;
			m_target_obstacle = -1;
		}
		
		// Shown only while the centre loop is the current target, which is also the starting value
		// before any node is clicked.
		if(m_track != null && m_target_loop == TrackSpline.Loop.Center && GUI.Button(new Rect(10,320+500,120,50), "Regen Boundaries"))
		{
			m_track.spline.regen_boundaries();
			update_track();
		}
		
		// ----------------
		
		if(m_track != null && GUI.Button(new Rect(400,10,150,50), "Set Size"))
		{
			Vector2 set_size = new Vector2();
			// The size changes only if both fields parse as floats; otherwise the old size is
			// kept.
			if(float.TryParse(m_width_string, out set_size.x) && float.TryParse(m_height_string, out set_size.y))
				m_track.size = set_size/pixels_per_meter;
		}
		
		m_track_name = GUI.TextField(
			new Rect(200, 10, 150, 50), 
			m_track_name);
			
		if(GUI.Button(new Rect(10,10,150,50), "New"))
		{
			new_track();
		}
		
		if(GUI.Button(new Rect(10,10+60,150,50), "Load"))
		{
			load_track();
		}
		
		if(m_track != null && GUI.Button(new Rect(10,10+120,150,50), "Save"))
		{
			save_track();
		}
		
		if(GUI.Button(new Rect(10,10+280,150,50), "Zoom In"))
		{
			view_camera.orthographicSize = 25;
		}
		
		if(GUI.Button(new Rect(10,10+340,150,50), "Zoom Normal"))
		{
			view_camera.orthographicSize = 50;
		}
		
		if(GUI.Button(new Rect(10,10+400,150,50), "Zoom Out"))
		{
			view_camera.orthographicSize = 200;
		}
		
		m_hide_edges = GUI.Toggle(new Rect(10, 10 + 460, 128, 64), m_hide_edges, "hide boundaries");
		track_spline_view.edges_are_visible = !m_hide_edges;
	}
	
	// -------------------------------------------------------------------------
	void update_track()
	{
		track_spline_view.refresh(m_track);
	}

	// -------------------------------------------------------------------------
	void save_track()
	{
		string sa_path = Application.streamingAssetsPath;
		string tracks_path = Path.Combine(sa_path, "tracks");
		// The file is named after the track name field, so Save and Load with the same name use
		// the same file under tracks; FileMode.Create overwrites an existing file.
		string path = Path.Combine(tracks_path, m_track_name + ".track");
		using(BinaryWriter w = new BinaryWriter(File.Open(path, FileMode.Create)))
		{
			m_track.save(w);
		}
		Debug.Log("saved...");
	}
	
	// -------------------------------------------------------------------------
	void load_track()
	{
		string sa_path = Application.streamingAssetsPath;
		string tracks_path = Path.Combine(sa_path, "tracks");
		string path = Path.Combine(tracks_path, m_track_name + ".track");
		// FileMode.Open throws if the file does not exist, and m_track then keeps its previous
		// value.
		using(BinaryReader r = new BinaryReader(File.Open(path, FileMode.Open)))
		{
			m_track = new Track(m_track_name, r, true);
			update_track();
			// Selections and the mode are reset because their indices refer to the previous track.
			m_mode = Mode.None;
			m_target_node_index = -1;
			m_target_obstacle = -1;
			// The size fields are refilled in editor units, for example a size of 20 is shown as
			// 800.
			m_width_string = string.Empty + (m_track.size.x*pixels_per_meter);
			m_height_string = string.Empty + (m_track.size.y*pixels_per_meter);
		}
	}
	
	// -------------------------------------------------------------------------
	void new_track()
	{
		// Reset in the same way as after loading so that no stale index points into the new track.
		m_track = new Track(m_track_name);
		update_track();
		m_mode = Mode.None;
		m_target_node_index = -1;
		m_target_obstacle = -1;
		m_width_string = string.Empty + (m_track.size.x*pixels_per_meter);
		m_height_string = string.Empty + (m_track.size.y*pixels_per_meter);
	}

	// -------------------------------------------------------------------------
	SplineLoop.Sample node_sample(TrackSpline.Loop l, int node_ind)
	{
		return m_track.spline.spline(l).sample(m_track.spline.spline(l).dist_at_node(node_ind));
	}	
	
	// -------------------------------------------------------------------------
	Vector3 get_node_screen_pos(TrackSpline.Loop l, int node_ind)
	{
		Vector3 p = view_camera.WorldToScreenPoint(
			m_track.spline.spline(l).node_properties(node_ind).position);
		// Zeroing z makes Vector3.Distance against the mouse position, whose z is also zero, a
		// pure screen-plane distance in pixels.
		p.z = 0.0f;
		return p;
	}
	
	// -------------------------------------------------------------------------
	Vector3 get_obstacle_screen_pos(int ind)
	{
		Vector3 p = view_camera.WorldToScreenPoint(
			m_track.obstacle(ind).position);
		p.z = 0.0f;
		return p;
	}
	
	// -------------------------------------------------------------------------
	void draw_icon(Vector3 pt, Texture2D texture)
	{
		// Screen points have their origin at the bottom left while GUI rectangles start at the top
		// left, so y is flipped against the camera's pixel height.
		pt.y = view_camera.pixelHeight - pt.y;
		Rect r = Util.rect_from_point(pt, -node_size, node_size, -node_size, node_size);
		GUI.DrawTexture(r, texture);
	}
	
	// -------------------------------------------------------------------------
	bool check_nodes_click(TrackSpline.Loop l, Vector3 mouse_position)
	{
		// Hidden boundary loops cannot be picked, matching the icons that OnGUI leaves undrawn.
		if(m_hide_edges)
		{
			if(l == TrackSpline.Loop.Left || l == TrackSpline.Loop.Right)
				return false;
		}
		
		bool found = false;
		SplineLoop spline = m_track.spline.spline(l);
		for(int i=0;i<spline.node_count;++i)
		{
			Vector3 screen_pos = get_node_screen_pos(l, i);
			// A hit is any node within node_size pixels; with node_size 10, a click 9 pixels away
			// from a node selects it, and the lowest such index wins.
			if(Vector3.Distance(screen_pos, mouse_position) < node_size)
			{
				// Selection and drag offset are set as a side effect, so a successful check also
				// changes the current selection.
				m_target_node_index = i;
				m_target_loop = l;
				m_node_drag_offset = mouse_position - screen_pos;
				found = true;
				break;
			}
		}
		return found;
	}
	
	// -------------------------------------------------------------------------
	Texture2D obstacle_texture(track.ObstacleManager.ObstacleType type)
	{
		Texture2D tex = null;
		
		switch(type)
		{
		case track.ObstacleManager.ObstacleType.Water: 
			tex = obs_water_texture;
			break;
			
		case track.ObstacleManager.ObstacleType.Mud: 
			tex = obs_mud_texture;
			break;
			
		case track.ObstacleManager.ObstacleType.Gravel: 
			tex = obs_gravel_texture;
			break;
			
		case track.ObstacleManager.ObstacleType.Barrel: 
			tex = obs_barrel_texture;
			break;
			
		case track.ObstacleManager.ObstacleType.Ramp: 
			tex = obs_ramp_texture;
			break;
			
		case track.ObstacleManager.ObstacleType.Oil: 
			tex = obs_oil_texture;
			break;
			
		case track.ObstacleManager.ObstacleType.SpeedBoost: 
			tex = obs_speedboost_texture;
			break;
			
		// Any type without a case logs a warning and falls back to the oil texture, so an icon is
		// still drawn.
		default:
			Debug.LogWarning("not obstacle texture for " + type);
			tex = obs_oil_texture;
			break;
		}
		return tex;
	}
} // class TrackEditor
