/*
 * Runs one race scene in a Unity game: Awake reads the shared Config, builds the replay manager,
 * the car id list, the track, the cars, the obstacles and the controls. Start arranges the cars
 * and launches a five-step countdown coroutine. Update drives input, cars, obstacles, the camera
 * and the debug text, while FixedUpdate steps the car physics and watches for the player's final
 * lap. Two coroutines then play the finish sound, score the race, may upload a ghost replay, and
 * write car, track and player progress before the state reaches Results. The game state moves only
 * forward (Countdown, Playing, PlayerDone, GameOver, Results), and other methods compare states by
 * that order.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic; 
using System.Linq;
using track;
using System.IO; 
using eltero; 
using Config = track.Config;

/// <summary>
/// Needs a CarsManager component on the same GameObject, since load_track fetches it with
/// GetComponent, and scene objects named "main", "Speedometer", "DebugString" and "EdgeCollider",
/// which are looked up by name.
/// </summary>
public class GameManager : MonoBehaviour {
    public Camera view_camera;
    public Camera gui_camera; 
    public TrackSplineView spline_debug_view; 
    public Material steering_wheel_mat;
    public Material brake_mat; 

    /// <summary>
    /// When true, update_camera widens the view as the player speeds up; when false it keeps the
    /// closer zoom.
    /// </summary>
    public bool tie_zoom_to_velocity = false;
    /// <summary>
    /// Selects which of two camera modes update_camera runs: lead the car along the spline, or
    /// centre on the car and clamp to the track bounds.
    /// </summary>
    public bool move_cam_ahead_of_car = false; 
    
    public CarControls.Type steeringType;
    public float steeringBias = 0.25f;
    public float steeringForce = 0.5f;
    public float tiltTurnMin = 0.05f;
    public float tiltTurnMax = 0.3f;
    public float tiltGasMin = -0.8f;
    public float tiltGasMax = -0.4f;
    
    // Track config
    public string track_name = "offroad_easy_001";

    // Player settings
    public string playerCarName = "BDC93";

    // Race settings
    public int opponentCount = 3;
    /// <summary>
    /// None of the methods below read opponentPower or the tilt ranges.
    /// </summary>
    public float opponentPower = 0.75f;
    /// <summary>
    /// Read through total_laps; the race ends for the player once their lap count reaches this
    /// value.
    /// </summary>
    public int lapCount = 1;

    // Collider!
    public bool autogenCollider = false;

    // autogen track count//
    public int autogenCount = 200; 
    /// <summary>
    /// Extra distance beyond the spline's default track width at which BuildEdgeColliders places
    /// each side's collider line.
    /// </summary>
    public float autogenPadding = 2.0f;

    public bool muteSound = false;

	public bool debugFreeDrive = false;
	public bool debugAutoDrive = false;
	public bool debugSpeedometer = false;
	public bool debugString = false;
	public bool debugAI = false;
	public float debugCameraScale = 1.0f;

    // Game state
    public enum GameState
    {
        /// <summary>
        /// Declaration order matters: Update and FixedUpdate compare states as integers to tell
        /// "still racing" (before PlayerDone) from "finished".
        /// </summary>
        Countdown,
        Playing,
        PlayerDone,
        GameOver,
        Results
    };
    public enum Countdown
    {
        /// <summary>
        /// Advanced one step per second by do_countdown; Done is reached about five scaled seconds
        /// after Start.
        /// </summary>
        Mark1, 
        Mark2,
        Mark3,
        Go,
        Done
    }

    // Stats for the race
    public struct RaceResults
    {
        /// <summary>
        /// Filled in by on_game_ended: place is 1 or 2 in ghost mode, otherwise the car manager's
        /// placement.
        /// </summary>
        public int   place;
        public float track_time;
        public int   coins;
        public int   stars;
        public bool  completed;
    };

    // Private Data //
    Track m_track;
    /// <summary>
    /// Index 0 in this manager's cars is always the player, because Awake puts the player id first
    /// in m_car_ids.
    /// </summary>
    CarsManager m_car_manager;
    SoundManager m_soundMgr;
    CarControls m_car_controls;
    ObstacleManager m_obstacle_manager;
    ReplayManager m_replay_manager;
    RaceResults m_race_results;
    GameState m_game_state;
    Countdown m_countdown;
    /// <summary>
    /// Accumulates fixed-step time once the countdown ends, but scoring uses the car manager's own
    /// track_time for car 0.
    /// </summary>
    float m_track_time;
    bool m_is_paused;
    GUIText m_speedometer;
	GUIText m_debug_string;

    // Others
    EdgeCollider2D[] m_edgeColliders;

    // ghost! //
    static float m_next_ghost_upload_time = 0.0f; 

    // Car names we're managing
    string[] m_car_ids;

	// Externals
	public GameState game_state { get { return m_game_state; } }
	public Countdown countdown { get { return m_countdown; } }
	public int total_laps { get { return lapCount; } }
	/// <summary>
	/// These three read car index 0, which is the player.
	/// </summary>
	public float player_track_time { get { return m_car_manager.car_stats(0).track_time; } }
	public int player_laps { get { return m_car_manager.car_stats(0).num_laps; } }
	public int player_place { get { return m_car_manager.car_stats(0).placement; } }
	public void DebugText(string text)
	{
		if(m_debug_string != null)
		{
			m_debug_string.text = text;
		}
	}
	
	// Returns the name of the race replay user
	// Only valid in ghost mode, otherwise empty
	public string ghost_name { get { return m_replay_manager.info.goop_user_name; } }
	/// <summary>
	/// Projects the replay car's world position into 0..1 viewport space, for example to place a
	/// ghost label.
	/// </summary>
	public Vector2 ghost_viewport_position { get { return view_camera.WorldToViewportPoint(m_car_manager.replay_car_state.position); } }
	public RaceResults race_results { get { return m_race_results; } }
    public bool paused
    {
        get { return m_is_paused; }
        // Acts only when the value changes, so setting the same state twice does not touch
        // timeScale or notify the car manager again.
        set 
        { 
            if(value != m_is_paused)
            {
                // A timeScale of 0 freezes scaled time, which also stalls the countdown's
                // WaitForSeconds and the fixed-step physics until unpause.
                Time.timeScale = value ? 0 : 1;
                m_car_controls.enable = !value;
                muteSound = value;
                m_car_manager.on_pause(value);
                m_is_paused = value;
            }
        }
    }

    /// <summary>
    /// The order of steps matters: the replay manager must exist before load_track reads its mode,
    /// m_car_ids must be built before load_track passes them to the car manager, and the track must
    /// be loaded before the controls sample its spline and before the edge colliders are built.
    /// </summary>
    public void Awake () {
        
        UnityEngine.Application.targetFrameRate = 60;

        m_game_state = GameState.Countdown;
        m_countdown = Countdown.Mark1;

        // Update the config with scene inspector values
        track_name = Config.track;

        // An empty or unset config car falls back to the inspector value; then the inspector field
        // is overwritten so both agree.
        if(Config.player_car == null || Config.player_car == string.Empty)
        {
            Config.player_car = playerCarName;
        }
        
        playerCarName = Config.player_car;

        // Give players a replay object 
        if(Config.mode == Config.Mode.ghost)
        {
            // Give the player the ghost
            m_replay_manager = new ReplayManager(Config.ghost_data);
        }
        else
        {
            // Give the player the ghost recording manager if needed
            m_replay_manager = new ReplayManager();
            // Without ghost data the manager is created in its recording mode, which on_game_ended
            // later checks before uploading a ghost.
            Debug.Log("recording replay");
        }
        
        // Load track///////////////////////////////////////////////////////////////
        if(Config.opponent_cars == null)
        {
            Debug.LogError("GameManager: *** need to re-implement opponent auto-populate.");
        }
        // One slot for the player plus as many opponents as both the inspector count and the
        // config list allow; with opponentCount 3 and five config opponents the array has 4
        // entries.
        m_car_ids = new string[1 + Mathf.Min(opponentCount, Config.opponent_cars.Length)];
        m_car_ids[0] = Config.player_car;
        for (int i = 0; i < Mathf.Min(opponentCount, Config.opponent_cars.Length); i++)
        {
            m_car_ids[i + 1] = Config.opponent_cars[i];
        }
        
        // Badges/telemtry stuff
        TealiumManager.Tag("Play: SWDN " + (Config.mode == Config.Mode.ghost ? "VS" : "Single") + " " + this.track_name + " " + this.playerCarName, "Games");

        load_track();

        // Set up controls
        m_car_controls = new CarControls(steering_wheel_mat, brake_mat, m_track.spline.sample(0.0f).forward, gui_camera);
        // A saved control choice overrides the inspector steeringType; an unrecognised value only
        // logs a warning and keeps the inspector value.
        string controlType = UserData.GetString("GameControls"); 

        // Web player and editor builds get the two-arrow layout; other platforms get a single
        // arrow.
        bool doShowBothArrows = HWConfig.webplayer || Application.isEditor; 
        if(!string.IsNullOrEmpty(controlType))
        {
            switch (controlType)
            {  
            case "WheelLeft"  : steeringType = CarControls.Type.WheelLeft; break; 
            case "WheelRight" : steeringType = CarControls.Type.WheelRight; break; 
            case "Arrows"     : steeringType = doShowBothArrows ? CarControls.Type.TwoArrows : CarControls.Type.OneArrow; break;  
            case "Tilt"       : steeringType = CarControls.Type.Tilt; break; 

            default:            Debug.LogWarning("Unknown control type: " + controlType); break;  
            }
        }
        else
        {
            steeringType = doShowBothArrows ? CarControls.Type.TwoArrows : CarControls.Type.OneArrow; 
        }
        
        // Must run after load_track, because it samples m_track's spline.
        BuildEdgeColliders();

		// Init Speedometer: in Awake because of BigCardFlipper.Start() doesn't initialize before this object needs it
		GameObject speedometerObj = GameObject.Find("Speedometer");
		if(speedometerObj) {
			m_speedometer = speedometerObj.GetComponent<GUIText>();
		}
		
		GameObject debugStringObj = GameObject.Find("DebugString");
		if(debugStringObj) {
			m_debug_string = debugStringObj.GetComponent<GUIText>();
		}
		
    }
    
    void Start()
    {
        // Start runs after every Awake, so the track and car manager built in Awake are ready for
        // arranging cars at the start line.
        var track_props = TrackResourceManager.properties(Config.track);
  
        // Preload music
        bool isMuted = UserData.GetBoolean("Muted"); 

        // The saved "Muted" flag mutes both music and effects together.
        m_soundMgr = GameObject.Find("main").GetComponent<SoundManager>(); 

        m_soundMgr.MuteMusic(isMuted);
        m_soundMgr.MuteSound(isMuted);
        
        m_car_manager.arrange_cars_at_starting_line(m_track);
        
        TealiumManager.SendRaceEvent(track_props.environment.ToString(), Config.track,Config.player_car,"start",0);

        // Precache any dirty asests we need 
        MonoSingleton<AssetBundleManager>.Instance.PreCacheBundlesIfDirty();
        
        // The countdown coroutine is what eventually switches the state to Playing; until then
        // FixedUpdate skips car physics.
        StartCoroutine(do_countdown());       
    }
    
    /// <summary>
    /// Inside the unpaused block the GUI camera is sized so that one world unit equals one screen
    /// pixel, because the orthographic half-height is set to half the pixel height.
    /// </summary>
    void Update () {
        if(!m_is_paused)
        {
			// BigCardFlip_UI has its own gui camera size, for flipping. Changing the camera size here won't change it during flips.
            gui_camera.orthographicSize = gui_camera.pixelHeight / 2.0f;

            // Controls are read during Countdown and Playing; FixedUpdate ignores the input during
            // Countdown, so steering before "Go" has no effect on the cars.
            if((int)game_state < (int)GameState.PlayerDone)
            {
                // Set controls type from config
                m_car_controls.type = steeringType;
                m_car_controls.left_right_steer_speed = steeringForce;
                m_car_controls.left_right_steer_bias = steeringBias;
    
                // Update controls
                m_car_controls.update(gui_camera, Time.deltaTime, this.m_car_manager.car_state(0).direction);
            }
            else 
            {
                // Once the player has finished, input is switched off every frame so the car no
                // longer responds.
                m_car_controls.enable = false;
            }
            
            // Update cars
            m_car_manager.update(m_replay_manager, Time.deltaTime);

            // Update obstacles
            m_obstacle_manager.update(Time.deltaTime);
            
            // Update camera
            Car.State player_state = m_car_manager.car_state(0);
            // The camera follows car 0, the player, using its spline distance for the look-ahead
            // mode.
            update_camera(player_state.position, player_state.velocity, player_state.track_distance, m_track);
            
            // Update track
            m_track.update(view_camera);
        }
        
		// Runs even while paused so the debug readouts stay current. Speed is converted from
		// metres per second at 2.23694 mph each and truncated, so 20 m/s shows as 44mph; the
		// bracketed figure is the player's model top speed converted the same way.
		if(m_speedometer) {
			if(debugSpeedometer) {
				float mph_per_metersPerSecond = 2.23694f;
				Car.State player_state = m_car_manager.car_state(0);
				int mph = (int) (mph_per_metersPerSecond * player_state.velocity.magnitude);
				m_speedometer.text = mph.ToString() + "mph(" + ((int)(mph_per_metersPerSecond * m_car_manager.car_models()[0].debugTopSpeed)).ToString() + ")"; 
			}
			else {
				m_speedometer.text = string.Empty;
			}
		}
		if(m_debug_string) { if(!debugString) { m_debug_string.text = string.Empty; } }
    }

    void FixedUpdate()
    {
        // Time.deltaTime inside FixedUpdate gives the fixed step length, so the timer advances by
        // one physics step per call.
        if (m_game_state != GameState.Countdown && !m_is_paused)
        {
            // Update the cars
            m_car_manager.fixed_update(m_track, m_replay_manager, m_car_controls.cur_input, Time.deltaTime);
            
            // Update timer
            m_track_time += Time.deltaTime; 
                
            // Test end race conditions
            if (m_car_manager.car_stats(0).num_laps >= total_laps && m_game_state < GameState.PlayerDone)
            {
            	// The state < PlayerDone test above makes this block run once. Both coroutines
            	// wait one frame before acting, so by the time either reads the state it is
            	// already GameOver.
            	m_game_state = GameState.PlayerDone;
                StartCoroutine(on_player_crosses_finish_line());
                    
                // End the game when everyone is done 
                m_game_state = GameState.GameOver;
                StartCoroutine(on_game_ended());
            }
        }
    }

    /// <summary>
    /// Restores the 30 fps target and a timeScale of 1 so a race left while paused does not leave
    /// the next scene frozen.
    /// </summary>
    void OnDestroy()
    {
        m_track.cleanup();
        UnityEngine.Application.targetFrameRate = 30;
        Time.timeScale = 1;
    }

    /// <summary>
    /// Applies one flag to both music and sound effects, as Start does with the saved setting.
    /// </summary>
    void MuteSound (bool doMute) { 
        m_soundMgr.MuteMusic(doMute);
        m_soundMgr.MuteSound(doMute);
    }

    void load_track()
    {
        // Load and create the track
        var track_id = Config.track; 
        // The reader is disposed when the using block ends, so the Track constructor has to finish
        // reading the file before that.
        using (var reader = Util.streaming_resource_assets_binary_reader(Path.Combine("tracks", track_id + ".track")))
        {
            m_track = new Track(track_id, reader, false);
        }
        spline_debug_view.refresh(m_track);

        // Player upgrades
        float[] upgrades = new float[4]; 

        float minValue = 1.0f; 
        float maxValue = 8.0f;

        // Upgrades are used only when all four config levels are at least 1. Each is mapped as
        // (level - 1) / 8, so level 1 gives 0, level 5 gives 0.5 and level 9 gives 1.0. If any
        // value is below 1, such as an unset 0, all four fall back to 1.0.
        if(Config.speed >= minValue &&
           Config.acceleration >= minValue &&
           Config.durability >= minValue &&
           Config.steering >= minValue)
        {
            upgrades[0] = (Config.speed - minValue) / maxValue;
            upgrades[1] = (Config.acceleration - minValue) / maxValue;
            upgrades[2] = (Config.durability - minValue) / maxValue;
            upgrades[3] = (Config.steering - minValue) / maxValue; 
        }
        else
        {
            upgrades[0] = 1.0f; 
            upgrades[1] = 1.0f;
            upgrades[2] = 1.0f;
            upgrades[3] = 1.0f;
        }

        Debug.Log("Upgrades: speed=" + upgrades[0] + " acc=" + upgrades[1] + " durability=" + upgrades[2] + " steering=" + upgrades[3]);
        
        // Load the cars and set up their stats 
        var replay_car = m_replay_manager != null && m_replay_manager.mode == ReplayManager.Mode.Playback ? m_replay_manager.info.car_id : null;
        bool ghost_mode = false;
        bool demo_mode = false;

        m_car_manager = gameObject.GetComponent<CarsManager>();
        m_car_manager.InitCarsManager(m_car_ids, replay_car, upgrades, ghost_mode, demo_mode);
            
        // Always spawn 100m before the end of the track
        m_obstacle_manager = new ObstacleManager(m_track, 100.0f, Mathf.Max(100.0f, m_track.spline.length - 100.0f), on_obstacle);
    }
    
    /// <summary>
    /// The zoom bases are 20 and 10, or 40 and 10 doubled when the view is at least 1920 pixels
    /// wide, and both are scaled by 1.5. With velocity tying, zoom blends from zoomA at rest to
    /// zoomB at 40 m/s or more; at 20 m/s on a wide screen that is lerp(60, 30, 0.5) = 45. The
    /// orthographic half-height is pixelHeight / zoom / 2, so 1080 pixels at zoom 60 shows 9 world
    /// units above centre, times debugCameraScale.
    /// </summary>
    void update_camera(Vector3 target_position, Vector3 target_velocity, float track_dist, Track track)
    {
        // Set camera zoom
        bool retinaMode = view_camera.pixelWidth >= 1920; 
        float zoomA = retinaMode ? 40f : 20f;
        float zoomB = retinaMode ? 20f : 10f;
        zoomA *= 1.5f;
        zoomB *= 1.5f;
        
        // Scale camera vertical field of view to decrease zoom as the player car speeds up by default
        // Then let the user configure it with debugCameraScale
        float zoom = zoomB;
        if (tie_zoom_to_velocity)
        {
            zoom = Mathf.Lerp(zoomA, zoomB, Mathf.Clamp01(target_velocity.magnitude / 40));
        }
        else 
        {
            zoom = zoomA;
        }
        view_camera.orthographicSize = debugCameraScale * (((float)view_camera.pixelHeight / zoom) / 2);
        
        // Move camera
        Vector3 cam_pos = view_camera.gameObject.transform.position;
        
        // The camera aims at a point between the car and the spline 20 units ahead of it, weighted
        // by speed / 40; at 40 m/s or more it sits fully on the look-ahead point.
        if (move_cam_ahead_of_car)
        {
            // Stay a bit ahead of the racer 
            Vector3 pos = Vector3.Lerp(
                target_position, 
                m_track.spline.sample(track_dist + 20).position, 
                Mathf.Clamp01(target_velocity.magnitude / 40));

            cam_pos.x = pos.x; 
            cam_pos.y = pos.y;
            // The transform is written before the viewport checks because ViewportToWorldPoint
            // uses the camera's current position; each check then nudges the camera so the car
            // stays at least 3 world units inside each edge.
            view_camera.gameObject.transform.position = cam_pos;

            // Keep racer in main viewport
            if (view_camera.ViewportToWorldPoint(new Vector3(0, 0, 0)).x > (target_position.x - 3))
            {
                cam_pos.x -= (view_camera.ViewportToWorldPoint(new Vector3(0, 0, 0)).x - (target_position.x - 3));
            }
            if (view_camera.ViewportToWorldPoint(new Vector3(1, 0, 0)).x < (target_position.x + 3))
            {
                cam_pos.x += ((target_position.x + 3) - view_camera.ViewportToWorldPoint(new Vector3(1, 0, 0)).x);
            }
            if (view_camera.ViewportToWorldPoint(new Vector3(0, 0, 0)).y > (target_position.y - 3))
            {
                cam_pos.y -= (view_camera.ViewportToWorldPoint(new Vector3(0, 0, 0)).y - (target_position.y - 3));
            }
            if (view_camera.ViewportToWorldPoint(new Vector3(0, 1, 0)).y < (target_position.y + 3))
            {
                cam_pos.y += ((target_position.y + 3) - view_camera.ViewportToWorldPoint(new Vector3(0, 1, 0)).y);
            }
            view_camera.gameObject.transform.position = cam_pos;
            
            // Keep racer away from Steering Arrow
            Vector3 racerScreenpos =  view_camera.WorldToScreenPoint(target_position);
            // This measures the car's screen offset from the bottom-right viewport corner. If the
            // car is within 520 pixels of it, the camera shifts toward that corner by the
            // shortfall, which moves the car on screen back to 520 pixels away; for example, at
            // 400 pixels away the camera moves 120 pixels.
            Vector2 dragVector = (Vector2)(racerScreenpos - view_camera.ViewportToScreenPoint(new Vector3(1, 0, 0)));
             
            if(dragVector.magnitude < 520) {
                Vector3 np = ((Vector3)dragVector.normalized);
                Vector3 tp = np*(520-dragVector.magnitude);
                Vector3 destPos =view_camera.WorldToScreenPoint(cam_pos)- tp;
                cam_pos = view_camera.ScreenToWorldPoint(destPos);
                view_camera.gameObject.transform.position = cam_pos;
            }    
            
        }
        else 
        {
            // The camera centres on the car, then is pushed back so no viewport edge passes the
            // track rectangle. That rectangle is taken as centred on the world origin with size
            // track.size.
            cam_pos.x = target_position.x;
            cam_pos.y = target_position.y;
            view_camera.gameObject.transform.position = cam_pos;
            
            // Clamp to track corners 
            float half_width = track.size.x / 2;
            float half_height = track.size.y / 2; 

            if (view_camera.ViewportToWorldPoint(new Vector3(0,0,0)).x < -half_width)
            {
                cam_pos.x += -half_width - view_camera.ViewportToWorldPoint(new Vector3(0,0,0)).x;
            }
            if (view_camera.ViewportToWorldPoint(new Vector3(1,0,0)).x > half_width)
            {
                cam_pos.x -= (view_camera.ViewportToWorldPoint(new Vector3(1,0,0)).x - half_width);
            }
            if (view_camera.ViewportToWorldPoint(new Vector3(0,0,0)).y < -half_height)
            {
                cam_pos.y += -half_height - view_camera.ViewportToWorldPoint(new Vector3(0,0,0)).y;
            }
            if (view_camera.ViewportToWorldPoint(new Vector3(0,1,0)).y > half_height)
            {
                cam_pos.y -= (view_camera.ViewportToWorldPoint(new Vector3(0,1,0)).y - half_height);
            }
            view_camera.gameObject.transform.position = cam_pos;
        }
    }
    
    /// <summary>
    /// Called once from do_countdown when the state becomes Playing; it starts the looping music.
    /// </summary>
    void OnGameStart()
    {
        m_soundMgr.Play(SoundManager.e_SoundID.SFX_MUSIC_LOOP);
    }
    
    void OnGameOver() 
    {
        
    }
    
    /// <summary>
    /// Passed to ObstacleManager as its callback in load_track, so every obstacle hit goes to the
    /// car manager.
    /// </summary>
    void on_obstacle(ObstacleManager.ObstacleType type, GameObject obj, Collider2D collider)
    {
        m_car_manager.on_obstacle(type, obj, collider);
    }
    
    /// <summary>
    /// The WaitForSeconds calls use scaled time, so pausing stretches the countdown. The cars are
    /// frozen until Playing is set at about five seconds.
    /// </summary>
    IEnumerator do_countdown()
    {
        yield return new WaitForSeconds(1.0f);
        m_countdown = Countdown.Mark1;
        m_soundMgr.Play(SoundManager.e_SoundID.SFX_COUNTDOWN);

        yield return new WaitForSeconds(1.0f);
        m_countdown = Countdown.Mark2;
        m_soundMgr.Play(SoundManager.e_SoundID.SFX_COUNTDOWN);
        
        yield return new WaitForSeconds(1.0f);
        m_countdown = Countdown.Mark3;
        m_soundMgr.Play(SoundManager.e_SoundID.SFX_COUNTDOWN);

        yield return new WaitForSeconds(1.0f);
        m_countdown = Countdown.Go;
        m_soundMgr.Play(SoundManager.e_SoundID.SFX_START);
        
        yield return new WaitForSeconds(1.0f);
        m_countdown = Countdown.Done;
        m_game_state = GameState.Playing; 

        OnGameStart();
    }
    
    /// <summary>
    /// In ghost mode the player wins only with a time strictly below the recorded ghost time, so a
    /// tie plays the lose sound. Otherwise places 1 to 3 play the win sound.
    /// </summary>
    IEnumerator on_player_crosses_finish_line()
    {
        yield return null;
        
        // Play a sound based on place
        if (Config.mode == track.Config.Mode.ghost)
        {
            int place = (m_car_manager.car_stats(0).track_time < m_replay_manager.info.track_time) ? 1 : 2;
            if (place > 1)
            {
                m_soundMgr.Play(SoundManager.e_SoundID.SFX_LOSE);
            }
            else
            {
                m_soundMgr.Play(SoundManager.e_SoundID.SFX_WIN);
            }
        }
        else 
        {
            int place = m_car_manager.car_stats(0).placement;
            if (place > 3)
            {
                m_soundMgr.Play(SoundManager.e_SoundID.SFX_LOSE);
            }
            else
            {
                m_soundMgr.Play(SoundManager.e_SoundID.SFX_WIN);
            }
        }
        m_car_manager.hide_steering_arrow(true);
    }
    
    /// <summary>
    /// This scores the race, may upload a ghost, writes persistent progress, then sets Results.
    /// Ghost mode gives no stars: a strictly faster time earns place 1 and 1000 coins, and anything
    /// else is place 2 with the struct's default 0 coins. Normal races map place 1, 2 and 3 to 3, 2
    /// and 1 stars with 1000, 500 and 250 coins; any other place gets 0 stars and 100 coins.
    /// </summary>
    IEnumerator on_game_ended()
    {
        yield return null;
        
        // Record and save score
        RaceResults results = new RaceResults();
        results.track_time = m_car_manager.car_stats(0).track_time;

        // We need different scores than normal
        if (Config.mode == track.Config.Mode.ghost)
        {
            results.stars = 0;
            
            if (results.track_time < m_replay_manager.info.track_time)
            {
                results.place = 1; 
                results.coins = 1000;
            }
            else
            {
                results.place = 2; 
            }
        }
        else 
        {
            results.place = m_car_manager.car_stats(0).placement;
            switch (results.place)
            {
            case 1: results.stars = 3; results.coins = 1000; break; 
            case 2: results.stars = 2; results.coins = 500; break; 
            case 3: results.stars = 1; results.coins = 250; break; 
            default: results.stars = 0; results.coins = 100; break; 
            }
        }

        // ***** GHOST - Check for personal best and queue up for upload *************************
        
        if (m_replay_manager != null && m_replay_manager.mode == ReplayManager.Mode.Recording)
        {
            // An upload needs a recording with no error, a non-empty player name, a place no worse
            // than the title setting (default 1), and the throttle time to have passed.
            if (m_replay_manager.error == ReplayManager.Error.None)
            {
                if(GoopManager.instance.player_name != string.Empty)
                {                   
                        int max_upload_placement = (int)GoopManager.instance.get_title_setting_num("ghost_upload_max_placement", 1);
                        Debug.Log("GameManager: max placement for ghost uploads is " + max_upload_placement);
                    
                        if (results.place <= max_upload_placement)
                        {
                            // m_next_ghost_upload_time is static, so the throttle carries across
                            // races in the same session. It uses realtimeSinceStartup, which keeps
                            // counting while timeScale is 0.
                            if(m_next_ghost_upload_time < UnityEngine.Time.realtimeSinceStartup)
                            {
                                // Build the ghost replay info for this run
                                ReplayManager.Info replay_info = new ReplayManager.Info();
                                replay_info.goop_platform_uid = GoopManager.instance.player_platform_uid;
                                replay_info.goop_user_name = GoopManager.instance.player_name;
                                replay_info.car_id = Config.player_car;
                                replay_info.track_id = Config.track;
                                replay_info.track_time = m_car_manager.car_stats(0).track_time; 
                                // get_recording returns an empty string when it has no data, and
                                // in that case nothing is sent; the throttle is still advanced.
                                replay_info.obstacle_rand_seed = 0; 

                                string b64_data = m_replay_manager.get_recording(replay_info);
                                if(b64_data != string.Empty)
                                {
                                    GoopManager.instance.send_ghost(b64_data, Config.track, Config.player_car, null);
                                    Debug.Log("ghost replay sent!");
                                }
                                // If the setting is absent the default is 100000000 seconds, which
                                // in effect allows one upload per session.
                                float time_between_ghost_uploads = (float)GoopManager.instance.get_title_setting_num("ghost_upload_interval", 100000000);
                                Debug.Log("GameManager: time between ghost uploads is " + time_between_ghost_uploads);
                                m_next_ghost_upload_time = UnityEngine.Time.realtimeSinceStartup + time_between_ghost_uploads;
                            }
                            else
                            {
                                Debug.Log("Track replay manager skipping ghost upload, as it's been too recent");
                            }
                        }          
                    }
                    else
                    {
                        Debug.Log("Track replay manager: not uploading ghost as user has no displayable name.");
                    }
                }
                else
                {

                    Debug.LogWarning("Track replay manager reported recording error: " + m_replay_manager.error);
                }
                // In recording mode the manager is cleared whether or not an upload happened, so
                // this block cannot run again for the same race.
                m_replay_manager = null;
            }
        
        // **********************************************************************************
        
        // Mark the race as completed since normal race end, if we exit the app we will not qualify, only reaching the final
        // screen of results will finally flush rewards to player
        results.completed = true; 
               
        // Save the results
        m_race_results = results;

        // Update car stats 
        Progress.CarState pcar_state = Progress.car_state(Config.player_car);
        pcar_state.stats.total_race_time += results.track_time;
        // On the first race the time is taken directly, so a stored zero cannot win the minimum;
        // the slowest time needs no such case because Mathf.Max already does this.
        pcar_state.stats.fastest_race_time = pcar_state.stats.total_races == 0 ? results.track_time : Mathf.Min(pcar_state.stats.fastest_race_time, results.track_time);
        pcar_state.stats.slowest_race_time = Mathf.Max(pcar_state.stats.slowest_race_time, results.track_time);
        pcar_state.stats.total_races++; 

        pcar_state.stats.max_stars = Mathf.Max(pcar_state.stats.max_stars, results.stars);

        switch (results.place)
        {
        // Only places 1 to 4 have counters; later places still count in total_races.
        case 1: pcar_state.stats.num_wins_first++; break;  
        case 2: pcar_state.stats.num_wins_second++; break;  
        case 3: pcar_state.stats.num_wins_third++; break;  
        case 4: pcar_state.stats.num_wins_fourth++; break;  
        default: break; 
        }

        // Progress getters return the state by value here, so the edited copy has to be written
        // back with the setter.
        Progress.set_car_state(Config.player_car, pcar_state);

        // Update track stats 
        Progress.TrackState track_state = Progress.track_state(Config.track);
        track_state.stats.total_race_time += results.track_time;
        track_state.stats.fastest_race_time = track_state.stats.total_races == 0 ? results.track_time : Mathf.Min(track_state.stats.fastest_race_time, results.track_time);
        track_state.stats.slowest_race_time = Mathf.Max(track_state.stats.slowest_race_time, results.track_time);
        track_state.stats.total_races++; 

        track_state.stats.max_stars = Mathf.Max(track_state.stats.max_stars, results.stars);

        switch (results.place)
        {
        case 1: track_state.stats.num_wins_first++; break;  
        case 2: track_state.stats.num_wins_second++; break;  
        case 3: track_state.stats.num_wins_third++; break;  
        case 4: track_state.stats.num_wins_fourth++; break;  
        default: break; 
        }

        Progress.set_track_state(Config.track, track_state);
        

        // Update player stats 
        Progress.PlayerState player_state = Progress.player_state();
        player_state.coins += results.coins;
        player_state.stats.coins_earned_through_racing += results.coins;
        Progress.set_player_state(player_state);
        RewardsLogic.race_completed(Config.track, Config.player_car, Config.mode, results.stars, results.coins, results.place);

        // Update leaderboards 
        int leaderboard_score = (int)(results.track_time * 1000.0f);
        AchievementsMgr.UpdateLeaderboardScore("track_time_" + Config.track, leaderboard_score);
                
        // Results is set only after all progress and rewards are written.
        m_game_state = GameState.Results; 

        TrackResourceManager.Properties track_props = TrackResourceManager.properties(Config.track);
        TealiumManager.SendRaceEvent(track_props.environment.ToString(), Config.track,Config.player_car,"finish",results.place);
        MonoSingleton<Challenges>.Instance.TrackEnded(track_name, this.race_results.place, this.race_results.track_time);
        OnGameOver();
    }
    
    /// <summary>
    /// Acts only when BuildEdgeColliders gathered at least two colliders, and only when the first
    /// collider's state differs from the one requested. Both colliders are then switched together.
    /// </summary>
    void EnableEdgeColliders(bool doEnable)
    {
        if(m_edgeColliders.Length >= 2 && 
           m_edgeColliders[0].collider2D.enabled != doEnable)
        {
            m_edgeColliders[0].collider2D.enabled = doEnable;
            Debug.Log(Time.timeSinceLevelLoad + "enabled0=" + m_edgeColliders[0].collider2D.enabled);
            m_edgeColliders[1].collider2D.enabled = doEnable;
            Debug.Log(Time.timeSinceLevelLoad + "enabled1=" + m_edgeColliders[1].collider2D.enabled);
        }
    } 
    
    // Auto-build an edge collider from the track 
    void BuildEdgeColliders()
    {
        // See if we want to autogenrate the colliders 
        if(!autogenCollider)
        {
            return; 
        }
        
        // Find edge collider gameobject in scene 
        GameObject edgeColliderObj = GameObject.Find("EdgeCollider");
        if(edgeColliderObj)
        {
            // Each side gets autogenCount points spaced length / autogenCount apart, starting at
            // distance 0; a 1000 m spline with 200 points samples every 5 m, up to 995 m. The
            // first collider is offset against the spline's right vector by track width plus
            // padding, and the second by the same amount along it, so the two lines border
            // opposite sides of the track. Only the first two EdgeCollider2D components are
            // filled.
            float dist = 0.0f, total_dist = m_track.spline.length;
            float step = total_dist / (float)(autogenCount);
            float sign = 1.0f; 

            m_edgeColliders = edgeColliderObj.GetComponents<EdgeCollider2D>();
            for(int j = 0; j < m_edgeColliders.Length && j < 2; j++)
            {
                dist = 0.0f;
                Vector2[] points = new Vector2[autogenCount];
                for (int i = 0; i < autogenCount; ++i)
                {
                    // Located the sampled spline points 
                    TrackSpline.Sample sample = m_track.spline.sample(dist);
                    float padding = (m_track.spline.default_track_width + autogenPadding) * sign;
                    points[i].x = sample.position.x - (padding) * sample.right.x;
                    points[i].y = sample.position.y - (padding) * sample.right.y;

                    dist += step;
                }

                m_edgeColliders[j].points = points; 
                sign = -1.0f;
            }
        }
    }
}
