using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BraneBex
{
    /// <summary>
    /// Keeps the loaded asset bundles by url and version. No bundle file exists here, so a
    /// "download" registers a blank bundle (the missing art) that loads at once without error.
    /// </summary>
    public class AssetBundleManager
    {
        public class AssetBundleRef
        {
            public AssetBundle assetBundle;
            public int error;
        }

        private static readonly Dictionary<string, AssetBundleRef> bundles = new Dictionary<string, AssetBundleRef>();

        private static string Key(string url, int version)
        {
            return url + "@" + version;
        }

        public static IEnumerator downloadAssetBundle(string url, int version)
        {
            string key = Key(url, version);

            if (!bundles.ContainsKey(key))
            {
                bundles[key] = new AssetBundleRef { assetBundle = new AssetBundle(), error = 0 };
            }

            yield break;
        }

        public static AssetBundleRef getAssetBundleRef(string url, int version)
        {
            AssetBundleRef abRef;
            bundles.TryGetValue(Key(url, version), out abRef);
            return abRef;
        }

        public static AssetBundle getAssetBundle(string url, int version)
        {
            AssetBundleRef abRef = getAssetBundleRef(url, version);
            return abRef != null ? abRef.assetBundle : null;
        }

        public static void Unload(string url, int version, bool allObjects)
        {
            bundles.Remove(Key(url, version));
        }

        public static void UnloadAll()
        {
            bundles.Clear();
        }
    }
}
