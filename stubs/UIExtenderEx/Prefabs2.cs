// Small stand-in replacement for the UIExtenderEx library: prefab insert patches.
using System;

namespace Bannerlord.UIExtenderEx.Prefabs2
{
    public enum InsertType
    {
        // After the matched node, as its next sibling.
        Append,
        // Inside the matched node, at Index among its child elements.
        Child,
    }

    public abstract class PrefabExtensionInsertPatch
    {
        public abstract InsertType Type { get; }
        public virtual int Index { get { return 0; } }
    }

    // Marks the patch method that returns the XmlDocument to insert. UnwrapRoot: insert the root's children instead of the root.
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PrefabExtensionXmlDocumentAttribute : Attribute
    {
        public PrefabExtensionXmlDocumentAttribute(bool unwrapRoot = false) { UnwrapRoot = unwrapRoot; }
        public bool UnwrapRoot { get; }
    }
}
