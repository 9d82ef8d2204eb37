/*
 * XML file serializer of the configuration (the same shape as the compression library's): false
 * or default(T) when the file cannot be written or read.
 */
using System.IO;
using System.Xml.Serialization;

namespace fenrilio.mtc.core.configuration
{
    public class Serializer
    {
        public bool Serialize<T>(T toSerialize, string fullPath)
        {
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                using (FileStream writer = File.Create(fullPath))
                {
                    xmlSerializer.Serialize(writer, toSerialize);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public T Deserialize<T>(string fullPath)
        {
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                using (FileStream reader = File.OpenRead(fullPath))
                {
                    return (T)xmlSerializer.Deserialize(reader);
                }
            }
            catch
            {
                return default(T);
            }
        }
    }
}
