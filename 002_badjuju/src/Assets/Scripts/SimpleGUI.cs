/*
 * Builds a screen-anchored GUI out of atlas sprites and text meshes, lays it out again every
 * frame, and turns mouse, touch and Escape input into button callbacks. Callers first set the page
 * and anchors, then add icons, buttons, text and backgrounds, each of which records those current
 * settings and returns its index in the element list. The per-frame `update` recomputes every
 * visible element's rectangle from the camera's world-space view, scaled between the element and
 * screen size classes, and pushes it into the `Sprites` batch or the text mesh. It then routes
 * input to focused buttons, hold buttons, Escape-bound buttons and an optional whole-page click
 * callback.
 */
using UnityEngine;
using System.Collections.Generic;

namespace eltero
{
	/// <summary>
	/// Positions are in world units from the GUI camera, with y growing upward, so "Min" means left
	/// or bottom.
	/// </summary>
	public class SimpleGUI
	{
		/// <summary>
		/// Receives the button's index in the button list, not its element id; page clicks pass -1.
		/// </summary>
		public delegate void ButtonCallback( int button );
		
		/// <summary>
		/// Size classes ordered from smallest to largest; their integer values are used as powers
		/// of two when converting between them.
		/// </summary>
		public enum ScreenScale
		{
			Half_SD, SD, HD, HD4
		}
		public enum Anchor
		{
			LowerLeft, LowerCenter, LowerRight,
			MiddleLeft, MiddleCenter, MiddleRight,
			UpperLeft, UpperCenter, UpperRight,
			UpLeft = UpperLeft, UpCenter = UpperCenter, UpRight = UpperRight, Middle = MiddleCenter
		}
		/// <summary>
		/// Min is the left or bottom edge, Max the right or top edge.
		/// </summary>
		enum Alignment
		{
			Min, Middle, Max
		}
		/// <summary>
		/// Per-axis alignment, used both for where an element sits relative to its own rect and for
		/// which screen edge it is offset from.
		/// </summary>
		struct AlignmentVector
		{
			public Alignment x, y;
			public AlignmentVector( AlignmentVector vec )             { x = vec.x; y = vec.y; }
			public AlignmentVector( Alignment xin, Alignment yin ) { x = xin;   y = yin;   }
			/// <summary>
			/// Maps each anchor to a column (x) and row (y); Lower rows are Min on y because y
			/// grows upward.
			/// </summary>
			public AlignmentVector(Anchor anchor)
			{
				x = Alignment.Min;
				y = Alignment.Min;
				switch(anchor)
				{
				case Anchor.LowerLeft:   x = Alignment.Min;    y = Alignment.Min; break;
				case Anchor.LowerCenter: x = Alignment.Middle; y = Alignment.Min; break;
				case Anchor.LowerRight:  x = Alignment.Max;    y = Alignment.Min; break;
					
				case Anchor.MiddleLeft:   x = Alignment.Min;    y = Alignment.Middle; break;
				case Anchor.MiddleCenter: x = Alignment.Middle; y = Alignment.Middle; break;
				case Anchor.MiddleRight:  x = Alignment.Max;    y = Alignment.Middle; break;

				case Anchor.UpperLeft:   x = Alignment.Min;    y = Alignment.Max; break;
				case Anchor.UpperCenter: x = Alignment.Middle; y = Alignment.Max; break;
				case Anchor.UpperRight:  x = Alignment.Max;    y = Alignment.Max; break;
                default:                 x = Alignment.Min;    y = Alignment.Min; break;
				}
			}
		}
		/// <summary>
		/// Rectangle whose origin is its bottom-left corner.
		/// </summary>
		struct ElementRect
		{
			public float x, y;
			public float width, height;

			public ElementRect( ElementRect rhs )           { x = rhs.x; y = rhs.y;      width = rhs.width; height = rhs.height; }
			public ElementRect( float xin, float yin, float widthin, float heightin ) { x = xin;   y = yin;        width = widthin;   height = heightin;   }
			
			/// <summary>
			/// A zero-sized rect, such as one from an element whose calc_size returns zero, is not
			/// valid.
			/// </summary>
			public bool valid { get { return width > 0.0f && height > 0.0f; } }
			
			/// <summary>
			/// Setting top or right moves the rect and keeps its size, e.g. height 10 with top set
			/// to 50 gives y 40.
			/// </summary>
			public float bottom { get { return y; } set { y = value; } }
			public float top    { get { return y + height; } set { y = value - height; } }
			public float left   { get { return x; } set { x = value; } }
			public float right  { get { return x + width; } set { x = value - width; } }
			
			/// <summary>
			/// Setting the center likewise moves the rect without resizing it.
			/// </summary>
			public Vector2 center
			{
				get { return new Vector2( x + width/2.0f, y + height/2.0f ); }
				set
				{
					x = value.x - ( width  / 2.0f );
					y = value.y - ( height / 2.0f );
				}
			}
			/// <summary>
			/// Left and bottom edges are inclusive, right and top exclusive, so two touching rects
			/// never both contain a point on their shared edge.
			/// </summary>
			public bool contains( Vector2 p )
			{
				return p.x >= left && p.y >= bottom && p.x < right && p.y < top;
			}
		}
		/// <summary>
		/// Base for everything the layout pass positions; subclasses supply the natural size and
		/// apply the computed rect.
		/// </summary>
		class Element
		{
			public AlignmentVector alignment;        // alignment of the element relative to its own rect
			public AlignmentVector screen_alignment; // alignment within the screen
			/// <summary>
			/// Offset from the screen anchor, already floored and multiplied by the layout scale
			/// factor when the element was created.
			/// </summary>
			public Vector2 base_position;
			/// <summary>
			/// Compared with the page passed to show_page to decide visibility.
			/// </summary>
			public int page_id;
			
			public bool expand_to_screen_edge_vertically;
			public bool expand_to_screen_edge_horizontally;
			
			public Element( AlignmentVector alignment_in, AlignmentVector screen_alignment_in, Vector2 base_position_in, int page_id_in )
			{
				alignment = alignment_in;
				screen_alignment = screen_alignment_in;
				base_position = base_position_in;
				page_id = page_id_in;
			}
			/// <summary>
			/// Size before the per-screen scalar is applied; update_layout multiplies it to get the
			/// on-screen rect.
			/// </summary>
			public virtual Vector2 calc_size() { return Vector2.zero; }
			public virtual void update( ElementRect rect, float z_offset ) {}
			public virtual bool visible { get; set; }
		}
		/// <summary>
		/// Drives one entry in the shared Sprites batch, referenced by sprite_id, reading its
		/// state, changing it and writing it back with modify.
		/// </summary>
		class Sprite : Element
		{
			private const float pulse_hack_const = 8.16814f;
			
			protected Sprites simple_sprites;
			protected Sprites.AtlasSprite atlas_sprite;
			protected int sprite_id;

			/// <summary>
			/// Seconds of pulsing left; pulsing runs while it is zero or above and Time.deltaTime
			/// counts it down.
			/// </summary>
			private float pulse_hack_time;
			
			/// <summary>
			/// The frame argument is an offset from the atlas sprite's first frame.
			/// </summary>
			public Sprite( string sprite, int frame, Sprites simple_sprites_in, AlignmentVector alignment_in, AlignmentVector screen_alignment_in, Vector2 base_position_in, int page_id_in ) : base( alignment_in, screen_alignment_in, base_position_in, page_id_in )
			{
				simple_sprites = simple_sprites_in;
				atlas_sprite = simple_sprites.atlas_sprites( sprite );
				
				Sprites.State state = new Sprites.State();
				
				state.position         = new Vector3( 0.0f, 0.0f, 0.0f );
				state.atlas_frame      = atlas_sprite.atlas_frame_beg + frame;
				state.size             = 1.0f;
				state.color            = Color.white;
				sprite_id = simple_sprites.add( state );
			}
			
			/// <summary>
			/// Natural size is the pixel size of the currently selected atlas frame.
			/// </summary>
			public override Vector2 calc_size()
			{
				Sprites.State        state = simple_sprites.states(sprite_id);
				Sprites.AtlasFrame   frame = simple_sprites.atlas_frames( state.atlas_frame );
				
				return new Vector2( frame.width, frame.height );
			}
			/// <summary>
			/// The sprite is centered on the rect, and z_offset becomes its depth.
			/// </summary>
			public override void update( ElementRect rect, float z_offset )
			{
				Sprites.State      state = simple_sprites.states(sprite_id);
				Sprites.AtlasFrame frame = simple_sprites.atlas_frames( state.atlas_frame );
				state.position = new Vector3( rect.center.x, rect.center.y, z_offset );
				
				// While pulsing, one uniform size follows the rect's width and oscillates by up to
				// 5 percent; afterwards x and y are scaled separately so the sprite fills the rect
				// exactly, which matters once an element is stretched to the screen edges.
				if( pulse_hack_time >= 0 )
				{
					state.size = rect.width / frame.width * ( ( 1.0f + Mathf.Sin( pulse_hack_time * pulse_hack_const ) * 0.05f ) );
					pulse_hack_time -= Time.deltaTime;
				}
				else
				{
					state.size2.x = rect.width  / frame.width;
					state.size2.y = rect.height / frame.height;
				}
				
				simple_sprites.modify( sprite_id, state );
			}
			/// <summary>
			/// Visibility lives in the batch's hidden flag, and modify is only called when the
			/// value changes.
			/// </summary>
			public override bool visible
			{
				get { return ! simple_sprites.states(sprite_id).hidden; }
				set
				{
					Sprites.State state = simple_sprites.states(sprite_id);
					
					if( state.hidden != ! value )
					{
						state.hidden = ! value;
						simple_sprites.modify( sprite_id, state );
					}
				}
			}
			
			/// <summary>
			/// Frames outside 0..atlas_frame_count-1 fall back to the first frame, so with a
			/// two-frame sprite the disabled frame 2 shows frame 0.
			/// </summary>
			public void set_sprite_frame( int frame )
			{
				Sprites.State state = simple_sprites.states(sprite_id);
				
				if( frame < atlas_sprite.atlas_frame_count && frame >= 0 )
				{
					state.atlas_frame = atlas_sprite.atlas_frame_beg + frame;
				}
				else
				{
					state.atlas_frame = atlas_sprite.atlas_frame_beg;
				}
				
				simple_sprites.modify( sprite_id, state );
			}
			
			public void set_sprite_color( Color color )
			{
				Sprites.State state = simple_sprites.states(sprite_id);
				
				state.color = color;
				
				simple_sprites.modify( sprite_id, state );
			}
			
			/// <summary>
			/// Setting true starts a pulse of fixed length; setting false sets the time to zero,
			/// which is still inside the pulsing range.
			/// </summary>
			public bool pulse_hack { set { pulse_hack_time = value ? 4.6153846f : 0.0f; } }
		}
		/// <summary>
		/// Sprite that can be hit-tested against the rect it was last laid out in; frame 0 is idle,
		/// 1 pressed, 2 disabled.
		/// </summary>
		class Button : Sprite
		{
			public bool hold;
			public bool tie_to_back_button;
			/// <summary>
			/// Only refreshed by update, and update_layout skips hidden elements, so a hidden
			/// button keeps its last rect; enabled also checks visibility, which keeps it out of
			/// hit tests.
			/// </summary>
			protected ElementRect screen_rect;
			
			protected ButtonCallback callback;
			
			public Button( ButtonCallback callback_in, string sprite, int frame, bool hold_in, bool tie_to_back_button, Sprites simple_sprites_in, AlignmentVector alignment_in, AlignmentVector screen_alignment_in, Vector2 base_position_in, int page_id_in ) : base( sprite, frame, simple_sprites_in, alignment_in, screen_alignment_in, base_position_in, page_id_in )
			{
				is_enabled             = true;
				hold                   = hold_in;
				this.tie_to_back_button                    = tie_to_back_button;
				callback               = callback_in;
			}
			public override void update( ElementRect rect, float z_offset )
			{
				base.update( rect, z_offset );
				
				screen_rect = rect;
			}
			public bool contains( Vector2 p ) { return screen_rect.contains( p ); }
			
			/// <summary>
			/// Does nothing when the button was created without a callback.
			/// </summary>
			public void call_callback( int button_id )
			{
				if( callback != null )
				{
					callback( button_id );
				}
			}
			
			/// <summary>
			/// Reports false for a hidden button even after it was enabled.
			/// </summary>
			public bool enabled
			{
				get              { return is_enabled && visible; }
				set { is_enabled  = value;                       }
			}
			
			private bool is_enabled;
		}
		/// <summary>
		/// Full-screen sprite sized from the camera's view width, always centered on the screen.
		/// </summary>
		class Background : Sprite
		{
			public Background( Camera camera_in, string sprite, int frame, bool tinyin, Sprites simple_sprites_in, AlignmentVector alignment_in, AlignmentVector screen_alignment_in, Vector2 base_position_in, int page_id_in ) : base( sprite, frame, simple_sprites_in, alignment_in, screen_alignment_in, base_position_in, page_id_in )
			{ camera = camera_in;
				tiny = tinyin;
			}
			/// <summary>
			/// Scales the frame so its width matches the screen width and keeps the aspect ratio,
			/// then rounds up, e.g. a 4x2 frame on a 100-unit-wide view gives 100x50.
			/// </summary>
			public override Vector2 calc_size()
			{
				Vector2 size = base.calc_size();
				
				Vector2 bottom_left = camera.ViewportToWorldPoint( new Vector3( 0.0f, 0.0f, 0.0f ) );
				Vector2 top_right   = camera.ViewportToWorldPoint( new Vector3( 1.0f, 1.0f, 0.0f ) );
				Vector2 screen_size = top_right - bottom_left;
								
				// With tiny set, the result is also multiplied by the frame's own width, e.g. 4x2
				// becomes 400x200.
				float size_scale = tiny ? size.x : 1.0f;
				
				// update_layout still multiplies this by the screen scalar, so it only equals the
				// screen width when that scalar is 1.
				size = size * ( screen_size.x / size.x ) * size_scale;
				size = new Vector3( Mathf.Ceil( size.x ), Mathf.Ceil( size.y ) );
				
				return size;
			}
			
			private Camera camera;
			private bool tiny;
		}
		/// <summary>
		/// Owns its own GameObject with a TextMesh; its renderer is separate from the Sprites
		/// batch, which is why visibility is set per text.
		/// </summary>
		class Text : Element
		{
			public Text( string text, Font font, int font_size, Color color, int max_width, AlignmentVector alignment_in, AlignmentVector screen_alignment_in, Vector2 base_position_in, int page_id_in ) : base( alignment_in, screen_alignment_in, base_position_in, page_id_in )
			{
				this.max_width = max_width;
				
				// Each text creates a new GameObject at the origin.
				obj = new GameObject("SimpleGUI text");
				obj.transform.position = Vector3.zero;
				// Same layer number that the constructor assigns to the sprite batch.
				obj.layer = 8;
				
				text_mesh = obj.AddComponent<TextMesh>();
				text_mesh.alignment  = TextAlignment.Left;
				text_mesh.anchor     = TextAnchor.LowerLeft;
				text_mesh.color      = color;
				text_mesh.text       = text;
				text_mesh.font       = font;
				text_mesh.fontSize   = font_size;
				// 10 is the base character size; a too-wide string is shrunk by lowering it
				// proportionally.
				text_mesh.characterSize = 10;
				
				mesh_renderer = obj.GetComponent<MeshRenderer>();
				mesh_renderer.material = font.material;
				
				m_cur_scale = 1.0f;
			}
			
			/// <summary>
			/// Floors the rendered bounds and divides out the current scale, so the result is the
			/// unscaled size the layout pass expects.
			/// </summary>
			public override Vector2 calc_size()
			{
				Vector2 size = mesh_renderer.bounds.size;
				size = new Vector2( Mathf.Floor( size.x ), Mathf.Floor( size.y ) );
				return size / m_cur_scale;
			}
			/// <summary>
			/// Position is offset by half a unit, and depth is always 0, so z_offset has no effect
			/// on text.
			/// </summary>
			public override void update( ElementRect rect, float z_offset )
			{
				obj.transform.position = new Vector3( rect.x+0.5f, rect.y+0.5f, 0.0f );
				
				// Measuring and scaling only happen on the first layout after creation or after
				// the string changes, because the text setter clears original_size.
				if( original_size == Vector2.zero )
				{
					original_size = calc_size();
					// E.g. a measured width of 400 with max_width 200 sets the character size to
					// 5.
					if( max_width > 0.0f && original_size.x > max_width )
					{
						text_mesh.characterSize = ( max_width / original_size.x ) * 10;
					}
					// The scale maps the measured width to the laid-out width, e.g. width 300 for
					// a measured 200 gives scale 1.5.
					m_cur_scale = rect.width / original_size.x;
					obj.transform.localScale = new Vector3( m_cur_scale, m_cur_scale, m_cur_scale );
				}
			}
			
			public override bool visible
			{
				get { return mesh_renderer.enabled; }
				set { mesh_renderer.enabled = value; }
			}
			
			/// <summary>
			/// Assigning the same string does nothing, so it costs no re-measure.
			/// </summary>
			public string text
			{
				get
				{
					return text_mesh.text;
				}
				set
				{
					if( value != text_mesh.text )
					{
					text_mesh.text = value;
					// Resets the size and clears the measurement so the next update measures the
					// new string.
					text_mesh.characterSize = 10;
					original_size = Vector2.zero;
					}
				}
			}
			
			private float max_width;
			
			private GameObject obj;
			private TextMesh text_mesh;
			private MeshRenderer mesh_renderer;
			
			float m_cur_scale;
			Vector2 original_size;
		}
		/// <summary>
		/// layout_scale is the size class that positions passed to the builders are written in;
		/// element_scale is the class the sprite and font art was made for.
		/// </summary>
		public SimpleGUI( Sprites sprites, Camera gui_camera, ScreenScale layout_scale, ScreenScale element_scale )
		{
			m_sprites   = sprites;
			m_camera    = gui_camera;
			m_elements  = new List<Element>();
			m_buttons   = new List<Button>();
			m_texts     = new List<Text>();
			
			m_element_scale    = element_scale;
			m_disabled         = false;
			m_dirty            = true;
			// E.g. element HD and layout SD give factor 2, so a position written as 10 is stored
			// as 20.
			m_layout_scale_factor = calc_screen_scalar_inv( element_scale, layout_scale );
			m_layout_alignment        = new AlignmentVector( Anchor.LowerLeft );
			m_layout_screen_alignment = new AlignmentVector( Anchor.LowerLeft );
			
			// Puts the sprite batch on the same layer as the text objects.
			sprites.layer = 8;
		}
		/// <summary>
		/// Defaults both classes to HD, giving a layout factor of 1.
		/// </summary>
		public SimpleGUI( Sprites sprites, Camera gui_camera ) : this( sprites, gui_camera, ScreenScale.HD, ScreenScale.HD ) {}

		/// <summary>
		/// Anchor and page setters only affect elements added afterwards; existing elements keep
		/// the values they captured.
		/// </summary>
		public void screen_anchor( Anchor anchor )                  { m_layout_screen_alignment = new AlignmentVector(    anchor    );  }
		public void element_anchor( Anchor anchor )                 { m_layout_alignment        = new AlignmentVector(    anchor    );  }
		public void anchors( Anchor screen, Anchor element )        { m_layout_screen_alignment = new AlignmentVector(    screen    ); 
			                                                                                                                 m_layout_alignment = new AlignmentVector(    element    ); }
		public void anchors( Anchor anchor )                        { m_layout_screen_alignment = new AlignmentVector(    anchor    );
			                                                          m_layout_alignment = new AlignmentVector(    anchor    ); }
		/// <summary>
		/// Stays in effect for every following builder call until changed.
		/// </summary>
		public void page( int page_id )                                             { m_layout_page_id          = page_id;                                                               }
		/// <summary>
		/// Each builder returns the element's index in m_elements, which is the id every set_*
		/// method expects.
		/// </summary>
		public int  icon( Vector2 position, string atlas_sprite, int frame = 0 )                                 
	                                                                                                   { var element = new Sprite(    atlas_sprite, frame, m_sprites, m_layout_alignment, m_layout_screen_alignment, calc_base_position(position), m_layout_page_id );
			                                                                                                m_elements.Add( element ); 
			                                                                                                return m_elements.Count-1; }
		/// <summary>
		/// Buttons are also added to m_buttons, whose order defines the index passed to their
		/// callbacks.
		/// </summary>
		public int  button( Vector2 position, string atlas_sprite, ButtonCallback callback, bool hold = false, bool tie_to_back_button = false )
	                                                                                                   { var element = new Button(    callback, atlas_sprite, 0, hold, tie_to_back_button, m_sprites, m_layout_alignment, m_layout_screen_alignment, calc_base_position(position), m_layout_page_id ); 
																										m_elements.Add( element ); m_buttons.Add(element);
																									    return m_elements.Count-1; }
        /// <summary>
        /// max_width of 0 or less turns off the width limit.
        /// </summary>
        public int  text( Vector2 position, string str, Font font, int font_size, Color color, int max_width = 0 )
	                                                                                        { var element = new  Text(    str, font, font_size, color, max_width, m_layout_alignment, m_layout_screen_alignment, calc_base_position(position), m_layout_page_id ); 
						                                                                        m_elements.Add( element ); m_texts.Add(element); return m_elements.Count-1;                                           }
		/// <summary>
		/// Ignores the current anchors and position and always centers on the screen, but takes the
		/// current page.
		/// </summary>
		public int  background( string atlas_sprite, bool tiny = false, int frame = 0 )  
	                                                                                                   { var element = new Background( m_camera, atlas_sprite, frame, tiny, m_sprites, new AlignmentVector( Anchor.MiddleCenter ), new AlignmentVector( Anchor.MiddleCenter ), calc_base_position(Vector2.zero), m_layout_page_id );
			                                                                                                m_elements.Add( element );
			                                                                                                return m_elements.Count-1; }
		public AudioClip button_click_sound { set { m_button_click_sound = value; } }
        public bool enabled { get { return ! m_disabled; } set { m_disabled         = ! value; } }
        
		/// <summary>
		/// Turning off the sprite batch does not hide text meshes, so each text is switched
		/// separately, and only on an actual change.
		/// </summary>
		public bool visible
		{
			get { return m_sprites.visible; }
			set
			{
				if( value != m_sprites.visible )
				{
					// dirty hack around textmeshes ...
					foreach(var text in m_texts)
					{
						text.visible = value;
					}
					
					m_sprites.visible = value;
				}
			}
		}
		/// <summary>
		/// Hides every element not on this page and resets the page-click state, giving the
		/// optional click callback a fresh 6-second auto-close countdown.
		/// </summary>
		public void show_page( int page_id, ButtonCallback on_click = null, bool tie_to_back_button = false )
		{
			foreach( var element in m_elements )
			{
				element.visible = page_id == element.page_id;
			}
			m_shown_page_id = page_id;
			
			m_page_clicked_callback    = on_click;
			m_page_clicked_button_down = false;
			m_page_click_auto_close_time = 6.0f;
			m_page_click_tie_to_back_button = tie_to_back_button;
		}
		/// <summary>
		/// Until show_page is called the shown page is null and turning this on shows every
		/// element; afterwards it shows only that page's elements.
		/// </summary>
		public bool soft_visible
		{
			get { return ! m_soft_hidden; }
			set
			{
				if( ! value != m_soft_hidden )
				{
					foreach( var element in m_elements )
					{
						element.visible = value && ( m_shown_page_id == null || element.page_id == m_shown_page_id );
					}
					m_soft_hidden = ! value;
				}
			}
		}
		/// <summary>
		/// Layout runs whenever the GUI is visible, so element rects track the camera each frame;
		/// input only runs when it is also enabled and the Showing flag is clear.
		/// </summary>
		public void update( float delta_time )
		{
			if( visible )
			{
				update_layout();
				
				m_dirty = false;
				
				if( enabled && ! ChartBoost.Showing )
				{
					// Mouse and touch positions are turned into world points so they can be
					// compared with element rects.
					Vector2 mouse = m_camera.ScreenToWorldPoint( Input.mousePosition );
				
					// On press, the first non-hold enabled button under the pointer gets focus and
					// shows its pressed frame; any earlier focus is reset first.
					if( Input.GetMouseButtonDown(0) )
					{
						if( m_focus_button != null )
						{
							m_focus_button.set_sprite_frame(0);
							m_focus_button = null;
						}
						foreach( var button in m_buttons )
						{
							if( ! button.hold && button.enabled && button.contains( mouse ) )
							{
								m_focus_button = button;
								m_focus_button.set_sprite_frame(1);
								break;
							}
						}
					}
					else if( Input.GetMouseButtonUp(0) )
					{
						// The click only counts if the release is still inside the focused button;
						// either way focus is cleared.
						if( m_focus_button != null )
						{
							m_focus_button.set_sprite_frame(0);
							if( m_focus_button.contains( mouse ) )
							{
								if( m_button_click_sound != null )
								{
									float oldTs = Time.timeScale;
									
									Time.timeScale = 1.0f;
									bool muted = UserData.GetBoolean( "Muted" );
									
									if( ! muted )
									{
										AudioSource.PlayClipAtPoint( m_button_click_sound, Vector3.zero );
									}
									
									Time.timeScale = oldTs;
								}
								
								// The mute flag is read while timeScale is forced to 1 and then
								// restored, and the sound plays before the callback runs.
								m_focus_button.call_callback( m_buttons.IndexOf( m_focus_button ) );
							}
							m_focus_button = null;
						}
					}
					else if( m_focus_button != null )
					{
						// While dragging, the pressed frame follows whether the pointer is over
						// the button.
						m_focus_button.set_sprite_frame( m_focus_button.contains( mouse ) ? 1 : 0 );
					}
					
						// Hold buttons go back to frame 0 every frame and are lit again below only
						// while a touch stays on them, so they react to touches but not the mouse.
						foreach( var button in m_buttons )
						{
							if( button.hold && button.enabled )
							{
								button.set_sprite_frame(0);
							}
						}
					
					if( Input.touches.Length > 0 )
					{
						foreach( var button in m_buttons )
						{
							if( button.hold && button.enabled )
							{
								foreach( var touch in Input.touches )
								{
									Vector2 touch_point = m_camera.ScreenToWorldPoint(touch.position);
									
									if( button.contains( touch_point ) )
									{
										// A touch that has just ended or been cancelled does not
										// count.
										if( touch.phase == TouchPhase.Began
										 || touch.phase == TouchPhase.Moved
										 || touch.phase == TouchPhase.Stationary )
										{
											button.set_sprite_frame(1);
											// The callback fires every frame the touch is held,
											// and the inner break limits it to once per button per
											// frame even with several touches.
											button.call_callback( m_buttons.IndexOf( button ) );
											break;
										}
									}
								}
							}
						}
					}
					
					// Escape fires every enabled non-hold button tied to the back button, not only
					// the first, and is ignored while a button has focus.
					if( Input.GetKeyUp(KeyCode.Escape) && m_focus_button == null )
					{
						foreach( var button in m_buttons )
						{
							if( ! button.hold && button.enabled && button.tie_to_back_button )
							{
								if( m_button_click_sound != null )
								{
									float oldTs = Time.timeScale;
									
									Time.timeScale = 1.0f;
									bool muted = UserData.GetBoolean( "Muted" );
									
									if( ! muted )
									{
										AudioSource.PlayClipAtPoint( m_button_click_sound, Vector3.zero );
									}
									
									Time.timeScale = oldTs;
								}
							
								button.call_callback( m_buttons.IndexOf( button ) );
							}
						}
					}
					
					// Page clicks wait until no button has focus, so a button click never also
					// counts as a page click.
					if( m_page_clicked_callback != null && m_focus_button == null )
					{
						bool call_callback = false;
						bool timed_pop     = false;
						
						// The branches are exclusive and checked in this order: Escape when bound,
						// then press, then a release after a press, then the timeout.
						if( m_page_click_tie_to_back_button && Input.GetKeyUp(KeyCode.Escape) )
						{
							call_callback = true;
						}
						else if( Input.GetMouseButtonDown(0) )
						{
							m_page_clicked_button_down = true;
						}
						else if( m_page_clicked_button_down && Input.GetMouseButtonUp(0) )
						{
							call_callback = true;
						}
						else if( m_page_click_auto_close_time <= 0.0f )
						{
							// A timeout triggers the callback without the click sound.
							call_callback = true;
							timed_pop = true;
						}
						
						if( call_callback )
						{
							if( ! timed_pop && m_button_click_sound != null )
							{
								float oldTs = Time.timeScale;
								
								Time.timeScale = 1.0f;
								bool muted = UserData.GetBoolean( "Muted" );
								
								if( ! muted )
								{
									AudioSource.PlayClipAtPoint( m_button_click_sound, Vector3.zero );
								}
								
								Time.timeScale = oldTs;
							}
							
							// -1 tells the callback the page itself was clicked, not a button.
							m_page_clicked_callback(-1);
						}
					}
					// Counts down only on frames where input handling runs.
					m_page_click_auto_close_time -= delta_time;
				}
			}
		}
		/// <summary>
		/// id is the index returned by a builder; an out-of-range id throws from the list indexer.
		/// </summary>
		public void set_visible( int id, bool visible )
		{
			m_elements[id].visible = visible;
		}
		/// <summary>
		/// The cast check logs an error for non-sprite ids instead of throwing.
		/// </summary>
		public void set_sprite_frame( int id, int sprite_frame )
		{
			Element element = m_elements[id];
			
			var sprite = element as Sprite;
			if( sprite != null )
			{
				sprite.set_sprite_frame( sprite_frame );
			}
			else
			{
				Debug.LogError("this id is not a sprite element: " + id );
			}
		}
		public void set_sprite_color( int id, Color color )
		{
			Element element = m_elements[id];
			
			var sprite = element as Sprite;
			if( sprite != null )
			{
				sprite.set_sprite_color( color );
			}
			else
			{
				Debug.LogError("this id is not a sprite element: " + id );
			}
		}
		
		public void set_sprite_pulse_hack( int id )
		{
			Element element = m_elements[id];
			
			var sprite = element as Sprite;
			if( sprite != null )
			{
				sprite.pulse_hack = true;
			}
			else
			{
				Debug.LogError("this id is not a sprite element: " + id );
			}
		}
		
		public void set_text_string( int id, string str )
		{
			Element element = m_elements[id];
			
			var text = element as Text;
			if( text != null )
			{
				text.text = str;
			}
			else
			{
				Debug.LogError("this id is not a text element: " + id );
			}
		}
		/// <summary>
		/// Disabled buttons show frame 2; if the sprite has fewer frames the clamp in Sprite shows
		/// frame 0.
		/// </summary>
		public void set_button_enabled( int id, bool enabled )
		{
			Element element = m_elements[id];
			
			var button = element as Button;
			if( button != null )
			{
				button.enabled = enabled;
				set_sprite_frame(id,enabled ? 0 : 2);
			}
			else
			{
				Debug.LogError("this id is not a button element: " + id );
			}
		}
		/// <summary>
		/// Stretching is applied after alignment in update_layout and replaces the position and
		/// size on that axis.
		/// </summary>
		public void expand_element_to_screen_edge( int id, bool horizontally, bool vertically )
		{
			Element element = m_elements[id];
			
			element.expand_to_screen_edge_horizontally = horizontally;
			element.expand_to_screen_edge_vertically = vertically;
		}
		/// <summary>
		/// Thresholds, e.g. 640 gives Half_SD, 1000 gives SD, 1440 gives HD and 4096 gives HD4.
		/// </summary>
		public static ScreenScale calc_screen_scale( float screen_width )
		{
			if( screen_width <= 640.0f )
			{
				return ScreenScale.Half_SD;
			}
			else if( screen_width < 1440.0f )
			{
				return ScreenScale.SD;
			}
			else if( screen_width < 4096.0f )
			{
				return ScreenScale.HD;
			}
			else
			{
				return ScreenScale.HD4;
			}
		}
		
		/// <summary>
		/// Floors each coordinate before scaling, e.g. (10.7, 3.2) with factor 2 gives (20, 6).
		/// </summary>
		private Vector2 calc_base_position( Vector2 position ) { return new Vector2( Mathf.Floor(position.x)*m_layout_scale_factor, Mathf.Floor(position.y)*m_layout_scale_factor ); }
		/// <summary>
		/// Returns 2 to the power of (actual - base), e.g. base HD and actual SD give 0.5, base SD
		/// and actual HD give 2.
		/// </summary>
		private static float calc_screen_scalar_inv( ScreenScale base_scale, ScreenScale actual_scale )
		{
			float scale = 1.0f;
			int  difference = (int)base_scale - (int)actual_scale;
			if( difference < 0 ) scale = Mathf.Pow( 2.0f, -difference ); else scale = Mathf.Pow( 0.5f, difference );
			return scale;
		}
		/// <summary>
		/// Recomputes every visible element's rect from the camera each call, so elements follow
		/// resolution and camera changes.
		/// </summary>
		void update_layout()
		{
			Vector2 bottom_left = m_camera.ViewportToWorldPoint( new Vector3( 0.0f, 0.0f, 0.0f ) );
			Vector2 top_right   = m_camera.ViewportToWorldPoint( new Vector3( 1.0f, 1.0f, 0.0f ) );
			
			// Screen bounds in world units, read from the viewport corners.
			ElementRect screen_rect = new ElementRect( bottom_left.x, bottom_left.y, (top_right.x-bottom_left.x), (top_right.y-bottom_left.y) );
			
			// Choosing the class from world width relies on those units matching the scale of the
			// atlas art.
			float cur_screen_scalar = calc_screen_scalar_inv( m_element_scale, calc_screen_scale( screen_rect.width ) );
			
			// Depth falls by one per laid-out element, so earlier elements get a larger z than
			// later ones.
			float z_offset = m_elements.Count + 1;
			foreach( var element in m_elements )
			{
				// Hidden elements are skipped and keep their last position.
				if( ! element.visible )
				{
					continue;
				}
				
				Vector2 size = element.calc_size();
				// The rect starts at the origin and is then moved so its anchor point, per the
				// element's own alignment, sits at zero.
				ElementRect element_rect = new ElementRect( 0.0f, 0.0f, size.x * cur_screen_scalar, size.y * cur_screen_scalar );
				
				AlignmentVector alignment = element.alignment;
				switch( alignment.x )
				{
				case Alignment.Middle: element_rect.x  = -( element_rect.width / 2.0f ); break;
				case Alignment.Max:    element_rect.x  = -element_rect.width;            break;
				}
				switch( alignment.y )
				{
				case Alignment.Middle: element_rect.y  = -( element_rect.height / 2.0f ); break;
				case Alignment.Max:    element_rect.y  = -element_rect.height;            break;
				}
				
				// Positive offsets move inward from a Min or Max screen edge and right/up from the
				// center.
				AlignmentVector screen_alignment = element.screen_alignment;
				Vector2 position = element.base_position * cur_screen_scalar;
				switch( screen_alignment.x )
				{
				case Alignment.Min:    element_rect.x  = screen_rect.left              + element_rect.x + position.x; break;
				case Alignment.Middle: element_rect.x  = screen_rect.center.x          + position.x     + element_rect.x; break;
				// E.g. screen right 100, offset 10, width 20 with Max element alignment gives x
				// 70, so the right edge sits at 90.
				case Alignment.Max:    element_rect.x  = screen_rect.right  - position.x + element_rect.x;                    break;
				}
				switch( screen_alignment.y )
				{
				case Alignment.Min:    element_rect.y  = screen_rect.bottom               + element_rect.y + position.y; break;
				case Alignment.Middle: element_rect.y  = screen_rect.center.y             + position.y     + element_rect.y; break;
				case Alignment.Max:    element_rect.y  = screen_rect.top    - position.y + element_rect.y;                    break;
				}
				
				if( element.expand_to_screen_edge_horizontally )
				{
					element_rect.x  = screen_rect.x;
					element_rect.width = screen_rect.width;
				}
				
				if( element.expand_to_screen_edge_vertically )
				{
					element_rect.y  = screen_rect.y;
					element_rect.height = screen_rect.height;
				}
				
				// The element turns the rect into a sprite or text placement.
				element.update( element_rect, z_offset );
				
				--z_offset;
			}
		}

		private Sprites m_sprites;
		private Camera  m_camera;
		
		/// <summary>
		/// Indexed by the ids the builders return; entries are never removed, so ids stay valid.
		/// </summary>
		private List<Element> m_elements;
		/// <summary>
		/// Subset of m_elements in creation order; the callback index refers to this list.
		/// </summary>
		private List<Button>  m_buttons;
		private List<Text>    m_texts;
		
		private AudioClip m_button_click_sound;
		private ScreenScale m_element_scale;
		private bool m_soft_hidden;
		private bool m_disabled;
		private bool m_dirty;
		
		/// <summary>
		/// Button pressed by the mouse and not yet released; null when none.
		/// </summary>
		private Button m_focus_button;

		private ButtonCallback m_page_clicked_callback;
		private bool           m_page_clicked_button_down;
		/// <summary>
		/// Seconds left before the page callback fires on its own; show_page sets it to 6.
		/// </summary>
		private float          m_page_click_auto_close_time;
		private bool           m_page_click_tie_to_back_button;
		
		/// <summary>
		/// Multiplies stored positions to convert from the layout size class to the element size
		/// class.
		/// </summary>
		private float m_layout_scale_factor;
		private AlignmentVector m_layout_alignment;
		private AlignmentVector m_layout_screen_alignment;
		private int m_layout_page_id;
		/// <summary>
		/// Null until show_page is first called, which soft_visible treats as showing all pages.
		/// </summary>
		private int? m_shown_page_id;
	}
}
