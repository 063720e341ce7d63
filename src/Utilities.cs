/*
 * Writes an object to an XML file and reads it back with XmlSerializer, using the object's runtime
 * type on write and the given type on read.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Privoza.SoftwareStatistics.Client
{
    public static class Utilities
    {
        public static void SerializeToXML(string fileName, object obj)
        {
            var serializer = new XmlSerializer(obj.GetType());
            // The file may be hidden, which FileMode.Create refuses, so it is opened and emptied.
            using (var stream = File.Open(fileName, FileMode.OpenOrCreate, FileAccess.Write))
            {
                stream.SetLength(0);
                serializer.Serialize(stream, obj);
            }
        }

        /// <summary>
        /// The caller must cast the result to type; a missing or malformed file throws.
        /// </summary>
        public static object DeserializeFromXML(string fileName, Type type)
        {
            var serializer = new XmlSerializer(type);
            using (var stream = File.OpenRead(fileName))
            {
                return serializer.Deserialize(stream);
            }
        }
    }
}
