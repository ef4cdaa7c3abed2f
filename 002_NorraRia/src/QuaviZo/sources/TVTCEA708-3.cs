/*
 * Two parallel XML-backed lists, TVTCEAHead over TVTCEAItem entries and TVTCEAHeadF over
 * TVTCEAItemF entries, carry the same save and load methods. Saving runs an XmlSerializer into
 * memory and either returns the UTF-8 text or writes it to a file. Loading reads the text, turns
 * it back into bytes and deserializes it. Load failures are reported through the error field,
 * which is XmlIgnore and never stored. Because load and loadFromString are called on an existing
 * instance and return a new one, the error ends up on the instance the call was made on, not on
 * the result.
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
	public class TVTCEAHead
	{
		[XmlIgnore]
		public string error = "";

		/// <summary>
		/// Each entry becomes a child element under items, and no other member of TVTCEAHead is
		/// saved.
		/// </summary>
		public List<TVTCEAItem> items = new List<TVTCEAItem>();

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
		/// Returns the indented XML for this instance, or an empty string if serialization throws.
		/// That failure goes only to the console and leaves error unchanged.
		/// </summary>
		public string saveMyXMLToString()
		{
			string XmlizedString = "";
			try
			{
				MemoryStream memoryStream = new MemoryStream();
				XmlSerializer xs = new XmlSerializer(this.GetType());
				XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
				xmlTextWriter.Formatting = Formatting.Indented;
				xs.Serialize(xmlTextWriter, this);
				memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
				XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
			}
			catch (Exception e)
			{
				Console.WriteLine("error:" + e.Message.ToString());
			}
			return XmlizedString;
		}

		/// <summary>
		/// As in the sensor list, a serialization failure leaves the file untouched.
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
			catch (Exception e)
			{
				Console.WriteLine("error:" + e.Message.ToString());
				return;
			}

			// File.CreateText creates or truncates the target, so once it succeeds the previous
			// content is gone even if the Write that follows fails.
			try
			{
				System.IO.StreamWriter file = File.CreateText(filename);
				file.Write(XmlizedString);
				file.Close();
				file.Dispose();
			}
			catch ( Exception e)
			{
				Console.WriteLine("error:" + e.Message.ToString());
			}
			
		}

		/// <summary>
		/// Failures set the error field, and a bad string returns an empty instance.
		/// </summary>
		public TVTCEAHead loadFromString(string s)
		{
			// error is set only on failure and is not cleared first, so a message from an earlier
			// call survives a later successful one. The returned instance's own error is always
			// empty.
			TVTCEAHead r = null;
			try
			{
				r = new TVTCEAHead();
				XmlSerializer deserializer = new XmlSerializer(this.GetType());
				System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(s));
				r = (TVTCEAHead)deserializer.Deserialize(ms);
			}
			catch (Exception e)
			{
				error = "in EcranCommandParams load: " + e.Message.ToString();
			}
			return r;
		}

		/// <summary>
		/// A missing path returns null, with error naming the path; a null path fails File.Exists
		/// too, leaving just " doesn't exist!!". A read failure also returns null. A file that
		/// reads but does not deserialize returns an empty instance with error set.
		/// </summary>
		public TVTCEAHead load(string path)
		{
			error = "";
			TVTCEAHead r = null;
			try
			{
				if (File.Exists(path) == false)
				{
					error = path + " doesn't exist!!";
				}
				else
				{
					System.IO.StreamReader sr = new System.IO.StreamReader(path);
					String info = sr.ReadToEnd();
					sr.Close();
					sr.Dispose();

					r = new TVTCEAHead();
					XmlSerializer deserializer = new XmlSerializer(this.GetType());
					System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(info));
					r = (TVTCEAHead)deserializer.Deserialize(ms);
				}
			}
			catch (Exception e)
			{
				error = "in EcranCommandParams load: " + e.Message.ToString();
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
				// This assigns a local string, so the error field is untouched and the message
				// goes nowhere. SerializeObject catches its own exceptions anyway, so save
				// failures appear only on the console.
				string error = "error in EcranCommandParams write: " + e.Message.ToString();
			}
		}
	}



	/// <summary>
	/// Same structure and behaviour as TVTCEAHead, differing only in the item type. A change to one
	/// class's load or save path is not picked up by the other.
	/// </summary>
	public class TVTCEAHeadF
	{
		[XmlIgnore]
		public string error = "";

		public List<TVTCEAItemF> items = new List<TVTCEAItemF>();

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

		public string saveMyXMLToString()
		{
			string XmlizedString = "";
			try
			{
				MemoryStream memoryStream = new MemoryStream();
				XmlSerializer xs = new XmlSerializer(this.GetType());
				XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
				xmlTextWriter.Formatting = Formatting.Indented;
				xs.Serialize(xmlTextWriter, this);
				memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
				XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
			}
			catch (Exception e)
			{
				Console.WriteLine("error:" + e.Message.ToString());
			}
			return XmlizedString;
		}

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
			catch (Exception e)
			{
				Console.WriteLine("error:" + e.Message.ToString());
				return;
			}

			try
			{
				System.IO.StreamWriter file = File.CreateText(filename);
				file.Write(XmlizedString);
				file.Close();
				file.Dispose();
			}
			catch ( Exception e)
			{
				Console.WriteLine("error:" + e.Message.ToString());
			}
		}

		/// <summary>
		/// Failures set error and return an empty instance.
		/// </summary>
		public TVTCEAHeadF loadFromString(string s)
		{
			TVTCEAHeadF r = null;
			try
			{
				r = new TVTCEAHeadF();
				XmlSerializer deserializer = new XmlSerializer(this.GetType());
				System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(s));
				r = (TVTCEAHeadF)deserializer.Deserialize(ms);
			}
			catch (Exception e)
			{
				error = "in EcranCommandParams load: " + e.Message.ToString();
			}
			return r;
		}

		public TVTCEAHeadF load(string path)
		{
			// Cleared at the start, so after load the field reflects only this call.
			error = "";
			TVTCEAHeadF r = null;
			try
			{
				if (File.Exists(path) == false)
				{
					error = path + " doesn't exist!!";
				}
				else
				{
					System.IO.StreamReader sr = new System.IO.StreamReader(path);
					String info = sr.ReadToEnd();
					sr.Close();
					sr.Dispose();

					r = new TVTCEAHeadF();
					XmlSerializer deserializer = new XmlSerializer(this.GetType());
					System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(info));
					r = (TVTCEAHeadF)deserializer.Deserialize(ms);
				}
			}
			catch (Exception e)
			{
				error = "in EcranCommandParams load: " + e.Message.ToString();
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
				// As in TVTCEAHead.write, the message lands in a local and the error field keeps
				// its value.
				string error = "error in EcranCommandParams write: " + e.Message.ToString();
			}
		}
	}

	/// <summary>
	/// Public read-write properties, so XmlSerializer writes each one as a child element named
	/// after it. The two strings default to null, and null strings are left out of the output, so
	/// they stay null after a round trip rather than becoming empty.
	/// </summary>
	public class TVTCEAItemF
	{
		public int pageId { get; set; }
		public int height { get; set; }
		public int fullHeight { get; set; }

		public string name { get; set; }
		public string color { get; set; }
	}
}
