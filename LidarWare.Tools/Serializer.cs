/*
 * XmlSerializer helpers that turn an object into XML text and back; the file variants only add
 * reading or writing the whole file.
 */
using System.IO;
using System.Xml.Serialization;

namespace LidarWare.Tools
{
    public static class Serializer
    {
        public static string ToXML<T>(T obj)
        {
            // The XML declaration names utf-16, the StringWriter's encoding.
            var writer = new StringWriter();
            new XmlSerializer(typeof(T)).Serialize(writer, obj);
            return writer.ToString();
        }

        public static T FromXML<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        public static void ToXMLFile<T>(T obj, string fileName)
        {
            File.WriteAllText(fileName, ToXML(obj));
        }

        public static T FromXMLFile<T>(string fileName)
        {
            return FromXML<T>(File.ReadAllText(fileName));
        }
    }
}
