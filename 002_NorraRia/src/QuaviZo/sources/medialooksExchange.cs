/*
 * Saves and loads an exchange document to an XML file: a type, an id and a list of line records,
 * each with timing-like ints and a filename. SerializeObject serializes any object into a
 * MemoryStream, decodes the bytes as UTF-8 and writes the text to the file. load reads a whole
 * file and deserializes it. Both report failures only with Console.WriteLine: load returns null,
 * and the save leaves the file untouched or partly written depending on which step fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Data;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace QuaviZo.sources
{
    [Obfuscation(Exclude = true)]
    [XmlRoot("medialooksExchange")]
    public class medialooksExchange
    {
        public int type;
        public int id;
        /// <summary>
        /// Starts empty, so a new instance serializes with no lines instead of a null list.
        /// </summary>
        public List<medialooksExchangeLigne> lignes = new List<medialooksExchangeLigne>();
        
        public medialooksExchange() { }
        public static string UTF8ByteArrayToString(Byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            string constructedString = encoding.GetString(characters, 0, characters.Length);
            return (constructedString);
        }
        public static Byte[] StringToUTF8ByteArray(String pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }
        /// <summary>
        /// Serializes to memory first, then writes the text. If serialization fails, nothing is
        /// written, so the file keeps its previous content.
        /// </summary>
        public static void SerializeObject(object pObject, string filename)
        {

            string XmlizedString = "";

            try
            {

                MemoryStream memoryStream = new MemoryStream();
                
                // Built from pObject's runtime type, so any XmlSerializer-compatible object can be
                // saved. A null pObject throws here and is caught and logged.
                XmlSerializer xs = new XmlSerializer(pObject.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                // Indented output puts each element on its own line, which makes the saved file
                // readable by hand.
                xmlTextWriter.Formatting = Formatting.Indented;
                xs.Serialize(xmlTextWriter, pObject);
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                // ToArray copies the whole buffer whatever the stream position is, so the
                // serializer's final position does not matter.
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
            }
            catch (Exception e)
            {
                System.Console.WriteLine("error:" + e.Message.ToString());
                return;
            }


            // code pour ecrire le fichier
            try
            {
                // File.CreateText creates the file or truncates an existing one and writes UTF-8.
                // A missing folder or denied access is only logged.
                StreamWriter writer = File.CreateText(filename);
                writer.Write(XmlizedString);
                writer.Close();
                writer.Dispose();
            }
            catch(Exception e1)
            {
                System.Console.WriteLine("error:" + e1.Message.ToString());
            }
        }
        /// <summary>
        /// Does not use this instance's data, only its runtime type for the serializer. Returns a
        /// new object, or null on any read or parse error, so callers must check for null.
        /// </summary>
        public medialooksExchange load(string fname)
        {
            medialooksExchange ie = null;
            try
            {
                StreamReader reader = new StreamReader(fname);
                string s = reader.ReadToEnd();
                reader.Close();
                reader.Dispose();
              
                ie = new medialooksExchange();
                // The text is re-encoded to UTF-8 bytes before deserializing, so the reader's
                // encoding detection and the serializer's input agree.
                XmlSerializer xs = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
                ie = (medialooksExchange)xs.Deserialize(memoryStream);
               
            }
            catch (Exception e)
            {
                ie = null;
                Console.WriteLine("error: " + e.Message.ToString());
            }
            return ie;
        }
        /// <summary>
        /// Saves this instance to fname. Failures are only logged, so callers get no success or
        /// failure signal.
        /// </summary>
        public void write(string fname)
        {
            try
            {
                SerializeObject(this, fname);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }
        }
    }
    /// <summary>
    /// One line of the exchange file. The ints default to 0 and filename to "", so XmlSerializer
    /// always writes the filename element.
    /// </summary>
    [Obfuscation(Exclude = true)]
    [XmlRoot("medialooksExchangeLigne")]
    public class medialooksExchangeLigne
    {
        public int type;
        public int compteur;
        public int place;
        public int pe;
        public int ps;
        public int duration;
        public string filename = "";

        public medialooksExchangeLigne() { }
    }
}
