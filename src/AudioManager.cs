/*
 * Plays one-shot effects and background music through two AudioSources on this object, and keeps
 * the user's volume settings in a local JSON file. The first instance to wake persists across
 * scenes, takes source 0 for effects and source 1 for music, stores their inspector volumes as a
 * baseline and loads the saved settings. Effective volume is baseline times setting. Music starts
 * silent and fades in, or fades out and stops, driven by timers that Update advances.
 */
using UnityEngine;
using System;
using System.IO;

[RequireComponent(typeof(AudioSource))]

public class AudioManager : UnitySingleton<AudioManager> {

	public enum ESoundType {
		NewWave = 0,
		NewEnemySpawn,
		Explosion,
		MissileAlert,
		LootCollect,
		BaseHit,
		BaseDestroy,
		MatchWon,
		MatchLost,
		ConsumableProduced,
		RadarScan,
        WeaponSelect,
        OpenPrize,
        OpenPack,
        OpenPackCardIn,
        SpecialAlert,
        RadarScanJammed
    };



    //static fields
    static bool isInitialized = false;

	AudioSource soundPlayer;
	AudioSource musicPlayer;
    [SerializeField]
    float musicFadeInDuration = 1f;
    [SerializeField]
    float musicFadeOutDuration = 1f;

    //AudioClips
    [SerializeField]
    AudioClip menuMusicClip;
    [SerializeField]
    AudioClip[] battleMusicClips;
    [SerializeField]
    AudioClip newWaveSound;
    [SerializeField]
    AudioClip newEnemySpawnSound;
    [SerializeField]
    AudioClip explosionSound;
    [SerializeField]
    AudioClip missileAlertSound;
    [SerializeField]
    AudioClip specialAlertSound;
    [SerializeField]
    AudioClip lootCollectSound;
    [SerializeField]
    AudioClip baseHitSound;
    [SerializeField]
    AudioClip baseDestroySound;
    [SerializeField]
    AudioClip matchWonSound;
    [SerializeField]
    AudioClip matchLostSound;
    [SerializeField]
    AudioClip consumableProducedSound;
    [SerializeField]
    AudioClip radarScanSound;
    [SerializeField]
    AudioClip radarScanJammedSound;
    [SerializeField]
    AudioClip weaponSelectSound;
    [SerializeField]
    AudioClip openPrizeSound;
    [SerializeField]
    AudioClip openPackSound;
    [SerializeField]
    AudioClip openPackCardInSound;


    AudioData initialAudioData;
    AudioData currentAudioJSON;

    float musicFadeInTimer;
    float musicFadeOutTimer;

    //*****************************************
    // 1. Unity callback functions
    //*****************************************

    public override void Awake() {

        base.Awake();

        if(isInitialized == false) {
            DontDestroyOnLoad(gameObject);
            isInitialized = true;

            // Needs at least two AudioSource components, and their order decides which plays
            // effects and which plays music.
            this.soundPlayer = GetComponents<AudioSource>()[0];
            this.musicPlayer = GetComponents<AudioSource>()[1];

            // Captured before any setting is applied, so it stays the inspector baseline; e.g.
            // inspector 0.8 with setting 0.5 plays at 0.4.
            this.initialAudioData = new AudioData(musicPlayer.volume, soundPlayer.volume);

            //load initial JSON
            LoadAudioData();
            // Music volume is not set here because PlayMusic and the fade set it when music
            // starts.
            this.soundPlayer.volume = this.GetSoundVolume();
        }
    }


    // Update is called once per frame
    public override bool Update ()
    {

        if(base.Update() == false) {
            return false;
        }

        this.UpdateMusicFade();

        return true;
    }


    void UpdateMusicFade()
    {
        //music fade	
        if(this.musicFadeInTimer > 0f) {
            this.musicFadeInTimer -= Time.deltaTime;
            // E.g. duration 1 with 0.25 s left gives 0.75 of full volume; the last step snaps to
            // full so a large deltaTime cannot leave it short.
            this.musicPlayer.volume = this.GetMusicVolume() * (1f - this.musicFadeInTimer / this.musicFadeInDuration);

            if(this.musicFadeInTimer <= 0f) {
                this.musicPlayer.volume = this.GetMusicVolume();
            }
        }

        // If both timers are running, this runs after the fade-in and its volume wins for that
        // frame.
        if(this.musicFadeOutTimer > 0f) {
            this.musicFadeOutTimer -= Time.deltaTime;
            this.musicPlayer.volume = this.GetMusicVolume() * (this.musicFadeOutTimer / this.musicFadeOutDuration);

            if(this.musicFadeOutTimer <= 0f) {
                this.musicPlayer.volume = 0f;
                this.musicPlayer.Stop();
            }
        }
    }


    //*****************************************
    // 2. Public get/set functions
    //*****************************************

    public float GetMusicVolumeJSON()
    {
        return this.currentAudioJSON.musicVolume;
    }

    float GetMusicVolume()
    {
        return this.initialAudioData.musicVolume * currentAudioJSON.musicVolume;
    }

    public float GetSoundVolumeJSON()
    {
        return this.currentAudioJSON.soundVolume;
    }

    public float GetSoundVolume()
    {
        return this.initialAudioData.soundVolume * currentAudioJSON.soundVolume;
    }


    public void SetMusicVolume(float musicSliderValue)
    {
        //adjust music volume source
        this.currentAudioJSON.musicVolume = musicSliderValue;

        // Applied at once; a running fade overwrites it on its next step.
        this.musicPlayer.volume = this.GetMusicVolume();


        //save on JSON
        this.SaveAudioData();

        DeltaDNA.GameEvent gEvent = new DeltaDNA.GameEvent("musicVolume").AddParam("volume", musicSliderValue);
        DeltaDNA.DDNA.Instance.RecordEvent(gEvent);
    }

    public void SetSoundVolume(float soundSliderValue)
    {
        //adjust sound volume source
        this.currentAudioJSON.soundVolume = soundSliderValue;

        this.soundPlayer.volume = this.initialAudioData.soundVolume * currentAudioJSON.soundVolume;

        //save on JSON
        this.SaveAudioData();

        DeltaDNA.GameEvent gEvent = new DeltaDNA.GameEvent("soundVolume").AddParam("volume", soundSliderValue);
        DeltaDNA.DDNA.Instance.RecordEvent(gEvent);
    }



    //*****************************************
    // 3. Public functions
    //*****************************************

    public void PlaySound(AudioClip sound)
    {
        this.soundPlayer.PlayOneShot(sound);
    }

    public void PlaySound(ESoundType soundType)
    {
        AudioClip sound = null;


        switch(soundType) {
            case ESoundType.NewWave: {
                    sound = newWaveSound;
                    break;
                }
            case ESoundType.NewEnemySpawn: {
                    sound = newEnemySpawnSound;
                    break;
                }
            case ESoundType.Explosion: {
                    sound = explosionSound;
                    break;
                }
            case ESoundType.MissileAlert: {
                    sound = missileAlertSound;
                    break;
                }
            case ESoundType.LootCollect: {
                    sound = lootCollectSound;
                    break;
                }
            case ESoundType.BaseHit: {
                    sound = baseHitSound;
                    break;
                }
            case ESoundType.BaseDestroy: {
                    sound = baseDestroySound;
                    break;
                }
            case ESoundType.MatchWon: {
                    sound = matchWonSound;
                    break;
                }
            case ESoundType.MatchLost: {
                    sound = matchLostSound;
                    break;
                }
            case ESoundType.ConsumableProduced: {
                    sound = consumableProducedSound;
                    break;
                }
            case ESoundType.RadarScan: {
                    sound = radarScanSound;
                    break;
                }
            case ESoundType.WeaponSelect: {
                    sound = weaponSelectSound;
                    break;
                }
            case ESoundType.OpenPrize: {
                    sound = openPrizeSound;
                    break;
                }
            case ESoundType.OpenPack: {
                    sound = this.openPackSound;
                    break;
                }
            case ESoundType.OpenPackCardIn: {
                    sound = this.openPackCardInSound;
                    break;
                }
            case ESoundType.SpecialAlert: {
                    sound = this.specialAlertSound;
                    break;
                }
            case ESoundType.RadarScanJammed: {
                    sound = this.radarScanJammedSound;
                    break;
                }
        }

        this.soundPlayer.PlayOneShot(sound);
    }

    public void PlayMenuMusic()
    {
        this.musicPlayer.clip = this.menuMusicClip;

        this.PlayMusic();
    }

    public void PlayBattleMusic()
    {
        this.musicPlayer.clip = battleMusicClips[UnityEngine.Random.Range(0, this.battleMusicClips.Length)];

        this.PlayMusic();
    }

    /// <summary>
    /// Starts at silence and fades in; a running fade-out ends, so it cannot stop the new music.
    /// </summary>
    void PlayMusic()
    {
        this.musicFadeOutTimer = 0f;
        this.musicFadeInTimer = this.musicFadeInDuration;
        this.musicPlayer.volume = 0f;

        this.musicPlayer.Play();
    }

    public void FadeOutBattleMusic()
    {
        // Leaves the fade-in timer as it is, so both fades can run together.
        this.musicFadeOutTimer = this.musicFadeOutDuration;
    }

    //*****************************************
    // 4. Private Functions
    //*****************************************

    
    private void SaveAudioData()
    {
        JsonUtils<AudioData>.Save("audioSettings1_21.json", currentAudioJSON, false);
    }


    private void LoadAudioData()
    {
        Exception exception = JsonUtils<AudioData>.Load("audioSettings1_21.json", out currentAudioJSON, GameUtils.ELoadType.DynamicData);
        // Only a FileLoadException writes the 0.5 defaults back to disk.
        if(exception != null && exception.GetType() == typeof(FileLoadException))
        {
            ResetAudioData();
            SaveAudioData();
        }
    }

    private void ResetAudioData()
    {
        currentAudioJSON = new AudioData(0.5f, 0.5f);
    }



    //*****************************************
    // 5. Subclasses
    //*****************************************
    public class AudioData
    {
        /// <summary>
        /// Multipliers on the inspector baseline, saved as the user's settings.
        /// </summary>
        public float musicVolume = 0.5f;
        public float soundVolume = 0.5f ;

        public AudioData(float musicVolume, float soundVolume)
        {
            this.musicVolume = musicVolume;
            this.soundVolume = soundVolume;
        }

    }

}
