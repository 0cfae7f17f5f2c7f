// Issue 7: the race (jobs 11, 12, 13) in the "track" scene TrackScene builds, loaded by Loader as the tracks screen
// does, driven by the host's input; and CarControls' mapping of input to steering and throttle.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class RaceTests
{
	/// <summary>
	/// The track every race in this file loads, in both competition and ghost mode, and whose
	/// progress entry the rewards test reads back.
	/// </summary>
	const string TrackId = "raceway_easy_001";

	// A fresh world with the server, booted; the race scene registered.
	static void Setup()
	{
		TestWorld.Start(withServer: true);
		Host.RegisterScene("track", TrackScene.Build);
		TestWorld.Boot();
		// BDD15 is the player's car here; the first test checks its race count in the saved car
		// stats.
		track.Config.set_player_car("BDD15", 1, 1, 1, 1);
		// The field is static, so its value carries over between tests in the same process. Every
		// test sets it to 0, and the ghost test expects an uploaded blob after a single race.
		typeof(GameManager).GetField("m_next_ghost_upload_time", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
	}

	// Play pressed on a track pod: the race loads; one lap keeps the test short.
	static GameManager Load(bool ghost = false)
	{
		// The previous scene may still hold an object named "main". Keeping it lets the wait below
		// tell the newly loaded one apart.
		GameObject old = GameObject.Find("main");
		if (ghost) track.Config.set_for_ghost(TrackId); else track.Config.set_for_competition(TrackId);
		Loader.load_track();
		// && binds tighter than ||, so the wait ends when a new "main" exists or a popup shows. A
		// ghost load with no ghost shows the popup and loads nothing.
		TestWorld.RunUntil(() => GameObject.Find("main") != old && GameObject.Find("main") != null || eltero.PopupMgr.PopupIsShowing);
		// Null when the wait ended on the popup; callers that expect the popup ignore the result.
		GameManager game = GameObject.Find("main")?.GetComponent<GameManager>();
		// Set right after the load, while the countdown is still running.
		if (game != null) game.lapCount = 1;
		return game;
	}

	// The player steers with the arrow keys toward the centre line ahead until done.
	static bool Drive(GameManager game, Func<bool> done, float seconds = 60f)
	{
		CarsManager cars = game.GetComponent<CarsManager>();
		bool left = false, right = false;	// keys change only when the player's mind does
		// Each assignment inside SetKey updates the remembered state, so the host only ever sees a
		// key change, never a repeat.
		Action<bool, bool> keys = (l, r) => { if (l != left) Host.SetKey(KeyCode.LeftArrow, left = l); if (r != right) Host.SetKey(KeyCode.RightArrow, right = r); };
		bool held = TestWorld.RunUntil(() =>
		{
			Car.State s = cars.car_state(0);
			// The target is 15 units down the track from the car's point on the centre line, taken
			// relative to the car.
			Vector3 ahead = s.track_position + s.track_direction * 15f - s.position;
			// This is the z of the cross product of heading and target in the x-y plane. It is
			// positive when the target lies counter-clockwise (left) of the heading.
			float cross = s.direction.x * ahead.y - s.direction.y * ahead.x;
			// With a unit heading, cross/|ahead| is the sine of the angle to the target. No key is
			// held within about 8.6° either side, since sin 8.6° ≈ 0.15.
			keys(cross > 0.15f * ahead.magnitude, cross < -0.15f * ahead.magnitude);
			return done();
		}, seconds);
		// Keys are released, and shown to the game for one frame, so no steering leaks into the
		// next step.
		keys(false, false);
		Host.Frame(1f / 30f);
		return held;
	}

	/// <summary>
	/// Only shown text counts; TextMeshes with a disabled renderer are left out.
	/// </summary>
	static string[] Texts() => UnityEngine.Object.FindObjectsOfType<TextMesh>().Where(t => t.GetComponent<MeshRenderer>().enabled).Select(t => t.text).ToArray();

	// The server stand-in got the events (it answers on its own thread).
	static bool Received(string schema, int count) => TestWorld.RunUntil(() => { System.Threading.Thread.Sleep(10); return TestWorld.Server.Events(schema).Count == count; });

	// A tap on a button TrackUI draws, a frame after it appeared (it is laid out when first drawn).
	static bool Click(string button)
	{
		Host.Frame(1f / 30f);
		bool found = TrackScene.Click(button);
		// Gives the click 0.1 s of frames to take effect before the caller asserts.
		TestWorld.RunUntil(() => false, 0.1f);
		return found;
	}

	[Fact]
	public void RaceDrivenToItsEndGivesResultsAndSavesRewards()
	{
		Setup();
		int coins = Progress.player_state().coins;
		GameManager game = Load();
		Assert.Equal("track", Application.loadedLevelName);
		// The player's car plus three opponents.
		Assert.Equal(3, game.GetComponent<CarsManager>().car_models().Length - 1);

		// countdown 3, 2, 1, GO, then the race
		Assert.True(TestWorld.RunUntil(() => Texts().Contains("2")));
		Assert.Equal(GameManager.Countdown.Mark2, game.countdown);
		Assert.True(TestWorld.RunUntil(() => game.game_state == GameManager.GameState.Playing));
		float behind = 0f;	// the farthest the car's point on the centre line lay ahead of or behind the car
		Assert.True(Drive(game, () =>
		{
			Car.State s = game.GetComponent<CarsManager>().car_state(0);
			behind = Mathf.Max(behind, Mathf.Abs(Vector3.Dot(s.position - s.track_position, s.track_direction)));
			return game.game_state == GameManager.GameState.Results;
		}));
		// Along the track, the centre-line point never lay more than 0.25 units from the car.
		Assert.InRange(behind, 0f, 0.25f);
		TestWorld.RunUntil(() => false, 1f);

		GameManager.RaceResults results = game.race_results;
		Assert.InRange(results.place, 1, 4);
		Assert.InRange(results.track_time, 5f, 60f);
		// The index is place − 1: 1st gets 3 stars, 2nd 2, 3rd 1, 4th none.
		Assert.Equal(new[] { 3, 2, 1, 0 }[results.place - 1], results.stars);
		Assert.Equal(new[] { 1000, 500, 250, 100 }[results.place - 1], results.coins);
		if (results.place == 1) Assert.Contains("You unlocked Raceway Easy-2!", Texts());
		TestWorld.RunUntil(() => false, 6f);	// a win's track-unlock page closes itself, the results follow
		string[] texts = Texts();
		Assert.Contains(new[] { "1st", "2nd", "3rd", "4th" }[results.place - 1], texts);
		float t = results.track_time;
		// The middle field is whole seconds and the last is hundredths. For example, t = 42.375
		// gives "0:42:37". The first field is a fixed 0, and track_time was held to at most 60
		// above.
		Assert.Contains(string.Format("0:{0:D2}:{1:D2}", (int)t, Mathf.FloorToInt((t - Mathf.Floor(t)) * 100f)), texts);
		// Sorted so the check does not depend on the order Buttons() returns.
		Assert.Equal(new[] { "button_next", "button_replay" }, TrackScene.Buttons().Keys.OrderBy(k => k));
		// the app left and come back to on the results: paused, and the pause menu's resume goes back to them
		TestWorld.Type("home");
		Assert.True(game.paused);
		Assert.True(Click("resume_button"));
		Assert.False(game.paused);
		Assert.Equal(new[] { "button_next", "button_replay" }, TrackScene.Buttons().Keys.OrderBy(k => k));

		// rewards: coins, track and car stats, stars; the end-of-level event when the player goes on
		Assert.True(Progress.player_state().coins >= coins + results.coins);
		Progress.Stats stats = Progress.track_state(TrackId).stats;
		Assert.Equal(1, stats.total_races);
		// This is the first race on the track, so its time is the fastest.
		Assert.Equal(results.track_time, stats.fastest_race_time);
		Assert.Equal(results.stars, stats.max_stars);
		Assert.Equal(1, Progress.car_state("BDD15").stats.total_races);
		Assert.True(Click("button_next"));
		Assert.Equal("main", Application.loadedLevelName);
		Assert.Equal("challenges", NavCtrl.startScreen); // the race under 100 s completed the time challenge on this track
		Assert.True(Received("end_of_level", 1));
		var payload = TestWorld.Server.Events("end_of_level")[0]["payload"];
		Assert.Equal(results.place, (int)payload["place"]);
		Assert.True((bool)payload["completed"]);
	}

	[Fact]
	public void PauseStopsTheClockResumeGoesOnRestartReloadsAndQuitGoesToTheMenu()
	{
		Setup();
		GameManager game = Load();
		Assert.True(TestWorld.RunUntil(() => game.game_state == GameManager.GameState.Playing));
		Drive(game, () => game.player_track_time > 2f);

		Assert.True(Click("pause_button"));
		Assert.True(game.paused);
		Assert.Equal(new[] { "quit_button", "restart_button", "resume_button" }, TrackScene.Buttons().Keys.OrderBy(k => k));
		Assert.Contains("PAUSED", Texts());
		float clock = game.player_track_time;
		Vector3 position = game.GetComponent<CarsManager>().car_state(0).position;
		TestWorld.RunUntil(() => false, 2f);
		Assert.Equal(clock, game.player_track_time);
		Assert.Equal(position, game.GetComponent<CarsManager>().car_state(0).position);

		Assert.True(Click("resume_button"));
		Assert.False(game.paused);
		TestWorld.RunUntil(() => false, 1f);
		Assert.True(game.player_track_time > clock + 0.5f);

		// the back key pauses too; restart loads the track again from its countdown
		Host.SetKey(KeyCode.Escape, true);
		Host.SetKey(KeyCode.Escape, false);
		Assert.True(TestWorld.RunUntil(() => game.paused));
		Assert.True(Click("restart_button"));
		Assert.True(TestWorld.RunUntil(() => GameObject.Find("main") != null && GameObject.Find("main") != game.gameObject));
		GameManager again = GameObject.Find("main").GetComponent<GameManager>();
		Assert.Equal(GameManager.GameState.Countdown, again.game_state);
		TestWorld.RunUntil(() => again.game_state == GameManager.GameState.Playing);
		Assert.True(Click("pause_button"));
		Assert.True(Click("quit_button"));
		Assert.Equal("main", Application.loadedLevelName);
		Assert.Equal("garage", NavCtrl.startScreen);
		Assert.Equal(1f, Time.timeScale);
	}

	[Fact]
	public void ACarDrivenAlongTheTrackOverTheRampJumps()
	{
		Setup();
		GameManager game = Load();
		CarsManager cars = game.GetComponent<CarsManager>();
		Assert.True(TestWorld.RunUntil(() => game.game_state == GameManager.GameState.Playing));
		Assert.True(Drive(game, () => cars.car_state(0).isJump));
		Assert.True(Progress.achievement_unlocked("air_time"));
	}

	[Fact]
	public void RecordedRunIsUploadedFetchedAndReplayedAsTheGhost()
	{
		Setup();
		// no ghost yet: the race does not load and the player is told
		Load(ghost: true);
		Assert.Equal("main", Application.loadedLevelName);
		Assert.True(eltero.PopupMgr.PopupIsShowing);
		// Load's wait also ends whenever a popup shows, so a popup left open would end the next
		// load at once.
		eltero.PopupMgr.HidePopup();

		// a named player's run is recorded and uploaded
		bool done = false;
		GoopDriver.login("GhostRacer", () => done = true);
		Assert.True(TestWorld.RunUntil(() => done));
		GameManager game = Load();
		// A longer limit than Drive's default of 60 s.
		Assert.True(Drive(game, () => game.game_state == GameManager.GameState.Results, 70f));
		float time = game.race_results.track_time;
		Assert.True(Received("blob", 1));

		// versus the ghost: fetched into the config, replayed beside the player
		game = Load(ghost: true);
		Assert.NotNull(track.Config.ghost_data);
		Assert.Equal("GhostRacer", game.ghost_name);
		CarsManager cars = game.GetComponent<CarsManager>();
		// The ghost is replayed on its own and is not one of the raced car models.
		Assert.Single(cars.car_models());
		Assert.True(TestWorld.RunUntil(() => game.game_state == GameManager.GameState.Playing));
		Assert.True(Drive(game, () => cars.replay_car_state.total_track_dist > 0.5f));
		Assert.InRange(Vector3.Distance(cars.replay_car_state.position, cars.car_state(0).position), 0f, 30f);
		Assert.Contains("GhostRacer", Texts());
		Assert.True(Drive(game, () => game.game_state == GameManager.GameState.Results));
		// The player places first only when strictly faster than their recorded run; a tie places
		// second.
		Assert.Equal(game.race_results.track_time < time ? 1 : 2, game.race_results.place);
		// A ghost race pays no stars, even for a win.
		Assert.Equal(0, game.race_results.stars);
	}

	[Fact]
	public void AGhostOfOneSampleStaysWhereItWasAndTheRaceEnds()
	{
		Setup();
		// a run recorded for under ten ticks holds one sample
		var recording = new track.ReplayManager();
		recording.fixed_update_for_recording(new Car.State { position = new Vector3(5f, 7f, 0f), direction = Vector3.up }, 0.02f);
		// Sent straight to the server rather than recorded by a driven race.
		GoopManager.instance.send_ghost(recording.get_recording(new track.ReplayManager.Info { goop_user_name = "Blink", car_id = "BDD15", track_id = TrackId, track_time = 1f }), TrackId, "BDD15");
		Assert.True(Received("blob", 1));

		GameManager game = Load(ghost: true);
		Assert.Equal("Blink", game.ghost_name);
		Assert.True(TestWorld.RunUntil(() => game.game_state == GameManager.GameState.Playing));
		Assert.True(Drive(game, () => game.game_state == GameManager.GameState.Results));
		Assert.Equal(new Vector3(5f, 7f, 0f), game.GetComponent<CarsManager>().replay_car_state.position);
		// The ghost's recorded 1 s beats any driven lap, which the first test holds to at least 5
		// s.
		Assert.Equal(2, game.race_results.place);
	}

	[Fact]
	public void CarControlsMapEachControlTypesInputToSteeringAndThrottle()
	{
		TestWorld.Start(withServer: false);
		Camera camera = new GameObject("gui_camera").AddComponent<Camera>();
		// Half the screen height means one world unit per screen pixel, so touch positions below
		// are in pixels.
		camera.orthographicSize = Screen.height / 2f;
		var controls = new CarControls(new Material((Shader)null), new Material((Shader)null), Vector3.up, camera) { left_right_steer_bias = 0.25f, left_right_steer_speed = 0.5f };
		Func<CarControls.Type, Car.ControlsInput> step = type =>
		{
			// The frame comes first so update reads the key, touch or tilt state set just before.
			Host.Frame(0.1f);
			controls.type = type;
			controls.update(camera, 0.1f, Vector3.up);
			return controls.cur_input;
		};

		foreach (var type in new[] { CarControls.Type.TwoArrows, CarControls.Type.OneArrow })
		{
			// With no input the car accelerates fully.
			Assert.Equal(1f, step(type).acceleration);
			Host.SetKey(KeyCode.LeftArrow, true);
			// Steering is the bias plus speed times time held: 0.25 + 0.5 × 0.1 = 0.3, then 0.25 +
			// 0.5 × 0.2 = 0.35. Left is negative.
			Assert.Equal(-0.3f, step(type).steering, 3);
			Assert.Equal(-0.35f, step(type).steering, 3);
			Host.SetKey(KeyCode.LeftArrow, false);
			Host.SetTouches(new Vector2(900, 300));
			Assert.True(step(type).steering > 0f);
			// One touch on each half of the screen brakes.
			Host.SetTouches(new Vector2(900, 300), new Vector2(100, 300));
			Assert.Equal(0f, step(type).acceleration);
			Host.SetTouches();
		}

		// the wheel in its corner points the car where the finger is from its centre; the other half brakes
		Host.SetTouches(new Vector2(230 + 100, 230 + 100));
		Assert.Equal(1f, step(CarControls.Type.WheelLeft).steering, 3);
		Assert.Equal(1f, controls.cur_input.acceleration);
		Host.SetTouches(new Vector2(230 - 100, 230 + 100));
		Assert.Equal(-1f, step(CarControls.Type.WheelLeft).steering, 3);
		Host.SetTouches(new Vector2(900, 200));
		Assert.Equal(0f, step(CarControls.Type.WheelLeft).acceleration);
		Host.SetTouches();
		// The right wheel's centre is 230 px in from the right edge of a 1024 px wide screen.
		Host.SetMouse(1024 - 230, 230 + 100, true);	// the mouse as a finger: straight up from the right wheel
		Assert.InRange(step(CarControls.Type.WheelRight).steering, -0.05f, 0.05f);
		Host.SetMouse(1024 - 230, 230 + 100, false);

		Host.SetAcceleration(new Vector3(0.3f, 0, 0));
		Assert.Equal(1f, step(CarControls.Type.Tilt).steering, 3);
		Host.SetAcceleration(new Vector3(-0.175f, 0, 0));
		Assert.Equal(-0.5f, step(CarControls.Type.Tilt).steering, 3);
		Host.SetAcceleration(new Vector3(0.02f, 0, 0));
		// A small tilt gives exactly no steering.
		Assert.Equal(0f, step(CarControls.Type.Tilt).steering);
		Host.SetTouches(new Vector2(500, 500));
		// In tilt mode any touch brakes.
		Assert.Equal(0f, step(CarControls.Type.Tilt).acceleration);
	}
}
