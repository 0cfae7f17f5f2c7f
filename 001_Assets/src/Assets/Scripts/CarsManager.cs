/*
 * Creates one car body per car id, builds a shared sprite atlas with an optional extra ghost slot,
 * and attaches per-car effect objects; index 0 is always the player. InitCarsManager must run
 * first, because every other method reads the arrays it fills, and arrange_cars_at_starting_line
 * builds the cached track samples that GetCachedSample and GetCachedDist read. Each fixed_update
 * advances car physics, then AI tuning, mud transfer, replay and stats. UpdateAI reads m_stats
 * before update_stats rewrites it, so it works from the previous step's distances. Each update
 * then copies car state into sprites, tire tracks, particles and the player's steering arrow.
 */
using UnityEngine;
using eltero;

/// CarsManager class deals with initialization and physics updates of all car instances.
public class CarsManager : MonoBehaviour
{
	/// <summary>
	/// Per-car race figures written by update_stats; placement is 1-based and num_laps is the whole
	/// part of the car's total_track_dist.
	/// </summary>
	public struct Stats
	{
		/// <summary>
		/// Distance in spline length units, computed as total_track_dist times the spline length.
		/// </summary>
		public float total_dist;
		public float lap_dist;
		/// <summary>
		/// Grows only while the car still has laps left, so it stops at the moment the car
		/// finishes.
		/// </summary>
		public float track_time;
		public int num_laps;
		public int placement;
	}

    public GameObject carBodyPrefab;
    public GameObject[] carProperty;
    public PhysicsMaterial2D car_physics_material;
	public Material car_material;
    public Material[] tire_track_materials;
    public GameObject splash_prefab;
    public GameObject mud_splash_prefab;
    public GameObject mud_spray_prefab;
    public GameObject firey_tracks_prefab;
    public GameObject sand_spray_prefab;
    public GameObject speed_boost_prefab;
    public GameObject steering_arrow_prefab;
    public GameObject sparks_prefab;
	
	GameManager m_gameMgr;
	Car[] m_models;
	/// <summary>
	/// Sized to the car count, so it holds no entry for the ghost.
	/// </summary>
	Stats[] m_stats;
	CarResourceManager.Properties[] m_resource_props;
	/// <summary>
	/// Holds one sprite per car, plus one more after the last car when a ghost id was given.
	/// </summary>
	eltero.Sprites m_sprites;
    track.CarTireTracksManager m_tire_tracks;
    /// <summary>
    /// Set only while the replay manager is in playback mode.
    /// </summary>
    Car.State m_replay_car_state; // for visual replay
    ParticleSystem[] m_car_splashes;
    ParticleSystem[] m_car_mud_splashes;
    ParticleSystem[] m_car_mud_sprays;
    FireyTracks[] m_car_firey_tracks;
    ParticleSystem[] m_car_sand_sprays;
    GameObject[] m_car_speed_boost;
    GameObject m_car_steering_arrow;
    GameObject m_car_sparks;
    bool m_allCarsFinished;
    /// <summary>
    /// Countdown in seconds, so the oil-skid reward fires at most once per second.
    /// </summary>
    float m_oilSkidDelay;
    
	public float jumpRampAngle = 8f;
	public float jumpRampBoost = 30f;
	public float jumpLandDamp = 0.75f;
	public float jumpCamHeight = 10f;
	public float speedBoost = 2f;
	public float speedBoostTime = 2f;
	public float lookAheadDist = 35f;
	public float followTrackForce = 2f;
	public float steerAssistForce = 2f;
	public float edgeCollisionPad = 0.1f;
	public float edgeForceHard = 100f;
	public float edgeForceSoft = 20f;
	public float edgeSoftDrag = 2f;
	public float[] turnDampBySpeed;
	public float turnSpeedMinLen = 2f;
	public float turnSpeedMaxLen = 6f;
	public float turnSpeedByLength = 4f;
	
	public LineGraph lineGraph;
    public bool debugDrawTrack;
    
    //ai properties
    public float maxOpponentLead = 20f;
    public float opponentExtraDrag = 2f;
    public float opponentExtraPower = 2f;
    
    /// <summary>
    /// Player's total_track_dist at the last reverse-lap check; it moves only when the distance has
    /// changed by more than one lap.
    /// </summary>
    private float player_last_lap_dist = 0.0f;
    
    //AI curtesy
    float curtesyPlayerCarDist = 17f;
    float curtesyAiFrontCarMinDist = 10f;
    bool useAiCarStaggerCurtesy = true;
    bool useAiCarLaneChangeCurtesy = true;

    
    public GameObject sparks_effect
    {
        get
        {
            return m_car_sparks;
        }
    }
    
	/// <summary>
	/// Reads the live state of the car at this index; index 0 is the player.
	/// </summary>
	public Car.State car_state( int index ){ return m_models[index].state; }

    public Car.State replay_car_state
    {
        get
        {
            return m_replay_car_state;
        }
    }

    /// <summary>
    /// Stats is a struct, so callers receive a copy and cannot change the stored figures.
    /// </summary>
    public Stats car_stats( int index ){ return m_stats[index]; }
    
    /// <summary>
    /// Returns the internal array itself, so element changes made by callers affect this manager.
    /// </summary>
    public Car[] car_models()
    {
        return m_models;
    }
    
    /// <summary>
    /// True only when total_laps is above zero and every car had reached it at the last
    /// update_stats.
    /// </summary>
    public bool AllCarsFinished
    {
    	get
    	{
    		return m_allCarsFinished;
    	}
    }
    
    /// <summary>
    /// Requires a GameObject named "main" carrying a GameManager, and at least one car id, since
    /// the steering arrow is parented to car 0.
    /// </summary>
    public void InitCarsManager( string[] car_ids, string ghost_car_id, float[] upgrades,
        bool useAiCarStaggerCurtesy, bool useAiCarLaneChangeCurtesy )
	{
		m_gameMgr = GameObject.Find( "main" ).GetComponent<GameManager>();
        
		// initialize cars
		m_models = new Car[car_ids.Length]; // first is player
		m_resource_props = new CarResourceManager.Properties[car_ids.Length];

		for ( int car_ind = 0;  car_ind < car_ids.Length;  ++car_ind )
		{
			m_resource_props[car_ind] = CarResourceManager.properties( car_ids[car_ind] );
			// The remapped vehicle class selects which carProperty prefab to instantiate.
			int index = (int)TrackUtil.RemapCarClass(m_resource_props[car_ind].vehicle_class);
            GameObject carPropertyGo = Instantiate(carProperty[index]) as GameObject;
            GameObject carBody = Instantiate(carBodyPrefab) as GameObject;            
            
            carBody.name = car_ids[car_ind];
			m_models[car_ind] = carBody.GetComponent<Car>();
               
            // The property component is assigned before Init is called on the car.
            m_models[car_ind].m_Properties = carPropertyGo.GetComponent<CarProperty>();
            
			m_models[car_ind].Init( car_ind, m_resource_props[car_ind], upgrades );
			carPropertyGo.transform.parent = m_models[car_ind].transform;
		}

		// Must follow the loop, because sprite sizes read m_resource_props and m_models.Length.
		setup_car_sprites( car_ids, car_material, ghost_car_id );
		m_stats = new Stats[m_models.Length];
        
        // The parameters share the field names, so this. is needed to store them.
        this.useAiCarStaggerCurtesy = useAiCarStaggerCurtesy;
        this.useAiCarLaneChangeCurtesy = useAiCarLaneChangeCurtesy;

        // Gets one tire track slot per car.
        m_tire_tracks = new track.CarTireTracksManager( tire_track_materials, car_ids.Length );
        m_car_splashes = create_car_particles( splash_prefab, car_ids.Length );
        m_car_mud_splashes = create_car_particles( mud_splash_prefab, car_ids.Length );
        m_car_mud_sprays = create_car_particles( mud_spray_prefab, car_ids.Length );
        // Created for every car, but update moves and enables only car 0's.
        m_car_firey_tracks = create_car_firey_tracks( firey_tracks_prefab, car_ids );
        m_car_sand_sprays = create_car_particles( sand_spray_prefab, car_ids.Length );
        m_car_speed_boost = create_car_effect_objects( speed_boost_prefab, car_ids.Length );
        
        m_car_steering_arrow = (GameObject)Instantiate( steering_arrow_prefab );
        m_car_steering_arrow.transform.parent = m_models[0].transform;
        // Scales the arrow with screen height against a 768-pixel reference, e.g. a 1536-pixel
        // screen doubles its size.
        m_car_steering_arrow.transform.localScale *= Screen.height / 768f;
        m_car_steering_arrow.SetActive( true );
        
        m_car_sparks = (GameObject)Instantiate( sparks_prefab );
        m_car_sparks.SetActive( true );
	}
	
	/// <summary>
	/// Fills the cached track samples first, then lines the cars up abreast across the track near
	/// its start, all facing forward.
	/// </summary>
	public void arrange_cars_at_starting_line( Track track )
	{
        InitCachedSamples(track);
        
		// The spline is sampled by distance, as InitCachedSamples also shows, so this point lies
		// 0.1 units along the track.
		var sample = track.spline.sample( 0.1f );
		Vector3 pos = sample.position + -sample.right*track.spline.default_track_width;  
		float cushion = 1f;
		for ( int i = 0;  i < m_models.Length;  ++i )
		{
			// The step happens before placement, so car 0 already sits one step in from the left
			// offset; e.g. width 2 and track width 10 put car 0 at -7 and the next car at -4 along
			// right.
			pos += sample.right * ( m_models[i].Width + cushion );
            m_models[i].place_car( track, pos, sample.forward );
		}
		
        if(debugDrawTrack && lineGraph != null)
        {
            lineGraph.DrawTrack(track);
        }
	}
	
	/// <summary>
	/// Pushes each car's latest physics state into its sprite, tire tracks and particle effects,
	/// then draws the ghost when a replay is playing back.
	/// </summary>
	public void update( track.ReplayManager replay_manager, float delta_time )
	{
		// update sprites, particles and sound
		for ( int car_ind = 0;  car_ind < m_models.Length;  ++car_ind )
		{
			Car.State s = m_models[car_ind].state;

			eltero.Sprites.State ss = m_sprites.states( car_ind );
			ss.position.x = s.position.x;
			ss.position.y = s.position.y;
			ss.direction = s.direction;
            Color brown = new Color( 136f / 255f, 73f / 255f, 50f / 255f );
            // In ff challenge mode, opponents blend from near black instead of white.
            Color brighter = track.Config.is_ff_challenge_mode && car_ind != 0 ?
                new Color( 0.1f, 0.1f, 0.1f, 1f ) : Color.white;
            // A mud_sprayed_ratio of 0 keeps the base color and 1 gives full brown.
            ss.color = Color.Lerp( brighter, brown, s.mud_sprayed_ratio );
            if ( s.jump_altitude > 0f )
            {
                float cameraToCarDist = s.jumpCamHeight;
                // The sprite grows as the car rises toward the camera, e.g. height 10 and altitude
                // 2 give 10 / 6 ≈ 1.67; Max keeps the divisor positive.
                float scale = cameraToCarDist / Mathf.Max(( cameraToCarDist - s.jump_altitude * 2f ), float.Epsilon);
                ss.size = scale * calc_car_sprite_size( car_ind );
            }
            else
            {
                ss.size = calc_car_sprite_size(car_ind);
            }
			m_sprites.modify( car_ind, ss );

            // tire tracks and boost effect
            Vector3 front_left_wheel = s.position + s.direction * m_resource_props[car_ind].front_wheel_offset;
            Vector3 rear_left_wheel = s.position + s.direction * m_resource_props[car_ind].rear_wheel_offset;
            // The car direction rotated a quarter turn clockwise in the XY plane, which gives its
            // right side.
            Vector3 right = new Vector3( s.direction.y, -s.direction.x );
            // The right wheel is taken from the centre point before the next line shifts that same
            // point to the left wheel, so the two lines must stay in this order.
            Vector3 front_right_wheel = front_left_wheel + right * m_resource_props[car_ind].front_wheel_lateral_offset;
            front_left_wheel -= right * m_resource_props[car_ind].front_wheel_lateral_offset;
            Vector3 rear_right_wheel = rear_left_wheel + right * m_resource_props[car_ind].rear_wheel_lateral_offset;
            rear_left_wheel -= right * m_resource_props[car_ind].rear_wheel_lateral_offset;
			
			// skid amount is above 0 when torque/turn conflict enough
			bool adequate_speed = s.velocity.magnitude > 1f;
            bool skidding = adequate_speed && s.skid_amount > 0.02f && !s.in_water;
            bool boosting = s.is_boosting;
            // Oil tracks (type 1) take precedence over skid tracks (type 0), and skid tracks are
            // not drawn while boosting.
            if ( s.oil_on_tires > 0f )
            {
                m_tire_tracks.car_tire_tracks( car_ind, 1, front_right_wheel, front_left_wheel, rear_right_wheel, rear_left_wheel );
            }
            else if ( skidding && !boosting )
            {
                m_tire_tracks.car_tire_tracks( car_ind, 0, front_right_wheel, front_left_wheel, rear_right_wheel, rear_left_wheel );
            }
            
            // Tire sound and the oil reward apply to the player only.
            if ( car_ind == 0 )
            {
                m_models[car_ind].UpdateTireSound( skidding );
                
                m_oilSkidDelay -= delta_time;
                // The delay is reset to 1 after each reward, so repeated oil skids pay out at most
                // once per second.
                if ( skidding && s.in_oil && m_oilSkidDelay < 0f )
                {
    				RewardsLogic.car_in_oil_and_skidding();
                    m_oilSkidDelay = 1f;
                }
            }

            // update water splash
            m_car_splashes[car_ind].transform.position = new Vector3( s.position.x, s.position.y, 5f );
            // Emits only while the car is in water and moving faster than 1.
            m_car_splashes[car_ind].enableEmission = adequate_speed && s.in_water;
            
            bool is_mud = s.velocity.magnitude > 10f && s.in_mud;
            // The mud splash sits 3 units ahead of the car and needs a speed above 10.
            m_car_mud_splashes[car_ind].transform.position = new Vector3( s.position.x, s.position.y, 5f ) + s.direction * 3f;
            m_car_mud_splashes[car_ind].enableEmission = is_mud;
            
            bool mud_spray = s.wheel_torque > 0.1f && s.in_mud;
            m_car_mud_sprays[car_ind].transform.position = new Vector3( s.position.x, s.position.y, 5f );
            // Points the spray backward from the car, with -z as the up vector.
            m_car_mud_sprays[car_ind].transform.rotation = Quaternion.LookRotation( -s.direction, new Vector3( 0f, 0f, -1f ) );
            m_car_mud_sprays[car_ind].enableEmission = mud_spray;
            
            // Sand sprays when the wheels drive while the car is on a soft edge.
            bool sand_spray = s.wheel_torque > 0.1f && s.softEdgeFactor > 0.1f;
            
            m_car_sand_sprays[car_ind].transform.position = new Vector3( s.position.x, s.position.y, 5f );
            m_car_sand_sprays[car_ind].transform.rotation = Quaternion.LookRotation( -s.direction, new Vector3( 0f, 0f, -1f ) );
            m_car_sand_sprays[car_ind].enableEmission = sand_spray;
            
            // Boost flames, boost effect and steering arrow are shown for the player only.
            if ( car_ind == 0 )
            {
                // The flames sit at the midpoint of the rear axle.
                Vector3 rear_pos = (rear_left_wheel + rear_right_wheel) / 2f;
                m_car_firey_tracks[car_ind].gameObject.transform.position = new Vector3( rear_pos.x, rear_pos.y, 5f ); 
                m_car_firey_tracks[car_ind].gameObject.transform.rotation = Quaternion.LookRotation( s.direction, new Vector3( 0f, 0f, -1f ) );
                m_car_firey_tracks[car_ind].enabled = boosting;
                m_car_speed_boost[car_ind].transform.position = new Vector3( s.position.x, s.position.y, 5f ); 
                m_car_speed_boost[car_ind].transform.rotation = Quaternion.LookRotation( s.direction, new Vector3( 0f, 0f, -1f ) );
                // The boost object shows only while the car is both boosting and applying torque.
                m_car_speed_boost[car_ind].SetActive( boosting && s.wheel_torque > 0.1f );

                // show steering arrow
                Vector3 line_normal = new Vector3( s.direction.y, -s.direction.x, 0f );
                // Vector3.Angle has no sign, so the side of line_normal (the car's right) sets it:
                // steering toward the right turns the arrow negatively about the forward axis, and
                // the angle is capped at 60 degrees each way.
                float arrow_dir_mult = Vector3.Dot( line_normal, s.steering_direction ) > 0f ? -1f : 1f;
                float arrow_angle = Mathf.Clamp( arrow_dir_mult * Vector3.Angle( s.steering_direction, s.direction ), -60f, 60f );
                m_car_steering_arrow.transform.localRotation = Quaternion.AngleAxis( arrow_angle, Vector3.forward );
            }
		}
		
		// display a ghost if playing back a recording
		if ( replay_manager != null && replay_manager.mode == track.ReplayManager.Mode.Playback )
		{
			Car.State s = m_replay_car_state;
			
			// Uses the extra sprite slot after the last car, which exists only when a ghost id was
			// passed to InitCarsManager.
			int car_ind = m_models.Length;
			eltero.Sprites.State ss = m_sprites.states( car_ind );
			ss.position.x = s.position.x;
			ss.position.y = s.position.y;
			ss.direction = s.direction;
			// Draws the ghost half transparent.
			ss.color = new Color( 1f, 1f, 1f, 0.5f );
            if ( s.jump_altitude > 0f )
            {
                float cameraToCarDist = s.jumpCamHeight;
                float scale = cameraToCarDist / Mathf.Max(( cameraToCarDist - s.jump_altitude * 2f ), float.Epsilon);
                // The ghost's size comes from the properties of the car id stored in the replay
                // info.
                ss.size  = scale * calc_car_sprite_size_with_props( CarResourceManager.properties( replay_manager.info.car_id ), car_ind );
            }
            else
            {
                ss.size = calc_car_sprite_size_with_props( CarResourceManager.properties( replay_manager.info.car_id ), car_ind );
            }
			m_sprites.modify( car_ind, ss );
		}
		
        // Tire tracks advance once per frame, after all cars have added their points.
        m_tire_tracks.update( delta_time );
	}
	
	/// <summary>
	/// Runs one physics step: car updates, AI tuning, mud transfer, replay recording or playback,
	/// then stats.
	/// </summary>
	public void fixed_update( Track track, track.ReplayManager replay_manager, Car.ControlsInput player_input, float delta_time )
	{
		// update physics and basic controls
        for ( int car_ind = 0;  car_ind < m_models.Length;  ++car_ind )
        {
            // Each car receives the same player_input.
            m_models[car_ind].update( track, player_input, delta_time );
        }
		
		// Uses m_stats from the previous step, because update_stats runs at the end of this
		// method.
		UpdateAI( track, delta_time );

		// update mud state for all cars
        for ( int car_ind = 0;  car_ind < m_models.Length;  ++car_ind )
        {
            Car.State state = m_models[car_ind].state;
            
            // Mud washes off at 1 per second in water and 0.05 elsewhere, so a fully muddy car
            // clears in 1 s in water and in 20 s on land.
            float clean_speed = state.in_water ? 1f : 0.05f;
            state.mud_sprayed_ratio = Mathf.Clamp01( state.mud_sprayed_ratio - delta_time * clean_speed );
            
            for ( int j = 0;  j < m_models.Length;  ++j )
            {
                if ( car_ind == j ) continue; // skip self
                
                Car.State state_other = m_models[j].state;
                // Another car sprays mud when its wheels drive with torque above 1 in mud and it
                // is within 40 units.
                bool is_mud_spray = state_other.wheel_torque > 1f && state_other.in_mud;
                float dist_other = Vector3.Distance( state_other.position, state.position );
                if ( is_mud_spray && dist_other <= 40f )
                {
                    Vector3 dir_other = -state_other.direction;
                    // dir_self points from the spraying car to this car, and dir_other is the
                    // sprayer's rear, so the dot product measures how directly this car sits
                    // behind it.
                    Vector3 dir_self = (state.position - state_other.position).normalized;
                    float cosDiff = Vector3.Dot( dir_other, dir_self );
                    if ( cosDiff >= 0.25f ) // angle between vectors <= 75 deg
                    {
                        const float mud_sprayed_speed = 2.1f; // time to cover 100% in seconds is 1 / mud_sprayed_speed
                        // Each sprayer adds its own amount, so two sprayers at once give +4.2 per
                        // second before the cleaning already applied.
                        state.mud_sprayed_ratio = Mathf.Clamp01( state.mud_sprayed_ratio + delta_time * mud_sprayed_speed );
                    }
                }
            }

            m_models[car_ind].state = state;
        }
        
        // update replay manager
		if ( replay_manager != null )
		{
			// Recording stores only the player's state, while playback yields the ghost state used
			// by update and update_stats.
			if ( replay_manager.mode == global::track.ReplayManager.Mode.Recording )
			{
				replay_manager.fixed_update_for_recording( m_models[0].state, delta_time );
			}
			else if ( replay_manager.mode == global::track.ReplayManager.Mode.Playback )
			{
				m_replay_car_state = replay_manager.fixed_update_for_playback( delta_time );
			}
		}
		
		// update other general car stats like placement and status
		update_stats( replay_manager, track, delta_time );
    }

    /// <summary>
    /// Forwards the pause flag to every car.
    /// </summary>
    public void on_pause( bool paused )
    {
        for ( int i = 0; i < m_models.Length; ++i )
        {
            m_models[i].on_pause( paused );
        }
    }

    public void hide_steering_arrow( bool hide )
    {
        // The arrow exists only after InitCarsManager has run.
        if ( m_car_steering_arrow != null )
        {
            m_car_steering_arrow.renderer.enabled = !hide;
        }
    }
    
    
    
    /// <summary>
    /// Adjusts each opponent's drag, power and lateral rail from track distances measured against
    /// the player and the other opponents.
    /// </summary>
    void UpdateAI(Track track, float dt)
	{
		// Increase opponent power based on how far ahead they are of the player
		float playerDist = m_stats[0].total_dist;
		for (int i = 1; i < m_models.Length; ++i)
		{
			float dist = m_stats[i].total_dist;
			float lead = dist - playerDist;
			// lead is opponent distance minus player distance; with maxOpponentLead 20, drag is 0
			// up to lead 20, then ramps to opponentExtraDrag at lead 40 (lead 30 gives half).
			m_models[i].ExtraDrag = Mathf.Lerp(0f, opponentExtraDrag, Mathf.Clamp01((lead - maxOpponentLead) / maxOpponentLead));
			// Mirrors the drag ramp for opponents behind: power is 1 until they trail by 20,
			// reaching opponentExtraPower at 40 behind.
			m_models[i].ExtraPower = Mathf.Lerp(1f, opponentExtraPower, Mathf.Clamp01((-lead - maxOpponentLead) / maxOpponentLead));
		}
       
		// Extra AI smarts - tends to brake when behind player (discourage ramming)
		if (useAiCarStaggerCurtesy)
		{
			for (int i = 1; i < m_models.Length; ++i)
			{
				float dist = m_stats[i].total_dist;

				// Opponents in their first 20 units of the race are left alone.
				if (dist > 20)
				{
				
					// C# % keeps the sign of the left operand, so an opponent behind the player
					// gives a negative value and fails the test below.
					float distToPlayer = (dist - playerDist) % track.spline.length;
					// Picks an opponent whose distance exceeds the player's by less than
					// curtesyPlayerCarDist.
					if (distToPlayer > 0f && distToPlayer < curtesyPlayerCarDist)
					{
						// Found an AI car close behind the player
						float minFrontCarDist = 0f;
						for (int j = 1; j < m_models.Length; ++j)
						{
							if (j != i)
							{
								float dist2 = m_stats[j].total_dist;
								float distToFront = (dist2 - dist) % track.spline.length;
								if (distToFront > 0)
								{
									// A value of 0 means no car ahead has been found yet;
									// otherwise the nearest opponent ahead is kept.
									minFrontCarDist = minFrontCarDist > 0 ? Mathf.Min(minFrontCarDist, distToFront) : distToFront;
								}
							}
						}
						
						if (minFrontCarDist > 0 && minFrontCarDist < curtesyAiFrontCarMinDist)
						{
							// some other AI is close in front, brake a bit extra
							float drag = opponentExtraDrag * 0.5f;
							// Raises drag to at least half of opponentExtraDrag without lowering a
							// larger rubber-band value.
							m_models[i].ExtraDrag = Mathf.Max(drag, m_models[i].ExtraDrag);
						}
					}
				}
			}
		}
		
		// Stagger AI cars to either side of the track by default to make overtaking possible and less sandwich like
		if (true)
		{
			for (int i = 1; i < m_models.Length; ++i)
			{
				float dist = m_stats[i].total_dist;

				// Each opponent first returns to the centre rail, then gets an offset if any other
				// car, the player included, is within 6 units of it.
				m_models[i].RailDist = 0f;

				for (int j = 0; j < m_models.Length; ++j)
				{
					if (j != i)
					{
						float dist2 = m_stats[j].total_dist;

						if (Mathf.Abs(dist - dist2) < 6)
						{
							// The offset depends only on the index: opponent 1 gets -4, 2 gets 0,
							// 3 gets 4 and 4 gets 8.
							m_models[i].RailDist = -8f + i * 4;
						}
					}
				}
			}
		}
		
		// Adjust rails car to make it less possible to overtake on the same lane
		if (useAiCarLaneChangeCurtesy)
		{
			Vector3 pMe = m_models[0].state.position - m_models[0].state.track_position;
			// Signed lateral offset of the player from the track centre point: negative when on
			// the opposite side to track_right.
			float lateralPlayerDist = Vector3.Dot( pMe, m_models[0].state.track_right ) < 0f ? -pMe.magnitude : pMe.magnitude;

			for (int i = 1; i < m_models.Length; ++i)
			{
				float dist = m_stats[i].total_dist;

				if (dist > 20)
				{
				
					float distToPlayer = (dist - playerDist) % track.spline.length;
					// Covers opponents within curtesyPlayerCarDist ahead of or behind the player,
					// and overrides the stagger rail set above.
					if (distToPlayer > -curtesyPlayerCarDist &&  distToPlayer < curtesyPlayerCarDist)
					{
						// Found an AI car close beside the player
						Vector3 pOpponent = m_models[i].state.position - m_models[i].state.track_position;
						float lateralOppDist = Vector3.Dot( pOpponent, m_models[i].state.track_right ) < 0f ? -pOpponent.magnitude : pOpponent.magnitude;
						
						// Moves the opponent's rail 6 units further toward the side it already
						// holds relative to the player; equal offsets keep the earlier rail.
						if (lateralOppDist > lateralPlayerDist)
						{
							m_models[i].RailDist = 6f;
                            // When both cars are on the same side of the centre, extra drag is
                            // cleared, undoing rubber-band and courtesy braking.
                            if (lateralOppDist < 0f == lateralPlayerDist < 0f)
                            {
							    m_models[i].ExtraDrag = 0;
                            }
						}
						else if (lateralOppDist < lateralPlayerDist)
						{
							m_models[i].RailDist = -6f;
                            if (lateralOppDist < 0f == lateralPlayerDist < 0f)
                            {
							    m_models[i].ExtraDrag = 0;
                            }
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Routes an obstacle hit to the car whose GameObject owns the collider; colliders belonging to
	/// no car, and obstacle types other than these two, are ignored.
	/// </summary>
	public void on_obstacle( track.ObstacleManager.ObstacleType obstacle_type, GameObject obstacle_object, Collider2D collider )
	{
		foreach ( Car car_model in m_models )
        {
            if ( car_model.gameObject == collider.gameObject )
            {
                switch ( obstacle_type )
                {
                    case track.ObstacleManager.ObstacleType.SpeedBoost:
                    {
                    	car_model.OnSpeedPowerup();
                        break;
                    }
                    
                    case track.ObstacleManager.ObstacleType.Ramp:
                    {
						// Calculate the closest edge to the car
						var boxCollider = obstacle_object.GetComponent<BoxCollider2D>();
						Vector2 carPos = collider.gameObject.transform.position;
						float x = boxCollider.size.x;
						float y = boxCollider.size.y;
						Vector2 ramp_edge_dir = obstacle_object.transform.up;
						Vector2 ramp_edge_pos = obstacle_object.transform.position;
						// Passes the ramp's centre, its up direction, its box size and the car
						// position to find the ramp edge used for the jump.
						var rampEdge = Util.rect_edge_of_point(ramp_edge_pos, ramp_edge_dir, x, y, carPos);
					
						car_model.OnJumpEnter( obstacle_object, rampEdge );
						break;
					}
                }
            }
        }
    }


    /// <summary>
    /// Updates lap counts, race time and total distance for each car, then ranks every car.
    /// </summary>
    void update_stats(track.ReplayManager replay_manager, Track track, float delta_time)
    {
    	// Starts true only when a lap count is set; any car still racing clears it below.
    	m_allCarsFinished = m_gameMgr.total_laps > 0;
    	
		// count laps for each car
		for ( int car_ind = 0;  car_ind < m_stats.Length;  ++car_ind )
		{
			Car.State car_state = this.car_state( car_ind );
			Stats car_stats = m_stats[car_ind];
			
			// Truncation gives the completed laps, e.g. total_track_dist 2.7 gives 2, and -0.3
			// also gives 0.
			car_stats.num_laps = (int)car_state.total_track_dist;			

			m_models[car_ind].AllLapsDone = car_stats.num_laps >= m_gameMgr.total_laps;

			if ( m_gameMgr.total_laps == 0  ||  car_stats.num_laps < m_gameMgr.total_laps )
			{
				car_stats.track_time += delta_time;
				// With total_laps 0 the race is open-ended, so no car is ever marked finished.
				m_models[car_ind].AllLapsDone = false;
				m_allCarsFinished = false;
				
				// count reverse laps
                if ( car_ind == 0 )
                {
                    // Compares against the last reference point rather than the previous step,
                    // e.g. reference 0 and distance -1.2 give -1.2, so one reverse lap is rewarded
                    // and the reference moves to -1.2.
                    float lap_dist_dif = car_state.total_track_dist - player_last_lap_dist;
                    if ( Mathf.Abs( lap_dist_dif ) > 1f )
                    {
                        if ( lap_dist_dif < 0f )
                        {
							RewardsLogic.car_did_one_reverse_lap();
                        }

                        // The reference also moves on forward progress of more than one lap, so
                        // forward laps are not counted later as reverse ones.
                        player_last_lap_dist = car_state.total_track_dist;
                    }
                }
			}
			
			// calculate lengths of laps (for 3d track, distances differs from position times lap length)
			car_stats.total_dist = car_state.total_track_dist * track.spline.length;
			m_stats[car_ind] = car_stats;
		}
		
		// calculate placement for each car
		for ( int car_ind = 0;  car_ind < m_stats.Length;  ++car_ind )
		{
			// Placement is 1 plus the number of other cars ranked ahead; ties add nothing, so tied
			// cars share a place.
			int placment = 1;
			
			for ( int car_ind_2 = 0;  car_ind_2 < m_stats.Length;  ++car_ind_2 )
			{
				if ( car_ind_2 == car_ind )
					continue;
				
				if (
					car_state( car_ind ).allLapsDone  ||  car_state( car_ind_2 ).allLapsDone
				){
					// At least one of cars is done with all their laps - compare times
					if ( m_stats[car_ind].track_time > m_stats[car_ind_2].track_time )
					{
						++placment;
					}
				}
				else
				{
					// No car is done with all their laps - compare dists
					if ( car_state( car_ind ).total_track_dist < car_state( car_ind_2 ).total_track_dist )
					{
						++placment;
					}
				}
			}
			
			if ( replay_manager != null  &&  replay_manager.mode == global::track.ReplayManager.Mode.Playback )
			{
				// During playback the ghost counts as one more car, ranked by track distance only.
				if ( car_state( car_ind ).total_track_dist < m_replay_car_state.total_track_dist )
				{
					++placment;
				}
			}
			
			m_stats[car_ind].placement = placment;
		}
	}

	/// <summary>
	/// Packs each car's top-down texture, plus the ghost's, into one atlas, so that atlas frame i
	/// is car i and the ghost sits at index car_ids.Length.
	/// </summary>
	void setup_car_sprites( string[] car_ids, Material car_material, string ghost_car_id )
	{
		bool do_ghost = ghost_car_id != null;
        int ghost_ind = do_ghost ? car_ids.Length : -1;
        
		Texture2D[] textures = new Texture2D[car_ids.Length + ( do_ghost ? 1 : 0 )];
		Vector2[] centers = new Vector2[textures.Length];
		for ( int i = 0;  i < car_ids.Length;  ++i )
		{
			// 1 load textures and centers for each car
            textures[i] = AssetBundleManager.Instance.load_car_top_texture( car_ids[i] );
            centers[i] = new Vector2( 0f, 0f );
		}
		
		if ( do_ghost )
		{
			// 2 load textures and centers for ghost
            textures[ghost_ind] = AssetBundleManager.Instance.load_car_top_texture( ghost_car_id );
            centers[ghost_ind] = new Vector2( 0f, 0f );
		}

        // Clears asset bundle work only after every texture, ghost included, has been loaded.
        AssetBundleManager.Instance.clear_asset_bundle_work();

		// 3 create atlas
		Texture2D atlas_texture;
		var atlas_frames = eltero.SpritesUtil.create_atlas( out atlas_texture, textures, centers, 1024, false );
		
		// 4 destroy original textures
		for ( int i = 0;  i < textures.Length;  ++i )
		{
			// The source textures are destroyed once the atlas has been built from them.
			Object.Destroy( textures[i] );
		}
		
		// 5 create material from car_material
		Material atlas_material = new Material( car_material );
		atlas_material.mainTexture = atlas_texture;

		// 6 create sprite mesh
		m_sprites = new eltero.Sprites(
			atlas_material,
			atlas_frames,
			null,
			m_models.Length + ( do_ghost ? 1 : 0 )
		);
		
		// add cars
		for ( int car_ind = 0;  car_ind < m_models.Length;  ++car_ind )
		{
			eltero.Sprites.State sprite_state = new eltero.Sprites.State();
			sprite_state.position = new Vector3( 0f, 0f, 0f );
			sprite_state.atlas_frame = car_ind;
            sprite_state.size = calc_car_sprite_size( car_ind );
            
			m_sprites.add( sprite_state );
		}
		
		// add ghost
		if ( do_ghost )
		{
			eltero.Sprites.State sprite_state = new eltero.Sprites.State();
			sprite_state.position = new Vector3( 0f, 0f, 0f );
			sprite_state.atlas_frame = ghost_ind;
			sprite_state.size = calc_car_sprite_size_with_props(
				CarResourceManager.properties( ghost_car_id ),
				ghost_ind
			);
			
			m_sprites.add( sprite_state );
		}
	}
	
	/// <summary>
	/// Uses the car's own resource properties for the size.
	/// </summary>
	float calc_car_sprite_size( int car_ind )
	{
		return calc_car_sprite_size_with_props( m_resource_props[car_ind],  car_ind );
	}
	
	float calc_car_sprite_size_with_props( CarResourceManager.Properties props,  int car_ind )
	{
		// World length per texture pixel of the frame height, e.g. length 4 and a frame 128 high
		// give 0.03125.
		return props.length / m_sprites.atlas_frames( car_ind ).height;
	}
	
	/// <summary>
	/// One system per car, placed at the origin with emission off until update moves and enables
	/// it.
	/// </summary>
	static ParticleSystem[] create_car_particles( GameObject prefab, int count )
	{
		ParticleSystem[] systems = new ParticleSystem[count];
		for ( int i = 0;  i < count;  ++i )
		{
			GameObject o = (GameObject)Object.Instantiate( prefab, Vector3.zero, Quaternion.identity );
			ParticleSystem system = o.GetComponent<ParticleSystem>();
            system.enableEmission = false;
			systems[i] = system;
		}
		return systems;
	}

	/// <summary>
	/// Objects stay inactive until a boost shows them.
	/// </summary>
	static GameObject[] create_car_effect_objects( GameObject prefab, int count )
	{
		GameObject[] objects = new GameObject[count];
		for ( int i = 0;  i < count;  ++i )
		{
			objects[i] = (GameObject)Object.Instantiate( prefab, Vector3.zero, Quaternion.identity );
            objects[i].SetActive( false );
		}
		return objects;
	}

	/// <summary>
	/// Sets up each car's flame emitters with that car's rear wheel offsets.
	/// </summary>
	FireyTracks[] create_car_firey_tracks( GameObject prefab, string[] car_ids )
	{
        FireyTracks[] systems = new FireyTracks[car_ids.Length];
		for ( int i = 0;  i < systems.Length;  ++i )
		{
			GameObject o = (GameObject)Object.Instantiate( prefab, Vector3.zero, Quaternion.identity );
			FireyTracks system = o.GetComponent<FireyTracks>();
			var rp = CarResourceManager.properties( car_ids[i] );
			system.init( rp.rear_wheel_offset, rp.rear_wheel_lateral_offset );
			systems[i] = system;
		}
		return systems;
	}
	
#region cached samples
	public struct CachedSample
	{
		public Vector3 position;
		public Vector3 forward;
		public Vector3 right;
		public float width;
	}

	/// <summary>
	/// Each array holds cashedSamplesCount + 1 entries, so index i + 1 is valid for every segment
	/// start i below cashedSamplesCount.
	/// </summary>
	CachedSample[] centerSamples = null;
	CachedSample[] leftSamples = null;
	CachedSample[] rightSamples = null;
	float trackLength = 0f;
	float segmentLength = 0f;
	/// <summary>
	/// Number of equal-length segments that the cached samples split the track into.
	/// </summary>
	int cashedSamplesCount = 256;

	public CachedSample[] CenterSamples
	{
		get { return centerSamples; }
	}
	
	public CachedSample[] LeftSamples
	{
		get { return leftSamples; }
	}
	
	public CachedSample[] RightSamples
	{
		get { return rightSamples; }
	}

	/// <summary>
	/// Samples the centre spline at evenly spaced distances and, for each, the nearest points on
	/// the left and right edge loops; e.g. length 1024 gives segmentLength 4 and sample i at
	/// distance 4i.
	/// </summary>
	void InitCachedSamples(Track track)
	{

		centerSamples = new CachedSample[cashedSamplesCount + 1];
		leftSamples = new CachedSample[cashedSamplesCount + 1];
		rightSamples = new CachedSample[cashedSamplesCount + 1];
		
		for (int i = 0; i <= cashedSamplesCount; ++i)
		{
			SplineLoop leftSplineLoop = track.spline.GetSplineLoop(TrackSpline.SplineSide.Left);
			SplineLoop rightSplineLoop = track.spline.GetSplineLoop(TrackSpline.SplineSide.Right);
		
			float p = (float)i / (float)cashedSamplesCount;
			var centerSample = track.spline.sample(p * track.spline.length);
			
			float leftMidSplineParamBest = leftSplineLoop.find_closest_dist(centerSample.position);
			float rightMidSplineParamBest = rightSplineLoop.find_closest_dist(centerSample.position);
			SplineLoop.Sample leftSample = leftSplineLoop.sample(leftMidSplineParamBest);
			SplineLoop.Sample rightSample = rightSplineLoop.sample(rightMidSplineParamBest);
	
			centerSamples[i].position = centerSample.position;
			centerSamples[i].right = centerSample.right;
			centerSamples[i].forward = centerSample.forward;
			// The centre line carries no width, unlike the edge samples.
			centerSamples[i].width = 0f;
			
			leftSamples[i].position = leftSample.position;
			leftSamples[i].right = leftSample.right;
			leftSamples[i].forward = leftSample.forward;
			leftSamples[i].width = leftSample.width;
			
			rightSamples[i].position = rightSample.position;
			rightSamples[i].right = rightSample.right;
			rightSamples[i].forward = rightSample.forward;
			rightSamples[i].width = rightSample.width;
		}
		
		trackLength = track.spline.length;
		
		// One segment between each two neighbouring samples
		segmentLength = trackLength / cashedSamplesCount;
	}

	/// <summary>
	/// t is a lap fraction; e.g. t 0.5015 gives 128.384, so entries 128 and 129 are blended at
	/// 0.384. t 1.0 wraps to entry 0, and negative t would give a negative index.
	/// </summary>
	public void GetCachedSample(ref CachedSample dstSample, CachedSample[] srcSamples, float t)
	{
		int intT = (int)(t * cashedSamplesCount) % cashedSamplesCount; 
		float fracT = t * cashedSamplesCount % 1;
		
		dstSample.position = Vector3.Lerp(srcSamples[intT].position, srcSamples[intT + 1].position, fracT);
		dstSample.right = Vector3.Lerp(srcSamples[intT].right, srcSamples[intT + 1].right, fracT);
		dstSample.forward = Vector3.Lerp(srcSamples[intT].forward, srcSamples[intT + 1].forward, fracT);
		dstSample.width = Mathf.Lerp(srcSamples[intT].width, srcSamples[intT + 1].width, fracT);
	}
	
	/// <summary>
	/// Projects point onto the centre segment taken from lastT, walks back while the point lies
	/// before it or one segment forward if after, and returns (segment + t) × segmentLength, e.g.
	/// segment 10 and t 0.25 with length 4 give 41.
	/// </summary>
	public float GetCachedDist(Vector3 point, float lastT)
	{
		int i = (int)(lastT * cashedSamplesCount) % cashedSamplesCount;
		float t = NearestOnSeg(point, centerSamples[i].position, centerSamples[i + 1].position);
		
		if (t < 0.0f)
		{
			// We have overshot a bit, search backwards..
			// Just wraparound the index
			int iters = 0;
			while (t < 0.0f)
			{
				// Wraparound positions
				i = i <= 0 ? cashedSamplesCount - 1 : i - 1;
				t = NearestOnSeg(point, centerSamples[i].position, centerSamples[i + 1].position);
				
				// After a full loop backward with no match, the result snaps to distance 0.
				if (iters == cashedSamplesCount)
				{
					// Looped around complete track without finding seg
					// Fallback, snap to start (0)
					t = 0;
					i = 0;
					break;
				}
				
				++iters;
			}
		}
		else if (t > 1.0f)
		{
			// One sample segment is enough again here
			// Wraparound anyway just in case..
			i = i >= cashedSamplesCount - 1 ? 0 : i + 1;
			t = NearestOnSeg(point, centerSamples[i].position, centerSamples[i + 1].position);
		}
		else
		{
			// t between 0..1, segment is enough
		}

		// t is not clamped, so a point beyond the final segment's end yields a distance past it.
		return (t + i) * segmentLength;
	}
	
	float sqr(float x) { return x * x; }
	
	/// <summary>
	/// Parameter of p's projection onto the line from v to w, using only x and y: 0 at v, 1 at w,
	/// outside that range beyond the ends; e.g. v (0,0), w (4,0), p (1,3) give 4/16 = 0.25. A
	/// near-zero segment returns 0.
	/// </summary>
	float NearestOnSeg(Vector3 p, Vector3 v, Vector3 w) {
	    float l2 = sqr(v.x - w.x) + sqr(v.y - w.y);
	    float t = (p.x - v.x) * (w.x - v.x) + (p.y - v.y) * (w.y - v.y);
	    return l2 > 1e-6f ? t / l2 : 0f;
	}

#endregion
}
