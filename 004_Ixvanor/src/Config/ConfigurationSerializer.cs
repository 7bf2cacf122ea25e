using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace Ixvanor.Config
{
    /// <summary>
    /// Reads and writes the settings tree as XML: one element per settings property (public getter,
    /// any setter), named after it. Values that convert to and from text are written as text, lists
    /// and arrays as Item elements, anything else as its own properties. Where a value's class is
    /// not the property's declared type (an IScalerSettings slot, a container), the element carries
    /// the class's name, so the same class is created again on reading. Null values are left out, so
    /// they keep the default on reading.
    /// </summary>
    public static class ConfigurationSerializer
    {
        private const string TYPE_ATTRIBUTE = "Type";
        private const string ITEM_ELEMENT = "Item";

        /// <summary>
        /// A missing or unreadable file gives the defaults. Elements without a matching property,
        /// and values whose class cannot be found (an extension that is gone), are skipped.
        /// </summary>
        public static Configuration Load(string path)
        {
            if (!File.Exists(path))
                return new Configuration();

            try
            {
                var root = XDocument.Load(path).Root;
                var config = new Configuration();
                if (root == null || root.Name.LocalName != typeof (Configuration).Name)
                    return config;

                ReadProperties(root, config);
                return config;
            }
            catch (Exception)
            {
                return new Configuration();
            }
        }

        /// <summary>
        /// Creates the file's folder when it is missing.
        /// </summary>
        public static void Save(Configuration config, string path)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var root = new XElement(typeof (Configuration).Name);
            WriteProperties(root, config);
            new XDocument(root).Save(path);
        }

        private static PropertyInfo GetSettingsProperty(Type type, string name)
        {
            var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            return property != null && property.GetSetMethod(true) != null && property.GetIndexParameters().Length == 0
                ? property
                : null;
        }

        private static void WriteProperties(XElement element, object owner)
        {
            foreach (var property in owner.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (GetSettingsProperty(owner.GetType(), property.Name) == null)
                    continue;

                var value = property.GetValue(owner, null);
                if (value == null)
                    continue;

                var child = new XElement(property.Name);
                WriteValue(child, property.PropertyType, value);
                element.Add(child);
            }
        }

        private static void WriteValue(XElement element, Type declaredType, object value)
        {
            var type = value.GetType();
            if (type != declaredType && type != Nullable.GetUnderlyingType(declaredType))
            {
                element.SetAttributeValue(TYPE_ATTRIBUTE, type.FullName + ", " + type.Assembly.GetName().Name);
            }

            var converter = GetTextConverter(type);
            if (converter != null)
            {
                element.Value = converter.ConvertToInvariantString(value);
                return;
            }

            var list = value as IList;
            if (list != null)
            {
                var itemType = GetItemType(type);
                foreach (var item in list)
                {
                    var child = new XElement(ITEM_ELEMENT);
                    if (item != null)
                    {
                        WriteValue(child, itemType, item);
                    }
                    element.Add(child);
                }
                return;
            }

            WriteProperties(element, value);
        }

        private static void ReadProperties(XElement element, object owner)
        {
            foreach (var child in element.Elements())
            {
                var property = GetSettingsProperty(owner.GetType(), child.Name.LocalName);
                if (property == null)
                    continue;

                var type = GetValueType(child, property.PropertyType);
                if (type == null)
                    continue;

                // The sections of Configuration have internal setters.
                property.GetSetMethod(true).Invoke(owner, new[] {ReadValue(child, type)});
            }
        }

        private static object ReadValue(XElement element, Type type)
        {
            var converter = GetTextConverter(type);
            if (converter != null)
                return converter.ConvertFromInvariantString(element.Value);

            if (type.IsArray)
            {
                var items = ReadItems(element, type.GetElementType());
                var array = Array.CreateInstance(type.GetElementType(), items.Count);
                items.CopyTo(array, 0);
                return array;
            }

            if (typeof (IList).IsAssignableFrom(type))
                return ReadItems(element, GetItemType(type), (IList) Activator.CreateInstance(type));

            // A new object starts with its class's defaults; the file's values replace them.
            var value = Activator.CreateInstance(type, true);
            ReadProperties(element, value);
            return value;
        }

        private static IList ReadItems(XElement element, Type itemType, IList items = null)
        {
            items = items ?? new ArrayList();
            foreach (var child in element.Elements(ITEM_ELEMENT))
            {
                var type = GetValueType(child, itemType);
                if (type != null)
                {
                    items.Add(ReadValue(child, type));
                }
            }
            return items;
        }

        /// <summary>
        /// The class named in the element, or the declared type; null when the named class cannot
        /// be found or does not fit the declared type.
        /// </summary>
        private static Type GetValueType(XElement element, Type declaredType)
        {
            var typeName = (string) element.Attribute(TYPE_ATTRIBUTE);
            if (typeName == null)
                return declaredType;

            var type = Type.GetType(typeName, false);
            return type != null && declaredType.IsAssignableFrom(type) ? type : null;
        }

        private static Type GetItemType(Type listType)
        {
            if (listType.IsArray)
                return listType.GetElementType();

            return listType.IsGenericType ? listType.GetGenericArguments()[0] : typeof (object);
        }

        /// <summary>
        /// Null for types that have no text form of their own (settings classes, lists, PointF).
        /// </summary>
        private static TypeConverter GetTextConverter(Type type)
        {
            var converter = TypeDescriptor.GetConverter(type);
            return converter.CanConvertFrom(typeof (string)) && converter.CanConvertTo(typeof (string)) ? converter : null;
        }
    }
}
