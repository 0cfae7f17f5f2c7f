// Analytics (job 22), the developer's track editor (job 23) and the achievements' platform side (job 25), run as
// the Player joins them: the game's scenes and typed input; the editor's scene chosen as the Player's "editor" argument.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static TestWorld;

public class ToolsTests
{
	// the log lines (Debug.Log: what the analytics stand-ins and the platform's achievements service write) while act runs
	static string[] Logged(Action act)
	{
		TextWriter before = Host.LogWriter;
		var log = new StringWriter();
		Host.LogWriter = log;
		try { act(); }
		finally { Host.LogWriter = before; }
		// Trimmed so that '\r' and indentation do not stop whole-line matches.
		return log.ToString().Split('\n').Select(l => l.Trim()).ToArray();
	}

	// a new player past the tutorial enters a keycode on the collect screen
	static void EnterKeycode(string code)
	{
		Type("click MotdCloseButton");
		Type("click TutorialSkip");
		Type("click MainCollectButton");
		Keycode(code);
	}

	[Fact]
	public void AnalyticsStartWithTheGameAndAScanReachesTealiumAndKontagent()
	{
		string[] log = Logged(() => { TestWorld.StartGame(); EnterKeycode("bff43"); });

		Assert.Contains("Tealium: initialize hw/main/dev", log);
		Assert.Contains("Tealium: start", log);
		Assert.Contains("Kontagent: startSession hw-upsight", log);
		string device = SystemInfo.deviceUniqueIdentifier;
		// The code was typed as "bff43" and is reported upper-cased.
		string scan = "successful {\"s\":\"" + device + "\",\"st1\":\"text_code_entered\",\"st2\":\"scan\",\"st3\":\"BFF43\"}";
		Assert.Contains("Tealium: event " + scan, log);
		Assert.Contains("Kontagent: customEvent " + scan, log);
	}

	// the Player started with "editor", on a copy of a track file (Save writes where Load reads), the file loaded; the copy's folder
	static string OpenEditor()
	{
		TestWorld.Start(withServer: false);
		Program.Setup(Host.DataFolder, Host.ResourcesFolder);
		// A temp copy, so Save never writes over the repository's track.
		string tracks = Path.Combine(Directory.CreateTempSubdirectory("hw-assets-").FullName, "tracks");
		Directory.CreateDirectory(tracks);
		File.Copy(Path.Combine(Host.StreamingAssetsFolder, "tracks", "city_easy_001.track"), Path.Combine(tracks, "city_easy_001.track"));
		// Pointed at the copy after Program.Setup and before the editor scene loads, so Load and
		// Save both use it.
		Host.StreamingAssetsFolder = Path.GetDirectoryName(tracks);
		Host.LoadScene("editor");
		// Half a second of frames, so the editor has drawn its icons before any input.
		Host.Run(0.5f);
		Type("type 3 city_easy_001");
		Type("click Load");
		return tracks;
	}

	[Fact]
	public void TrackEditorLoadsEditsSavesAndCreatesTrackFiles()
	{
		string tracks = OpenEditor();
		Track before = Read(tracks);
		string[] nodes = GUI.Drawn.Where(d => d.StartsWith("image: node_point")).ToArray();
		// Three node icons per centre node: 10 nodes would draw 30.
		Assert.Equal(3 * before.spline.spline(TrackSpline.Loop.Center).node_count, nodes.Length);

		// a node picked by a tap on its icon: a node inserted after it, its "no obstacles" flag set
		string[] at = nodes[1].Split(' ');
		// Drawn entries read "image: <name> <x> <y>", so fields 2 and 3 are the icon's position.
		Type("touch " + at[2] + " " + at[3]);
		Type("release");
		Type("key I");
		Type("click no obs");
		// a mud patch placed by a tap, the first obstacle picked and deleted, the size set, saved
		Type("click Mud");
		Type("touch 600 400");
		Type("release");
		// The first image that is not a node is the first obstacle; deleting it shifts the rest
		// down by one.
		string[] first = GUI.Drawn.First(d => d.StartsWith("image: ") && !d.StartsWith("image: node_point")).Split(' ');
		Type("touch " + first[2] + " " + first[3]);
		Type("release");
		Type("key Backspace");
		// 2400 × 1600 is saved as 60 × 40, a fortieth of each.
		Type("type 1 2400");
		Type("type 2 1600");
		Type("click Set Size");
		Type("click Save");

		Track saved = Read(tracks);
		SplineLoop center = saved.spline.spline(TrackSpline.Loop.Center);
		Assert.Equal(before.spline.spline(TrackSpline.Loop.Center).node_count + 1, center.node_count);
		// The flag lands on the picked node, index 1, not on the inserted one.
		Assert.Equal(1u, center.node_properties(1).flags & 1u);
		// One obstacle deleted and one mud patch added leave the count unchanged; the mud is
		// appended last.
		Assert.Equal(before.obstacle_count, saved.obstacle_count);
		Assert.Equal(before.obstacle(1).position, saved.obstacle(0).position);
		Assert.Equal(track.ObstacleManager.ObstacleType.Mud, saved.obstacle(saved.obstacle_count - 1).type);
		Assert.Equal(new Vector2(60, 40), saved.size);

		// a new track in place of it (under the name typed), saved
		Type("click New");
		// Saved under the name still typed, over the same file.
		Type("click Save");
		Track made = Read(tracks);
		Assert.Equal(0, made.obstacle_count);
		Assert.Equal(new Vector2(100, 100), made.size);
	}

	[Fact]
	public void TrackEditorDropsThePickedNodeOrObstacleWhenATrackIsLoadedOrNew()
	{
		Track file = Read(OpenEditor());

		// a mud patch placed and picked (one past the file's obstacles), then the file loaded again: its buttons still there
		Type("click Mud");
		Type("touch 600 400");
		Type("release");
		// The second tap at the same spot picks the mud just placed.
		Type("touch 600 400");
		Type("release");
		Type("click Load");
		// The reload drops the unsaved mud, leaving only the file's obstacles.
		Assert.Equal(file.obstacle_count, GUI.Drawn.Count(d => d.StartsWith("image: ") && !d.StartsWith("image: node_point")));
		Assert.Contains("button: New", GUI.Drawn);

		// its last node picked, then a new track of four nodes: its buttons still there
		string[] at = GUI.Drawn.Where(d => d.StartsWith("image: node_point")).ElementAt(file.spline.spline(TrackSpline.Loop.Center).node_count - 1).Split(' ');
		Type("touch " + at[2] + " " + at[3]);
		Type("release");
		Type("click New");
		// A new track has four centre nodes with three icons each.
		Assert.Equal(3 * 4, GUI.Drawn.Count(d => d.StartsWith("image: node_point")));
		Assert.Contains("button: Save", GUI.Drawn);
	}

	static Track Read(string tracks)
	{
		using (var r = new BinaryReader(File.OpenRead(Path.Combine(tracks, "city_easy_001.track")))) return new Track("city_easy_001", r, true);
	}

	[Fact]
	public void AchievementsReachThePlatformOnceKeptAndReportedAgainAtTheNextLoginOnTheWebToo()
	{
		string[] log = Logged(() => { TestWorld.StartGame(); EnterKeycode("bff43"); });
		string[] unlocked = eltero.AchievementsMgr.GetAchievementsList().Where(Progress.achievement_unlocked).ToArray();
		Assert.NotEmpty(unlocked);
		Assert.Equal(unlocked.Length, log.Count(l => l == "AchievementsMgr: achievement posted: True"));
		Assert.True(TestWorld.RunUntil(() => TestWorld.Server.Events("achievement").Count == unlocked.Length));

		// the app paused (the completed ones saved); the program again, the web edition's service: each reported at login, once
		GameObject.Find("GoopDriver").SendMessage("OnApplicationPause", true);
		TestWorld.Restart(keepData: true);
		// Restart does not reset this flag, so it is cleared in finally for later tests.
		HWConfig.webplayer = true;
		try { eltero.AchievementsMgr.InitSingleton(); }
		finally { HWConfig.webplayer = false; }
		// Completing one achievement again must not add a second report.
		log = Logged(() => { eltero.AchievementsMgr.Login(); eltero.AchievementsMgr.SetAchievementCompleted(unlocked[0]); });
		string[] list = eltero.AchievementsMgr.GetAchievementsList();
		// "Achievement: " is 13 characters; the rest is the achievement's index in the list. Both
		// sides are compared as sorted sequences.
		Assert.Equal(unlocked.Select(a => Array.IndexOf(list, a)).OrderBy(n => n), log.Where(l => l.StartsWith("Achievement: ")).Select(l => int.Parse(l.Substring(13))).OrderBy(n => n));
	}
}
