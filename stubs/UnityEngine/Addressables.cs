// Stand-in for Unity's Addressables (UnityEngine.AddressableAssets) and the networking server flag
// (UnityEngine.Networking). Addressables serve the stand-in game's assets (RoR2.GameAssets) by key.
namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) => new(RoR2.GameAssets.Get(key as string) is T asset ? asset : default);
    }

    public struct AsyncOperationHandle<T>
    {
        readonly T result;

        public AsyncOperationHandle(T result) => this.result = result;

        public T WaitForCompletion() => result;
    }

    public class AssetReferenceT<T> where T : Object
    {
        public string AssetGUID = "";

        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID);
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // The host sets it: true on the server, false on a client.
        public static bool active;

        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }
}
