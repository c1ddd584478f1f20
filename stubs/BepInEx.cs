// Stand-in for BepInEx 6 (IL2CPP), which can't be had here: the plug-in attribute, the logger
// (prints to the console), the configuration file (saved as BepInEx/config/<GUID>.cfg under the
// chainloader's root, read back on the next load) and a chainloader that loads a plug-in assembly
// as BepInEx does.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx
{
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

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public object Instance { get; internal set; }
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(object plugin) => plugin.GetType().GetCustomAttribute<BepInPlugin>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>
        /// Writes to the console only; BepInEx hands each message to its log listeners, which also
        /// write it to LogOutput.log.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<(string Section, string Key), string> _stored = new();
        readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new();
        readonly Dictionary<(string Section, string Key), string> _descriptions = new();

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            string section = "";
            if (File.Exists(path))
                foreach (var raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                    else if (!line.StartsWith("#") && line.Contains('='))
                        _stored[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
                }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Section and key names go unchecked here; BepInEx throws on a name that holds characters
        /// such as brackets, quotes or line breaks.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, defaultValue);
            if (_stored.TryGetValue((section, key), out var text))
                try { entry.SetQuietly((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text)); }
                catch (Exception) { /* unreadable value: the default stays, as BepInEx does */ }
            _entries[(section, key)] = entry;
            _descriptions[(section, key)] = description;
            Save();
            return entry;
        }

        /// <summary>Writes every bound entry, and keeps the values read that nothing bound yet.</summary>
        public void Save()
        {
            foreach (var (id, entry) in _entries) _stored[id] = entry.Serialized;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>();
            foreach (var group in _stored.GroupBy(p => p.Key.Section).OrderBy(g => g.Key))
            {
                lines.Add($"[{group.Key}]");
                foreach (var (id, value) in group)
                {
                    lines.Add("");
                    // Only the description is written above a key; BepInEx also writes the
                    // setting's type and default value, and a header naming the plug-in.
                    if (_descriptions.TryGetValue(id, out var description)) lines.Add("## " + description);
                    lines.Add($"{id.Key} = {value}");
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        public T Value
        {
            get => _value;
            // Saves on every set, even of an equal value, and raises no SettingChanged event;
            // BepInEx skips an unchanged value and raises the event before saving.
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal void SetQuietly(T value) => _value = value;

        internal override string Serialized => TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(_value);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; }
        public ConfigFile Config { get; internal set; }

        public abstract void Load();

        /// <summary>Registers the type with IL2CPP and creates it through its (IntPtr) constructor; the engine loop then calls it.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp<T>()) ClassInjector.RegisterTypeInIl2Cpp<T>();
            var component = (T)Activator.CreateInstance(typeof(T), Il2CppObjectBase.NewPointer());
            StandIn.Engine.Add(component);
            return component;
        }
    }

    public class IL2CPPChainloader
    {
        IL2CPPChainloader(string root) => Root = root;

        public static IL2CPPChainloader Instance { get; private set; }

        /// <summary>The game's folder, where BepInEx/config lies.</summary>
        public string Root { get; }

        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        public static IL2CPPChainloader Initialize(string root) => Instance = new IL2CPPChainloader(root);

        /// <summary>Creates each [BepInPlugin] BasePlugin of the assembly, gives it Log and Config, records it and calls Load.</summary>
        public void LoadPlugins(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null) continue;
                var plugin = (BasePlugin)Activator.CreateInstance(type);
                plugin.Log = Logger.CreateLogSource(metadata.Name);
                plugin.Config = new ConfigFile(Path.Combine(Root, "BepInEx", "config", metadata.GUID + ".cfg"), false);
                // A second plug-in with the same GUID replaces the first in Plugins and is loaded
                // too; BepInEx loads only one of them.
                Plugins[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = plugin };
                plugin.Load();
            }
        }
    }
}

// Imported by the shared helpers, nothing called from them.
namespace BepInEx.Core.Logging.Interpolation { internal static class NamespaceMarker { } }
