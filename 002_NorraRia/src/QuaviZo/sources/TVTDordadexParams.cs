/*
 * Keeps one flag, two directory strings, a DateTime and an int in an XML file. write saves the
 * current fields through SerializeObject. load reads the file, repairs a root tag missing its
 * schema namespaces and deserializes. Errors are printed, never thrown, and load returns null only
 * when reading the file fails.
 */
#nullable disable
#pragma warning disable CS8600, CS8602, CS8603, CS8618, CS0168
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text;

namespace QuaviZo.sources
{
	public class TVTDordadexParams
	{
		public bool mustSearchMessages = true;
		public string messageDirectory = "";
		public string IPTVConfigDirectory = "";
		/// <summary>
		/// No initializer, so the value is DateTime.MinValue on a new instance and after loading a
		/// file that lacks the element.
		/// </summary>
		public DateTime lastTraitement;
		/// <summary>
		/// A file without this element loads as 12, because the serializer starts from a
		/// constructed instance and keeps its initializers.
		/// </summary>
		public int heureTraitement = 12;

		public static string UTF8ByteArrayToString(Byte[] characters)
		{
			UTF8Encoding encoding = new UTF8Encoding();
			string constructedString = encoding.GetString(characters);
			return (constructedString);
		}

		public static Byte[] StringToUTF8ByteArray(String pXmlString)
		{
			UTF8Encoding encoding = new UTF8Encoding();
			Byte[] byteArray = encoding.GetBytes(pXmlString);
			return byteArray;
		}

		/// <summary>
		/// Serialization and the file write share one try, so any failure is printed and swallowed
		/// and write returns normally.
		/// </summary>
		public static void SerializeObject(object pObject, string filename)
		{
			try
			{
				string XmlizedString = null;
				MemoryStream memoryStream = new MemoryStream();
				XmlSerializer xs = new XmlSerializer(pObject.GetType());
				XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
				xmlTextWriter.Formatting = Formatting.Indented;
				xs.Serialize(xmlTextWriter, pObject);
				memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
				XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
				System.IO.StreamWriter file = File.CreateText(filename);
				file.Write(XmlizedString);
				file.Close();
				file.Dispose();
			}
			catch (Exception e)
			{
				Console.WriteLine("error:" + e.Message.ToString());
			}
		}

		public TVTDordadexParams load(string fname)
		{
			TVTDordadexParams r = null;
			try
			{
				System.IO.StreamReader sr = new System.IO.StreamReader(fname);
				String info = sr.ReadToEnd();
				sr.Close();
				sr.Dispose();
				// Files written without the xsi namespace get it, and an XML declaration if none is
				// present, added to the root tag before deserialising. The check is case-insensitive.
				int k = info.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
				if ( k== -1)
				{
					// The declaration check ignores leading whitespace and case and looks only at
					// the start of the text, whereas the TVTCapteurs loader searches the whole
					// text. Example: text that begins with <TVTDordadexParams> becomes a UTF-8
					// declaration followed by the root tag carrying both namespace attributes.
					string decl = info.TrimStart().StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
					info = info.Replace("<TVTDordadexParams>", decl + "<TVTDordadexParams xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
				}
					
				r = new TVTDordadexParams();
				XmlSerializer deserializer = new XmlSerializer(this.GetType());
				System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(info));
				r = (TVTDordadexParams)deserializer.Deserialize(ms);
			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e.Message.ToString());
			}
			// Null if the file could not be read; if reading worked but deserialization failed,
			// the empty instance with its default values.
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
