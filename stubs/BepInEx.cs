// Stand-in for the BepInEx mod loader: the plug-in base class, its metadata attributes and its
// log. The host creates a plug-in as the loader does, by adding it to a game object.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }

    public sealed class PluginInfo
    {
        /// <summary>The path of the plug-in's DLL.</summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(metadata?.Name ?? GetType().Name);
        }

        public PluginInfo Info { get; }
        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) => this.source = source;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogError(object data) => Console.Error.WriteLine($"[Error  :{source}] {data}");
    }
}
