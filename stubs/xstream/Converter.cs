// Part of the xstream replacement: a converter writes and reads the text of one element.
using System;
using System.Xml.Linq;

namespace xstream.Converters
{
    public interface Converter
    {
        bool CanConvert(Type type);
        void ToXml(object value, XStreamWriter writer, MarshallingContext context);
        object FromXml(XStreamReader reader, UnmarshallingContext context);
    }
}

namespace xstream
{
    public class XStreamWriter
    {
        private readonly XElement _element;
        internal XStreamWriter(XElement element) { _element = element; }
        public void SetValue(string value) { _element.Value = value; }
    }

    public class XStreamReader
    {
        private readonly XElement _element;
        internal XStreamReader(XElement element) { _element = element; }
        public string GetValue() { return _element.Value; }
    }

    public class MarshallingContext { }

    public class UnmarshallingContext { }
}
