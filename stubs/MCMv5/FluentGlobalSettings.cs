// Small stand-in replacement for the MCM v5 settings library: built global settings and the registry a host lists them from.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace MCM.Abstractions.Base.Global
{
    public enum SettingsOptionKind { Bool, Integer }

    public sealed class SettingsOption
    {
        private readonly Func<object> _get;
        private readonly Action<object> _set;

        internal SettingsOption(string id, string name, SettingsOptionKind kind, int min, int max, Func<object> get, Action<object> set)
        {
            Id = id; Name = name; Kind = kind; Min = min; Max = max; _get = get; _set = set;
        }

        public string Id { get; }
        public string Name { get; }
        public SettingsOptionKind Kind { get; }
        public int Min { get; }
        public int Max { get; }
        public int Order { get; internal set; }
        public bool RequireRestart { get; internal set; }
        public string HintText { get; internal set; } = "";
        // Read through the option's ProxyRef on every access.
        public object Value { get { return _get(); } }
        // Integers are clamped to Min..Max; strings such as "true" or "12" are converted.
        internal void Set(object value) { _set(value); }
    }

    public sealed class SettingsGroup
    {
        internal SettingsGroup(string name, int order) { Name = name; Order = order; }

        public string Name { get; }
        public int Order { get; internal set; }
        internal readonly List<SettingsOption> Entries = new List<SettingsOption>();
        public IReadOnlyList<SettingsOption> Options { get { return Entries.OrderBy(o => o.Order).ToList(); } }
    }

    public class FluentGlobalSettings : INotifyPropertyChanged
    {
        public const string SaveTriggered = "SAVE_TRIGGERED";
        private readonly List<SettingsGroup> _groups;

        internal FluentGlobalSettings(string id, string displayName, List<SettingsGroup> groups)
        {
            Id = id; DisplayName = displayName; _groups = groups;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; }
        public string DisplayName { get; }
        public IReadOnlyList<SettingsGroup> Groups { get { return _groups.OrderBy(g => g.Order).ToList(); } }

        public SettingsOption Find(string optionId) { return _groups.SelectMany(g => g.Entries).FirstOrDefault(o => o.Id == optionId); }

        // Writes through the option's ref and raises PropertyChanged with the option id.
        public void SetValue(string optionId, object value)
        {
            var option = Find(optionId) ?? throw new ArgumentException("unknown option: " + optionId, nameof(optionId));
            option.Set(value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(optionId));
        }

        /// <summary>
        /// Save here only raises PropertyChanged with SaveTriggered and stores nothing; MCM itself
        /// also writes the values to a file in the chosen format.
        /// </summary>
        public void Save() { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(SaveTriggered)); }

        public void Register() { GlobalSettingsRegistry.Add(this); }
        public void Unregister() { GlobalSettingsRegistry.Remove(this); }
    }

    public static class GlobalSettingsRegistry
    {
        private static readonly List<FluentGlobalSettings> Registered = new List<FluentGlobalSettings>();

        public static IReadOnlyList<FluentGlobalSettings> All { get { lock (Registered) return Registered.ToList(); } }
        public static FluentGlobalSettings Find(string id) { lock (Registered) return Registered.FirstOrDefault(s => s.Id == id); }

        // A second registration under the same id replaces the first.
        internal static void Add(FluentGlobalSettings settings) { lock (Registered) { Registered.RemoveAll(s => s.Id == settings.Id); Registered.Add(settings); } }
        internal static void Remove(FluentGlobalSettings settings) { lock (Registered) Registered.Remove(settings); }
    }
}
