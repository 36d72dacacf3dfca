// Stand-in for Unity's asset and scene component classes: Sprite, AudioClip, Texture, TextAsset, AssetBundle, AudioSource,
// AudioMixerGroup, Camera, Canvas, CanvasGroup, ParticleSystem (values kept, nothing drawn or heard).
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
	public class Sprite : Object { }
	public class AudioClip : Object { }
	public class Texture : Object { }
	public class Texture2D : Texture { }
	public class Material : Object { }

	public class TextAsset : Object
	{
		readonly byte[] data;
		public TextAsset() : this("") { }
		public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text); }
		internal TextAsset(byte[] bytes) { data = bytes; }
		public string text { get { return Encoding.UTF8.GetString(data); } }
		public byte[] bytes { get { return data; } }
	}

	// A loaded bundle answers like Resources: the asset found under Resources/<name>, else a blank placeholder.
	public class AssetBundle : Object
	{
		public T LoadAsset<T>(string name) where T : Object { return Resources.Load<T>(name); }
		public Object LoadAsset(string name, Type type) { return Resources.Load(name, type); }
		public void Unload(bool unloadAllLoadedObjects) { }
	}

	public class AudioSource : Behaviour
	{
		[SerializeField] AudioClip m_Clip;
		public AudioClip clip { get { return m_Clip; } set { m_Clip = value; } }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public bool playOnAwake { get; set; } = true;
		public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
		bool playing, paused;
		/// <summary>
		/// Stays true after a non-looping clip would have ended, until Stop; Unity clears it when
		/// playback finishes.
		/// </summary>
		public bool isPlaying { get { return playing && !paused && (object)m_Clip != null; } }
		public void Play() { playing = true; paused = false; }
		public void Stop() { playing = false; paused = false; }
		public void Pause() { paused = true; }
		public void UnPause() { paused = false; }
	}

	public class Camera : Behaviour
	{
		public static Camera main
		{
			get
			{
				// Takes any enabled camera; Unity also requires the "MainCamera" tag.
				foreach (Camera c in Object.FindObjectsOfType<Camera>()) if (c.enabled) return c;
				return null;
			}
		}
	}

	public interface ICanvasRaycastFilter
	{
		bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
	}

	public class Canvas : Behaviour
	{
		public Camera worldCamera { get; set; }
	}

	public class CanvasGroup : Behaviour, ICanvasRaycastFilter
	{
		[SerializeField] float m_Alpha = 1f;
		public float alpha { get { return m_Alpha; } set { m_Alpha = Mathf.Clamp01(value); } }
		public bool interactable { get; set; } = true;
		public bool blocksRaycasts { get; set; } = true;
		public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) { return blocksRaycasts; }
	}

	public class ParticleSystem : Component
	{
		readonly EmissionModule emissionModule = new EmissionModule();
		public EmissionModule emission { get { return emissionModule; } }

		// A class here (a struct over native data in Unity) so that `ps.emission.enabled = x` sticks.
		public class EmissionModule
		{
			public bool enabled { get; set; } = true;
		}
	}
}

namespace UnityEngine.Audio
{
	public class AudioMixerGroup : Object { }
}
