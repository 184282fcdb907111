// Stand-in for the game's API: the check the game's UI does when it binds a movie to its view model.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using TaleWorlds.Library;

namespace TaleWorlds.Engine.GauntletUI
{
    internal static class MovieBindings
    {
        // "@Name" binds a public property of the context type; DataSource="{Name}" switches the context to that
        // property's type (its item type for ItemTemplate children); Command.* names a public method, resolved
        // at the root through TryGetCommand so extender-added commands count. Throws listing every miss.
        public static void Check(XmlDocument document, ViewModel dataSource)
        {
            var errors = new List<string>();
            if (document.DocumentElement != null) Walk(document.DocumentElement, dataSource.GetType(), true, dataSource, errors);
            if (errors.Count > 0) throw new InvalidOperationException("Movie bindings that do not resolve on " + dataSource.GetType().Name + ":\n  " + string.Join("\n  ", errors));
        }

        private static void Walk(XmlElement element, Type context, bool root, ViewModel dataSource, List<string> errors)
        {
            string source = element.GetAttribute("DataSource");
            if (source.Length > 2 && source[0] == '{' && source[source.Length - 1] == '}')
            {
                PropertyInfo property = Property(context, source.Substring(1, source.Length - 2));
                if (property == null) { errors.Add(Describe(element, "DataSource", source, "property", context)); return; }
                context = property.PropertyType; root = false;
            }
            foreach (XmlAttribute attribute in element.Attributes)
            {
                if (attribute.Name == "DataSource" || attribute.Name.StartsWith("Parameter.", StringComparison.Ordinal)) continue;
                if (attribute.Name.StartsWith("Command.", StringComparison.Ordinal))
                {
                    bool found = root ? dataSource.TryGetCommand(attribute.Value, out _, out _)
                        : context.GetMethods(BindingFlags.Public | BindingFlags.Instance).Any(m => m.Name == attribute.Value);
                    if (!found) errors.Add(Describe(element, attribute.Name, attribute.Value, "command", context));
                }
                else if (attribute.Value.StartsWith("@", StringComparison.Ordinal) && Property(context, attribute.Value.Substring(1)) == null)
                    errors.Add(Describe(element, attribute.Name, attribute.Value, "property", context));
            }
            Type item = ItemType(context);
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
                if (child.Name != "ItemTemplate") Walk(child, context, root, dataSource, errors);
                else if (item != null) Walk(child, item, false, dataSource, errors);
                else errors.Add("<ItemTemplate> under <" + element.Name + ">: no list data source on " + context.Name);
        }

        private static PropertyInfo Property(Type type, string name) { return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(p => p.Name == name); }

        private static Type ItemType(Type type)
        {
            if (type == typeof(string)) return null;
            Type enumerable = type.IsInterface && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable?.GetGenericArguments()[0];
        }

        private static string Describe(XmlElement element, string attribute, string value, string kind, Type context)
        { return "<" + element.Name + (element.HasAttribute("Id") ? " Id=\"" + element.GetAttribute("Id") + "\"" : "") + "> " + attribute + "=\"" + value + "\": no " + kind + " on " + context.Name; }
    }
}
