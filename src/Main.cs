/*
 * Registers the mod with the loader: Awake keeps the logger in the static Log, builds the
 * recovered content from the config, and sets up the LookingGlass readouts only when LookingGlass
 * is installed.
 */
using BepInEx;
using BepInEx.Logging;
using UnityEngine.AddressableAssets;

namespace RecoveredAndReformed
{
    [BepInPlugin(GUID, Name, Version)]
    [BepInDependency(LookingGlassCompat.GUID, BepInDependency.DependencyFlags.SoftDependency)]
    public class Main : BaseUnityPlugin
    {
        public const string GUID = "recoveredandreformed";
        public const string Name = "RecoveredAndReformed";
        public const string Version = "1.0.0";

        public static ManualLogSource Log;

        // Loads a game asset by its addressable key, for example ("Base/Common/VFX/TeleportOutBoom",
        // "prefab") loads "RoR2/Base/Common/VFX/TeleportOutBoom.prefab".
        public static T vanilla<T>(string path, string ext)
        {
            // WaitForCompletion blocks until the asset has loaded.
            return Addressables.LoadAssetAsync<T>("RoR2/" + path + "." + ext).WaitForCompletion();
        }

        public void Awake()
        {
            Log = Logger;
            Recovered.Init(Config);
            if (LookingGlassCompat.IsLookingGlassInstalled) LookingGlassCompat.Init();
        }
    }
}
