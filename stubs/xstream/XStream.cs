// Replacement for the xstream XML object serializer, written from DaldeLia's calls: one element per
// object, named by its alias or its type's full name; one child element per instance field; text in
// the thread's current culture; converters for the types they can convert.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;
using xstream.Converters;

namespace xstream
{
    public class XStream
    {
        private const string ClassAttribute = "class";
        private const string NullName = "null";
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private readonly Dictionary<Type, string> _names = new Dictionary<Type, string>();
        private readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();
        private readonly List<Converter> _converters = new List<Converter>();

        public void AddAlias(Alias alias)
        {
            _names[alias.AliasedType] = alias.Name;
            _types[alias.Name] = alias.AliasedType;
        }

        public void AddConverter(Converter converter)
        {
            _converters.Add(converter);
        }

        public string ToXml(object value)
        {
            var root = new XElement(NameOf(value.GetType()));
            WriteValue(root, value, value.GetType());
            return root.ToString();
        }

        public object FromXml(string xml)
        {
            var root = XElement.Parse(xml);
            var type = TypeOf(root.Name.LocalName) ?? throw new ArgumentException("Unknown type: " + root.Name.LocalName);
            return ReadValue(root, type);
        }

        private void WriteValue(XElement element, object value, Type declared)
        {
            var type = value.GetType();
            if (type != declared)
            {
                element.SetAttributeValue(ClassAttribute, NameOf(type));
            }
            var converter = _converters.FirstOrDefault(c => c.CanConvert(type));
            if (converter != null)
            {
                converter.ToXml(value, new XStreamWriter(element), new MarshallingContext());
            }
            else if (IsText(type))
            {
                element.Value = type.IsEnum ? value.ToString() : Convert.ToString(value, CultureInfo.CurrentCulture);
            }
            else if (value is Array || IsList(type))
            {
                foreach (var item in (IEnumerable)value)
                {
                    var child = new XElement(item == null ? NullName : NameOf(item.GetType()));
                    element.Add(child);
                    if (item != null)
                    {
                        WriteValue(child, item, item.GetType());
                    }
                }
            }
            else
            {
                foreach (var field in FieldsOf(type))
                {
                    var fieldValue = field.GetValue(value);
                    if (fieldValue != null)
                    {
                        var child = new XElement(FieldName(field));
                        element.Add(child);
                        WriteValue(child, fieldValue, field.FieldType);
                    }
                }
            }
        }

        private object ReadValue(XElement element, Type declared)
        {
            var className = (string)element.Attribute(ClassAttribute);
            var type = className == null ? declared : TypeOf(className) ?? throw new ArgumentException("Unknown type: " + className);
            var converter = _converters.FirstOrDefault(c => c.CanConvert(type));
            if (converter != null)
            {
                return converter.FromXml(new XStreamReader(element), new UnmarshallingContext());
            }
            if (IsText(type))
            {
                return type.IsEnum ? Enum.Parse(type, element.Value) : Convert.ChangeType(element.Value, type, CultureInfo.CurrentCulture);
            }
            if (type.IsArray || IsList(type))
            {
                var itemType = ItemType(type);
                var items = element.Elements()
                    .Select(e => e.Name.LocalName == NullName ? null : ReadValue(e, TypeOf(e.Name.LocalName) ?? itemType))
                    .ToList();
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(itemType, items.Count);
                    for (int i = 0; i < items.Count; i++)
                    {
                        array.SetValue(items[i], i);
                    }
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                items.ForEach(item => list.Add(item));
                return list;
            }
            // Objects are created without running a constructor, then their fields are set.
            var obj = FormatterServices.GetUninitializedObject(type);
            var fields = FieldsOf(type).ToList();
            foreach (var child in element.Elements())
            {
                var field = fields.FirstOrDefault(f => FieldName(f) == child.Name.LocalName);
                if (field != null)
                {
                    field.SetValue(obj, ReadValue(child, field.FieldType));
                }
            }
            return obj;
        }

        private static bool IsText(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime);
        }

        private static bool IsList(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        private static Type ItemType(Type type)
        {
            return type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
        }

        private static IEnumerable<FieldInfo> FieldsOf(Type type)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var field in t.GetFields(InstanceFields))
                {
                    yield return field;
                }
            }
        }

        /// <summary>An auto-property's backing field takes the property's name.</summary>
        private static string FieldName(FieldInfo field)
        {
            var name = field.Name;
            return name.StartsWith("<") && name.Contains(">") ? name.Substring(1, name.IndexOf('>') - 1) : name;
        }

        private string NameOf(Type type)
        {
            return _names.TryGetValue(type, out var alias) ? alias : XmlConvert.EncodeLocalName(type.FullName);
        }

        private Type TypeOf(string name)
        {
            if (_types.TryGetValue(name, out var type))
            {
                return type;
            }
            var fullName = XmlConvert.DecodeName(name);
            return Type.GetType(fullName) ?? AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
        }
    }
}
