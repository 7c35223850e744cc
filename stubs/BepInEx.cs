// Stand-in for the BepInEx 6 IL2CPP loader's API that the mod uses. Host.Boot plays the loader's part.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + SourceName + "] " + data);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin() { Log = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name); }

        public Logging.ManualLogSource Log { get; }

        public abstract void Load();

        /// <summary>
        /// Here each call makes its own GameObject and registers nothing; BepInEx registers the
        /// type with IL2CPP and adds it to one shared manager object.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }
    }
}
