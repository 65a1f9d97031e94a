// Stand-in for MelonLoader: the mod base class, its console logger, the registration attributes,
// and preferences that load from and save to UserData/MelonPreferences.cfg.
using Tomlyn;
using Tomlyn.Model;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        /// <summary>Every line logged since the loader started (the host's view).</summary>
        public static readonly List<string> Lines = new();

        public sealed class Instance
        {
            private readonly string _name;
            internal Instance(string name) => _name = name;
            public void Msg(string text) => Write(text, "");
            public void Warning(string text) => Write(text, "[WARNING] ");
            private void Write(string text, string level)
            {
                string line = $"[{_name}] {level}{text}";
                Lines.Add(line);
                Console.WriteLine(line);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Only the type and name are kept, and the version, author and download link are dropped.
        /// MelonLoader's attribute keeps them and exposes them as properties.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name;
        }
        public Type SystemType { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = new();
        private static TomlTable s_file;

        /// <summary>The game's folder; the loader sets it.</summary>
        public static string GameDirectory { get; internal set; } = ".";
        public static string FilePath => Path.Combine(GameDirectory, "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            if (!Categories.TryGetValue(identifier, out var category))
                Categories[identifier] = category = new MelonPreferences_Category(identifier);
            return category;
        }

        /// <summary>The file as it was read once per run, with what was saved since.</summary>
        private static TomlTable Saved => s_file ??= File.Exists(FilePath) ? Toml.ToModel(File.ReadAllText(FilePath)) : new TomlTable();

        internal static object Stored(string category, string entry) =>
            Saved.TryGetValue(category, out var table) && table is TomlTable t && t.TryGetValue(entry, out var value) ? value : null;

        internal static void Save()
        {
            foreach (var category in Categories.Values)
            {
                var table = new TomlTable();
                foreach (var entry in category.Entries) table[entry.Identifier] = entry.Boxed;
                Saved[category.Identifier] = table;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, Toml.FromModel(Saved));
        }

        internal static void Reset(string gameDirectory)
        {
            GameDirectory = gameDirectory;
            Categories.Clear();
            s_file = null;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();
        internal MelonPreferences_Category(string identifier) => Identifier = identifier;
        public string Identifier { get; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            if (Entries.Find(e => e.Identifier == identifier) is MelonPreferences_Entry<T> existing) return existing;
            var entry = new MelonPreferences_Entry<T>(identifier, default_value);
            if (MelonPreferences.Stored(Identifier, identifier) is object stored)
            {
                try { entry.Value = (T)Convert.ChangeType(stored, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            Entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// printmsg is ignored here, so a save never logs anything; in MelonLoader a true printmsg
        /// logs a message after saving.
        /// </summary>
        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier) => Identifier = identifier;
        public string Identifier { get; }
        internal abstract object Boxed { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value) : base(identifier) => Value = value;
        public T Value { get; set; }
        internal override object Boxed => Value is float f ? double.Parse(f.ToString("R", Invariant), Invariant) : Value is int i ? (long)i : Value;
        private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;
    }
}

/// <summary>The loader ships HarmonyX, whose UnpatchSelf removes this instance's patches.</summary>
public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this HarmonyLib.Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
