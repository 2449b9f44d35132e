// Stand-in for the maker's base library (ETS.Base): XML serialization helpers.
using System.IO;
using System.Xml.Serialization;

namespace ETS.Base.Utils
{
    /// <summary>
    /// Turns objects into XML text and back with XmlSerializer.
    /// </summary>
    public static class XmlUtils
    {
        /// <summary>
        /// The object written as XML text.
        /// </summary>
        public static string Serialize<T>(T value)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, value);
                return writer.ToString();
            }
        }

        /// <summary>
        /// The object read back from XML text written by Serialize.
        /// </summary>
        public static T Deserialize<T>(string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
