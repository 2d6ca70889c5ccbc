// Stand-in for BepInEx.Unity.IL2CPP: the plug-in base class and its coroutine helper.
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var metadata = MetadataHelper.GetMetadata(GetType());
            Log = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
        public virtual bool Unload() => false;

        /// A component of the plug-in's own type, made through its IntPtr constructor as an injected type is.
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            // This stub only constructs and registers the component, while BepInEx registers the
            // type with IL2CPP and adds it to a GameObject it keeps for plug-ins.
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            UnityEngine.Object.Register(component as UnityEngine.Object);
            return component;
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    public static class MonoBehaviourExtensions
    {
        public static UnityEngine.Coroutine StartCoroutine(this UnityEngine.MonoBehaviour behaviour, System.Collections.IEnumerator routine) =>
            behaviour.StartCoroutine(new ManagedEnumerator(routine));

        private sealed class ManagedEnumerator : Il2CppSystem.Collections.IEnumerator
        {
            private readonly System.Collections.IEnumerator _routine;
            public ManagedEnumerator(System.Collections.IEnumerator routine) => _routine = routine;
            public bool MoveNext() => _routine.MoveNext();
            public object Current => _routine.Current;
        }
    }
}
