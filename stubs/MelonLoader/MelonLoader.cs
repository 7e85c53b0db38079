// Stand-in for the mod loader (MelonLoader, MelonLoader.Utils): the mod base class and its
// attributes, the logger, coroutines, preferences and the UserData folder. Loader is the stand-in's
// own run loop, which the host starts: it loads mods, drives frames and quits. Harmony is the real
// package.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using MelonLoader.Utils;
using UnityEngine;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>A setting: the host points it at a folder.</summary>
        public static string UserDataDirectory { get; set; } = Path.GetFullPath("UserData");
    }
}

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// The stub keeps only the type and the name and drops the version, author and download
        /// link, while MelonLoader's attribute exposes each of them as a property.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped here, whereas MelonLoader's attribute keeps the developer and
        /// the game name as properties.
        /// </summary>
        public MelonGameAttribute(string developer = null, string name = null) { }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        private static string _logPath;

        /// <summary>Each line goes to the console and to MelonLoader/Latest.log beside UserData, begun anew each run.</summary>
        internal static void Write(string source, string level, string text)
        {
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] [{source}] {(level == null ? string.Empty : "[" + level + "] ")}{text}";
            Console.WriteLine(line);
            if (_logPath == null)
            {
                string folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(MelonEnvironment.UserDataDirectory)), "MelonLoader");
                _logPath = Path.Combine(Directory.CreateDirectory(folder).FullName, "Latest.log");
                File.WriteAllText(_logPath, string.Empty);
            }
            File.AppendAllText(_logPath, line + Environment.NewLine);
        }

        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => Write(_name, null, text);
            public void Warning(string text) => Write(_name, "WARNING", text);
            public void Error(string text) => Write(_name, "ERROR", text);
        }
    }

    public static class MelonCoroutines
    {
        private static readonly List<Stack<IEnumerator>> Running = new List<Stack<IEnumerator>>();

        /// <summary>Runs the routine to its first yield at once, then on each frame.</summary>
        public static object Start(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            Running.Add(stack);
            Step(stack);
            return stack;
        }

        internal static void Tick()
        {
            foreach (Stack<IEnumerator> stack in Running.ToArray()) Step(stack);
            Running.RemoveAll(s => s.Count == 0);
        }

        // A yielded IEnumerator (a wait, or a nested routine) runs to its end before its parent goes
        // on; null or any other value waits for the next frame.
        private static void Step(Stack<IEnumerator> stack)
        {
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex)
                {
                    MelonLogger.Write("MelonLoader", "ERROR", "Coroutine threw: " + ex);
                    stack.Clear();
                    return;
                }
                if (!more) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                return;
            }
        }

        internal static void StopAll() => Running.Clear();
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        internal abstract string Text { get; }
        internal abstract void Parse(string text);
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }

        internal override string Text => Value switch
        {
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture)
        };

        internal override void Parse(string text)
        {
            if (typeof(T) == typeof(string))
                text = text.Length >= 2 && text[0] == '"' ? text.Substring(1, text.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\") : text;
            try { Value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
            catch { Value = DefaultValue; }
        }
    }

    public sealed class MelonPreferences_Category
    {
        private readonly Dictionary<string, string> _saved;
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier, Dictionary<string, string> saved)
        {
            Identifier = identifier;
            _saved = saved;
        }

        public string Identifier { get; }

        /// <summary>The entry holds the saved value when the file has one, else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, DefaultValue = default_value, Value = default_value };
            if (_saved.TryGetValue(identifier, out string text)) entry.Parse(text);
            Entries.Add(entry);
            return entry;
        }

        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();

        private static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var category = new MelonPreferences_Category(identifier, ReadSection(identifier));
            // When the identifier is already registered, the older category is dropped and a fresh
            // one is built from the file, so entries created on it earlier are no longer saved;
            // MelonLoader's CreateCategory instead hands back the category that already exists.
            Categories.RemoveAll(c => c.Identifier == identifier);
            Categories.Add(category);
            return category;
        }

        private static Dictionary<string, string> ReadSection(string identifier)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(FilePath)) return values;
            string section = null;
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (section == identifier && equals > 0)
                    values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return values;
        }

        /// <summary>Writes every entry: "[Category]" then "Key = value" lines.</summary>
        internal static void Save()
        {
            var lines = new List<string>();
            foreach (MelonPreferences_Category category in Categories)
            {
                lines.Add("[" + category.Identifier + "]");
                foreach (MelonPreferences_Entry entry in category.Entries) lines.Add(entry.Identifier + " = " + entry.Text);
                lines.Add(string.Empty);
            }
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllLines(FilePath, lines);
        }
    }

    /// <summary>The stand-in loader's run loop, started by the host; not MelonLoader API.</summary>
    public static class Loader
    {
        private static readonly List<MelonMod> Mods = new List<MelonMod>();

        /// <summary>Loads an assembly; when it is a mod (MelonInfo), patches it and initializes it.</summary>
        public static Assembly Load(string path)
        {
            Assembly assembly = Assembly.LoadFrom(path);
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null) return assembly;
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new HarmonyLib.Harmony(info.Name);
            mod.HarmonyInstance.PatchAll(assembly);
            Mods.Add(mod);
            mod.OnInitializeMelon();
            return assembly;
        }

        /// <summary>One frame: the clocks and the game's behaviours, each mod's OnUpdate, then coroutines.</summary>
        public static void Frame(float deltaTime)
        {
            Engine.BeginFrame(deltaTime);
            foreach (MelonMod mod in Mods)
            {
                try { mod.OnUpdate(); }
                catch (Exception ex) { mod.LoggerInstance.Error("OnUpdate threw: " + ex); }
            }
            MelonCoroutines.Tick();
            Engine.EndFrame();
        }

        public static void Quit()
        {
            foreach (MelonMod mod in Mods)
            {
                mod.OnDeinitializeMelon();
                mod.HarmonyInstance.UnpatchAll(mod.HarmonyInstance.Id);
            }
            Mods.Clear();
            MelonCoroutines.StopAll();
        }
    }
}
