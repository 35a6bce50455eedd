/*
 * Declares two attributes: one for command classes and one for their properties. Menus and typed
 * editors read them as metadata, and each attribute has a static helper that resolves an
 * identifier from it. CommandCatalogAttribute places a class in a category with an ordering value
 * and resolves the command's kind. CommandFieldAttribute describes a property's label, unit, path
 * kind, allowed extensions and tokens, and resolves a display label. Both helpers fall back to a
 * name-derived value when the attribute or its text is absent.
 */
using System;
using System.Reflection;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;

namespace Hi.SessionCommands
{
    // Marks a command class with its menu category.
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CommandCatalogAttribute : Attribute
    {
        /// <summary>
        /// The category is set only through the constructor. Order defaults to 0 and Kind to null
        /// unless the attribute usage sets them.
        /// </summary>
        private readonly CommandCategory category;
        private int order;
        private string kind;
        private string[] aliases;

        public CommandCatalogAttribute(CommandCategory category)
        {
            this.category = category;
        }
        public CommandCategory Category
        {
            get { return category; }
        }
        public int Order
        {
            get { return order; }
            set { order = value; }
        }
        // Stable identity of the command. Defaults to the class name with a
        // trailing "Command" removed, lower-cased.
        public string Kind
        {
            get { return kind; }
            set { kind = value; }
        }
        public string[] Aliases
        {
            get { return aliases; }
            set { aliases = value; }
        }

        public static string GetKind(Type commandType)
        {
            if (commandType == null)
                throw new ArgumentNullException(nameof(commandType));
            // The class may carry no CommandCatalogAttribute at all. In that case attr is null and
            // the null-conditional check falls through to the name-derived kind.
            var attr = (CommandCatalogAttribute)Attribute.GetCustomAttribute(commandType, typeof(CommandCatalogAttribute));
            if (!string.IsNullOrEmpty(attr?.Kind)) return attr.Kind;
            var name = commandType.Name;
            // The length check keeps a class named exactly "Command" from being trimmed to an
            // empty string, so it becomes "command". The ordinal match is case-sensitive, so a
            // name ending in "COMMAND" keeps its suffix. Example: CollisionDetectionCommand has no
            // Kind and resolves to "collisiondetection", while ExportMeshedGeomToStlCommand
            // returns its explicit "exportmeshedgeom".
            if (name.EndsWith("Command", StringComparison.Ordinal) && name.Length > "Command".Length)
                name = name.Substring(0, name.Length - "Command".Length);
            return name.ToLowerInvariant();
        }
    }

    // Declarative metadata for command menu labels and typed field behavior.
    [AttributeUsage(AttributeTargets.Property, Inherited = false)]
    public sealed class CommandFieldAttribute : Attribute
    {
        public string Label { get; set; }
        public string Unit { get; set; }
        public bool Ratio { get; set; }
        public bool PhysicsLicenseGated { get; set; }
        public CommandPathKind Path { get; set; }
        public string[] Extensions { get; set; }
        public string[] Tokens { get; set; }
        public string EmptyLabel { get; set; }

        /// <summary>
        /// A property without the attribute, or with a null or empty Label, gets its label from
        /// NameUtil.SpacePascalWords applied to the property name. A null property throws before
        /// any lookup.
        /// </summary>
        public static string GetLabel(PropertyInfo property)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            var attr = property.GetCustomAttribute<CommandFieldAttribute>();
            if (!string.IsNullOrEmpty(attr?.Label)) return attr.Label;
            return NameUtil.SpacePascalWords(property.Name);
        }
    }
}
