/*
 * Downloads, caches and hands out Unity asset bundle content: car data, car images and track
 * backgrounds. refresh_car_data fetches a CRC file and then the car data bundle, passes its JSON
 * to CarResourceManager and fills a thumbnail table keyed by car id, with a silhouette kept under
 * the empty key. Garage image requests that miss a loaded bundle are queued and served by one
 * coroutine loop, which downloads bundles on demand and calls back, evicting an unpinned bundle
 * once six are loaded. Handed-out textures and sprites are recorded against their source bundle so
 * eviction skips it until they are returned. Precaching walks cars and then tracks in likelihood
 * order and records completion in PlayerPrefs next to the last car data CRC.
 */
using UnityEngine;

using System.Collections;
using System.Collections.Generic;
using HTTP;
using System;
using System.IO;

public class AssetBundleManager : eltero.MonoSingleton<AssetBundleManager>
{
	public delegate void OnSpriteLoadFailedDelegate();
	public delegate void OnSpriteLoadedDelegate(Sprite sprite);
	public delegate void OnTextureLoadFailedDelegate();
	public delegate void OnTextureLoadedDelegate(Texture2D texture);

	/// <summary>
	/// PlayerPrefs key holding the last seen car data CRC as a decimal string; written by
	/// set_new_crc_and_mark_assets_as_dirty and read back by load_last_data_crc.
	/// </summary>
	const string MAIN_BUNDLE_CRC_KEY = "main_bundle_crc";
	/// <summary>
	/// Only the presence of this key matters: are_assets_up_to_date checks HasKey, and deleting the
	/// key is how assets are marked dirty.
	/// </summary>
	const string ASSETS_UP_TO_DATE_KEY = "assets_up_to_date";

	public const float CAR_THUMBNAIL_DOWNSCALE_FACTOR = 5.0f;
	/// <summary>
	/// Seconds passed to WaitForWWWToFinishWithTimeOut for track background and car image bundle
	/// downloads; the CRC, manifest and car data fetches wait with no timeout.
	/// </summary>
	public const float WWW_TIMEOUT = 20.0f;

	/// <summary>
	/// Zero means no CRC is stored, which forces the new-CRC branch in refresh_car_data_internal.
	/// </summary>
	uint m_last_car_data_crc;

	AssetBundle m_car_data_bundle;
	/// <summary>
	/// Keyed by the full file name from car_images_asset_bundle_name, not by bundle index.
	/// </summary>
	Dictionary<string,AssetBundle> m_car_image_bundles = new Dictionary<string,AssetBundle>();
	/// <summary>
	/// Bundle indices fetched successfully since the last CRC change; PreCacheCars skips these, and
	/// refresh_car_data_internal clears the set when the CRC changes.
	/// </summary>
	HashSet<uint> m_touched_car_image_asset_bundles = new HashSet<uint>();
	/// <summary>
	/// Garage load requests carry an asset name; precache requests have a null name, and
	/// enqueue_car_image_load_request routes them by that.
	/// </summary>
	Queue<CarImageLoadRequest> m_car_image_load_requests = new Queue<CarImageLoadRequest>();
	Queue<CarImageLoadRequest> m_car_image_precache_requests = new Queue<CarImageLoadRequest>();

	/// <summary>
	/// Track bundle file name to expected CRC, filled by refresh_track_data_internal; a name that
	/// is not listed gets CRC 0.
	/// </summary>
	Dictionary<string,uint> m_track_bundle_crc_manifest = new Dictionary<string,uint>();

	/// <summary>
	/// Car id with "_thumb" stripped maps to its thumbnail; the empty key holds the silhouette
	/// fallback, added at the end of refresh_car_data_internal.
	/// </summary>
	Dictionary<string,Texture2D> m_thumbnail_textures = new Dictionary<string, Texture2D>();

	Texture2D m_track_background_texture = null;
	AssetBundle m_track_background_bundle = null;
	/// <summary>
	/// Serves as the busy flag for both the manifest refresh and background loads, and makes
	/// has_pending_requests true while either runs.
	/// </summary>
	bool m_refreshing_track_data = false;
	/// <summary>
	/// Bundle count at which a new download first tries to evict an unpinned bundle.
	/// </summary>
	const uint MAX_CAR_ASSET_BUNDLES = 6;
	/// <summary>
	/// Cap on queued garage load requests; when it is reached the oldest request is dropped.
	/// </summary>
	const uint MAX_CAR_IMAGE_LOAD_REQUESTS = 8;

	/// <summary>
	/// True while the loop services a request; clear_asset_bundle_work sets it false, which stops
	/// the in-flight request from firing its callbacks when its download yield returns.
	/// </summary>
	bool m_loading_asset_bundle = false;
	bool m_refreshing_car_data = false;

	Texture2D m_default_34_image;

	/// <summary>
	/// Each handed-out texture maps to the bundle it came from; a bundle that appears as a value
	/// here is skipped by eviction until the texture is returned.
	/// </summary>
	Dictionary<Texture2D,AssetBundle> m_outstanding_textures = new Dictionary<Texture2D,AssetBundle>();
	/// <summary>
	/// Sprite to source texture, so return_sprite can also release the texture's bundle pin.
	/// </summary>
	Dictionary<Sprite,Texture2D> m_outstanding_sprites = new Dictionary<Sprite, Texture2D>();

	/// <summary>
	/// The loop runs only while running and sets stopped on exit; enqueue_car_image_load_request
	/// starts a loop only from off.
	/// </summary>
	enum LoadLoopState
	{
		off,
		running,
		stop,
		stopped,
	}
	LoadLoopState m_load_loop_state = LoadLoopState.off;

	/// <summary>
	/// Set by any failed or timed-out image or track bundle download and cleared only by
	/// clear_asset_bundle_work, so precaching stages see errors from earlier stages too.
	/// </summary>
	bool m_had_error_downloading_image_asset_bundle = false;
	/// <summary>
	/// Set by load_car_garage_texture when it returned a thumbnail placeholder and the real image
	/// is still queued.
	/// </summary>
	bool m_was_thumbnail_loaded_instead_of_car_garage_texture = false;

	/// <summary>
	/// A null car_image_asset_name marks a precache request that only needs the bundle downloaded.
	/// </summary>
	struct CarImageLoadRequest
	{
		public CarImageLoadRequest (
		                            string car_id,
		                            string car_image_asset_name,
		                            OnTextureLoadedDelegate load_delegate,
		                            OnTextureLoadFailedDelegate load_failed_delegate)
		{
			this.car_id = car_id;
			this.car_image_asset_name = car_image_asset_name;
			this.load_delegate = load_delegate;
			this.load_failed_delegate = load_failed_delegate;
		}
		
		public string car_id;
		public string car_image_asset_name;
		public OnTextureLoadedDelegate load_delegate;
		public OnTextureLoadFailedDelegate load_failed_delegate;
	}

    /// <summary>
    /// Without this call the stored CRC stays 0, so every refresh treats the data as new, clears
    /// the touched bundle set and marks assets dirty.
    /// </summary>
    public void initialize()
    {
        load_last_data_crc();
    }

	// using throughout the app to tell us when we should release uneeded memory
	public bool has_pending_requests { get { return m_car_image_load_requests.Count > 0 || m_car_image_precache_requests.Count > 0 || m_loading_asset_bundle || m_refreshing_car_data || m_refreshing_track_data; } }
	/// <summary>
	/// Counts queued requests only; the request the loop is currently serving has already been
	/// dequeued.
	/// </summary>
	public int num_queued_requests { get { return m_car_image_load_requests.Count + m_car_image_precache_requests.Count; } }

	// track background data

	public void refresh_track_data ()
	{
		// The flag is set before the coroutine starts so a second call in the same frame is
		// rejected.
		if (!m_refreshing_track_data)
		{
			m_refreshing_track_data = true;
			StartCoroutine (refresh_track_data_internal ());
		}
		else
		{
			eltero.Slog.LogError ("AssetBundleManager: was already refrehing track data!");
		}
	}

	public void load_track_background (string track_id, uint resolution)
	{
		// Refuses while any car queue, bundle load or data refresh is pending, not only track
		// work; the flag set here is cleared when the coroutine ends.
		if (!has_pending_requests)
		{
			m_refreshing_track_data = true;
			StartCoroutine (load_track_background_internal (track_id, resolution, false));
		}
		else
		{
			eltero.Slog.LogError ("AssetBundleManager: cannot load track background, has pending requests!");
		}
	}
	
	/// <summary>
	/// Same as load_track_background but with caching true, so the bundle is only downloaded into
	/// the cache and no texture is kept.
	/// </summary>
	public void precache_track_background(string track_id, uint resolution)
	{
		if (!has_pending_requests)
		{
			m_refreshing_track_data = true;
			StartCoroutine (load_track_background_internal (track_id, resolution, true));
		}
		else
		{
			eltero.Slog.LogError ("AssetBundleManager: cannot precache track background, has pending requests!");
		}
	}
	
	/// <summary>
	/// Null until a non-caching load succeeds; cleared at the start of every background load and by
	/// clear_asset_bundle_work.
	/// </summary>
	public Texture2D track_background { get { return m_track_background_texture; } }

	// car data

	public void refresh_car_data()
	{
		if (!m_refreshing_car_data)
		{
			m_refreshing_car_data = true;
			StartCoroutine (refresh_car_data_internal ());
		}
		else
		{
			eltero.Slog.LogError ("AssetBundleManager: was already refrehing car data!");
		}
	}

	/// <summary>
	/// Stays null when the car data download fails and no cached copy loads.
	/// </summary>
	public bool has_downloaded_car_data { get { return m_car_data_bundle != null; } }
	public bool had_error_downloading_image_asset_bundle { get { return m_had_error_downloading_image_asset_bundle; } }

	// thumb images

	// returns visible backup texture if car_id cannot be resolved
	public Texture2D load_car_thumbnail_texture(string car_id)
	{
		// Until refresh_car_data_internal has added the silhouette under the empty key, an id that
		// is not in the table makes the indexer throw KeyNotFoundException.
		return m_thumbnail_textures.ContainsKey(car_id) ? m_thumbnail_textures[car_id] : m_thumbnail_textures[string.Empty];
	}

	// returns a cached image if car_id never seen and backup image
	public Texture2D load_car_garage_texture(string car_id, OnTextureLoadedDelegate on_texture_loaded, OnTextureLoadFailedDelegate on_texture_load_failed)
	{
		// An unknown car id gets this silhouette with no callback and no request.
		Texture2D tex = m_default_34_image;
		m_was_thumbnail_loaded_instead_of_car_garage_texture = false;
		if (CarResourceManager.has_car(car_id))
		{
			// The garage image asset name is the car id plus "_34", so car "abc" looks up
			// "abc_34".
			string car_34_asset_name = car_id + "_34";
			uint asset_bundle = CarResourceManager.properties(car_id).asset_bundle;
			string asset_bundle_name = car_images_asset_bundle_name(asset_bundle);
			if (m_car_image_bundles.ContainsKey(asset_bundle_name))
			{
				// A missing asset falls back to the silhouette, which is then also recorded as
				// outstanding against this bundle and pins it.
				tex = m_car_image_bundles[asset_bundle_name].Load(car_34_asset_name, typeof(Texture2D)) as Texture2D ?? m_default_34_image;
				// The null check covers a silhouette that failed to load from Resources.
				if (tex != null && !m_outstanding_textures.ContainsKey(tex))
				{
					m_outstanding_textures.Add(tex, m_car_image_bundles[asset_bundle_name]);
				}
				// On this path the callback fires synchronously before return, so the caller gets
				// the same texture twice.
				on_texture_loaded(tex);
			}
			else
			{
				// submit a request for the asset
				enqueue_car_image_load_request(new CarImageLoadRequest(car_id, car_34_asset_name, on_texture_loaded, on_texture_load_failed));
				
				// send back thumbnail
				tex = load_car_thumbnail_texture(car_id);
				// The thumbnail is returned now; the loop later delivers the "_34" texture through
				// on_texture_loaded, or calls on_texture_load_failed, unless the request is
				// dropped from the full queue first.
				m_was_thumbnail_loaded_instead_of_car_garage_texture = true;
			}
		}
		return tex;
	}
	
	public bool was_thumbnail_loaded_instead_of_car_garage_texture()
	{
		return m_was_thumbnail_loaded_instead_of_car_garage_texture;
	}

	/// <summary>
	/// The sprite delegates are ignored, and the sprite is not recorded, so return_sprite on it
	/// does nothing.
	/// </summary>
	public Sprite load_car_thumbnail_sprite(string car_id, OnSpriteLoadedDelegate on_sprite_loaded, OnSpriteLoadFailedDelegate on_sprite_load_failed)
	{
		return tex_to_sprite(load_car_thumbnail_texture(car_id));
	}

	public Sprite load_car_garage_sprite(string car_id, OnSpriteLoadedDelegate on_sprite_loaded, OnSpriteLoadFailedDelegate on_sprite_load_failed)
	{
		// Wraps the sprite delegates as texture delegates; each delivered texture becomes a new
		// sprite that is recorded so return_sprite can release the texture later.
		Texture2D car_texture = load_car_garage_texture(car_id,
		                                                delegate(Texture2D updated_texture) {
			if (on_sprite_loaded != null)
			{
				Sprite updated_sprite = tex_to_sprite(updated_texture);
				if (updated_sprite != null)
				{
					m_outstanding_sprites.Add(updated_sprite, updated_texture);
				}
				on_sprite_loaded(updated_sprite);
			}
		}, 		         delegate{
			if (on_sprite_load_failed != null)
			{
				on_sprite_load_failed();
			}
		});
		// When the bundle was already loaded, the callback above has already produced one sprite
		// for this texture, so two sprites are recorded for it.
		Sprite return_sprite = tex_to_sprite(car_texture);
		if (return_sprite != null)
		{
			m_outstanding_sprites.Add(return_sprite, car_texture);
		}
		return return_sprite;
	}

	/// <summary>
	/// Queues only when the car is known and its bundle is not already loaded; the null asset name
	/// sends the request to the precache queue.
	/// </summary>
	public void precache_car_image(string car_id)
	{
		if (CarResourceManager.has_car(car_id) && !touch_loaded_bundles_for_car(car_id))
		{
			enqueue_car_image_load_request(new CarImageLoadRequest(car_id, null, null, null));
		}
	}

	/// <summary>
	/// Checks the "_top" asset and only in bundles loaded in memory, not in the download cache.
	/// </summary>
	public bool is_car_cached(string car_id)
	{
		if (CarResourceManager.has_car(car_id))
		{
			uint bundle_ind = CarResourceManager.properties(car_id).asset_bundle;
			string asset_bundle_name = car_images_asset_bundle_name(bundle_ind);
			if (m_car_image_bundles.ContainsKey(asset_bundle_name))
			{
				string car_top_asset_name = car_id + "_top";
				return m_car_image_bundles[asset_bundle_name].Contains(car_top_asset_name);
			}
		}
		return false;
	}

	public string random_safe_car_id { get { return random_safe_owned_car_id; } }

	public string random_safe_owned_car_id
	{
		get
		{
			string[] cars = Progress.default_owned_cars;
			// Throws IndexOutOfRangeException if default_owned_cars is empty, because Next(0)
			// returns 0.
			return cars[new System.Random().Next(cars.Length)];
		}
	}

	/// <summary>
	/// PreCacheCars uses this to skip bundles already fetched since the last CRC change.
	/// </summary>
	public bool has_touched_car_image_asset_bundle(uint asset_bundle_ind)
	{
		return m_touched_car_image_asset_bundles.Contains(asset_bundle_ind);
	}

	/// <summary>
	/// Lookup order: unknown id gives the silhouette; otherwise the "_top" PNG bytes come from any
	/// loaded car image bundle, then from Resources, then the silhouette. The texture is not
	/// recorded as outstanding, and if no bytes are found it stays a 1x1 placeholder.
	/// </summary>
	public Texture2D load_car_top_texture(string car_id)
	{
		TextAsset png_bytes;
		if (!CarResourceManager.has_car(car_id))
		{
			// car_id is unknown to us (maybe hacked), so use a silhouette til the app updates
			png_bytes = Resources.Load (resource_image_dir()+"silhouette_top", typeof(TextAsset)) as TextAsset;
		}
		else
		{
			string asset_name = car_id + "_top";
			png_bytes = check_loaded_bundles_for_text(asset_name);
			if (png_bytes == null)
			{
				png_bytes = Resources.Load (resource_image_dir()+asset_name, typeof(TextAsset)) as TextAsset;
				if (png_bytes == null)
				{
					// brand new car which isn't even in the base data
					png_bytes = Resources.Load (resource_image_dir()+"silhouette_top", typeof(TextAsset)) as TextAsset;
				}
			}
		}
		// LoadImage resizes this 1x1 texture to the PNG's dimensions.
		Texture2D tex = new Texture2D (1,1);
		if (png_bytes != null)
		{
			tex.LoadImage (png_bytes.bytes);
		}
		return tex;
	}

	/// <summary>
	/// Removing the entry unpins its bundle for eviction; textures that were never recorded are
	/// ignored.
	/// </summary>
	public void return_texture(Texture2D tex)
	{
		if (m_outstanding_textures.ContainsKey(tex))
		{
			m_outstanding_textures.Remove(tex);
		}
	}
	
	/// <summary>
	/// Releases the sprite's texture first, then drops the sprite entry.
	/// </summary>
	public void return_sprite(Sprite sprite)
	{
		if (m_outstanding_sprites.ContainsKey(sprite))
		{
			return_texture(m_outstanding_sprites[sprite]);
			m_outstanding_sprites.Remove(sprite);
		}
	}

	/// <summary>
	/// Stops precaching first so it cannot queue new work, then drops every outstanding pin so
	/// bundles can be released. All car image bundles except the current car's are destroyed, and
	/// the queues and error flag are reset; the load loop keeps running on empty queues.
	/// </summary>
	public void clear_asset_bundle_work()
	{
		StopPreCaching();

		m_outstanding_sprites.Clear();
		m_outstanding_textures.Clear();

		// destroy bundles that aren't relevant for current car
		string asset_bundle_name_for_current_car = CurrentCarBundleName();
		// Keys are copied to a list because removing entries while enumerating the dictionary
		// would throw InvalidOperationException.
		List<string> bundle_names = new List<string>(m_car_image_bundles.Keys);
		foreach (string key in bundle_names)
		{
			// When CurrentCarBundleName returns null because no cars are available, every key
			// differs and all bundles are destroyed.
			if (key != asset_bundle_name_for_current_car)
			{
				destroy_asset_bundle(m_car_image_bundles[key]);
				m_car_image_bundles.Remove(key);
			}
		}

		m_car_image_load_requests.Clear();
		m_car_image_precache_requests.Clear();
		cleanup_track_background();

		m_loading_asset_bundle = false;
		m_had_error_downloading_image_asset_bundle = false;

		eltero.Slog.Log("AssetBundleManager: clear_asset_bundle_work");
	}

	/// <summary>
	/// Falls back to the first available car when the saved current car is not in the available
	/// list.
	/// </summary>
	string CurrentCarBundleName()
	{
		string car_id = GarageController.LoadCurrentCarId();
		List<string> available = Progress.cars_available();
		if (available.Count == 0)
		{
			return null; // seems to happen immediately at startup
		}
		if (available.IndexOf(car_id) == -1)
		{
			car_id = available[0];
		}
		uint asset_bundle_ind = CarResourceManager.properties(car_id).asset_bundle;
		return AssetBundleManager.car_images_asset_bundle_name(asset_bundle_ind);
	}

	public static Sprite tex_to_sprite(Texture2D tex)
	{
		// Covers the whole texture with a centred pivot and 100 pixels per unit; a null texture
		// gives a null sprite.
		return tex != null ? Sprite.Create(tex, new Rect(0.0f, 0.0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100.0f) : null;
	}

	/// <summary>
	/// For example, build target "Android" and bundle 3 give "android.car_images.3.assetbundle".
	/// </summary>
	public static string car_images_asset_bundle_name(uint bundle_id, string build_target = null)
	{
		if (build_target == null)
		{
			build_target = HWConfig.build_target_str();
		}
		return build_target.ToLower()+".car_images."+bundle_id+".assetbundle";
	}
	
	public static string car_data_asset_bundle_name(string build_target = null)
	{
		if (build_target == null)
		{
			build_target = HWConfig.build_target_str();
		}
		return build_target.ToLower()+".car_data.assetbundle";
	}

	public static string car_data_crc_file_name(string build_target = null)
	{
		if (build_target == null)
		{
			build_target = HWConfig.build_target_str();
		}
		return build_target.ToLower()+".car_data_crc.txt";
	}

	/// <summary>
	/// For example, "Android", track "t1" and resolution 512 give "android.t1_512.assetbundle";
	/// this must match the manifest keys looked up in load_track_background_internal.
	/// </summary>
	public static string track_background_asset_bundle_name(string track_id, uint resolution, string build_target = null)
	{
		if (build_target == null)
		{
			build_target = HWConfig.build_target_str();
		}
		return build_target.ToLower()+"."+track_id+"_"+resolution+".assetbundle";
	}
	
	public static string track_asset_bundle_manifest_name(string build_target = null)
	{
		if (build_target == null)
		{
			build_target = HWConfig.build_target_str();
		}
		return build_target.ToLower() + ".track_bundles_manifest.json";
	}
	
	/// <summary>
	/// Always false, so the loaders below always go through LoadFromCacheOrDownload.
	/// </summary>
	private bool is_debugging { get { return false; } }

	/// <summary>
	/// The manifest is cleared before fetching, so after a failed fetch every background load runs
	/// with CRC 0.
	/// </summary>
	public IEnumerator refresh_track_data_internal()
	{
		m_track_bundle_crc_manifest.Clear();
		
		string manifest_url = track_url(track_asset_bundle_manifest_name());
		using (WWW manifest_loader = new WWW (manifest_url))
		{
			yield return manifest_loader;
			if (!String.IsNullOrEmpty (manifest_loader.error))
			{
				eltero.Slog.LogWarning ("AssetBundleManager: *** could not retrieve track data manifest file " + manifest_url + ": " + manifest_loader.error);
				// ok, will silently fail to cache bundles in order to download them
			}
			else
			{
				try
				{
					Hashtable tbl = JsonSerializer.Decode (manifest_loader.text) as Hashtable;
					
					foreach (string k in tbl.Keys)
					{
						// The decoder's numbers are unboxed as long before the cast to uint; any
						// other type throws, which is caught below and leaves the manifest partly
						// filled.
						m_track_bundle_crc_manifest.Add(k, (uint)((long)tbl[k]));
					}
				} catch (Exception e) {
					eltero.Slog.LogWarning ("AssetBundleManager: *** could not decode track data manifest file: " + e.ToString ());
				}
			}
		}
		
		m_refreshing_track_data = false;
	}
		
	/// <summary>
	/// Clears the current background first, so it stays null when this load fails or only caches.
	/// </summary>
	public IEnumerator load_track_background_internal(string track_id, uint resolution, bool caching)
	{
		// clean up existing backgrounds and bundles, if exist
		cleanup_track_background();

		string asset_bundle_name = track_background_asset_bundle_name(track_id, resolution);
		string asset_bundle_url = track_url (asset_bundle_name);
		// Bundles that are not in the manifest load with CRC 0.
		uint bundle_crc = m_track_bundle_crc_manifest.ContainsKey(asset_bundle_name) ? m_track_bundle_crc_manifest[asset_bundle_name] : 0;
		using (WWW track_background_loader = is_debugging ? new WWW(asset_bundle_url) : WWW.LoadFromCacheOrDownload (asset_bundle_url, 0, bundle_crc))
		{
			WaitForWWWToFinishWithTimeOut wait = new WaitForWWWToFinishWithTimeOut();
			yield return StartCoroutine(wait.WaitFor (track_background_loader, WWW_TIMEOUT));
			// The error flag feeds the precaching error check in PreCacheTracks.
			if (wait.TimedOut () || !String.IsNullOrEmpty (track_background_loader.error))
			{
				eltero.Slog.Log ("AssetBundleManager: *** couldn't load track background asset bundle: " + asset_bundle_name + ", " + (wait.TimedOut () ? "timed out" : track_background_loader.error));
				m_had_error_downloading_image_asset_bundle = true;
			}
			else if (!caching)
			{
				// Only reached when caching is false; in caching mode the download into the cache
				// is the whole effect.
				AssetBundle asset_bundle = track_background_loader.assetBundle;
				m_track_background_texture = asset_bundle.mainAsset as Texture2D;
				// unload(false) keeps the mainAsset texture alive while releasing the bundle
				asset_bundle.Unload(false);
			}
		}
		
		// Cleared on success, on failure and after caching alike, which is what the precache wait
		// loops rely on.
		m_refreshing_track_data = false;
	}
	
	public void cleanup_track_background()
	{
		m_track_background_texture = null;
	}
	
	/// <summary>
	/// Runs clear_asset_bundle_work first, which stops precaching and empties the queues. The
	/// thumbnail table then has no fallback entry until the end of this coroutine.
	/// </summary>
	public IEnumerator refresh_car_data_internal()
	{
		clear_asset_bundle_work();
		m_thumbnail_textures.Clear();
		if (m_car_data_bundle != null)
		{
			destroy_asset_bundle(m_car_data_bundle);
			m_car_data_bundle = null;
		}

		Debug.Log ("AssetBundleManager: we have " + Caching.spaceOccupied + " bytes of cache space in use, and " + Caching.spaceFree + " bytes free.");
        
        // fetch current bundle crc

        uint car_data_crc = 0;
        // The CRC file holds the car data bundle's CRC as decimal text; if the fetch or the parse
        // fails, the CRC stays 0.
        string crc_url = car_url(car_data_crc_file_name());
        using (WWW crc_loader = new WWW(crc_url))
        {
            yield return crc_loader;
            if (!String.IsNullOrEmpty (crc_loader.error))
            {
                eltero.Slog.LogWarning ("AssetBundleManager: *** could not retrieve car data crc file " + crc_url + ": " + crc_loader.error);
                // we still might have a cached copy, so continue on
            }
            else
            {
                try
                {
                    car_data_crc = UInt32.Parse (crc_loader.text);
                    eltero.Slog.Log ("AssetBundleManager: main data crc is: " + car_data_crc);
                } catch (Exception e) {
                    eltero.Slog.LogWarning ("AssetBundleManager: *** could not parse car data crc file: " + e.ToString());
                    // again, no return here, falling back to whatever we have cached
                }
            }
        }

        // A stored 0 always takes this branch, even when the fetched value is also 0. With a
        // stored 123: a fetched 0 (failure) keeps 123, a fetched 456 stores 456 and marks assets
        // dirty.
        if (m_last_car_data_crc == 0 || (car_data_crc != 0 && car_data_crc != m_last_car_data_crc))
        {
        	eltero.Slog.Log ("AssetBundleManager: detected new car_data_crc...");
        	// Clearing this makes the next PreCacheCars fetch every bundle again.
        	m_touched_car_image_asset_bundles.Clear();
	        m_last_car_data_crc = car_data_crc;
            set_new_crc_and_mark_assets_as_dirty(car_data_crc);    
        }
       
        // load car_data bundle

        string car_data_url = car_url(car_data_asset_bundle_name());
        // The version is always 0, so the CRC passed in, when nonzero, is what the loaded data is
        // checked against.
        using (WWW car_data_loader = is_debugging ? new WWW(car_data_url) : WWW.LoadFromCacheOrDownload(car_data_url, 0, car_data_crc))
        {
            yield return car_data_loader;
            if (!String.IsNullOrEmpty (car_data_loader.error))
            {
                eltero.Slog.LogWarning ("AssetBundleManager: *** could not retrieve car data asset bundle: " + car_data_loader.error);
				// continue on in case we have a cached copy
            }
            else
            {
                m_car_data_bundle = car_data_loader.assetBundle;
                eltero.Slog.Log ("AssetBundleManager: Loaded car data asset bundle");
            }
        }
        
        if (m_car_data_bundle != null)
        {
		    // The asset named "car_data" holds the JSON that defines every car for
		    // CarResourceManager.
		    TextAsset car_data_json_text = m_car_data_bundle.Load ("car_data", typeof(TextAsset)) as TextAsset;
		    if (car_data_json_text != null)
		    {
				CarResourceManager.setup_cars_from_json(car_data_json_text.text);
				
				// we could deffer this until later if it starts taking too long.

		    	UnityEngine.Object[] thumb_textures = m_car_data_bundle.LoadAll(typeof(Texture2D));
		    	
		    	foreach (Texture2D thumb_texture in thumb_textures)
		    	{
			    	// "abc_thumb" becomes "abc"; Replace removes every occurrence of "_thumb", not
			    	// only a suffix.
			    	string car_id = thumb_texture.name.Replace ("_thumb", String.Empty);
					if (!m_thumbnail_textures.ContainsKey (car_id))
		    		{
			    		m_thumbnail_textures.Add (car_id, thumb_texture);
		    		}
		    		else
		    		{
		    			Debug.LogError ("AssetBundleManager: found duplicate thumb name " + thumb_texture.name);
		    		}
		    	}
		    }
		    else
		    {
		    	Debug.LogError ("AssetBundleManager: car data bundle does not contain main car data file!");
		    }
		}

		// load the default image, we should be able to show this no matter what

		m_thumbnail_textures.Add(String.Empty, Resources.Load(resource_thumbs_dir() + "silhouette_thumb", typeof(Texture2D)) as Texture2D);
		// The Clear at the start keeps the empty-key Add just before this line from hitting a
		// duplicate; the "_34" silhouette is the garage fallback used by load_car_garage_texture.
		m_default_34_image = Resources.Load(resource_image_dir() + "silhouette_34", typeof(Texture2D)) as Texture2D;

        // has_pending_requests stays true until here, so PreCacheCars and the track loaders wait
        // for the whole refresh.
        m_refreshing_car_data = false;
	}

	// load textures as they are requested
	IEnumerator car_image_load_loop()
	{
		// Handles at most one request per iteration, giving garage loads priority over precache
		// requests, and yields one frame when both queues are empty.
		eltero.Slog.Log ("AssetBundleManager: started car_image_load_loop");
		while (m_load_loop_state == LoadLoopState.running)
		{
			if (m_car_image_load_requests.Count > 0)
			{
	 			// service an actual load request, which has priority over precache requests
				m_loading_asset_bundle = true;
				CarImageLoadRequest request = m_car_image_load_requests.Dequeue ();

				// The request holds only the car id, so the bundle is looked up again here.
				uint bundle_ind = CarResourceManager.properties(request.car_id).asset_bundle;
				string asset_bundle_name = car_images_asset_bundle_name(bundle_ind);
				
				// it either exists in the resources or we need to load it from the bundle or bad bundle, in which case we will do it in the second pass
				for (int i = 0; i < 2; i++)
				{
					// Pass 0 tries the loaded bundle; on a miss it downloads the bundle and pass 1
					// retries. If the download failed or the asset is absent, pass 1 still finds
					// nothing and calls the failure delegate.
					Texture2D tex = null;

					// bundle could be have gotten unloaded since we queued the request, so just to be safe...
					if (m_car_image_bundles.ContainsKey(asset_bundle_name))
					{
						tex = m_car_image_bundles[asset_bundle_name].Load(request.car_image_asset_name, typeof(Texture2D)) as Texture2D;
					}

					if (tex != null)
					{
						if (!m_outstanding_textures.ContainsKey(tex))
						{
							m_outstanding_textures.Add(tex, m_car_image_bundles[asset_bundle_name]);
						}
						// m_loading_asset_bundle is false here if clear_asset_bundle_work ran
						// during the download yield, which suppresses callbacks for cleared work.
						if (request.load_delegate != null && m_loading_asset_bundle)
						{
							request.load_delegate(tex);
						}
						break;
					}
					else
					{
						if (i == 0)
						{
							// The download waits with the timeout; a failure only sets the error
							// flag, and pass 1 then reports the failure.
							yield return StartCoroutine(load_and_cache_car_image_asset_bundle_for_image_load_loop(request.car_id));
						}
						else
						{
							// give up
							if (request.load_failed_delegate != null && m_loading_asset_bundle)
							{
								request.load_failed_delegate();
							}
							break;
						}
					} // else
				} // for each possible asset retry
			} // if actual load requests exist
			else if (m_car_image_precache_requests.Count > 0)
			{
				// service a precache load request
				m_loading_asset_bundle = true;
				// Nothing is downloaded if the bundle was loaded after this request was queued.
				CarImageLoadRequest request = m_car_image_precache_requests.Dequeue ();
				if (!touch_loaded_bundles_for_car(request.car_id))
				{
					yield return StartCoroutine(load_and_cache_car_image_asset_bundle_for_image_load_loop(request.car_id));
				}
				// else we already have it downloaded
			} // if precache requests exist
			else
			{
				yield return null;
			}
			
			// Reset after every iteration, including idle ones, so has_pending_requests drops once
			// the queues drain.
			m_loading_asset_bundle = false;
		} // while running
		
		m_load_loop_state = LoadLoopState.stopped;
		
		eltero.Slog.Log ("AssetBundleManager: finished car_image_load_loop");
	} // car_image_load_loop

	/// <summary>
	/// Eviction removes at most one bundle per call, and only when six or more are loaded. It skips
	/// bundles pinned by outstanding textures and the current car's bundle. With six loaded and all
	/// pinned, the count grows to seven.
	/// </summary>
	IEnumerator load_and_cache_car_image_asset_bundle_for_image_load_loop(string car_id)
	{
		uint bundle_ind = CarResourceManager.properties(car_id).asset_bundle;
		uint bundle_crc = CarResourceManager.properties(car_id).asset_bundle_crc;
		string asset_bundle_name = car_images_asset_bundle_name(bundle_ind);
		if (!m_car_image_bundles.ContainsKey(asset_bundle_name))
		{
			// can we just unload some existing bundles?
			foreach (string key in m_car_image_bundles.Keys)
			{
				// The check runs per key, so with fewer than six bundles no eviction is attempted.
				if (m_car_image_bundles.Count < MAX_CAR_ASSET_BUNDLES) { break; } // are there still too many car bundles? if not, break
				
				// try to find an existing bundle which we don't have any outstanding texture resources for
				AssetBundle asset_bundle = m_car_image_bundles[key];
				foreach (AssetBundle ab in m_outstanding_textures.Values)
				{
					if (ab == asset_bundle)
					{
						asset_bundle = null;
						break;
					}
				}
				// The current car's bundle name is recomputed for each candidate key.
				if (asset_bundle != null && key != CurrentCarBundleName())
				{
					m_car_image_bundles.Remove(key);
					// Breaking right after Remove avoids enumerating a dictionary that has just
					// changed.
					destroy_asset_bundle(asset_bundle);
					break;
				}
			}
			
			eltero.Slog.Log ("AssetBundleManager: loading asset bundle in image loop, " + asset_bundle_name + ", with crc " + bundle_crc);
			string asset_bundle_url = car_url (asset_bundle_name);
			using (WWW image_data_loader = is_debugging ? new WWW(asset_bundle_url) : WWW.LoadFromCacheOrDownload(asset_bundle_url, 0, bundle_crc))
			{
				WaitForWWWToFinishWithTimeOut wait = new WaitForWWWToFinishWithTimeOut();
				yield return StartCoroutine(wait.WaitFor(image_data_loader, WWW_TIMEOUT));
				if (wait.TimedOut () || !string.IsNullOrEmpty (image_data_loader.error))
				{
					eltero.Slog.Log ("AssetBundleManager: *** couldn't load asset bundle: " + asset_bundle_name + ", " + (wait.TimedOut () ? "timed out" : image_data_loader.error));
					m_had_error_downloading_image_asset_bundle = true;
				}
				else
				{
					// If the loop is no longer running, the downloaded bundle is unloaded instead
					// of being kept.
					if (m_load_loop_state == LoadLoopState.running)
					{
						AssetBundle asset_bundle = image_data_loader.assetBundle;
						m_car_image_bundles.Add(asset_bundle_name, asset_bundle);
					}
					else
					{
						// we got asked to stop loading assets so we can abort ongoing loads, this unloads the bundle.
						destroy_asset_bundle(image_data_loader.assetBundle);
					}
					// Marked as touched even when unloaded above, because the download still
					// landed in the cache.
					m_touched_car_image_asset_bundles.Add(bundle_ind);
				}
			}
		}
	} // load_and_cache_car_image_asset_bundle_for_image_load_loop

	/// <summary>
	/// Returns the asset from the first loaded bundle that contains the name, in dictionary order.
	/// </summary>
	TextAsset check_loaded_bundles_for_text(string asset_name)
	{
		foreach (AssetBundle asset_bundle in m_car_image_bundles.Values)
		{
			if (asset_bundle.Contains(asset_name))
			{
				eltero.Slog.Log ("AssetBundleManager: found " + asset_name + " in existing bundle...");
				return asset_bundle.Load(asset_name, typeof(TextAsset)) as TextAsset;
			}
		}
		return null;
	}

	/// <summary>
	/// Despite the name, this only checks whether the car's bundle is loaded and records nothing.
	/// </summary>
	bool touch_loaded_bundles_for_car(string car_id)
	{
		uint bundle_ind = CarResourceManager.properties(car_id).asset_bundle;
		string asset_bundle_name = car_images_asset_bundle_name(bundle_ind);
		if (m_car_image_bundles.ContainsKey(asset_bundle_name))
		{
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// The precache queue has no cap. When the load queue already holds eight requests, the oldest
	/// is dropped without its failure delegate firing.
	/// </summary>
	void enqueue_car_image_load_request(CarImageLoadRequest request)
	{
		if (request.car_image_asset_name == null)
		{
			m_car_image_precache_requests.Enqueue (request);
		}
		else
		{
			while (m_car_image_load_requests.Count >= MAX_CAR_IMAGE_LOAD_REQUESTS)
			{
				CarImageLoadRequest req = m_car_image_load_requests.Dequeue();
				eltero.Slog.Log ("AssetBundleManager: removing load request for " + req.car_id);
			}
			m_car_image_load_requests.Enqueue (request);
		}
		
		// Only the first request starts the loop; later ones join the running loop's queues.
		if (m_load_loop_state == LoadLoopState.off)
		{
			m_load_loop_state = LoadLoopState.running;
			StartCoroutine(car_image_load_loop());
		}
	}

	/// <summary>
	/// Unload(true) also destroys assets loaded from the bundle, including any textures already
	/// handed out.
	/// </summary>
	static void destroy_asset_bundle(AssetBundle asset_bundle)
	{
		asset_bundle.Unload(true);
        UnityEngine.Object.Destroy(asset_bundle);
	}
	
	/// <summary>
	/// A prefix for Resources.Load paths; thumbnails and images share this folder.
	/// </summary>
	static string resource_dir()
	{
		return "default_car_data/";
	}
	
	static string resource_thumbs_dir()
	{
		return resource_dir();
	}
	
	static string resource_image_dir()
	{
		return resource_dir();
	}
	
    static string car_url(string file_name)
    {
        return GoopManager.instance.car_asset_url()+file_name;
    }
    static string track_url(string file_name)
    {
        return GoopManager.instance.track_asset_url()+file_name;
    }

    //////////////////////
    // Precaching logic //
    //////////////////////
    
    public void load_last_data_crc()
    {
        // Convert.ToUInt32 throws FormatException if the stored string is not a number.
        m_last_car_data_crc = PlayerPrefs.HasKey(MAIN_BUNDLE_CRC_KEY) ? Convert.ToUInt32(PlayerPrefs.GetString(MAIN_BUNDLE_CRC_KEY)) : 0;
    }
    
    /// <summary>
    /// Storing a new CRC also invalidates the up-to-date marker, so the next PreCacheBundlesIfDirty
    /// runs a full precache.
    /// </summary>
    public void set_new_crc_and_mark_assets_as_dirty(uint new_data_crc)
    {
        PlayerPrefs.SetString(MAIN_BUNDLE_CRC_KEY, "" + new_data_crc);
        PlayerPrefs.DeleteKey(ASSETS_UP_TO_DATE_KEY);
        PlayerPrefs.Save();
    }
    
    public void mark_assets_as_dirty()
    {
        PlayerPrefs.DeleteKey(ASSETS_UP_TO_DATE_KEY);
        PlayerPrefs.Save();
    }
    
    public void mark_assets_as_updated()
    {
        PlayerPrefs.SetInt(ASSETS_UP_TO_DATE_KEY, 1);
        PlayerPrefs.Save();
    }
    
    public bool are_assets_up_to_date()
    {
        return PlayerPrefs.HasKey(ASSETS_UP_TO_DATE_KEY);
    }
    
    public void PreCacheBundlesIfDirty()
    {
      	if (!are_assets_up_to_date())
       		PreCacheBundles();
    }
    
    /// <summary>
    /// Marks assets dirty before starting, so an interrupted run is repeated by
    /// PreCacheBundlesIfDirty; the coroutine reference blocks a second concurrent run.
    /// </summary>
    public void PreCacheBundles()
    {
        if (mainPreCachingCoroutine == null)
        {
	        mark_assets_as_dirty();
	        wasThereAnErrorWhilePreCaching = false;
	        mainPreCachingCoroutine = PreCacheBundlesInternal();
			StartCoroutine(mainPreCachingCoroutine);
        }
    }
    
    /// <summary>
    /// Each stage runs as its own coroutine, so stopping the outer one does not stop the stage and
    /// both must be stopped.
    /// </summary>
    public void StopPreCaching()
    {
    	if (mainPreCachingCoroutine != null)
		{
			StopCoroutine(mainPreCachingCoroutine);
			mainPreCachingCoroutine = null;
		}
		if (subPreCachingCoroutine != null)
		{
			StopCoroutine(subPreCachingCoroutine);
			subPreCachingCoroutine = null;
		}
	}
    
    private IEnumerator mainPreCachingCoroutine = null;
    private IEnumerator subPreCachingCoroutine = null;
    
    private bool wasThereAnErrorWhilePreCaching = false;
    
    /// <summary>
    /// Stages run in order: available cars, all other cars, available tracks, other tracks, each
    /// waiting for the previous one. The up-to-date marker is set only if no stage saw the error
    /// flag.
    /// </summary>
    private IEnumerator PreCacheBundlesInternal()
    {
        List<string> availableCars = SortByLikeliness(Progress.cars_available());
        List<string> availableTracks = Progress.tracks_available();
        List<string> allOtherCars = AllBut(CarResourceManager.car_ids, availableCars);
        List<string> allOtherTracks = AllBut(TrackResourceManager.track_ids(), availableTracks);
        
        eltero.Slog.Log("Precaching available cars...");
        subPreCachingCoroutine = PreCacheCars(availableCars);
        yield return StartCoroutine(subPreCachingCoroutine);
        
        eltero.Slog.Log("Precaching all other cars...");
        subPreCachingCoroutine = PreCacheCars(allOtherCars);
        yield return StartCoroutine(subPreCachingCoroutine);
        
        eltero.Slog.Log("Precaching available tracks...");
        subPreCachingCoroutine = PreCacheTracks(availableTracks);
        yield return StartCoroutine(subPreCachingCoroutine);
       
        eltero.Slog.Log("Precaching all other tracks...");
        subPreCachingCoroutine = PreCacheTracks(allOtherTracks);
        yield return StartCoroutine(subPreCachingCoroutine);
        
        if (!wasThereAnErrorWhilePreCaching)
        {
        	mark_assets_as_updated();
        }
        
        mainPreCachingCoroutine = null;
        subPreCachingCoroutine = null;
        
        eltero.Slog.Log("Precaching ended");
    }
    
    /// <summary>
    /// Starting from the current car, alternately takes the next entry forward and the next one
    /// backward, each wrapping around. For example, a,b,c,d,e with current c gives c,d,b,e,a; each
    /// id appears once.
    /// </summary>
    private List<string> SortByLikeliness(List<string> car_ids)
    {
    	// This assumes that car_ids is sorted by car level.
        string currentCarId = GarageController.LoadCurrentCarId();
        
        List<string> sortedCarIds = new List<string>();

        if (car_ids.Count == 0)
        {
        	return sortedCarIds;
        }

        int currentCarIndex = car_ids.IndexOf(currentCarId);

        // current car not found, use first
        if (currentCarIndex == -1)
        {
        	currentCarIndex = 0;
        }
        
        // Assuming that the most likely car you will play is the current car that you are playing.
        int highestLevelCarIndex = currentCarIndex;
        int lowestLevelCarIndex = currentCarIndex; // Use these two variables to oscilate between highest and lowest possible car.
        sortedCarIds.Add(car_ids[currentCarIndex]);
        
    	for (int i = 1; i < car_ids.Count; i++)
    	{
        	highestLevelCarIndex = (highestLevelCarIndex+1) % car_ids.Count;
        	sortedCarIds.Add(car_ids[highestLevelCarIndex]);
        	i++;
        	if (i < car_ids.Count)
        	{
				lowestLevelCarIndex--;
				if (lowestLevelCarIndex < 0)
				{
					lowestLevelCarIndex = car_ids.Count - 1;
				}
				sortedCarIds.Add(car_ids[lowestLevelCarIndex]);
        	}
    	}
    	
    	return sortedCarIds;
    }
    
    /// <summary>
    /// Keeps the order of all; Contains is a linear scan of toSkip for each item.
    /// </summary>
    private List<string> AllBut(string[] all, List<string> toSkip)
    {
    	List<string> filtered = new List<string>();
    	foreach (string item in all)
    	{
    		if (!toSkip.Contains(item))
    			filtered.Add(item);
    	}
    	
    	return filtered;
    }
    
    /// <summary>
    /// Queues one car per untouched bundle index, since precaching any car fetches its whole
    /// bundle, then waits until nothing is pending, including work from other callers.
    /// </summary>
    private IEnumerator PreCacheCars(List<string> car_ids)
    {
        Dictionary<uint, string>  bundle_cars= new Dictionary<uint,string>();
        foreach (string car_id in car_ids)
        {
        	uint bundle_ind = CarResourceManager.properties(car_id).asset_bundle;
        	if (!bundle_cars.ContainsKey(bundle_ind) && !eltero.MonoSingleton<AssetBundleManager>.Instance.has_touched_car_image_asset_bundle(bundle_ind))
        	{
        		bundle_cars.Add(bundle_ind, car_id);
			}
		}

        foreach (string car_id in bundle_cars.Values)
        {
			eltero.MonoSingleton<AssetBundleManager>.Instance.precache_car_image(car_id);
        }
        while (eltero.MonoSingleton<AssetBundleManager>.Instance.has_pending_requests)
        {
        	yield return null;
        }
        if (eltero.MonoSingleton<AssetBundleManager>.Instance.had_error_downloading_image_asset_bundle)
        {
        	wasThereAnErrorWhilePreCaching = true;
        }
    }
    
    private IEnumerator PreCacheTracks(List<string> ids)
    {
		foreach (string id in ids)
       	{
			eltero.Slog.Log("Precaching track: " + id);
	 		// Waiting before the call avoids a rejection, which would only log; waiting after it
	 		// lets the download finish before the error flag is read.
	 		while (eltero.MonoSingleton<AssetBundleManager>.Instance.has_pending_requests) { yield return null; }
			eltero.MonoSingleton<AssetBundleManager>.Instance.precache_track_background(id, Loader.track_background_resolution);
	 		while (eltero.MonoSingleton<AssetBundleManager>.Instance.has_pending_requests) { yield return null; }
	        if (eltero.MonoSingleton<AssetBundleManager>.Instance.had_error_downloading_image_asset_bundle)
	        {
	        	wasThereAnErrorWhilePreCaching = true;
	        }
		}
    }
    
    // debugging
    public void PrecacheCurrentCarImage()
    {
		// Uses the same fallback to the first available car as CurrentCarBundleName.
		string car_id = GarageController.LoadCurrentCarId();
		List<string> available = Progress.cars_available();
		if (available.Count == 0)
		{
			return; // seems to happen immediately at startup
		}
		if (available.IndexOf(car_id) == -1)
		{
			car_id = available[0];
		}
		precache_car_image(car_id);
	}
}
