/*
 * Every entry goes through boot, whose first call starts the game's systems and the
 * refresh_from_goop coroutine; later calls do nothing. The menu load waits on the
 * m_car_data_refreshed flag that the refresh sets once the car data requests have drained. The
 * track load waits for every pending asset request, loads the track's background and, in ghost
 * mode, the ghost before it changes scene. All coroutines run on the singleton Instance.
 */
using UnityEngine;
using System.Collections;

using eltero;

// The game's scene loader: boots the game's systems once, then loads the menu or the race scene.
public class Loader : MonoSingleton<Loader>
{
	public const uint track_background_resolution = 1024;

	private static bool m_booted = false;
	private static bool m_car_data_refreshed = false;

	public static void load_main()
	{
		boot();
		Instance.StartCoroutine( Instance.load_main_internal() );
	}

	private IEnumerator load_main_internal()
	{
		// the menus list the player's cars: the first time, wait for the car data
		while ( !m_car_data_refreshed )
		{
			yield return null;
		}
		Application.LoadLevel( "main" );
	}

	public static void load_track()
	{
		boot();
		Instance.StartCoroutine( Instance.load_track_internal() );
	}

	private static void boot()
	{
		if ( m_booted )
		{
			return;
		}
		// Set before the work, so every later load_main or load_track call skips straight to
		// loading.
		m_booted = true;

		Progress.Initialize();
		new GameObject( "GoopDriver" ).AddComponent<GoopDriver>();
		GoopDriver.Initialize();
		Instance.gameObject.AddComponent<TealiumManager>();
		MonoSingleton<AssetBundleManager>.Instance.initialize();
		Instance.StartCoroutine( Instance.refresh_from_goop() );
	}

	private IEnumerator refresh_from_goop()
	{
		// the asset urls, S16 awards and QR redirects come with the title settings
		float give_up = Time.realtimeSinceStartup + 10f;
		// Real time, so a zero timeScale does not stall the wait; after ten seconds the refresh
		// goes on without the title settings.
		while ( !GoopManager.instance.are_title_settings_available && Time.realtimeSinceStartup < give_up )
		{
			yield return null;
		}

		AssetBundleManager assets = MonoSingleton<AssetBundleManager>.Instance;
		assets.refresh_car_data();
		while ( assets.has_pending_requests )
		{
			yield return null;
		}
		// Set after the car data but before the track data request, so the menu load never waits
		// for tracks.
		m_car_data_refreshed = true;
		assets.refresh_track_data();
		S16Cars.Instance.RefreshFromGoop();
		Challenges.Instance.RefreshRedirectQRCodesFromGoop();
	}

	private IEnumerator load_track_internal()
	{
		AssetBundleManager assets = MonoSingleton<AssetBundleManager>.Instance;
		// Drains earlier requests, such as the track data refresh, before the background is
		// requested.
		while ( assets.has_pending_requests )
		{
			yield return null;
		}
		assets.load_track_background( track.Config.track, track_background_resolution );
		while ( assets.has_pending_requests )
		{
			yield return null;
		}

		if ( track.Config.mode == track.Config.Mode.ghost )
		{
			string ghost = null;
			bool done = false;
			GoopManager.instance.get_ghost( track.Config.track, track.Config.player_car, ( string result ) => { ghost = result; done = true; } );
			while ( !done )
			{
				yield return null;
			}
			// A null result means there is no ghost: the popup is shown and the track scene is not
			// loaded.
			if ( ghost == null )
			{
				PopupMgr.ShowPopup( Language.Get( "TITLE_GHOST" ), Language.Get( "GHOST_NOT_AVAILABLE" ), PopupMgr.Style.OK );
				yield break;
			}
			track.Config.ghost_data = ghost;
		}

		Application.LoadLevel( "track" );
	}
}
