// The world a test runs in: the engine reset, a fresh data folder, the game's statics as at a process start,
// the config pointed at an in-process server stand-in on a free port.
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

static class TestWorld
{
	public static readonly string Repo = Program.Repo();
	public static Servers.Server Server;
	/// <summary>
	/// A port the system picked once, kept for the whole process. It must be declared before
	/// resources, because static initializers run in text order and CopyResources writes this port
	/// into config.xml.
	/// </summary>
	static readonly int port = new Servers.Server(0).Port;
	/// <summary>
	/// Copied once per process and shared by every world, so tests must not change these files.
	/// </summary>
	static readonly string resources = CopyResources();

	// A fresh world: new data folder, the server stand-in started (fresh, in memory) or none.
	public static void Start(bool withServer)
	{
		// The old server is stopped first so the new one can bind the same port.
		StopServer();
		if (withServer) StartServer();
		Restart(false);
	}

	// The program started again, the server left as it is; keepData: on the same device (PlayerPrefs, cache) as before.
	public static void Restart(bool keepData)
	{
		Host.Reset();
		// Each fresh world gets a new temp folder; with keepData the last folder is reused.
		if (!keepData) Host.DataFolder = Directory.CreateTempSubdirectory("hw-data-").FullName;
		Host.ResourcesFolder = resources;
		Host.StreamingAssetsFolder = Path.Combine(Repo, "001_Assets", "src", "StreamingAssets");
		// the statics the game keeps for the life of the process
		Set(typeof(eltero.Config), "s_root", null);
		Set(typeof(eltero.GoopRequest), "s_num_requests", 0);
		Set(typeof(eltero.AchievementsMgr), "s_instance", null);
		CarResourceManager.setup_cars_from_json("[]");
		// Matched by type, not by name: every private static bool on Loader goes back to false,
		// and fields of other types are left as they are.
		foreach (FieldInfo flag in typeof(Loader).GetFields(BindingFlags.NonPublic | BindingFlags.Static)) if (flag.FieldType == typeof(bool)) flag.SetValue(null, false);
		Set(typeof(GoopManager), "m_instance", Activator.CreateInstance(typeof(GoopManager), true));
		// Any private static field whose type name starts with "Queue" is emptied in place. Clear
		// runs on the field's current value, so each such queue must already exist.
		foreach (FieldInfo alerts in typeof(RewardsLogic).GetFields(BindingFlags.NonPublic | BindingFlags.Static)) if (alerts.FieldType.Name.StartsWith("Queue")) alerts.FieldType.GetMethod("Clear").Invoke(alerts.GetValue(null), null);
		// This runs last, after every static above is back to its start value.
		Progress.Initialize();
	}

	// On the same port each time, so the config copy stays right; folder: its title settings and content (default: the stand-in's).
	public static void StartServer(string folder = null)
	{
		Server = new Servers.Server(port, folder ?? Path.Combine(Repo, "stubs", "Servers")).Start();
	}

	// Loader's boot, as the first scene starts it; the menu scene it loads is empty here.
	// With a server: waits for the title settings and the car data.
	public static void Boot()
	{
		Host.RegisterScene("main", () => { });
		Loader.load_main();
		AssetBundleManager assets = eltero.MonoSingleton<AssetBundleManager>.Instance;
		// Without a server nothing is downloaded, so there is nothing to wait for.
		if (Server != null) RunUntil(() => assets.has_downloaded_car_data && !assets.has_pending_requests);
	}

	// The program's start on a new device, as the Player joins it: its scenes, the bumper first, frames until the main menu.
	public static NavCtrl StartGame()
	{
		StopServer();
		StartServer();
		return Relaunch(false);
	}

	// The program started again on a new device (keepData false) or the same one, the server left as it is.
	public static NavCtrl Relaunch(bool keepData)
	{
		Restart(keepData);
		// the menus' statics as at a process start (a race before may have set them)
		TutorialCtrl.currentStep = TutorialCtrl.Steps.Unset;
		NavCtrl.startScreen = string.Empty;
		OBROZOButtonBehavior.ClearPermittedButtons();
		// Runs after the menu statics are reset and before the first scene loads.
		Program.Setup(Host.DataFolder, Host.ResourcesFolder);
		Host.LoadScene("bumper");
		// Fails the test if the main menu does not load within 30 seconds of game time.
		Xunit.Assert.True(RunUntil(() => Application.loadedLevelName == "main", 30f));
		// The condition never holds, so this runs exactly one more second of frames for the menu's
		// start-up.
		RunUntil(() => false, 1f);
		return NavCtrl.Get();
	}

	public static void StopServer()
	{
		Server?.Stop();
		Server = null;
	}

	// Runs frames until cond holds or maxSeconds of game time have passed; says whether it held.
	public static bool RunUntil(Func<bool> cond, float maxSeconds = 10f) { return Program.RunUntil(cond, maxSeconds); }

	// A line typed into the Player; the text an object shows; the player's coins; a keycode entered on the collect screen.
	public static void Type(string line) { Program.Command(line); }
	/// <summary>
	/// TextMesh is tried first, then UILabel; an object with neither throws.
	/// </summary>
	public static string Text(string name) { GameObject go = Program.Named(name); return go.GetComponent<TextMesh>()?.text ?? go.GetComponent<UILabel>().text; }
	public static string Label(string name) { return Program.Named(name).GetComponent<UILabel>().text; }
	public static int Coins { get { return Progress.player_state().coins; } }
	public static void Keycode(string code)
	{
		Type("click CollectKeyCodeButton");
		Type("type " + code);
		Type("click CollectKeycodeOkButton");
	}

	static void Set(Type type, string field, object value)
	{
		type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
	}

	static string CopyResources()
	{
		string dir = Directory.CreateTempSubdirectory("hw-resources-").FullName;
		string from = Path.Combine(Repo, "001_Assets", "src", "Resources");
		foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
		{
			string to = Path.Combine(dir, Path.GetRelativePath(from, file));
			Directory.CreateDirectory(Path.GetDirectoryName(to));
			File.Copy(file, to);
		}
		string config = Path.Combine(dir, "config.xml");
		// Only this exact host and port is replaced; a config without it is copied unchanged.
		File.WriteAllText(config, File.ReadAllText(config).Replace("127.0.0.1:8642", "127.0.0.1:" + port));
		return dir;
	}
}
