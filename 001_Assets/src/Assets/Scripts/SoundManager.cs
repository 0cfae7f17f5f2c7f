/*
 * Maps sound IDs to clips assigned in the inspector and plays them by cloning a prototype that
 * carries an AudioSource, parented to an emitter transform. Awake must run before any Play call
 * because it builds clipList and loads the mute flags from PlayerPrefs. By enum order, IDs fall
 * into three bands: one-shots that destroy themselves after their clip length, looping effects
 * that last until Kill, and ambient IDs that share one reused source. muteSound gates effects when
 * they are created, and muteMusic also updates the live ambient source.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Sound Manager.
/// </summary>
public class SoundManager : MonoBehaviour
{
	//---------------------------------------------------------------------
	// Constants
	//---------------------------------------------------------------------	
	public enum e_SoundID : int
	{
		/// <summary>
		/// IsLooping and IsAmbient compare ordinals, so a new ID must go in the right band, and
		/// SFX_COUNT must stay last because it sizes clipList.
		/// </summary>
		SFX_COUNTDOWN = 0,
		SFX_START,
		SFX_WIN,
		SFX_LOSE,
		SFX_POWERUP_SPEED,
		SFX_JUMP,
		SFX_LAND,
		SFX_COLLIDE_CAR,
		SFX_COLLIDE_EDGE,
		SFX_COLLIDE_PROP,
		
		SFX_CAR_RACER_IDLE_LOOP,
		SFX_CAR_RACER_STEADY_LOOP,
		SFX_CAR_SEDAN_IDLE_LOOP,
		SFX_CAR_SEDAN_STEADY_LOOP,
		SFX_CAR_OFFROAD_IDLE_LOOP,
		SFX_CAR_OFFROAD_STEADY_LOOP,
		SFX_CAR_TRUCK_IDLE_LOOP,
		SFX_CAR_TRUCK_STEADY_LOOP,
		SFX_TIRE_SQUEAL_LOOP,
		SFX_TIRE_DIRT_LOOP,

		SFX_MUSIC_LOOP,

		SFX_COUNT
	};
	
	
	//---------------------------------------------------------------------
	// Public Variables
	//---------------------------------------------------------------------
	public AudioClip countdown;
	public AudioClip start;
	public AudioClip powerupSpeed;
	public AudioClip jump;
	public AudioClip land;
	public AudioClip collideCar;
	public AudioClip collideEdge;
	public AudioClip collideProp;
	public AudioClip carRacerIdleLoop;
	public AudioClip carRacerSteadyLoop;
	public AudioClip carSedanIdleLoop;
	public AudioClip carSedanSteadyLoop;
	public AudioClip carOffRoadIdleLoop;
	public AudioClip carOffRoadSteadyLoop;
	public AudioClip carTruckIdleLoop;
	public AudioClip carTruckSteadyLoop;
	public AudioClip tireSquealLoop;
	public AudioClip tireDirtLoop;
	/// <summary>
	/// These clips are stored under SFX_WIN and SFX_LOSE, which sit in the one-shot band, so Play
	/// gives them no loop flag.
	/// </summary>
	public AudioClip winLoop;
	public AudioClip loseLoop;
	public AudioClip musicLoop;

	/// <summary>
	/// Play reads the AudioSource from each clone with GetComponent, so the prototype must have
	/// one.
	/// </summary>
	public GameObject audioSourcePrototype;
	/// <summary>
	/// Awake clamps this to [0,1]. It applies only to SFX_MUSIC_LOOP; other ambient IDs play at 1.
	/// </summary>
	public float musicVolume = 0.3f;
	public float fadeOutTime = 0.5f;

	//---------------------------------------------------------------------
	// Private Variables
	//---------------------------------------------------------------------
	private AudioClip[] clipList;
	private bool muteSound;
	private bool muteMusic;
	/// <summary>
	/// This is the single source reused by every ambient ID; it is created on first use.
	/// </summary>
	private AudioSource ambientLoop;

	//---------------------------------------------------------------------
	// Inherited Functions
	//---------------------------------------------------------------------
	// Setup this manager object
	public void Awake()
	{
		// The array is indexed by enum value. Unassigned slots stay null, and Play rejects them.
		clipList = new AudioClip[(int)e_SoundID.SFX_COUNT];

		clipList[(int)e_SoundID.SFX_COUNTDOWN] = countdown;
		clipList[(int)e_SoundID.SFX_START] = start;
		clipList[(int)e_SoundID.SFX_POWERUP_SPEED] = powerupSpeed;
		clipList[(int)e_SoundID.SFX_JUMP] = jump;
		clipList[(int)e_SoundID.SFX_LAND] = land;
		clipList[(int)e_SoundID.SFX_COLLIDE_CAR] = collideCar;
		clipList[(int)e_SoundID.SFX_COLLIDE_EDGE] = collideEdge;
		clipList[(int)e_SoundID.SFX_COLLIDE_PROP] = collideProp;
		clipList[(int)e_SoundID.SFX_CAR_RACER_IDLE_LOOP] = carRacerIdleLoop;
		clipList[(int)e_SoundID.SFX_CAR_RACER_STEADY_LOOP] = carRacerSteadyLoop;
		clipList[(int)e_SoundID.SFX_CAR_SEDAN_IDLE_LOOP] = carSedanIdleLoop;
		clipList[(int)e_SoundID.SFX_CAR_SEDAN_STEADY_LOOP] = carSedanSteadyLoop;
		clipList[(int)e_SoundID.SFX_CAR_OFFROAD_IDLE_LOOP] = carOffRoadIdleLoop;
		clipList[(int)e_SoundID.SFX_CAR_OFFROAD_STEADY_LOOP] = carOffRoadSteadyLoop;
		clipList[(int)e_SoundID.SFX_CAR_TRUCK_IDLE_LOOP] = carTruckIdleLoop;
		clipList[(int)e_SoundID.SFX_CAR_TRUCK_STEADY_LOOP] = carTruckSteadyLoop;
		clipList[(int)e_SoundID.SFX_TIRE_SQUEAL_LOOP] = tireSquealLoop;
		clipList[(int)e_SoundID.SFX_TIRE_DIRT_LOOP] = tireDirtLoop;
		clipList[(int)e_SoundID.SFX_WIN] = winLoop;
		clipList[(int)e_SoundID.SFX_LOSE] = loseLoop;
		clipList[(int)e_SoundID.SFX_MUSIC_LOOP] = musicLoop;

		// PlayerPrefs.GetInt returns 0 for a missing key, so both flags default to unmuted.
		MuteMusic(PlayerPrefs.GetInt("MusicOff") != 0);
		MuteSound(PlayerPrefs.GetInt("SoundOff") != 0);
		musicVolume = Mathf.Clamp01(musicVolume);
	}

	//---------------------------------------------------------------------
	// Interface Functions
	//---------------------------------------------------------------------

	// Set if sound should mute
	public void MuteSound(bool doMute)
	{
		// This changes only sources created afterwards; running effect sources keep their mute
		// state.
		muteSound = doMute;
	}

	// Set if sound should mute
	public void MuteMusic(bool doMute)
	{
		if(ambientLoop)
			ambientLoop.mute = doMute;

		muteMusic = doMute;
	}

	// Set if sound should mute
	public void MuteSound(AudioSource src, bool doMute)
	{
		if(src)
		{
			// The caller's request combines with the global flag, and the source restarts only
			// when it ends up audible.
			src.mute = doMute || muteSound;
			if(!src.mute)
				src.Play();
		}
	}

	private bool IsLooping(e_SoundID clipID)
	{
		// Ordinals from 10 upward count here, including the music ID, so Play tests IsAmbient
		// first.
		return(clipID >= e_SoundID.SFX_CAR_RACER_IDLE_LOOP);
	}

	private bool IsAmbient(e_SoundID clipID)
	{
		return(clipID >= e_SoundID.SFX_MUSIC_LOOP);
	}

	private float AmbientVolume(e_SoundID clipID)
	{
		return(clipID == e_SoundID.SFX_MUSIC_LOOP ? musicVolume : 1.0f);
	}

	// Kill an audio source, possibly with a fade / stop funciton
	public void Kill(AudioSource src, bool skipFade)
	{
		if(src)
		{
			if(skipFade)
				Destroy(src.gameObject);
			else
				StartCoroutine(FadeAndStopCoroutine(src));
		}
	}

	private IEnumerator FadeAndStopCoroutine(AudioSource src)
	{
		// The fade is linear over wall time: with fadeOutTime 0.5 at 60 fps, about 30 frames take
		// the volume from 1 to 0. If fadeOutTime is 0 or less, the loop is skipped and the object
		// is destroyed at once.
		for(float t = fadeOutTime; t > 0.0f; t -= Time.deltaTime)
		{
			src.volume = Mathf.Clamp01(t / fadeOutTime);
			yield return null;
		}

		Destroy(src.gameObject);
	}


	// Play a sound (by ID) emitted from this object
	public AudioSource Play(e_SoundID clipID)
	{
		return(Play(clipID, this.transform));
	}

	// Play a sound  (by ID) emitted from a game object
	public AudioSource Play(e_SoundID clipID, Transform emitter)
	{
		AudioSource src = null;
		// Out-of-range values are clamped onto valid slots: SFX_COUNT (21) reads slot 20, the
		// music clip, while clipID itself stays unclamped.
		int index = Mathf.Clamp((int)clipID, 0, (int)e_SoundID.SFX_MUSIC_LOOP);

		if(clipList[index] == null)
		{
			Debug.Log("WARNING: Attempting to play underfined sound - [" + clipID + "] - IGNORED");
			return(null);
		}
		
		if(IsAmbient(clipID))
		{
			// Update an existing ambient object, if valid
			if(ambientLoop)
			{
				src = ambientLoop;
				src.Stop();
				src.clip = clipList[index];
				src.volume = AmbientVolume(clipID);
				src.Play();
				return(src);
			}

			// New ambient object
			src = Play(clipList[index], emitter, false);
			src.loop = true;
			src.mute = muteMusic;
			ambientLoop = src;
			src.volume = AmbientVolume(clipID);
		}

		else if(IsLooping(clipID))
		{
			// Looping effects are never scheduled for destruction, so the caller must keep the
			// returned source to Kill it.
			src = Play(clipList[index], emitter, false);
			src.loop = true;
			src.mute = muteSound;
		}
		else if(!muteSound)
		{
			src = Play(clipList[index], emitter, true);
		}

		return(src);
	}


	// Play a audio clip from this clip manager
	public AudioSource Play(AudioClip clip, Transform emitter, bool scheduleDeath)
	{
		GameObject go = (GameObject)(Instantiate(audioSourcePrototype));
		go.transform.position = emitter.position;
		// Parenting makes the sound follow its emitter, and the clone is destroyed along with the
		// emitter.
		go.transform.parent = emitter;
		go.name = clip.name;

		AudioSource src = go.GetComponent<AudioSource>();
		src.clip = clip;
		src.Play();

		// The delay equals the clip length in seconds, which removes the one-shot once it has
		// played through at normal pitch.
		if(scheduleDeath)
			Destroy(go, clip.length);

		return(src);
	}

}
