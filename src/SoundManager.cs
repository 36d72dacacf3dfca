/*
 * Plays sound effects and background music through a scene-wide singleton. Awake builds a fixed
 * pool of effect AudioSources on this GameObject, routed to the SFX mixer group. Start reads the
 * saved on/off flags that the play methods check first. Effect calls take a free channel, or a
 * random busy one, and return its index for StopCanal, while music goes through the single
 * musicSource.
 */
using UnityEngine.UI;
using UnityEngine;

namespace BraneBex
{
    public class SoundManager : Singleton<SoundManager>
    {
        /// <summary>
        /// Pool of effect channels, sized once in Awake from nbSfxCanal; changing nbSfxCanal
        /// afterwards does not resize it.
        /// </summary>
        private AudioSource[] efxSource;
        public AudioSource musicSource;
        public AudioClip[] SoundFX;
        public AudioClip defaultMusicAmbiance;
        public UnityEngine.Audio.AudioMixerGroup SFXAudioMixer;

        /// <summary>
        /// Bounds for RandomizeSfx's pitch; with .95 and 1.05 each play runs up to 5% slower or
        /// faster.
        /// </summary>
        public float lowPitchRange = .95f;
        public float highPitchRange = 1.05f;

        [HideInInspector]
        public bool canPlaySFX = true;
        [HideInInspector]
        public bool canPlayMusic = true;

        [Range(0, 8)]
        public int nbSfxCanal = 8;
        
        public override void Awake()
        {
            base.Awake();
            efxSource = new AudioSource[nbSfxCanal];

            for(int i = 0; i < efxSource.Length; i++)
            {
                efxSource[i] = gameObject.AddComponent<AudioSource>();
                efxSource[i].playOnAwake = false;
                efxSource[i].loop = false;
                efxSource[i].outputAudioMixerGroup = SFXAudioMixer;
            }
        }

        void Start ()
        {
            // A missing key counts as 1, so effects and music start enabled; any stored value
            // other than 1 disables them.
            int val = PlayerPrefs.GetInt("SFX", 1);

            if (val == 1)
            {
                canPlaySFX = true;
            }
            else
            {
                canPlaySFX = false;
            }

            int val2 = PlayerPrefs.GetInt("BGM", 1);
            if (val2 == 1)
            {
                canPlayMusic = true;
            }
            else
            {
                canPlayMusic = false;
            }

        }

        public void PlayMusic(AudioClip musicClip = null ,float _volume = 1)
        {
            if (!canPlayMusic)
            {
                return;
            }

            // A null clip means the default ambiance; the source is only stopped and reassigned
            // when the clip actually changes, so repeated calls with the same clip keep the
            // current track running.
            if (musicClip == null && musicSource.clip != defaultMusicAmbiance)
            { 
                musicSource.Stop();
                musicSource.clip = defaultMusicAmbiance;
            }

            if (musicClip != null && musicSource.clip != musicClip)
            { 
                musicSource.Stop();
                musicSource.clip = musicClip;
            }


            if (musicSource.isPlaying)
            { 
                musicSource.UnPause();
            }
            else
            {
                musicSource.Play();
            }
            musicSource.volume = _volume;

        }

        public void StopMusic()
        {
            if (musicSource != null && musicSource.isPlaying)
            {
                musicSource.Stop();
            }
        }
        public void PauseMusic()
        {
            if (musicSource.isPlaying)
            {
                musicSource.Pause();
            }
        }
        /// <summary>
        /// Plays the first SoundFX entry whose name matches through PlaySingle and returns its
        /// channel, or -1 when no name matches.
        /// </summary>
        [System.Obsolete("This is an obsolete method")]
        public int PlaySound (string name, float volume = 1.0f, bool loop = false)
        {
            Utility.LogError("PlaySound (string "+name+") is deprecated : use PlaySingle(AudioClip) instead");

            for (int i = 0; i < SoundFX.Length; i++)
            {
                if (SoundFX[i].name == name)
                {
                    return PlaySingle(SoundFX[i], volume, loop);
                }
            }
            return -1;
        }

        //Used to play global single sound clips.
        public int PlaySingle(AudioClip clip, float volume = 1.0f, bool loop = false)
        {
            if (!canPlaySFX || clip == null)
            {
                return -1;
            }
            // Takes the lowest-index idle channel; when all are busy, a random one is reused and
            // cut off. For example, with 8 channels all playing, channel Random.Range(0, 8), 0 to
            // 7, restarts with the new clip.
            int canal = -1;
            for (int i = 0; i < efxSource.Length; i++)
            {
                if (!efxSource[i].isPlaying)
                {
                    canal = i;
                    break;
                }
            }
            if (canal == -1)
            {
                canal = Random.Range(0, efxSource.Length);
            }

            efxSource[canal].clip = clip;
            efxSource[canal].volume = volume;
            efxSource[canal].Play();
            efxSource[canal].loop = loop;

            // -1 means effects are off or the clip is null; otherwise this is the channel index to
            // pass to StopCanal.
            return canal;
        }

        public void StopCanal(int canal)
        {
            // -1 is what the play methods return when nothing was played, so it is ignored here.
            if (canal == -1)
            {
                return;
            }
            if(efxSource[canal].isPlaying)
            { 
                efxSource[canal].loop = false;
                efxSource[canal].Stop();
            }
        }

        //RandomizeSfx chooses randomly between various audio clips and slightly changes their pitch.
        public int RandomizeSfx(float volume = 1.0f, params AudioClip[] clips)
        {
            if (!canPlaySFX)
            {
                return -1;
            }
            int canal = -1;
            for(int i = 0; i < efxSource.Length; i++)
            {
                if(!efxSource[i].isPlaying)
                {
                    canal = i;
                    break;
                }
            }
            if(canal == -1)
            {
                canal = Random.Range(0, efxSource.Length);
            }

            // Unlike PlaySingle, this sets a fresh pitch on the chosen channel and always turns
            // looping off.
            int randomIndex = Random.Range(0, clips.Length);
            float randomPitch = Random.Range(lowPitchRange, highPitchRange);

            efxSource[canal].pitch = randomPitch;
            efxSource[canal].clip = clips[randomIndex];
            efxSource[canal].volume = volume;
            efxSource[canal].loop = false;
            efxSource[canal].Play();
            return canal;
        }
    }

}
