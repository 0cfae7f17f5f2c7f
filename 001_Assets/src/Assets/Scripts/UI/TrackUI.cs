/*
 * Builds and runs the in-race screens for a track: a HUD, a pause overlay, a results panel and
 * unlock pages, each a SimpleGUI drawn through gui_camera. Awake lays out all four once and shows
 * only the HUD. Update reads GameManager state each frame. During the race it drives the
 * countdown, placement, lap flash, timer and ghost label. While paused only the pause GUI is
 * updated. On reaching Results it fills the results panel once and then counts the coins up.
 * next_screen drains the RewardsLogic alert queues, so unlock pages appear before the results. The
 * button callbacks report an end-of-level event through GoopManager and then load the track or the
 * main menu.
 */
using UnityEngine;

using System;
using System.IO;
using System.Text;
using System.Collections;
using eltero;

public class TrackUI : MonoBehaviour {
    public	GameManager		main;
    public	Camera			gui_camera;
    public	Font			font;
    public	Font			bold_font;
    public	Font			fallback_font;
    public	AudioClip		button_click_sound;
    public	AudioClip		coins_sound;

    /// <summary>
    /// Cast to int and used as page indices on m_unlocks, so MissionMadness is page 0 and Track is
    /// page 1.
    /// </summary>
    enum UnlockPage
    {
        MissionMadness,
        Track
    }

    /// <summary>
    /// Set after the first Results frame fills the panel, so that work runs once; nothing here
    /// clears it.
    /// </summary>
    bool			m_results_setup;
    
    SimpleGUI		m_hud;
    SimpleGUI		m_pause;
    SimpleGUI		m_results;
    SimpleGUI		m_unlocks;
    
    /// <summary>
    /// The ids below are handles returned by SimpleGUI when an element is created, and later calls
    /// use them to change that element's text, frame or colour.
    /// </summary>
    int				m_lap_icon_id;
    int				m_track_time_text_id;
    int				m_track_placement_text_id;
    /// <summary>
    /// Compared with main.player_laps each frame to spot a new lap; it starts at 0.
    /// </summary>
    int				m_last_lap_count;
    /// <summary>
    /// Seconds left in the lap icon flash; 0 means no flash is running.
    /// </summary>
    float			m_lap_count_flash_time;
    string[]		m_place_strings;
    
    int				m_results_placement_text_id;
    int				m_results_track_time_text_id;
    int				m_results_coin_count_text_id;
    int				m_star_1;
    int				m_star_2;
    int				m_star_3;

    /// <summary>
    /// Zero until the results panel is first shown; next_screen then stamps it so the coin count-up
    /// starts from that moment.
    /// </summary>
    float			m_coin_count_start_time;

    int             m_unlocks_messsage;
    int             m_unlocks_environments_icons;
    
    TextMesh		m_ghost_mode_text;
    TextMesh		m_count_down_text;
    
    StringBuilder	m_track_time_builder;

    /// <summary>
    /// Holds the font assigned in the inspector before Awake may swap font to the fallback, so
    /// digits keep their look.
    /// </summary>
    Font            m_num_font;
    
    /// <summary>
    /// Static, so it survives track reloads; it rises once per results screen and is reset when an
    /// interstitial is shown.
    /// </summary>
    static int m_chartboost_track_count = 0;

    /*===========================================================================*/
    void
    Awake()
    {
        // Must be captured before the swap below overwrites font.
        m_num_font = font;

        // For languages flagged this way, both text fonts become the fallback; only m_num_font
        // keeps the original.
        if(Language.UsesRiskyCharacters)
        {
            font = fallback_font;
            bold_font = fallback_font;
        }

        // A single builder that update_player_track_time clears and refills on every call.
        m_track_time_builder	= new StringBuilder(30);
        // Indexed with Mathf.Max(0, place-1), so place 1 reads index 0, place 4 reads index 3, and
        // place 0 or below also reads index 0.
        m_place_strings			= new string[] {
            Language.Get("PLACEMENT_1"),
            Language.Get("PLACEMENT_2"),
            Language.Get("PLACEMENT_3"),
            Language.Get("PLACEMENT_4"),
        };
        
        // The countdown is a world-space TextMesh, not a SimpleGUI element; it is pushed to z = 10
        // and scaled in Update.
        m_count_down_text = create_count_down_text(font);
        m_count_down_text.gameObject.transform.position = new Vector3(0, 0, 10);
        
        var sprites = new Sprites(Path.Combine("track_ui", "hud"), 128, "Mobile/Particles/Alpha Blended");
        m_hud = new SimpleGUI(sprites, gui_camera);
        m_hud.button_click_sound = button_click_sound;
        
        m_hud.anchors(SimpleGUI.Anchor.UpLeft);
        // The pause button runs on_pause, which swaps the HUD for the pause overlay.
        m_hud.button(Vector2.zero, "pause_button", on_pause, false, true);
        
        m_hud.anchors(SimpleGUI.Anchor.UpCenter, SimpleGUI.Anchor.MiddleLeft);
        m_hud.icon(new Vector2(-10, 70), "hud_time_background");
        
        m_hud.anchors(SimpleGUI.Anchor.UpCenter, SimpleGUI.Anchor.MiddleRight);
        
        //We need more space for Placement_1 because it's larger then the other placements in Japanese
        bool extraJpSpaceForPlacement1 = (Language.CurrentLanguage() == LanguageCode.ja || Language.CurrentLanguage() == LanguageCode.ja_KANA);
        // Japanese placement strings need more room, so the text moves from x = -20 to x = 0.
        Vector2 textPosition = new Vector2((extraJpSpaceForPlacement1 ? 0 : -20), 67);
        // Starts as the first-place string; Update replaces it each frame from main.player_place.
        m_track_placement_text_id = m_hud.text(textPosition, m_place_strings[0], font, 100, new Color32(255, 255, 255, 255), 300);
        
        m_hud.anchors(SimpleGUI.Anchor.UpCenter, SimpleGUI.Anchor.MiddleLeft);
        // The placeholder is overwritten every frame by the builder's output; it uses m_num_font
        // so the digits avoid the fallback font.
        m_track_time_text_id = m_hud.text(new Vector2(16, 72), "0:00:000", m_num_font, 32, new Color32(253, 166, 44, 255));
        
        m_hud.anchors(SimpleGUI.Anchor.UpRight);
        m_hud.text(new Vector2(33, 16), Language.Get("TUI_LAP"), font, 32, Color.red);
        
        // Update sets this icon's frame to main.player_laps and tints it during the lap flash.
        m_lap_icon_id = m_hud.icon(new Vector2(33, 46), "lap");
            
        m_hud.visible = true;
        
        
        sprites = new Sprites(Path.Combine("track_ui", "results"), 128, "Unlit/Transparent");
        m_results = new SimpleGUI(sprites, gui_camera);
        m_results.button_click_sound = button_click_sound;
        
        m_results.anchors(SimpleGUI.Anchor.Middle);
        m_results.background("overlay", true);
            
        m_results.anchors(SimpleGUI.Anchor.LowerLeft);
        // Replay and the pause menu's restart both call on_replay, which reloads the track.
        int replay_button_id = m_results.button(new Vector2(32, 32), "button_replay", on_replay);

        m_results.anchors(SimpleGUI.Anchor.LowerRight);
        int menu_button_id = m_results.button(new Vector2(32, 32), "button_next", on_menu_from_results, false, true);
        // In the tutorial, replay is disabled and the next button pulses, leaving the menu as the
        // way forward.
        if(Tutorial.Active())
        {
            m_results.set_button_enabled(replay_button_id, false);
            m_results.set_sprite_pulse_hack(menu_button_id);
        }

        m_results.anchors(SimpleGUI.Anchor.UpCenter, SimpleGUI.Anchor.Middle);
        m_results.icon(new Vector2(0, 133), "background_title_glow");
        
        m_results.anchors(SimpleGUI.Anchor.UpCenter, SimpleGUI.Anchor.Middle);
        m_results_placement_text_id = m_results.text(new Vector2(0, 111), m_place_strings[0], font, 148, new Color32(253, 253, 253, 253));
        
        // Stars exist only outside ghost mode; Update checks the mode again before touching these
        // ids, which otherwise stay 0.
        if(track.Config.mode != track.Config.Mode.ghost) {
            m_results.anchors(SimpleGUI.Anchor.UpCenter, SimpleGUI.Anchor.Middle);
            m_star_1 = m_results.icon(new Vector2(-100, 270), "star_icon");
            m_star_2 = m_results.icon(new Vector2(0, 270), "star_icon");
            m_star_3 = m_results.icon(new Vector2(100, 270), "star_icon");
        }
        
        m_results.anchors(SimpleGUI.Anchor.UpCenter, SimpleGUI.Anchor.UpLeft);
        m_results.icon(new Vector2(-273, 367), "timer_icon");
        m_results_track_time_text_id = m_results.text(
            new Vector2(-191, 367),
            "0:00:00", m_num_font, 72, Color.white
        );
        
        m_results.anchors(SimpleGUI.Anchor.UpCenter, SimpleGUI.Anchor.UpLeft);
        m_results.icon(new Vector2(41, 367), "coin_icon");
        m_results_coin_count_text_id = m_results.text(
            new Vector2(132, 367),
            "000", m_num_font, 72, Color.white
        );
        
        // Stays hidden until next_screen finds no pending unlock to show first.
        m_results.visible = false;
        
        
        
        sprites = new Sprites(Path.Combine("track_ui", "pause"), 128, "Unlit/Transparent");
        m_pause = new SimpleGUI(sprites, gui_camera);
        m_pause.button_click_sound = button_click_sound;
        
        m_pause.anchors(SimpleGUI.Anchor.Middle);
        m_pause.background("overlay", true);

        m_pause.anchors(SimpleGUI.Anchor.Middle, SimpleGUI.Anchor.Middle);
        m_pause.icon(new Vector2(0, 240), "blue_blur");
        m_pause.text(
            new Vector2(0, 240),
            Language.Get("TUI_PAUSE"), font, 72, Color.white
        );
        
        m_pause.anchors(SimpleGUI.Anchor.Middle, SimpleGUI.Anchor.UpCenter);
        m_pause.button(new Vector2(0, 155), "restart_button", on_replay);
        m_pause.text(
            new Vector2(40, 121),
            Language.Get("TUI_RESTART"),
            bold_font, 52, Color.white, 200
        );
        
        // Resume calls on_unpause, which restores the HUD and clears main.paused.
        m_pause.button(new Vector2(0, 5), "resume_button", on_unpause, false, true);
        m_pause.text(
            new Vector2(40, -29),
            Language.Get("TUI_RESUME"),
            bold_font, 52, Color.white, 200
        );
        
        // Quit from pause goes straight to on_menu, without the interstitial check used by the
        // results next button.
        m_pause.button(new Vector2(0, -145), "quit_button", on_menu);
        m_pause.text(
            new Vector2(0, -179),
            Language.Get("TUI_QUIT"),
            bold_font, 52, Color.white, 200
        );
        
        m_pause.visible = false;


        sprites = new Sprites(Path.Combine("track_ui", "unlocks"), 128, "Unlit/Transparent");
        m_unlocks = new SimpleGUI(sprites, gui_camera);
        m_unlocks.button_click_sound = button_click_sound;

        // track unlock
        m_unlocks.page((int)UnlockPage.Track);
        
        // From here, elements go onto the Track page chosen just above.
        m_unlocks.anchors(SimpleGUI.Anchor.Middle);
        m_unlocks.background("overlay", true);

        m_unlocks.anchors(SimpleGUI.Anchor.UpCenter, SimpleGUI.Anchor.UpCenter);        
        m_unlocks.text(new Vector2(0, 10), Language.Get("TUNLOCKED_TITLE"), font, 72, Color.yellow, 800);

        m_unlocks.anchors(SimpleGUI.Anchor.Middle, SimpleGUI.Anchor.Middle);
        // next_screen sets this icon's frame to the unlocked track's environment value.
        m_unlocks_environments_icons = m_unlocks.icon(new Vector2(0, -100), "environment");

        m_unlocks.anchors(SimpleGUI.Anchor.Middle, SimpleGUI.Anchor.LowerCenter);
        // Empty until next_screen fills it with the localized unlock description.
        m_unlocks_messsage = m_unlocks.text(new Vector2(0, 100), string.Empty, font, 32, Color.white);

        // mission madness unlock
        m_unlocks.page((int)UnlockPage.MissionMadness);
        
        // The elements that follow belong to the MissionMadness page.
        m_unlocks.anchors(SimpleGUI.Anchor.Middle);
        m_unlocks.background("overlay", true);

        m_unlocks.anchors(SimpleGUI.Anchor.Middle, SimpleGUI.Anchor.Middle);
        m_unlocks.background("glow", true);

        m_unlocks.anchors(SimpleGUI.Anchor.UpCenter, SimpleGUI.Anchor.UpCenter);
        m_unlocks.icon(new Vector2(0, 38), "mm-logo");

        m_unlocks.text(new Vector2(0, 208), "YOU RULE!", font, 72, Color.yellow);
        m_unlocks.text(new Vector2(0, 290), "You completed all the missions and you earned\nthe GOLDEN QUICK N SIK car!", font, 32, Color.white);
            
        m_unlocks.anchors(SimpleGUI.Anchor.Middle, SimpleGUI.Anchor.Middle);
        m_unlocks.icon(new Vector2(0, -150), "gold_car");
        m_unlocks.text(new Vector2(0, -250), "GOLDEN QUICK N SIK", font, 32, new Color(1.0f, 0.75f, 0.50f));

        m_unlocks.visible = false;
        
        
        // The ghost label is created only in ghost mode, and every later use is behind the same
        // mode check.
        if(track.Config.mode == track.Config.Mode.ghost) {
            m_ghost_mode_text = create_ghost_mode_text(font);
        }
    }

    /*===========================================================================*/
    void
    Update()
    {
        // Relies on enum order: Results and any state declared after it hide the HUD.
        if(main.game_state >= GameManager.GameState.Results)
        {
            m_hud.visible = false;
        }
        
        if(main.game_state == GameManager.GameState.Results)
        {
            // The first Results frame copies main.race_results into the panel and then decides,
            // through next_screen, which screen comes first.
            if(!m_results_setup)
            {
                var results = main.race_results;

                m_results.set_text_string(
                    m_results_placement_text_id,
                    m_place_strings[Mathf.Max(0, results.place-1)]
                );

                if(track.Config.mode != track.Config.Mode.ghost) {
                    // Sets frame 1 on the first N star icons for N = 1 to 3; any other count
                    // leaves all three on their initial frame.
                    switch(results.stars)
                    {
                    case 3:
                        m_results.set_sprite_frame(m_star_1, 1);
                        m_results.set_sprite_frame(m_star_2, 1);
                        m_results.set_sprite_frame(m_star_3, 1);
                    break;
                    case 2:
                        m_results.set_sprite_frame(m_star_1, 1);
                        m_results.set_sprite_frame(m_star_2, 1);
                    break;
                    case 1:
                        m_results.set_sprite_frame(m_star_1, 1);
                    break;
                    }
                }
                
                // The coin text starts at 0 and is counted up below once the results panel is
                // visible.
                m_results.set_text_string(
                    m_results_coin_count_text_id,
                    "0"
                );

                // Reuses the HUD formatter, so the results time comes out as
                // minutes:seconds:hundredths, like the HUD.
                update_player_track_time(results.track_time, true);
                
                m_results.set_text_string(
                    m_results_track_time_text_id,
                    m_track_time_builder.ToString()
                );

                next_screen();

                // Clears the ghost name, because the race branch no longer runs to move or refill
                // it.
                if(track.Config.mode == track.Config.Mode.ghost) {
                    m_ghost_mode_text.text = string.Empty;
                }
                
                // Counts finished races toward the interstitial threshold in on_menu_from_results.
                m_chartboost_track_count++;

                m_results_setup = true;
            }
            
            // The pause GUI is updated here as well, because on_pause can still be triggered by
            // OnApplicationPause during results.
            m_results.update(Time.deltaTime);
            m_unlocks.update(Time.deltaTime);
            m_pause.update(Time.deltaTime);
            
            if(m_results.visible) {
                var time = Time.timeSinceLevelLoad - m_coin_count_start_time;
                // One coin every 0.003 s, capped at the total: after 0.15 s it shows 50, so with
                // 30 coins it shows 30 from 0.09 s onward.
                var count = Math.Min((int)(time / 0.003), main.race_results.coins);
                m_results.set_text_string(
                    m_results_coin_count_text_id,
                    Language.FormatInteger(count)
                );
            }
        
        } else if(main.paused) {
            // While paused, only the pause GUI updates; the HUD, timer and countdown freeze.
            m_pause.update(Time.deltaTime);
        
        } else {
            if(main.game_state == GameManager.GameState.Countdown)
            {
                // Mark1 to Mark3 show 3, 2 and 1; Done empties the text but leaves the renderer on
                // until the state leaves Countdown.
                switch(main.countdown)
                {
                case GameManager.Countdown.Mark1: m_count_down_text.text = "3"; break;
                case GameManager.Countdown.Mark2: m_count_down_text.text = "2"; break;
                case GameManager.Countdown.Mark3: m_count_down_text.text = "1"; break;
                case GameManager.Countdown.Go: m_count_down_text.text = Language.Get("COUNTDOWN_GO"); break;
                case GameManager.Countdown.Done: m_count_down_text.text = string.Empty; break;
                }
                
                // The scale pulses between 1 and 0.5: t = 0 gives normalized_sin 0, so v = 1; t =
                // 1 gives 1, so v = 0.5. One cycle is 2/3 s of level time.
                float t = Time.timeSinceLevelLoad * 3.0f;
                float v = 1.0f - normalized_sin(t)/2.0f;
                m_count_down_text.gameObject.transform.localScale = new Vector3(v, v, 1);
            }
            else
            {
                // Outside Countdown the text is hidden by disabling the renderer; its string is
                // left as it was.
                m_count_down_text.renderer.enabled = false;
            }

            m_hud.set_text_string(
                m_track_placement_text_id,
                m_place_strings[Mathf.Max(0, main.player_place-1)]
            );
            
            m_hud.set_sprite_frame(
                m_lap_icon_id,
                main.player_laps
            );
            
            // A change in lap count in either direction restarts a 4-second flash.
            if(main.player_laps != m_last_lap_count)
            {
                m_lap_count_flash_time = 4;
                m_last_lap_count = main.player_laps;
            }
            
            if(m_lap_count_flash_time > 0)
            {
                // Time left times 7 drives a white-to-yellow blend with a period of 2/7 s.
                Color color = Color.Lerp(Color.white, Color.yellow, normalized_sin(m_lap_count_flash_time * 7));
                m_hud.set_sprite_color(m_lap_icon_id, color);
                
                m_lap_count_flash_time -= Time.deltaTime;
                
                // Clamping to 0 and resetting to white keeps the icon from staying partly yellow
                // once the flash ends.
                if(m_lap_count_flash_time <= 0)
                {
                    m_lap_count_flash_time = 0;
                    m_hud.set_sprite_color(m_lap_icon_id, Color.white);
                }
            }
            
            // The builder is rebuilt each frame from the live race time, then copied into the HUD
            // text.
            update_player_track_time(main.player_track_time);
            
            m_hud.set_text_string(
                m_track_time_text_id,
                m_track_time_builder.ToString()
            );

            m_hud.update(Time.deltaTime);
           
            if(track.Config.mode == track.Config.Mode.ghost) {
                // The name is filled once, the first time the label is empty; an empty ghost name
                // shows "..." instead.
                if(m_ghost_mode_text.text == string.Empty) {
                    m_ghost_mode_text.text = (main.ghost_name != string.Empty ? main.ghost_name : "...");
                }

                // Converts the ghost's viewport position into a point for the GUI camera so the
                // label follows the ghost; z stays at 10.
                Vector2 p = gui_camera.ViewportToWorldPoint(main.ghost_viewport_position);
                m_ghost_mode_text.gameObject.transform.position = new Vector3(p.x, p.y, 10);
            }
        }
    }
    
    /*===========================================================================*/
    void
    OnApplicationPause(bool paused)
    {
        // Runs when the app comes back to the foreground (paused false), and opens the pause menu.
        if(!paused) {
            on_pause(0);
        }
    }
    
    /*===========================================================================*/
    void
    on_pause(int button)
    {
        // Hides the HUD, shows the pause overlay and sets main.paused, which switches Update into
        // its paused branch.
        m_hud.visible = false;
        m_pause.visible = true;
        main.paused = true;
    }

    /*===========================================================================*/
    void
    on_unpause(int button)
    {
        m_hud.visible = true;
        m_pause.visible = false;
        main.paused = false;
    }

    /*===========================================================================*/
    void
    on_replay(int button)
    {
        // The event reads the current race state through main, so it is built and sent before the
        // track is loaded again.
        send_end_of_level("restart_track");
        
        Loader.load_track();
    }

	/*===========================================================================*/
	void
	on_menu(int button)
	{
        // Chooses the menu's start screen in priority order: challenges if a challenge was just
        // completed, else the fast four challenge in that mode, else the garage.
        send_end_of_level("main_menu");
		
		if(Challenges.Instance.LastCompletedChallenge != null)
		{
			NavCtrl.startScreen = "challenges";
		}
        else if(track.Config.is_ff_challenge_mode) {
            NavCtrl.startScreen = "fast_four_challenge";
        }
		else
		{
			NavCtrl.startScreen = "garage";
		}
		
		Loader.load_main();
	}
	
	void on_menu_from_results(int button)
	{
        // After at least four results screens on a supported platform, the counter resets and the
        // menu is reached through show_chartboost instead.
        if(ChartBoost.SupportedPlatform && m_chartboost_track_count >= 4)
        {
            m_chartboost_track_count = 0;
            StartCoroutine(show_chartboost());
        }
        else
        {
            on_menu(button);
        }
	}

    /// <summary>
    /// Given to show_page, so dismissing an unlock page calls next_screen again to show the next
    /// queued unlock, or the results once the queues are empty.
    /// </summary>
    void on_next_screen(int button)
    {
        next_screen();
    }

    void next_screen()
    {
        bool firstTimeGettingCar = false;
        // Drains every mission madness alert, and only whether GoldenCar was among them matters.
        // For example, the queue [other, GoldenCar] empties and sets the flag, and a later call
        // finds the queue empty, so this page is shown once.
        while(RewardsLogic.mission_madness_alert_count > 0)
        {
            // dq them all for buttons, but only show track if we have any tracks in queue
            if(RewardsLogic.deque_mission_madness_alert() == Progress.MissionMadness.GoldenCar)
                firstTimeGettingCar = true;
        }

        if(firstTimeGettingCar)
        {
            m_unlocks.visible = true;
            m_results.visible = false;
            m_unlocks.show_page((int)UnlockPage.MissionMadness, on_next_screen, true);
        }
        else if(RewardsLogic.track_unlock_alert_count > 0)
        {
            m_unlocks.visible = true;
            m_results.visible = false;
            
            string id = RewardsLogic.deque_track_unlock_alert();
            TrackResourceManager.Properties unlocked_track_props = TrackResourceManager.properties(id);

            // The message is the environment name followed by the track name, separated by a
            // space.
            string track_unlock_message = string.Format("{0} {1}",
                TrackResourceManager.environment_string(unlocked_track_props.environment), unlocked_track_props.name
            );
            
            // Both the lower-case and upper-case forms of the placeholder are replaced, so either
            // form in a translation gets the name.
            m_unlocks.set_text_string(m_unlocks_messsage,
				Language.Get("TUNLOCKED_DESC").Replace("<insert track name>", track_unlock_message).Replace("<INSERT TRACK NAME>", track_unlock_message));
            m_unlocks.set_sprite_frame(m_unlocks_environments_icons,
                (int)unlocked_track_props.environment);
            m_unlocks.show_page((int)UnlockPage.Track, on_next_screen, true);
        }
        else
        {
            m_unlocks.visible = false;
            m_results.visible = true;
            // Only the first reveal stamps the start time, so later calls leave the coin count-up
            // running.
            if(m_coin_count_start_time <= 0)
            {
                m_coin_count_start_time = Time.timeSinceLevelLoad;
            }
        }
    }

    /// <summary>
    /// Formats minutes:seconds:hundredths. For example, 83.456 gives 1 minute, 23 seconds and
    /// floor(0.456 × 100) = 45, which is "1:23:45". Minutes are not padded.
    /// </summary>
    void update_player_track_time(float time, bool short_version = false)
    {
        // Clears the shared builder so it can be refilled on every call.
        m_track_time_builder.Remove(0, m_track_time_builder.Length);
                
        int minutes = Mathf.FloorToInt(time / 60.0f);
        int seconds = Mathf.FloorToInt(time - minutes*60.0f);
        int miliseconds = Mathf.FloorToInt((time - Mathf.Floor(time))*100.0f);

        m_track_time_builder.Append(minutes);
        m_track_time_builder.Append(":");
        m_track_time_builder.AppendFormat("{0:D2}", seconds);
        m_track_time_builder.Append(":");
        m_track_time_builder.AppendFormat("{0:D2}", miliseconds);
    }
    
    /*===========================================================================*/
    static float
    normalized_sin(float val)
    {
        // Shifts the sine so that val 0 gives 0, val 1 gives 1 and val 2 gives 0 again, with the
        // output always in the range 0 to 1.
        return (Mathf.Sin(val * Mathf.PI + Mathf.PI*3.0f/2.0f) + 1.0f)/2.0f;
    }

    /*===========================================================================*/
    static TextMesh
    create_ghost_mode_text(Font font)
    {
        var obj = new GameObject("ghost_text");
        obj.transform.position	= Vector3.zero;
        // Uses the same layer as the countdown text.
        obj.layer = 8;
        
        var text = obj.AddComponent<TextMesh>();
        text.alignment = TextAlignment.Left;
        text.anchor = TextAnchor.LowerLeft;
        text.color	= Color.green;
        text.text	= string.Empty;
        text.font	= font;
        text.characterSize	= 10;

        var render = obj.GetComponent<MeshRenderer>();
        // The renderer draws with the font's own material, so the glyphs come from that font's
        // texture.
        render.material = font.material;
        
        return text;
    }
    
    /*===========================================================================*/
    static TextMesh
    create_count_down_text(Font font)
    {
        var obj = new GameObject("count_down_text");
        obj.transform.position	= Vector3.zero;
        obj.layer = 8;
        
        var text = obj.AddComponent<TextMesh>();
        text.alignment  = TextAlignment.Center;
        text.anchor     = TextAnchor.MiddleCenter;
        text.color      = Color.white;
        text.text       = string.Empty;
        text.font       = font;
        // A large font size paired with a character size of 10 sets the countdown's on-screen
        // scale; Update then multiplies that scale by v.
        text.fontSize       = 300;
        text.characterSize  = 10;

        var render = obj.GetComponent<MeshRenderer>();
        render.material = font.material;
        
        return text;
    }
    
    /*===========================================================================*/
    static string
    line_wrap(string str, int max_chars)
    {
        // Replaces a space with a newline once at least max_chars characters have been written
        // since the last break, and drops that space. With max 3, "aaa bbb cc" becomes
        // "aaa\nbbb\ncc". Words longer than max_chars are never split.
        var builder = new StringBuilder(str.Length + 16);
        int cols = 0;
        
        foreach(char c in str)
        {
            if(c == ' ' && cols >= max_chars)
            {
                builder.Append('\n');
                cols = 0;
            }
            else
            {
                builder.Append(c);
                cols++;
            }
        }
        
        return builder.ToString();
    }
    
    /*===========================================================================*/
    void
    send_end_of_level(string next)
    {
        // Records the track, car and mode, then the race figures, and adds next, the destination
        // given by the caller.
        GoopManager.EndOfLevelEvent end_of_level_event = new GoopManager.EndOfLevelEvent();
        end_of_level_event.track_id = track.Config.track;
        end_of_level_event.car_id = track.Config.player_car;
        end_of_level_event.mode = track.Config.mode.ToString();

        var results = main.race_results;
        // A finished race reports the stored results with laps fixed at 3. An unfinished one
        // reports the live place, time and lap count.
        if(results.completed)
        {
            end_of_level_event.coins = results.coins;
            end_of_level_event.stars = results.stars;
            end_of_level_event.place = results.place;
            end_of_level_event.track_time = results.track_time;
            end_of_level_event.laps = 3;
            end_of_level_event.completed = true;
        }
        else
        {
            end_of_level_event.place = main.player_place;
            end_of_level_event.track_time = main.player_track_time;
            end_of_level_event.laps = main.player_laps;
            end_of_level_event.completed = false;
        }
        
        end_of_level_event.next = next;
        
        GoopManager.instance.send_end_of_level(end_of_level_event);
    }

    /*===========================================================================*/
    IEnumerator
    show_chartboost()
    {
        Debug.Log("showing interstitial...");
        // Waits for the interstitial coroutine to finish, caches the next interstitial, and then
        // goes to the menu with button id -1.
        yield return StartCoroutine(InterstitialWithParentalGate.Show());
        
        ChartBoost.cacheInterstitial();
        
        on_menu(-1);
    }
}
