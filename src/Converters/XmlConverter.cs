/*
 * Converts between XML text and objects with XmlSerializer, building a new serializer for T or for
 * a given type on each call. The overloads that take a System.Type ignore T completely.
 */
using System.IO;
using System.Xml.Serialization;

namespace Core.Converters;

public static class XmlConverter<T>
{
    public static T ConvertFromXml(string xml)
    {
        var serializer = new XmlSerializer(typeof(T));
        
        using (var sr = new StringReader(xml))
        {
            return (T)serializer.Deserialize(sr);
        }
    }

    public static object ConvertFromXml(string xml, System.Type type)
    {
        var serializer = new XmlSerializer(type);

        using (var sr = new StringReader(xml))
        {
            return serializer.Deserialize(sr);
        }
    }

    public static string ConvertToXml(object instance, System.Type type)
    {
        var serializer = new XmlSerializer(type);

        using (var sw = new StringWriter())
        {
            // StringWriter reports UTF-16, so the returned text's XML declaration names utf-16,
            // whatever encoding it is later saved in.
            serializer.Serialize(sw, instance);

            return sw.ToString();
        }
    }

    public static string ConvertToXml(T instance)
    {
        var serializer = new XmlSerializer(typeof(T));

        using (var sw = new StringWriter())
        {
            serializer.Serialize(sw, instance);

            return sw.ToString();
        }
    }
}
