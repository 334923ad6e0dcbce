// Stand-in for BepInEx, the mod loader: the plug-in base class with its console logger, and the
// attributes that mark a plug-in and its dependencies.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name);

        protected Logging.ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console under the plug-in's name.</summary>
    public sealed class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string source) => this.source = source;

        /// <summary>
        /// Real BepInEx hands log events to its registered listeners; this stub writes each line
        /// straight to the console.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{source}] {data}");
    }
}
