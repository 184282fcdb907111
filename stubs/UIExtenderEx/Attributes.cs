// Small stand-in replacement for the UIExtenderEx library: the attributes that mark mixins, their commands and prefab patches.
using System;

namespace Bannerlord.UIExtenderEx.Attributes
{
    // IncludeDerived: also attach the mixin to view models of types derived from its view model type.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ViewModelMixinAttribute : Attribute
    {
        public ViewModelMixinAttribute(bool includeDerived = false) { IncludeDerived = includeDerived; }
        public bool IncludeDerived { get; }
    }

    // A mixin method that becomes a command of the view model the mixin is attached to.
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DataSourceMethodAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrefabExtensionAttribute : Attribute
    {
        public PrefabExtensionAttribute(string movie, string xpath) { Movie = movie; XPath = xpath; }
        public string Movie { get; }
        public string XPath { get; }
    }
}
