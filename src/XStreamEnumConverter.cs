/*
 * Converts enum values of type T to XML text with ToString and back with Enum.Parse.
 */
using System;
using xstream;
using xstream.Converters;

namespace DaldeLia
{
    public class XStreamEnumConverter<T> : Converter where T : struct
    {
        public bool CanConvert(Type type)
        {
            return  type.Equals(typeof (T));
        }

        public void ToXml(object value, XStreamWriter writer, MarshallingContext context)
        {
            writer.SetValue(value.ToString());
        }

        public object FromXml(XStreamReader reader, UnmarshallingContext context)
        {
            // Enum.Parse throws if the text names no member of T.
            return Enum.Parse(typeof (T),reader.GetValue());
        }
    }
}
