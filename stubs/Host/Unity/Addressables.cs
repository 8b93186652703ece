// Stand-in for the host (Unity Addressables): not the real library. Written from the mod's calls.
// Every load completes at once from the host's own data (RoR2.HostData.HostLoad).

using System;

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static partial class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            string name = key as string ?? key?.ToString();
            if (string.IsNullOrEmpty(name))
                return AsyncOperationHandle<T>.HostFailed(new ArgumentException($"Addressables: invalid key '{name}' for {typeof(T).Name}"));
            object result;
            try
            {
                result = RoR2.HostData.HostLoad(name, typeof(T));
            }
            catch (Exception e)
            {
                return AsyncOperationHandle<T>.HostFailed(e);
            }
            if (result is T typed)
                return AsyncOperationHandle<T>.HostSucceeded(typed);
            return AsyncOperationHandle<T>.HostFailed(new InvalidOperationException(
                result is null ? $"Addressables: no {typeof(T).Name} at key '{name}'" : $"Addressables: '{name}' is a {result.GetType().Name}, not a {typeof(T).Name}"));
        }

        // A load holds nothing beyond the host's own data, so a release has nothing to free.
        public static void Release<T>(AsyncOperationHandle<T> handle) { }
    }

    public partial class AssetReference
    {
        public AssetReference() { }
        public AssetReference(string guid) { AssetGUID = guid ?? ""; }

        public string AssetGUID { get; set; } = "";
        public virtual object RuntimeKey => AssetGUID;
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID);
        public override string ToString() => "[" + AssetGUID + "]";
    }

    public partial class AssetReferenceT<T> : AssetReference
    {
        public AssetReferenceT(string guid) : base(guid) { }

        public AsyncOperationHandle<T> LoadAssetAsync() => Addressables.LoadAssetAsync<T>(RuntimeKey);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    public partial struct AsyncOperationHandle<T>
    {
        private T result;
        private AsyncOperationStatus status;
        private Exception error;

        internal static AsyncOperationHandle<T> HostSucceeded(T value) =>
            new AsyncOperationHandle<T> { result = value, status = AsyncOperationStatus.Succeeded };

        internal static AsyncOperationHandle<T> HostFailed(Exception e)
        {
            // As the engine does, a failed load is logged and yields no result.
            Debug.LogError(e.Message);
            return new AsyncOperationHandle<T> { status = AsyncOperationStatus.Failed, error = e };
        }

        public T Result => result;
        public AsyncOperationStatus Status => status;
        public Exception OperationException => error;
        public bool IsDone => true;
        public bool IsValid() => status != AsyncOperationStatus.None;
        public float PercentComplete => 1f;
        public T WaitForCompletion() => result;

        // The operation is already done, so a handler runs as soon as it is added.
        public event Action<AsyncOperationHandle<T>> Completed
        {
            add { value?.Invoke(this); }
            remove { }
        }

        public System.Threading.Tasks.Task<T> Task => System.Threading.Tasks.Task.FromResult(result);
    }
}
