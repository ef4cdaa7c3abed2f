/*
 * Turns objects into indented UTF-8 XML strings and reads XML files back into typed objects with
 * XmlSerializer. Both directions swallow errors. Serialization prints the message to the console
 * and returns an empty string. Deserialization returns a freshly constructed default instance. A
 * failed call therefore looks like an ordinary result instead of raising an exception.
 */
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace NorraRia.Datas.Common.Utilities;

public static class SerializationUtils
{
    static string UTF8ByteArrayToString(byte[] characters)
    {
        UTF8Encoding encoding = new UTF8Encoding();
        string constructedString = encoding.GetString(characters, 0, characters.Length);
        return (constructedString);
    }

    public static string SerializeObject(object pObject)
    {
        string XmlizedString = "";
        try
        {
            MemoryStream memoryStream = new MemoryStream();
            // The serializer is built from the runtime type, not the parameter's static type, so a
            // derived object is written with its own members.
            XmlSerializer xs = new XmlSerializer(pObject.GetType());
            XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, new UTF8Encoding(false));
            xmlTextWriter.Formatting = Formatting.Indented;
            xs.Serialize(xmlTextWriter, pObject);
            memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
            // The bytes are written with a UTF8Encoding that emits no byte-order mark, so the output
            // starts directly with the XML text.
            XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
        }
        catch (Exception ex)
        {
            Console.WriteLine("error:" + ex.Message);
        }
        return XmlizedString;
    }

    public static async Task<T> DeserializeObjectAsync<T>(string filename) where T : class, new()
    {
        try
        {
            using var reader = new StreamReader(filename);
            string xmlContent = await reader.ReadToEndAsync();
            var serializer = new XmlSerializer(typeof(T));
            using var stringReader = new StringReader(xmlContent);
            // The as cast yields null if the deserialized object is not a T. A file that cannot be
            // opened or parsed instead lands in the catch and returns new T().
            return serializer.Deserialize(stringReader) as T;
        }
        catch (Exception)
        {
            return new T();
        }
    }
}
