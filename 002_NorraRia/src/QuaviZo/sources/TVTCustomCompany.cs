/*
 * Holds a list of customCompany entries and moves it to and from XML, either as a string or as a
 * file. Both loaders first add the schema namespace attributes to a bare root tag and then
 * deserialize, and any failure makes them return null. Saving serializes into memory before
 * writing the file. Unlike the other classes here, the file path rethrows its exceptions, so
 * callers of write have to handle them.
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
	public class TVTCustomCompany
	{
		public List<customCompany> customCompanies = new List<customCompany>();

		public TVTCustomCompany()
		{}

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
		/// Serializes whatever object it is given, not necessarily this one, and returns indented
		/// XML. If serialization throws, it prints the error and returns an empty string.
		/// </summary>
		public string SerializeObjectToString(object pObject)
		{
			try
			{
				MemoryStream memoryStream = new MemoryStream();
				XmlSerializer xs = new XmlSerializer(pObject.GetType());
				XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
				xmlTextWriter.Formatting = Formatting.Indented;
				xs.Serialize(xmlTextWriter, pObject);
				memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
				return (UTF8ByteArrayToString(memoryStream.ToArray()));
			}
			catch ( Exception e)
			{
				Console.WriteLine("error:" + e.Message.ToString());
			}
			return "";
		}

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
			catch ( Exception e)
			{
				Console.WriteLine("error:" + e.Message.ToString());
				// Rethrown, so a file that could not be written is not taken for saved.
				throw;
			}
		}

		public TVTCustomCompany loadFromString(string s)
		{
			TVTCustomCompany r = null;
			try
			{
				int k = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
				// Only an exact <TVTCustomCompany> tag is patched, and no XML declaration is
				// added, unlike the TVTCapteurs and TVTDordadexParams loaders. The serializer
				// accepts text without a declaration.
				if ( k== -1)
				{
					s = s.Replace("<TVTCustomCompany>", "<TVTCustomCompany xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
				}
					
				r = new TVTCustomCompany();
				XmlSerializer deserializer = new XmlSerializer(this.GetType());
				System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(s));
				r = (TVTCustomCompany)deserializer.Deserialize(ms);
			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e.Message.ToString());
				// Overrides the empty instance created before deserializing, so every failure
				// returns null, including a null s, which throws at IndexOf.
				r = null;
			}
			return r;
		}

		/// <summary>
		/// Same patching and outcomes as loadFromString, with a file read first. An unreadable
		/// file, a bad document and a type mismatch all return null.
		/// </summary>
		public TVTCustomCompany load(string fname)
		{
			TVTCustomCompany r = null;
			try
			{
				System.IO.StreamReader sr = new System.IO.StreamReader(fname);
				String info = sr.ReadToEnd();
				sr.Close();
				sr.Dispose();
				int k = info.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
				if ( k== -1)
				{
					info = info.Replace("<TVTCustomCompany>", "<TVTCustomCompany xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
				}
					
				r = new TVTCustomCompany();
				XmlSerializer deserializer = new XmlSerializer(this.GetType());
				System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(info));
				r = (TVTCustomCompany)deserializer.Deserialize(ms);
			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e.Message.ToString());
				r = null;
			}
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
				// The message is printed here as well as in SerializeObject, so one failure
				// produces two console lines before the exception reaches the caller.
				throw;
			}
		}
	}
}
