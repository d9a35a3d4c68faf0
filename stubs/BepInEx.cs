// Stand-in for the BepInEx loader, written from what the add-on calls: the plug-in attribute and
// base class, settings read from BepInEx/config/<GUID>.cfg under the working folder, and the
// loader's step that adds each plug-in of an assembly to a new GameObject.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;

        public string GUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Config = new(Path.Combine("BepInEx", "config", GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));

        public ConfigFile Config { get; }
    }

    public static class PluginLoader
    {
        public static void Load(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.IsDefined(typeof(BepInPlugin))))
                new GameObject(type.FullName).AddComponent(type);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly System.Collections.Generic.Dictionary<string, string> values = [];

        // "Key = Value" lines; section headers and "#" comments are passed over.
        public ConfigFile(string path)
        {
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : [])
                if (!line.StartsWith('#') && line.Split('=', 2) is [var key, var value])
                    values[key.Trim()] = value.Trim();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            new() { Value = values.TryGetValue(key, out var text) ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text) : defaultValue };
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
