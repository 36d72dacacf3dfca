using UnityEngine;

namespace BraneBex
{
    /// <summary>
    /// Versions shipped with the client (Resources/GameVersionData): the version of the packaged
    /// asset bundles, and the client version the server checks (checkGameVersion) and that keys
    /// the downloadable bundle list.
    /// </summary>
    public class GameVersionData : ScriptableObject
    {
        public int streamingAssetsVersion;
        public int xtralifeVersion;
    }
}
