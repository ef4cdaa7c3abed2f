/*
 * Stores a list of entries, each pairing a room name with an occupied flag, in an XML file. write
 * serializes the whole list through SerializeObject. load reads the file back, first patching a
 * root tag that lacks the schema namespaces, then deserializes. Failures are printed to the
 * console, and load then returns null or an empty list depending on where it failed.
 */
#nullable disable
#pragma warning disable CS8600, CS8602, CS8603, CS8618, CS0168
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text;

namespace QuaviZo.sources
{
	public class TVTCapteur
	{
		public string roomName = "";
		/// <summary>
		/// A file without this element loads as false.
		/// </summary>
		public bool occupied;
	}

	public class  TVTCapteurs
	{

		public List<TVTCapteur> capteurs = new List<TVTCapteur>();

		/// <summary>
		/// XmlSerializer creates instances through this public parameterless constructor before
		/// filling capteurs.
		/// </summary>
		public TVTCapteurs()
		{}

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
		/// Serialising and writing are separate tries: if serialising fails, the file is not
		/// written, so its previous content is kept.
		/// </summary>
		public static void SerializeObject(object pObject, string filename)
		{
			string XmlizedString = "";
			try
			{
				MemoryStream memoryStream = new MemoryStream();
				XmlSerializer xs = new XmlSerializer(pObject.GetType());
				XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
				xmlTextWriter.Formatting = Formatting.Indented;
				xs.Serialize(xmlTextWriter, pObject);
				memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
				XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
			}
			catch ( Exception e)
			{
				Console.WriteLine("error:" + e.Message.ToString());
				return;
			}

			try
			{
				System.IO.StreamWriter file = File.CreateText(filename);
				file.Write(XmlizedString);
				file.Close();
			}
			catch ( Exception e)
			{
				Console.WriteLine("error:" + e.Message.ToString());
			}
			
		}

		public TVTCapteurs load(string fname)
		{
			TVTCapteurs r = null;
			try
			{
				System.IO.StreamReader sr = new System.IO.StreamReader(fname);
				String info = sr.ReadToEnd();
				sr.Close();
				sr.Dispose();
				// Same namespace repair as the other loaders: a bare TVTCapteurs root gets the xsi
				// and xsd namespaces, and a declaration when the text has none.
				int k = info.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
				// Example: the text <TVTCapteurs><capteurs /></TVTCapteurs> has no xsi attribute
				// and no <?xml, so it becomes a UTF-8 declaration followed by the root tag with
				// both namespace attributes and the same children. Only the exact text
				// <TVTCapteurs> is replaced, so a root tag with other attributes or spacing passes
				// through unchanged. The declaration check uses IndexOf with no comparison
				// argument, so unlike the namespace check it is case-sensitive.
				if ( k== -1)
				{
					info = info.Replace("<TVTCapteurs>", (info.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") + "<TVTCapteurs xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
				}

				r = new TVTCapteurs();
				XmlSerializer deserializer = new XmlSerializer(this.GetType());
				System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(info));
				r = (TVTCapteurs)deserializer.Deserialize(ms);
			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e.Message.ToString());
			}
			// Null if the file could not be read; the empty instance created before deserializing
			// if deserialization failed.
			return r;
		}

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

}
