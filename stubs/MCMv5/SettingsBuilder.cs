// Small stand-in replacement for the MCM v5 settings library: the fluent builder that makes a global settings menu.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MCM.Abstractions.Base.Global;
using MCM.Abstractions.FluentBuilder.Models;

namespace MCM.Abstractions.FluentBuilder
{
    public interface ISettingsBuilder
    {
        ISettingsBuilder SetFolderName(string folderName);
        ISettingsBuilder SetFormat(string format);
        ISettingsBuilder SetUIVersion(int version);
        ISettingsBuilder WithoutDefaultPreset();
        ISettingsBuilder SetOnPropertyChanged(PropertyChangedEventHandler handler);
        ISettingsBuilder CreateGroup(string name, Action<SettingsGroupBuilder> build);
        FluentGlobalSettings BuildAsGlobal();
    }

    public static class BaseSettingsBuilder
    {
        public static ISettingsBuilder Create(string id, string displayName) { return new SettingsBuilder(id, displayName); }
    }

    internal sealed class SettingsBuilder : ISettingsBuilder
    {
        private readonly string _id, _displayName;
        private PropertyChangedEventHandler _handler;
        // Group callbacks run at build time, in the order they were added; one name makes one group.
        private readonly List<KeyValuePair<string, Action<SettingsGroupBuilder>>> _groups = new List<KeyValuePair<string, Action<SettingsGroupBuilder>>>();

        public SettingsBuilder(string id, string displayName) { _id = id; _displayName = displayName; }

        /// <summary>
        /// Folder name, format, UI version and the default preset switch are all ignored here and
        /// only return the builder. MCM keeps them, saves values under that folder in that format,
        /// and offers a default preset unless it is turned off.
        /// </summary>
        public ISettingsBuilder SetFolderName(string folderName) { return this; }
        public ISettingsBuilder SetFormat(string format) { return this; }
        public ISettingsBuilder SetUIVersion(int version) { return this; }
        public ISettingsBuilder WithoutDefaultPreset() { return this; }
        public ISettingsBuilder SetOnPropertyChanged(PropertyChangedEventHandler handler) { _handler = handler; return this; }
        public ISettingsBuilder CreateGroup(string name, Action<SettingsGroupBuilder> build) { _groups.Add(new KeyValuePair<string, Action<SettingsGroupBuilder>>(name, build)); return this; }

        public FluentGlobalSettings BuildAsGlobal()
        {
            var builders = new List<SettingsGroupBuilder>();
            foreach (var pair in _groups)
            {
                var builder = builders.Find(b => b.Group.Name == pair.Key);
                if (builder == null) builders.Add(builder = new SettingsGroupBuilder(new SettingsGroup(pair.Key, builders.Count)));
                pair.Value?.Invoke(builder);
            }
            var settings = new FluentGlobalSettings(_id, _displayName, builders.ConvertAll(b => b.Group));
            if (_handler != null) settings.PropertyChanged += _handler;
            return settings;
        }
    }
}

namespace MCM.Abstractions.FluentBuilder.Models
{
    public sealed class SettingsGroupBuilder
    {
        internal readonly SettingsGroup Group;
        internal SettingsGroupBuilder(SettingsGroup group) { Group = group; }

        public SettingsGroupBuilder SetGroupOrder(int order) { Group.Order = order; return this; }

        public SettingsGroupBuilder AddBool(string id, string name, MCM.Common.ProxyRef<bool> value, Action<SettingsOptionBuilder> build)
        {
            return Add(new SettingsOption(id, name, SettingsOptionKind.Bool, 0, 1, () => value.Value, v => value.Value = Convert.ToBoolean(v)), build);
        }

        public SettingsGroupBuilder AddInteger(string id, string name, int minValue, int maxValue, MCM.Common.ProxyRef<int> value, Action<SettingsOptionBuilder> build)
        {
            return Add(new SettingsOption(id, name, SettingsOptionKind.Integer, minValue, maxValue, () => value.Value,
                v => value.Value = Math.Max(minValue, Math.Min(maxValue, Convert.ToInt32(v)))), build);
        }

        private SettingsGroupBuilder Add(SettingsOption option, Action<SettingsOptionBuilder> build)
        {
            option.Order = Group.Entries.Count;
            build?.Invoke(new SettingsOptionBuilder(option));
            Group.Entries.Add(option);
            return this;
        }
    }

    public sealed class SettingsOptionBuilder
    {
        private readonly SettingsOption _option;
        internal SettingsOptionBuilder(SettingsOption option) { _option = option; }

        public SettingsOptionBuilder SetOrder(int order) { _option.Order = order; return this; }
        public SettingsOptionBuilder SetRequireRestart(bool requireRestart) { _option.RequireRestart = requireRestart; return this; }
        public SettingsOptionBuilder SetHintText(string hintText) { _option.HintText = hintText; return this; }
    }
}
