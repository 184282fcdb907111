// Small stand-in replacement for the UIExtenderEx library: finds mixins and prefab patches in an assembly and applies them with Harmony.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.Prefabs2;
using Bannerlord.UIExtenderEx.ViewModels;
using HarmonyLib;
using TaleWorlds.GauntletUI.PrefabSystem;
using TaleWorlds.Library;

namespace Bannerlord.UIExtenderEx
{
    public class UIExtender
    {
        private sealed class Mixin { public UIExtender Owner; public object Instance; }

        private static readonly object Sync = new object();
        private static readonly List<UIExtender> Enabled = new List<UIExtender>();
        // The mixins attached to each view model; an entry goes away with its view model.
        private static readonly ConditionalWeakTable<object, List<Mixin>> Mixins = new ConditionalWeakTable<object, List<Mixin>>();
        // Documents already patched: every enabled extender's postfix runs, the first one patches for all.
        private static readonly ConditionalWeakTable<XmlDocument, object> Patched = new ConditionalWeakTable<XmlDocument, object>();

        private readonly List<Assembly> _assemblies = new List<Assembly>();
        // Mixin type -> the view model type it extends.
        private readonly Dictionary<Type, Type> _mixins = new Dictionary<Type, Type>();
        // Movie name -> prefab patch types, in registration order.
        private readonly Dictionary<string, List<Type>> _patches = new Dictionary<string, List<Type>>();
        private Harmony _harmony;

        public UIExtender(string moduleName) { ModuleName = moduleName; }

        public string ModuleName { get; }
        public bool IsEnabled { get { return _harmony != null; } }

        public void Register(Assembly assembly)
        {
            lock (Sync)
            {
                if (_assemblies.Contains(assembly)) return;
                _assemblies.Add(assembly);
                foreach (var type in LoadableTypes(assembly))
                {
                    if (type.IsAbstract) continue;
                    if (type.GetCustomAttribute<ViewModelMixinAttribute>() != null)
                    {
                        var vmType = ViewModelTypeOf(type) ?? throw new InvalidOperationException(type.FullName + " is a [ViewModelMixin] but not a BaseViewModelMixin<>");
                        _mixins[type] = vmType;
                    }
                    var prefab = type.GetCustomAttribute<PrefabExtensionAttribute>();
                    // Only PrefabExtensionInsertPatch types are collected; UIExtenderEx itself
                    // also applies other prefab patch kinds, such as patches that set attributes,
                    // which this stub never registers.
                    if (prefab != null && typeof(PrefabExtensionInsertPatch).IsAssignableFrom(type))
                    {
                        if (!_patches.TryGetValue(prefab.Movie, out var list)) _patches[prefab.Movie] = list = new List<Type>();
                        list.Add(type);
                    }
                }
            }
        }

        public void Enable()
        {
            lock (Sync)
            {
                if (_harmony != null) return;
                var harmony = new Harmony("Bannerlord.UIExtenderEx." + ModuleName);
                var ctorPostfix = new HarmonyMethod(typeof(UIExtender), nameof(ConstructorPostfix));
                foreach (var vmType in _mixins.Values.Distinct())
                    foreach (var ctor in vmType.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        harmony.Patch(ctor, postfix: ctorPostfix);
                harmony.Patch(AccessTools.Method(typeof(ViewModel), nameof(ViewModel.TryGetCommand)), postfix: new HarmonyMethod(typeof(UIExtender), nameof(TryGetCommandPostfix)));
                harmony.Patch(AccessTools.Method(typeof(WidgetPrefab), nameof(WidgetPrefab.LoadFrom)), postfix: new HarmonyMethod(typeof(UIExtender), nameof(LoadFromPostfix)));
                _harmony = harmony;
                Enabled.Add(this);
            }
        }

        public void Disable()
        {
            lock (Sync)
            {
                if (_harmony == null) return;
                Enabled.Remove(this);
                _harmony.UnpatchAll(_harmony.Id);
                _harmony = null;
            }
        }

        public void Deregister()
        {
            lock (Sync)
            {
                _assemblies.Clear();
                _mixins.Clear();
                _patches.Clear();
            }
        }

        private static void ConstructorPostfix(object __instance)
        {
            var vmType = __instance.GetType();
            List<KeyValuePair<UIExtender, Type>> wanted;
            lock (Sync)
                wanted = Enabled.SelectMany(e => e._mixins.Where(m => m.Value == vmType || m.Value.IsAssignableFrom(vmType) && m.Key.GetCustomAttribute<ViewModelMixinAttribute>().IncludeDerived)
                    .Select(m => new KeyValuePair<UIExtender, Type>(e, m.Key))).ToList();
            if (wanted.Count == 0) return;
            var attached = Mixins.GetOrCreateValue(__instance);
            foreach (var pair in wanted)
            {
                // A chained constructor or a second extender's postfix must not attach the same mixin twice.
                lock (attached) if (attached.Any(m => m.Instance.GetType() == pair.Value)) continue;
                var instance = Activator.CreateInstance(pair.Value, __instance);
                lock (attached) attached.Add(new Mixin { Owner = pair.Key, Instance = instance });
            }
        }

        /// <summary>
        /// In this stub, a mixin reaches its view model only through command lookups. UIExtenderEx
        /// also exposes a mixin's [DataSourceProperty] members to the view, and it calls the
        /// mixin's refresh and finalize hooks; neither is done here.
        /// </summary>
        private static void TryGetCommandPostfix(ViewModel __instance, string name, ref object target, ref MethodInfo method, ref bool __result)
        {
            if (__result || !Mixins.TryGetValue(__instance, out var attached)) return;
            Mixin[] mixins;
            lock (attached) mixins = attached.ToArray();
            foreach (var mixin in mixins)
            {
                if (!mixin.Owner.IsEnabled) continue;
                var found = mixin.Instance.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (found == null || found.GetCustomAttribute<DataSourceMethodAttribute>() == null) continue;
                target = mixin.Instance;
                method = found;
                __result = true;
                return;
            }
        }

        private static void LoadFromPostfix(string movieName, XmlDocument __result)
        {
            if (__result == null) return;
            List<Type> patches;
            lock (Sync)
            {
                if (Patched.TryGetValue(__result, out _)) return;
                Patched.Add(__result, null);
                patches = Enabled.SelectMany(e => e._patches.TryGetValue(movieName, out var list) ? list : new List<Type>()).ToList();
            }
            foreach (var type in patches) Apply(__result, type);
        }

        private static void Apply(XmlDocument document, Type patchType)
        {
            var xpath = patchType.GetCustomAttribute<PrefabExtensionAttribute>().XPath;
            var node = document.SelectSingleNode(xpath) ?? throw new InvalidOperationException(patchType.FullName + ": no node at " + xpath);
            var patch = (PrefabExtensionInsertPatch)Activator.CreateInstance(patchType);
            var content = patchType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.GetCustomAttribute<PrefabExtensionXmlDocumentAttribute>() != null && m.GetParameters().Length == 0 && m.ReturnType == typeof(XmlDocument))
                ?? throw new InvalidOperationException(patchType.FullName + " has no [PrefabExtensionXmlDocument] method");
            var source = (XmlDocument)content.Invoke(patch, null);
            var root = document.ImportNode(source.DocumentElement, true);
            var nodes = content.GetCustomAttribute<PrefabExtensionXmlDocumentAttribute>().UnwrapRoot
                ? root.ChildNodes.OfType<XmlElement>().ToList<XmlNode>() : new List<XmlNode> { root };
            // Only Append and Child are carried out, and any other InsertType leaves the document
            // unchanged here; UIExtenderEx also handles kinds such as Prepend, Replace and Remove.
            switch (patch.Type)
            {
                case InsertType.Append:
                    var after = node;
                    foreach (var inserted in nodes) after = node.ParentNode.InsertAfter(inserted, after);
                    break;
                case InsertType.Child:
                    var children = node.ChildNodes.OfType<XmlElement>().ToList();
                    var before = patch.Index >= 0 && patch.Index < children.Count ? children[patch.Index] : null;
                    foreach (var inserted in nodes) node.InsertBefore(inserted, before);
                    break;
            }
        }

        private static Type ViewModelTypeOf(Type mixinType)
        {
            for (var type = mixinType.BaseType; type != null; type = type.BaseType)
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(BaseViewModelMixin<>)) return type.GetGenericArguments()[0];
            return null;
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException exception) { return exception.Types.Where(t => t != null); }
        }
    }
}
