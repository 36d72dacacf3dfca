using UnityEngine;

namespace BraneBex
{
    /// <summary>
    /// One instance of T per game: the one placed in the scene, or one made on first use. It
    /// outlives scene loads. A second instance destroys itself in Awake, so the first one keeps
    /// its state.
    /// </summary>
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                // Unity's == null also holds for a destroyed instance, which is then replaced.
                if (_instance == null)
                {
                    _instance = FindObjectOfType<T>();

                    if (_instance == null)
                    {
                        // AddComponent runs Awake at once, and Awake records the new instance.
                        _instance = new GameObject(typeof(T).Name).AddComponent<T>();
                    }
                }

                return _instance;
            }
        }

        public virtual void Awake()
        {
            if (_instance == null)
            {
                _instance = this as T;
                DontDestroyOnLoad(gameObject);
            }
            else if (_instance != this)
            {
                Destroy(gameObject);
            }
        }
    }
}
