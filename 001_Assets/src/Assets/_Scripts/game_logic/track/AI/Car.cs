/* Car:- This is the base car class which controls the Car object. It defines:
 *   - The car's state
 *   - The physics properties of the Car
 *   - Update logic for Car animations and effects in response to its environment and inputs
 */
using UnityEngine;
using UnityEngine.Assertions;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using eltero;

/// <summary>
/// Handles inidiual car physics, sounds and effects
/// </summary>
public class Car : MonoBehaviour 
{
    /// <summary>
    /// Only the player car (index 0) keeps the acceleration and steering it is given; update
    /// overwrites both for every other car and for debug auto-drive.
    /// </summary>
    public struct ControlsInput
    {
        // the wheel direction is the exact direction that the car should turn
        public Vector3 wheel_direction;
        // acceleration is thet toruqe to apply to the wheels (up or down) - this is a number between -1 and 1.
        public float acceleration;
        // steering is the transverse force easing the vehicle in the wheel_direction
        public float steering;
    }

    /// <summary>
    /// Per-car snapshot that update and the jump, surface and boundary helpers fill in; other code
    /// reads it through the state property.
    /// </summary>
    public struct State
    {
        public bool allLapsDone;
        public Vector3 position;
        public Vector3 direction;
        public Vector3 velocity;
        public float speed;

        /// <summary>
        /// Distance along the track spline in spline length units, unlike last_track_dist, which is
        /// a 0..1 fraction of one lap.
        /// </summary>
        public float track_distance;
        public Vector3 track_position;
        public Vector3 track_direction;
        public Vector3 track_right;
        /// <summary>
        /// Laps covered, counted in lap fractions: one whole lap adds 1.0, and driving backwards
        /// subtracts.
        /// </summary>
        public float total_track_dist;
        public float last_track_dist;

        public float wheel_torque;
        /// <summary>
        /// Set to 1 on oil and drained by 0.5 per second in ComputeSurfaceDrag, so grip comes back
        /// about two seconds after leaving the oil.
        /// </summary>
        public float oil_on_tires;
        /// <summary>
        /// 0 when moving straight along the heading, rising to 1 when sliding sideways or
        /// reversing.
        /// </summary>
        public float skid_amount;

        public bool in_water;
        public bool in_mud;
        public bool in_gravel;
        public bool in_oil;
        public float mud_sprayed_ratio;

        public bool  isJump;
        public float jumpCamHeight;
        public float jump_altitude;
        public float jumpLastTime;
        public bool  is_boosting;
        /// <summary>
        /// 1 when the nearest collider corner is at or past the soft edge line, falling to 0 across
        /// the boundary width.
        /// </summary>
        public float softEdgeFactor;
        public Vector3 steering_direction;
        /// <summary>
        /// Index 0 is treated as the player throughout; higher indices are AI cars.
        /// </summary>
        public int index;
    }

    public enum e_ColliderType
    {
        CAR, 
        EDGE,
        BARREL,
    }

    // Physics settings
    public CarProperty m_Properties;
    /// <summary>
    /// A struct, so the state property hands out a copy; changing a field of that copy leaves the
    /// car unchanged.
    /// </summary>
    private State m_state;

    // Constant over the life of the car - cached on Awake
    private GameObject m_game_object;
    private BoxCollider2D m_collider;
    private Rigidbody2D m_rigid_body;
    private CarsManager m_carsMgr;
    private GameManager m_gameMgr;
    private SoundManager m_soundMgr;

    // Vehicle class
    public CarResourceManager.VehicleClass carClass;
    public Track.Type trackType;

    // Vehicle specifics
    private int m_countDown;
    private SoundManager.e_SoundID idleSoundID;
    private SoundManager.e_SoundID engineSoundID;
    /// <summary>
    /// Last engine speed in hundredths that the sounds were tuned for; -1 forces the next
    /// updateEngineSound call to retune them.
    /// </summary>
    private int m_lastCarSpeed;
    private AudioSource m_idleSound;
    private AudioSource m_engineSound;
    private AudioSource m_tireSqueal;
    /// <summary>
    /// Level time of the last collision effect, used for the 0.5 second cooldown in OnCollide.
    /// </summary>
    private float m_lastHitEffectTime;

    // Tuning modifiers
    private float extra_power;
    private float extra_drag;
    /// <summary>
    /// Sideways offset from the spline centre that FollowTrack steers toward, measured along the
    /// track's right vector.
    /// </summary>
    private float rail_dist;

    // Computed physics properties
    private float[] carUpgrades;
    private float carMass;
    private float carBreakDrag;
    private float carPower;
    private float carGrip;
    private float carRollDrag;
    private float carAngularDrag;
    private float carTurnSpeed;
    /// <summary>
    /// All the car* values are rebuilt from m_Properties at the start of each normal update, so
    /// multipliers applied to them later in that update last one frame only.
    /// </summary>
    private float carTopSpeed;

    public float upgradeSpeed;
    public float upgradeAcceleration;
    public float upgradeDurability;
    public float upgradeSteering;

    public float minPitch = 0.75f;
    public float maxPitch = 1.5f;

    // Debug
    public float debugTopSpeed;

    // Surface physics 
    private float m_surfaceLinearDrag    = 1.0f;
    /// <summary>
    /// Despite the name, this holds the grip factor multiplied by the steering input, so it carries
    /// both surface grip and the turn direction into update.
    /// </summary>
    private float m_surfaceAngularDrag   = 1.0f;

    // Power Energizers
    private float m_powerBoost = 1.0f;

    /// <summary>
    /// Replaces the whole struct on set; use AllLapsDone or the setter to change single fields.
    /// </summary>
    public State state
    {
        get { return m_state; }
        set { m_state = value; }
    }

    public float Width
    {
        get { return m_collider.size.x; }
    }

    public float Length
    {
        get { return m_collider.size.y; }
    }

    public float ExtraDrag
    {
        get {return extra_drag;}
        set {extra_drag = value;}
    }

    public float ExtraPower
    {
        get {return extra_power;}
        set {extra_power = value;}
    }

    public float RailDist
    {
        get {return rail_dist;}
        set {rail_dist = value;}
    }

    /// <summary>
    /// Read after update, this includes the power-up boost and, for AI cars, the opponent power
    /// multiplier.
    /// </summary>
    public float CarPower
    {
        get {return carPower;}
    }

    public bool AllLapsDone {
        get { return m_state.allLapsDone; }
        set { m_state.allLapsDone = value; }
    }

    /// <summary>
    /// Must run before place_car or update, because those use the collider, rigid body and managers
    /// cached here; all three managers come from the object named main.
    /// </summary>
    public void Init(int index, CarResourceManager.Properties resourceMgrProps, float[] upgrades)
    { 
        m_carsMgr = GameObject.Find("main").GetComponent<CarsManager>();
        m_gameMgr = GameObject.Find("main").GetComponent<GameManager>();
        m_soundMgr = GameObject.Find("main").GetComponent<SoundManager>();

        m_game_object = gameObject;
        m_collider = gameObject.GetComponent<BoxCollider2D>();
        m_rigid_body = gameObject.GetComponent<Rigidbody2D>();

        CarCollisionBehaviour car_collision_behaviour = gameObject.GetComponent<CarCollisionBehaviour>();
        car_collision_behaviour.rigid_body = m_rigid_body;

        m_state.index = index;
        // The player's countdown is never read, because the countdown check in update only applies
        // to index > 0.
        m_countDown = index * 20;
        Vector2 size = new Vector2(resourceMgrProps.width, resourceMgrProps.length);
        m_collider.size = size;
        carClass = resourceMgrProps.vehicle_class;
        carUpgrades = upgrades;
        m_state.jumpLastTime = 0.0f;

        // Picks the engine loops by vehicle class; classes not listed fall back to the sedan
        // loops.
        switch (carClass)
        {
            case CarResourceManager.VehicleClass.Racer:
            case CarResourceManager.VehicleClass.Sports:
            case CarResourceManager.VehicleClass.Motorcyle:
                idleSoundID   = SoundManager.e_SoundID.SFX_CAR_RACER_IDLE_LOOP;
                engineSoundID = SoundManager.e_SoundID.SFX_CAR_RACER_STEADY_LOOP;
                break;
            case CarResourceManager.VehicleClass.Sedan:
                idleSoundID   = SoundManager.e_SoundID.SFX_CAR_SEDAN_IDLE_LOOP;
                engineSoundID = SoundManager.e_SoundID.SFX_CAR_SEDAN_STEADY_LOOP;
                break;
            case CarResourceManager.VehicleClass.OffRoad:
            case CarResourceManager.VehicleClass.Van:
                idleSoundID   = SoundManager.e_SoundID.SFX_CAR_OFFROAD_IDLE_LOOP;
                engineSoundID = SoundManager.e_SoundID.SFX_CAR_OFFROAD_STEADY_LOOP;
                break;
            case CarResourceManager.VehicleClass.Truck:
            case CarResourceManager.VehicleClass.HugeTruck:
                idleSoundID   = SoundManager.e_SoundID.SFX_CAR_TRUCK_IDLE_LOOP;
                engineSoundID = SoundManager.e_SoundID.SFX_CAR_TRUCK_STEADY_LOOP;
                break;
            default:
                idleSoundID   = SoundManager.e_SoundID.SFX_CAR_SEDAN_IDLE_LOOP;
                engineSoundID = SoundManager.e_SoundID.SFX_CAR_SEDAN_STEADY_LOOP;
                break;
        }

        // Neutral tuning: no extra roll drag and a power multiplier of 1.
        extra_drag = 0.0f;
        extra_power = 1.0f;
	}

    /// <summary>
    /// Teleports the car and seeds its track tracking, so it must run before the first update,
    /// which needs last_track_dist as a starting guess.
    /// </summary>
    public void place_car(Track track, Vector3 position, Vector3 direction)
    {
        // The body is kinematic while the transform is moved and is handed back to physics
        // afterwards.
        m_rigid_body.isKinematic = true;

        m_state.position = position;
        m_state.direction = direction;
        m_game_object.transform.position = position;
        m_game_object.transform.up = direction;

        m_rigid_body.isKinematic = false;

        m_state.track_distance = track.spline.find_closest_dist(transform.position);
        TrackSpline.Sample sample = track.spline.sample(m_state.track_distance);

        m_state.track_position = sample.position;
        m_state.track_direction = sample.forward;
        m_state.track_right = sample.right;

        m_state.total_track_dist = 0.0f;
        // Stored as a fraction of the spline length so that update can detect crossing the start
        // line.
        m_state.last_track_dist = m_state.track_distance / track.spline.length;
        m_state.steering_direction = m_state.track_direction;
    }

    public void update(Track track, ControlsInput car_input,  float delta_time)
    {
        // The track lookup is seeded with last frame's lap fraction; the result is an absolute
        // distance along the spline.
        m_state.track_distance = m_carsMgr.GetCachedDist(transform.position, m_state.last_track_dist);
        CarsManager.CachedSample center_sample = new CarsManager.CachedSample();
        m_carsMgr.GetCachedSample(ref center_sample, m_carsMgr.CenterSamples, m_state.track_distance / track.spline.length);
        m_state.track_position = center_sample.position;
        m_state.track_direction = center_sample.forward;
        m_state.track_right = center_sample.right;

        // accumulate lap distances
        float alpha_after = m_state.track_distance / track.spline.length;
        float alpha_before = m_state.last_track_dist;
        float alpha_delta = alpha_after - alpha_before;
        if(alpha_delta > 0.5f)
            alpha_delta = -(alpha_before + (1.0f - alpha_after));
        else
        if(alpha_delta < -0.5f)
            alpha_delta = alpha_after + (1.0f - alpha_before);
        m_state.total_track_dist += alpha_delta;
        m_state.last_track_dist = alpha_after;

        // While airborne, engine force, steering and surface drag are skipped; the car only gets
        // the track-follow torque and the boundary forces and keeps the drag set by JumpCoroutine.
        if(m_state.isJump)
        {
            FollowTrack(track, delta_time);
            KeepWithinBoundaries(track, delta_time);

            m_state.position = transform.position;
            m_state.direction = transform.up;
            m_state.velocity = m_rigid_body.velocity;
            m_state.speed = m_rigid_body.velocity.magnitude;
            m_state.steering_direction = car_input.wheel_direction;
            m_state.wheel_torque = 0.0f;
            m_state.skid_amount = 0.0f;

            // Any tire loop is stopped while in the air.
            UpdateTireSound(false);

            return;
        }

        // Resets mass, drag and the car* values for this frame, which is why the multipliers below
        // do not compound from frame to frame.
        SelectCarPhysProperty(track);
        carPower *= m_powerBoost;

        // the player brakes when not accelerating
        if(m_state.index == 0)
        {
            // Overrides the roll drag just set, so releasing the throttle slows the player down.
            if(car_input.acceleration == 0.0f && !m_gameMgr.debugAutoDrive)
                m_rigid_body.drag = carBreakDrag;
        }

        // AI are always at full throttle and no steering input
        if(m_state.index > 0 || m_gameMgr.debugAutoDrive)
        {    
            car_input.acceleration = 1.0f;
            car_input.steering = 0.0f;
        }
        
        // this guy is done, so power him down!
        if(m_state.allLapsDone)
        {
            car_input.acceleration = 0.0f;
            
            // The fraction of the current lap times the spline length gives how far into the new
            // lap the car is. Once that exceeds 5 * (4 - placement), heavy drag stops it. For
            // example, placement 1 coasts 15 units and placement 3 coasts 5.
            if(m_state.total_track_dist % 1.0f * track.spline.length > 5.0f * (4 - m_carsMgr.car_stats(m_state.index).placement))
                m_rigid_body.drag = 3.0f;
        }

        // AI cars return here until their start delay runs out, after their physics values have
        // already been set.
        if(m_state.index > 0 && m_countDown > 0)
        {
            m_countDown--;
            return;
        }

        // speed values
        Vector3 velocity = m_rigid_body.velocity;
        // The car's local up axis is its forward direction in this 2D setup; transform.right is
        // its side axis.
        Vector3 a_direction = transform.TransformDirection(Vector3.up);
        Vector3 o_direction = transform.right;
        float o_velocity = Vector3.Dot(o_direction, velocity); //...in orthogonal direction
        float r_velocity  = velocity.magnitude; //...in car dir
        float a_velocity = Vector3.Dot(a_direction, velocity); //...in car dir
        float acceleration = car_input.acceleration;

        if(m_state.index > 0)
        {
            carPower *= m_gameMgr.opponentPower;
        }

        // compute accleration
        Vector3 powerVec = a_direction * carPower * acceleration * carMass;
        
        // surface slowdown factors
        ComputeSurfaceDrag(track, car_input, delta_time);
        // Adds to the drag that SelectCarPhysProperty reset this frame; KeepWithinBoundaries may
        // add more.
        m_rigid_body.drag += m_surfaceLinearDrag;
        float surfaceAngularDrag = m_surfaceAngularDrag;
        
        // compute turning wheel impulse
        float turnTorque = -carTurnSpeed * surfaceAngularDrag * carMass * 800.0f;
         
        // compute steering friction - fade this off as we approach the top speed
        float maxSteeringLookup = Mathf.Lerp(1.0f, 0.3f, r_velocity / carTopSpeed);
        float friction = maxSteeringLookup * carGrip;
        // Pushes against the sideways part of the velocity, which keeps the car from sliding out.
        Vector3 frictionVec = -o_direction * o_velocity * carMass * friction * 1000.0f;
        
        // Steering follow track for all cars (not necessary for player)
        if(m_state.index > 0 || m_gameMgr.debugAutoDrive)
        {
            FollowTrack(track, delta_time);
        }
    
        KeepWithinBoundaries(track, delta_time);

        // Uses top speed before the boost multiplier below, so a boost raises the engine pitch
        // further.
        updateEngineSound(r_velocity / carTopSpeed);
            
        // a turbo is active
        carTopSpeed *= m_powerBoost;

        // Ease power down to top speed
        float powerModRatio = Mathf.Clamp01((carTopSpeed - r_velocity) / carTopSpeed * (1.0f / 0.15f));

        // Auto deceleration
        if(powerModRatio > 0.0f) m_rigid_body.AddForce(powerVec * powerModRatio * delta_time);

        // apply steering
        if(a_velocity > 0.01f)
        {
            // Ramps turning in over the first 5 units of forward speed, so 2.5 gives half the turn
            // torque.
            float turnDrive = Mathf.Lerp(0.0f, 1.0f, a_velocity * (1.0f / 5.0f));
            // Accumulate car turning torque
            m_rigid_body.AddTorque(turnDrive * turnTorque * delta_time);
            
            m_rigid_body.AddForce(frictionVec * delta_time);
        }

        // update out parameters
        m_state.position = transform.position;
        m_state.direction = transform.up;
        m_state.velocity = m_rigid_body.velocity;
        m_state.speed = m_rigid_body.velocity.magnitude;
        m_state.steering_direction = car_input.wheel_direction;
        m_state.wheel_torque = car_input.acceleration;
        // With zero velocity, normalized returns a zero vector, the dot product is 0, and skid
        // reads 1; reversing gives a dot product of -1, which clamps to 1.
        m_state.skid_amount = Mathf.Clamp01(1.0f - Vector3.Dot(m_state.direction, m_state.velocity.normalized));
    }

    /// <summary>
    /// The paused flag is not read; engine and tire sounds are cut without a fade, and
    /// updateEngineSound restarts them on the next player update.
    /// </summary>
    public void on_pause(bool paused)
    {

        KillEngineSounds(true);
        KillTireSqueal(true);
    }

    /// <summary>
    /// The player uses its own upgrades, while AI cars sit at the 0.5 midpoint of each min..max
    /// range unless debugAI is set. Each property is interpolated between the track type's base and
    /// max values.
    /// </summary>
    private void SelectCarPhysProperty(Track track)
    {
        upgradeSpeed            = m_state.index == 0 ? carUpgrades[0] : 0.5f;
        upgradeAcceleration     = m_state.index == 0 ? carUpgrades[1] : 0.5f;
        upgradeDurability       = m_state.index == 0 ? carUpgrades[2] : 0.5f;
        upgradeSteering         = m_state.index == 0 ? carUpgrades[3] : 0.5f;

        if(m_gameMgr.debugAI)
        {
            upgradeSpeed            = carUpgrades[0];
            upgradeAcceleration     = carUpgrades[1];
            upgradeDurability       = carUpgrades[2];
            upgradeSteering         = carUpgrades[3];
        }

        carMass                 = m_Properties.carMass;
        carBreakDrag            = m_Properties.carBreakDrag;

        // Also stores the remapped track type in trackType, which UpdateTireSound reads to choose
        // asphalt or dirt squeal.
        int track_type = (int)(trackType = TrackUtil.RemapTrackType(track.type));
        carPower                = Mathf.Lerp(m_Properties.trackProperty[track_type].power, m_Properties.trackProperty[track_type].powerMax, upgradeAcceleration);
        carTurnSpeed            = Mathf.Lerp(m_Properties.trackProperty[track_type].turnSpeed, m_Properties.trackProperty[track_type].turnSpeedMax, upgradeSteering);
        carGrip                 = Mathf.Lerp(m_Properties.trackProperty[track_type].grip, m_Properties.trackProperty[track_type].gripMax, upgradeDurability);
        carRollDrag             = Mathf.Lerp(m_Properties.trackProperty[track_type].rollDrag, m_Properties.trackProperty[track_type].rollDrag, upgradeDurability);
        carAngularDrag          = m_Properties.trackProperty[track_type].angularDrag;
        // Top speed grows with power over roll drag; Max prevents division by zero. Example: power
        // 100, roll drag 2, speed factor 10 gives 0.019 * 50 * 10 = 9.5.
        carTopSpeed             = 0.019f * (carPower / Mathf.Max(0.0001f, carRollDrag)) * Mathf.Lerp(m_Properties.trackProperty[track_type].topSpeed, m_Properties.trackProperty[track_type].topSpeedMax, upgradeSpeed);
        
        // extra_drag is added after top speed is computed, so it raises rigid body drag without
        // lowering the computed top speed; extra_power scales both power and top speed.
        carRollDrag += extra_drag;    
        carPower *= extra_power;
        carTopSpeed *= extra_power;

        // longer cars should always turn faster
        float turn_speed_scale = Mathf.Lerp(1.0f, m_carsMgr.turnSpeedByLength, Mathf.Clamp01((m_collider.size.y - m_carsMgr.turnSpeedMinLen) / (m_carsMgr.turnSpeedMaxLen - m_carsMgr.turnSpeedMinLen)));
        carTurnSpeed *= turn_speed_scale;
        
        // Needs carTopSpeed, so it must come after the top speed is computed.
        ModulateTurnSpeed();

        // Update rigidbody
        m_rigid_body.mass = m_Properties.carMass;
        m_rigid_body.drag = carRollDrag;
        m_rigid_body.angularDrag = carAngularDrag;
        
        debugTopSpeed = carTopSpeed;
    }

    /// <summary>
    /// Scales the player's turn speed by a speed-indexed table in CarsManager, with linear blending
    /// between neighbouring entries.
    /// </summary>
    private void ModulateTurnSpeed()
    {
        // only for player
        if(m_state.index != 0)
            return;

        // m_state.velocity is last frame's value, because update writes it only at the end.
        float speed_ratio = m_state.velocity.magnitude / carTopSpeed;
        // Example with a 5-entry table: ratio 0.6 gives index 2.4, which blends entries 2 and 3 at
        // 0.4; ratio 1.2 gives 4.8, which clamps both indices to entry 4.
        float speed_index = speed_ratio * (m_carsMgr.turnDampBySpeed.Length - 1);
        int idx0 = Mathf.Min((int)speed_index, m_carsMgr.turnDampBySpeed.Length - 1);
        int idx1 = Mathf.Min(idx0 + 1, m_carsMgr.turnDampBySpeed.Length - 1);
        float speed_scale = Mathf.Lerp(m_carsMgr.turnDampBySpeed[idx0], m_carsMgr.turnDampBySpeed[idx1], speed_index % 1.0f);
        carTurnSpeed *= speed_scale;
    }

    /// <summary>
    /// Rebuilds the surface flags from the layers under the car's last stored position. Linear
    /// drags from water, oil, mud and gravel add up, and grip and steering are combined into
    /// m_surfaceAngularDrag.
    /// </summary>
    private void ComputeSurfaceDrag(Track track, ControlsInput car_input, float delta_time)
    {
        // which suface material is the car driving on?
        m_state.in_water = false;
        m_state.in_mud = false;
        m_state.in_gravel = false;
        m_state.in_oil = false;

        // Fades oil grip loss over time; an oil layer below sets it straight back to 1.
        m_state.oil_on_tires = Mathf.Clamp01(m_state.oil_on_tires - 0.5f * delta_time);

        // extra linear drag from the surface layers under the car
        float surfaceLinearDrag = 0.0f;
        if(track.surface.sample(m_state.position).layer_present((int)Track.SurfaceMap.Layer.WATER))
        {
            surfaceLinearDrag += m_Properties.carWaterDrag;
            m_state.in_water = true;
        }
        if(track.surface.sample(m_state.position).layer_present((int)Track.SurfaceMap.Layer.OIL))
        {
            surfaceLinearDrag += m_Properties.carOilDrag;
            m_state.oil_on_tires = 1.0f;
            m_state.in_oil = true;
        }
        if(track.surface.sample(m_state.position).layer_present((int)Track.SurfaceMap.Layer.MUD))
        {
            surfaceLinearDrag += m_Properties.carMudDrag;
            m_state.in_mud = true;
        }

        float gravel_steering_noise = 0.0f;
        if(track.surface.sample(m_state.position).layer_present((int)Track.SurfaceMap.Layer.GRAVEL))
        {
            surfaceLinearDrag += m_Properties.carGravelDrag;
            // Perlin noise of the position mapped to -1..1, so the same spot on gravel always
            // nudges the steering the same way.
            gravel_steering_noise = Mathf.Lerp(-1.0f, 1.0f, Mathf.PerlinNoise(m_state.position.x / 10.0f, m_state.position.y / 10.0f));
            m_state.in_gravel = true;
        }

        // Oil removes up to 80% of grip and mud another 30%; both at full strength give -0.1,
        // which clamps to 0, so the car cannot steer.
        float surfaceAngularDrag = Mathf.Clamp01(1.0f - m_state.oil_on_tires * 0.8f - (m_state.in_mud ? 0.3f : 0.0f));

        float steering = Mathf.Clamp(car_input.steering + gravel_steering_noise, -1.0f, 1.0f);

        m_surfaceLinearDrag = surfaceLinearDrag;
        m_surfaceAngularDrag = surfaceAngularDrag * steering;
    }

    /// <summary>
    /// Turns the car toward a point ahead on the centre line, shifted sideways by rail_dist.
    /// </summary>
    private void FollowTrack(Track track, float delta_time)
    {
        
        // The look-ahead grows with speed but stays between 10 and the manager's lookAheadDist.
        float lookAheadDist = m_state.track_distance + Mathf.Clamp(m_state.speed, 10.0f, m_carsMgr.lookAheadDist);
        CarsManager.CachedSample look_ahead_sample = new CarsManager.CachedSample();
        m_carsMgr.GetCachedSample(ref look_ahead_sample, m_carsMgr.CenterSamples, lookAheadDist /  track.spline.length);
        Vector3 follow_vector = look_ahead_sample.position + rail_dist * look_ahead_sample.right;
        Vector3 grid_dir = (follow_vector - transform.position).normalized;
        
        // A positive value means the target lies to the car's right, and the negated torque turns
        // the car clockwise toward it.
        float steerer = Vector3.Dot(grid_dir, transform.right);
        float followTrackTorque = -1.0f * steerer * m_carsMgr.followTrackForce * carTurnSpeed * carMass * 800.0f;
        m_rigid_body.AddTorque(followTrackTorque * delta_time);
    }

    /// <summary>
    /// Keeps the car on the road. It tests the collider corner nearest the side boundary, adds soft
    /// drag inside the edge band, pushes the car back toward the track, gives the player steer
    /// assist, and triggers edge collision effects.
    /// </summary>
    private void KeepWithinBoundaries(Track track, float delta_time)
    {
        if(m_gameMgr.debugFreeDrive || m_gameMgr.autogenCollider)
            return;
        
        float track_width = track.spline.default_track_width;
    
        float boundary_overshoot;
        float boundary_width;
        Vector3 boundary_contact;
        Vector3 boundary_normal;

        // Decides which side boundary to test from which side of the centre line the car is on.
        bool on_the_right = Vector3.Dot(m_state.track_right, m_state.position - m_state.track_position) > 0.0f;
        bool facing_forward = on_the_right ? Vector3.Dot(transform.up, m_state.track_right) > 0.0f : Vector3.Dot(transform.up, m_state.track_right) < 0.0f;
        // Picks the collider corner on that side, at the front if the car heads toward that
        // boundary and at the rear otherwise, so the corner nearest the edge is measured.
        Vector3 point       = transform.position + m_collider.size.x * (on_the_right ? 0.5f : -0.5f) * transform.right
                            + m_collider.size.y * (facing_forward ? 0.5f : -0.5f) * transform.up;
        float forward_dist  = Vector3.Dot(transform.up, m_state.track_direction) * (m_collider.size.y * 0.5f);
        float look_forward = m_state.track_distance + forward_dist * (facing_forward ? 1.0f : -1.0f);
        // Adding a whole lap keeps the fraction positive when look_forward is slightly negative
        // near the start line.
        float alpha  = look_forward / track.spline.length + 1.0f;
        CarsManager.CachedSample boundary_sample = new CarsManager.CachedSample();
        if(on_the_right)
        {
            m_carsMgr.GetCachedSample(ref boundary_sample, m_carsMgr.RightSamples, alpha);
            // Both normals point from the boundary back toward the track centre.
            boundary_normal = -1.0f * boundary_sample.right;
        }
        else
        {
            m_carsMgr.GetCachedSample(ref boundary_sample, m_carsMgr.LeftSamples, alpha);
            boundary_normal = boundary_sample.right;
        }
        boundary_contact = boundary_sample.position;

        // Penetration depth
        boundary_overshoot = Vector3.Dot(point - boundary_sample.position, boundary_normal);  

        boundary_width = boundary_sample.width;

        // slow the car smoothly outside the boundary
        if(boundary_width > 0.01f && boundary_overshoot < boundary_width && !m_state.isJump)
        {
            // Example: width 4 and overshoot 1 give a factor of 0.75, adding 0.75 * edgeSoftDrag
            // to the drag; overshoot 0 or less gives the full factor.
            m_state.softEdgeFactor = 1.0f - Mathf.Clamp01(boundary_overshoot / (boundary_width));
            m_rigid_body.drag += m_state.softEdgeFactor * m_carsMgr.edgeSoftDrag;
        }
        else
        {
            m_state.softEdgeFactor = 0.0f;
        }  
        
        // Check collision
        float collide_ratio = 1.0f - Mathf.Clamp01(boundary_overshoot / (m_carsMgr.edgeCollisionPad));
        
        // Ease the correction force to simulate collision (lower when entering the edge - the overshoot > 0 case - higher when deeper in the edge)
        float correction_hard = Mathf.Lerp(0.0f, m_carsMgr.edgeForceHard, collide_ratio);
        float correction_soft =  m_carsMgr.edgeForceSoft * m_state.softEdgeFactor;
        // The stronger of the hard and soft push wins; when both are 0 the applied force is zero.
        float correction = Mathf.Max(correction_hard, correction_soft);
        
        // Correction force
        Vector3 correction_normal = boundary_normal * correction * carMass * 1000.0f;        
        m_rigid_body.AddForce(correction_normal * delta_time);
        
        // car assist steering when near the boudaries
        if(m_state.index == 0 && m_carsMgr.steerAssistForce > 0.0f)
        {
            // Uses the fixed maximum look-ahead, unlike FollowTrack's speed-scaled one.
            float look_ahead_dist = m_state.track_distance + m_carsMgr.lookAheadDist;
            CarsManager.CachedSample look_ahead_sample = new CarsManager.CachedSample();
            m_carsMgr.GetCachedSample(ref look_ahead_sample, m_carsMgr.CenterSamples, look_ahead_dist / track.spline.length);
            Vector3 look_ahead_dir = (look_ahead_sample.position - transform.position).normalized;
            
            // scale correction to local speed
            float ferp = Mathf.Clamp01(m_state.velocity.magnitude / carTopSpeed);
            Vector3 steer_local_dir = m_state.track_direction;
            float side_test = Vector3.Dot(transform.up, m_state.track_right);

            // When the car already points away from its nearer boundary, its own heading is used
            // as the local direction, which contributes no turning torque.
            if(on_the_right && side_test <= 0.0f || !on_the_right && side_test >= 0.0f)
                steer_local_dir = transform.up;
            
            look_ahead_dir = Vector3.Lerp(steer_local_dir, look_ahead_dir, ferp * ferp);
            
            // Assist is strongest when the corner is at or past the line and fades to 0 once it is
            // half the track width plus the boundary width inside.
            float boundary_curve_ratio = Mathf.Clamp01(boundary_overshoot / (0.5f * track_width + boundary_width));
            float correction_debug = Mathf.Lerp(m_carsMgr.steerAssistForce, 0f, boundary_curve_ratio);
            
            float steer_correction_inclination = -1.0f * Vector3.Dot(look_ahead_dir, transform.right) * correction_debug * carTurnSpeed * carMass * 800.0f;
            m_rigid_body.AddTorque(steer_correction_inclination * delta_time);        
        }
        
        // handle barriers collision
        if (m_state.index == 0 && collide_ratio > 0f) {
            OnCollide(Car.e_ColliderType.EDGE, boundary_contact);
        }
    }

    /// <summary>
    /// Starts a squeal loop only when none is playing; asphalt-type tracks get tire squeal and the
    /// others get the dirt loop.
    /// </summary>
    public void UpdateTireSound(bool doSqueal)
    {
        if (!doSqueal || m_gameMgr.muteSound)
        {
            KillTireSqueal(false);
        }
        else
        if (m_tireSqueal == null)
        {
            if (trackType == Track.Type.Race || trackType == Track.Type.City)
                m_tireSqueal = m_soundMgr.Play(SoundManager.e_SoundID.SFX_TIRE_SQUEAL_LOOP);
            else
                m_tireSqueal = m_soundMgr.Play(SoundManager.e_SoundID.SFX_TIRE_DIRT_LOOP);
            
        }
    }

    private void KillTireSqueal(bool skipFade)
    {
        if (m_tireSqueal != null)
        {
            m_soundMgr.Kill(m_tireSqueal, skipFade);
            m_tireSqueal = null;
        }
    }

    /// <summary>
    /// Player only. Crossfades the idle and steady loops by speed as a fraction of top speed,
    /// restarting missing sources and skipping work when the speed in hundredths has not changed.
    /// </summary>
    private void updateEngineSound(float unitCarSpeed)
    {
        if(m_state.index != 0)
        {
            return;
        }

        if (m_gameMgr.muteSound)
        {
            KillEngineSounds(false);
            return;
        }

        if(m_engineSound == null)
        {
            // A new source needs its volume and pitch set, so the speed cache is reset to -1.
            m_engineSound = m_soundMgr.Play(engineSoundID, transform);
            

            m_lastCarSpeed = -1;
        }
        
        if(m_idleSound == null)
        {
            m_idleSound = m_soundMgr.Play(idleSoundID, transform);
            
            m_lastCarSpeed = -1;
        }

        if(m_idleSound == null || m_engineSound == null)
        {
            return;
        }

        // provides an optimization to not re-set 
        if(m_lastCarSpeed == (int)(unitCarSpeed * 100))
        {
            return;
        }
        
        if(unitCarSpeed < 0.01f)
        {
            m_soundMgr.MuteSound(m_engineSound, true);
            m_soundMgr.MuteSound(m_idleSound, false);
        }
        else
        {
            m_soundMgr.MuteSound(m_engineSound, false);
            m_soundMgr.MuteSound(m_idleSound, false);
            
            // Below 0.25 of top speed the idle loop fades out as the rev loop fades in; at 0.1
            // idle volume is 0.6 and rev volume 0.4, and from 0.25 upward only the rev loop is
            // heard.
            float crossVal = 0.25f;
            float steadyVolume  = Mathf.Clamp01((crossVal - unitCarSpeed) / crossVal);
            float revVolume     = Mathf.Clamp01(unitCarSpeed / crossVal);

            float idlePitch     = 1.0f + unitCarSpeed;
            // Lerp clamps, so engine pitch stops at maxPitch above top speed, while idle pitch
            // keeps rising with speed.
            float engPitch      = Mathf.Lerp(minPitch, maxPitch, unitCarSpeed);

            m_idleSound.pitch   = idlePitch;
            m_idleSound.volume  = steadyVolume;

            m_engineSound.pitch = engPitch;
            m_engineSound.volume= revVolume;
        }

        m_lastCarSpeed = (int)(unitCarSpeed * 100);
    }

    /// <summary>
    /// Both loops are released together, keyed on the engine source, and the speed cache is reset
    /// so new sources get tuned.
    /// </summary>
    private void KillEngineSounds(bool skipFade)
    {
        if (m_engineSound != null)
        {
            m_soundMgr.Kill(m_engineSound, skipFade);
            m_soundMgr.Kill(m_idleSound, skipFade);
            m_engineSound = null;
            m_idleSound = null;
            m_lastCarSpeed = -1;
        }
    }

    /// <summary>
    /// Uses the first contact point when there is one, otherwise the centre of the collider's front
    /// edge in world space.
    /// </summary>
    public void OnCollide(e_ColliderType colliderType, Collision2D collision)
    {
        Vector3 worldContactPos;

        if (collision != null && collision.contacts.Length > 0)
        {
             worldContactPos = new Vector3 (collision.contacts [0].point.x, collision.contacts [0].point.y, 0f);
        }
        else
        {
            worldContactPos = transform.TransformPoint(new Vector3(0f, 0.5f * m_collider.size.y, 0f));
        }

        OnCollide(colliderType, worldContactPos);
    }

    /// <summary>
    /// Player only, with a 0.5 second cooldown on level time shared by every collider type.
    /// </summary>
    public void OnCollide(e_ColliderType colliderType, Vector3 worldContactPos)
    {
        if (m_state.index != 0)
        {
            return;
        }

        if (m_lastHitEffectTime + 0.5f > Time.timeSinceLevelLoad)
        {
            return;
        }

        m_lastHitEffectTime = Time.timeSinceLevelLoad;

        switch (colliderType)
        {
            case e_ColliderType.BARREL:
                m_soundMgr.Play(SoundManager.e_SoundID.SFX_COLLIDE_PROP);
                break;

            case e_ColliderType.CAR:
                m_soundMgr.Play(SoundManager.e_SoundID.SFX_COLLIDE_CAR);
                break;

            case e_ColliderType.EDGE:
                m_soundMgr.Play(SoundManager.e_SoundID.SFX_COLLIDE_EDGE);
                break;
        }

        // One sparks object from CarsManager is reparented to whichever car last hit something and
        // moved to the contact point in that car's local space.
        GameObject effect = m_carsMgr.sparks_effect;
        if (effect.transform.parent != transform)
        {
            effect.transform.parent = transform;
        }

        effect.transform.localPosition = transform.InverseTransformPoint(worldContactPos);

        // Particle effects
        ParticleSystem[] pSys = effect.GetComponentsInChildren<ParticleSystem>();
        foreach (ParticleSystem p in pSys)
        {
            p.Emit(1000);
        }
    }

    /// <summary>
    /// Stopping by name and restarting resets the boost timer, so a second pick-up extends the
    /// boost instead of stacking it, because m_powerBoost is assigned rather than multiplied.
    /// </summary>
    public void OnSpeedPowerup()
    {
        StopCoroutine("SpeedPowerupCoroutine");
        StartCoroutine("SpeedPowerupCoroutine");
    }

    private IEnumerator SpeedPowerupCoroutine()
    {
        m_powerBoost = m_carsMgr.speedBoost;
        m_state.is_boosting = true;
        m_soundMgr.Play(SoundManager.e_SoundID.SFX_POWERUP_SPEED);
        yield return new WaitForSeconds(m_carsMgr.speedBoostTime);
        m_state.is_boosting = false;
        m_powerBoost = 1.0f;
    }

    /// <summary>
    /// Only the ramp's top edge launches a jump; touching the other edges may push the car away
    /// instead.
    /// </summary>
    public void OnJumpEnter(GameObject jumpObject, Util.RectEdge ramp_edge)
    {
        if (ramp_edge != Util.RectEdge.TOP)
        {
            Vector3 toObstacle = (jumpObject.transform.position - transform.position).normalized;
            float alongMotionComp = Vector3.Dot(m_state.velocity, toObstacle);
            float push_force = 0.0f;
            Vector3 push_dir = -toObstacle;

            // The push applies only on the bottom edge while moving toward the ramp centre; it
            // goes along the ramp's up axis with strength proportional to the approach speed.
            if (alongMotionComp > 0.0f && ramp_edge == Util.RectEdge.BOTTOM)
            {
                switch (ramp_edge)
                {
                    case Util.RectEdge.BOTTOM:
                        push_dir = jumpObject.transform.up;
                        break;

                    case Util.RectEdge.LEFT:
                        push_dir = jumpObject.transform.right;
                        break;

                    case Util.RectEdge.RIGHT:
                        push_dir = -jumpObject.transform.right;
                        break;

                    case Util.RectEdge.TOP:
                        push_dir = -jumpObject.transform.up;
                        break;
                }

                float push_strength = 10000.0f;
                push_force = alongMotionComp * carMass * push_strength * Time.deltaTime;
                m_rigid_body.AddForce(push_force * push_dir);
            }

            return;
        }

        // Must not be too close to the previous jump
        if (m_state.jumpLastTime + 1.0f > Time.timeSinceLevelLoad)
        {
            return;
        }
        
        StartCoroutine(JumpCoroutine());
    }

    /// <summary>
    /// Runs the airborne phase: isJump switches update to its reduced path until the simulated
    /// altitude falls back to zero.
    /// </summary>
    private IEnumerator JumpCoroutine()
    {
        // notify the rewards logic that the player used a ramp
        if(m_state.index == 0)
            RewardsLogic.car_used_ramp();

        m_state.jumpLastTime = Time.timeSinceLevelLoad;
        
        // Zero drag lets the car coast, because the jump path in update does not restore drag.
        m_rigid_body.drag = 0.0f;
        m_rigid_body.angularDrag = 0f;
        m_state.isJump = true;
        m_state.jumpCamHeight = m_carsMgr.jumpCamHeight;

        if(m_state.index == 0)
        {
            // Forces full-speed engine pitch at takeoff.
            updateEngineSound(1.0f);
            m_soundMgr.Play(SoundManager.e_SoundID.SFX_JUMP);

            // Velocity boost (for coming off the jump
            m_rigid_body.velocity = m_carsMgr.speedBoost * m_rigid_body.velocity;
        }

        // here we apply the jump ramp upward boost
        float catapultSpeed = m_carsMgr.jumpRampBoost;
        // Example: ramp boost 10 at 30 degrees gives an upward speed of 5, about 1.02 seconds of
        // flight under 9.8 gravity.
        float vertVel = catapultSpeed * Mathf.Sin(Mathf.Deg2Rad * m_carsMgr.jumpRampAngle);

        // This is the logic to make the vehicle leave the ground by the ramp - This calculates the upwards takeoff velocity
        m_state.jump_altitude = 0.001f;
        float t = 0f;
        while (m_state.jump_altitude > 0.0f)
        {
            // apply ramp gravity
            vertVel -= 9.8f * Time.deltaTime;
            
            // jump altitude level
            m_state.jump_altitude += vertVel * Time.deltaTime;

            t += Time.deltaTime;
            yield return null;
        }

        // not in jump anymore
        if(m_state.index == 0)
        {
            m_soundMgr.Play(SoundManager.e_SoundID.SFX_LAND);
        }

        m_state.jump_altitude = 0.0f;
        m_state.isJump = false;
    }
}
