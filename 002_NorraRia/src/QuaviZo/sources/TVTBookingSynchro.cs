/*
 * Stores elements that each pair two booking and room IDs, plus a list of error records, as XML
 * files. TVTBookingSynchro and TVTBookingSynchroErrors each read themselves through load or
 * loadFromString, which turn the text into UTF-8 bytes and hand them to an XmlSerializer for the
 * class's own type. They save through write, which serializes into memory and then copies the text
 * to the file. Fields marked XmlIgnore are working state that is neither saved nor restored.
 * Exceptions caught in the load and write paths are printed to the console, not rethrown.
 */
#nullable disable
#pragma warning disable CS8600, CS8602, CS8603, CS8618, CS0168
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.Reflection;

namespace QuaviZo.sources
{
	[Obfuscation (Exclude=true)]
	public class TVTBookingSynchro
	{
		public string mailForReport = "";
		/// <summary>
		/// Saved as a BElts element with one child per entry; an empty list is written as an empty
		/// element and reads back as an empty list.
		/// </summary>
		public List<TVTBookingSynchroElt> BElts = new List<TVTBookingSynchroElt>();

		/// <summary>
		/// XmlIgnore fields come back at their initializer values after load: modifs is false and
		/// tse is null, whatever they held when the file was written.
		/// </summary>
		[XmlIgnore]
		public bool modifs = false;

		[XmlIgnore]
		public TVTBookingSynchroErrors tse;

		/// <summary>
		/// A UTF8Encoding built with no arguments replaces invalid byte sequences instead of
		/// throwing, so bad bytes turn into replacement characters rather than an exception.
		/// </summary>
		public static string UTF8ByteArrayToString(byte[] characters)
		{		
			UTF8Encoding encoding = new UTF8Encoding();
			string constructedString = encoding.GetString(characters);
			return constructedString;
		}

		public static byte[] StringToUTF8ByteArray(String pXmlString)
		{
			UTF8Encoding encoding = new UTF8Encoding();
			byte[] byteArray = encoding.GetBytes(pXmlString);
			return byteArray;
		}

		/// <summary>
		/// Serializes into a MemoryStream first and opens the file only once the text exists, and
		/// File.CreateText truncates any existing file. One try covers both steps, so an exception
		/// from either is printed and swallowed and the caller gets no signal.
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
				// ToArray copies the whole buffer whatever the stream position is, so the position
				// the writer leaves behind does not matter.
				XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
				System.IO.StreamWriter file = File.CreateText(filename);
				file.Write(XmlizedString);
				file.Close();
				file.Dispose();
			}
			catch ( Exception e )
			{
				Console.WriteLine("error:" + e.Message.ToString());
			}
		}

		/// <summary>
		/// An unreadable file gives null, because the reader throws before r is assigned. A file
		/// that reads but fails to deserialize gives the empty TVTBookingSynchro created just
		/// before deserializing, with no elements.
		/// </summary>
		public TVTBookingSynchro load(string fname)
		{
			TVTBookingSynchro r = null;
			try
			{
				System.IO.StreamReader sr = new System.IO.StreamReader(fname);
				String info = sr.ReadToEnd();
				sr.Close();
				sr.Dispose();

				r = new TVTBookingSynchro();
				XmlSerializer deserializer = new XmlSerializer(this.GetType());
				System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(info));
				r = (TVTBookingSynchro)deserializer.Deserialize(ms);
			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e.Message.ToString());
			}
			return r;
		}

		/// <summary>
		/// r is assigned before any step that can throw, including GetBytes on a null s. Any
		/// failure therefore returns an empty instance rather than null.
		/// </summary>
		public TVTBookingSynchro loadFromString(string s)
		{
			TVTBookingSynchro r = null;
			try
			{
				r = new TVTBookingSynchro();
				XmlSerializer deserializer = new XmlSerializer(this.GetType());
				System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(s));
				r = (TVTBookingSynchro)deserializer.Deserialize(ms);
			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e.Message.ToString());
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
			}
		}

	}

	/// <summary>
	/// The saved part of each element is the ID, the two booking and room pairs, special, name and
	/// the TVTRoomEvent list. Everything marked XmlIgnore below resets after a load.
	/// </summary>
	[Obfuscation (Exclude=true)]
	public class TVTBookingSynchroElt
	{
		public int id = 0;
		public int bookingID1 = 0;
		public int roomID1 = 0;
		public int bookingID2 = 0;
		public int roomID2 = 0;
		public int special = 0;
		public string name = "";
		public List<TVTRoomEvent> TVTRoomEvents = new List<TVTRoomEvent>();

		/// <summary>
		/// The two counts start at 0 and the Belt, Bat and Room values at -1, both on a new element
		/// and on a loaded one, because XmlIgnore keeps them out of the file.
		/// </summary>
		[XmlIgnore]
		public int count1 = 0;
		[XmlIgnore]
		public int count2 = 0;
		[XmlIgnore]
		public int Belt1 = -1;
		[XmlIgnore]
		public int Bat1 = -1;
		[XmlIgnore]
		public int Room1 = -1;
		[XmlIgnore]
		public int Belt2 = -1;
		[XmlIgnore]
		public int Bat2 = -1;
		[XmlIgnore]
		public int Room2 = -1;
		[XmlIgnore]
		public bool loaded = false;
		[XmlIgnore]
		public string messageForMail = "";
	}

	/// <summary>
	/// The root element name is fixed here instead of being taken from the class name.
	/// </summary>
	[XmlRoot("TVTBookingSynchroErrors")]
	[Obfuscation (Exclude=true)]
	public class TVTBookingSynchroErrors
	{
		public List<TVTBookingSynchroErrorsElt> BElts = new List<TVTBookingSynchroErrorsElt>();
		/// <summary>
		/// A file without this element leaves lastSent at its initializer value, because the
		/// serializer starts from a newly constructed object and only overwrites what it finds.
		/// </summary>
		public DateTime lastSent = new DateTime(1900, 1, 1, 0, 0, 0);

		/// <summary>
		/// Both flags are XmlIgnore, so they are false after every load.
		/// </summary>
		[XmlIgnore]
		public bool modifs = false;
		[XmlIgnore]
		public bool canSendMail = false;

		public static string UTF8ByteArrayToString(byte[] characters)
		{
			UTF8Encoding encoding = new UTF8Encoding();
			string constructedString = encoding.GetString(characters);
			return constructedString;
		}

		public static byte[] StringToUTF8ByteArray(String pXmlString)
		{
			UTF8Encoding encoding = new UTF8Encoding();
			byte[] byteArray = encoding.GetBytes(pXmlString);
			return byteArray;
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
			catch (Exception e)
			{
				Console.WriteLine("error:" + e.Message.ToString());
			}
		}

		public TVTBookingSynchroErrors load(string fname)
		{
			TVTBookingSynchroErrors r = null;
			try
			{
				System.IO.StreamReader sr = new System.IO.StreamReader(fname);
				String info = sr.ReadToEnd();
				sr.Close();
				sr.Dispose();

				r = new TVTBookingSynchroErrors();
				XmlSerializer deserializer = new XmlSerializer(this.GetType());
				System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(info));
				r = (TVTBookingSynchroErrors)deserializer.Deserialize(ms);
			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e.Message.ToString());
			}
			return r;
		}

		public TVTBookingSynchroErrors loadFromString(string s)
		{
			TVTBookingSynchroErrors r = null;
			try
			{
				r = new TVTBookingSynchroErrors();
				XmlSerializer deserializer = new XmlSerializer(this.GetType());
				System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(s));
				r = (TVTBookingSynchroErrors)deserializer.Deserialize(ms);
			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e.Message.ToString());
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
			}
		}

		/// <summary>
		/// Linear search that returns true at the first element whose compare matches t. It returns
		/// false for a null or empty list, or when nothing matches.
		/// </summary>
		public bool compare(TVTBookingSynchroErrorsElt t)
		{
			if (BElts != null)
				if (BElts.Count > 0)
				{
					for (int k = 0; k < BElts.Count; k++)
					{
						bool r = BElts[k].compare(t);
						if (r)
							return true;
					}
				}
			return false;
		}
	}

	[Obfuscation (Exclude=true)]
	public class TVTBookingSynchroErrorsElt : IComparable
	{
		public int id = 0;
		public int type;
		public int bookingID1;
		public int roomID1;
		public int bookingID2;
		public int roomID2;
		public string roomName1 = "";
		public string roomName2 = "";
		public string mail1 = "";
		public string mail2 = "";
		public string title1 = "";
		public string title2 = "";
		public DateTime startDate1 = new DateTime(1900, 1, 1);
		public DateTime startDate2 = new DateTime(1900, 1, 1);
		public DateTime endDate1 = new DateTime(1900, 1, 1);
		public DateTime endDate2 = new DateTime(1900, 1, 1);
		public DateTime lastSent = new DateTime(1900, 1, 1);

		/// <summary>
		/// Not saved, so a loaded element always has newItem false. messageForMail, by contrast, is
		/// saved here, unlike the field of the same name in TVTBookingSynchroElt.
		/// </summary>
		[XmlIgnore]
		public bool newItem = false;

		public string messageForMail = "";

		/// <summary>
		/// Compares the ID, both booking and room IDs, both mails, both titles and the four start
		/// and end dates. type, the room names, lastSent and messageForMail are not compared, so
		/// two entries that differ only in those count as equal. A null t throws
		/// NullReferenceException at the first check.
		/// </summary>
		public bool compare(TVTBookingSynchroErrorsElt t)
		{
			if (id != t.id)
				return false;
			if (bookingID1 != t.bookingID1)
				return false;
			if (bookingID2 != t.bookingID2)
				return false;
			if (roomID1 != t.roomID1)
				return false;
			if (roomID2 != t.roomID2)
				return false;

			if (mail1 != t.mail1)
				return false;
			if (mail2 != t.mail2)
				return false;
			if (title1 != t.title1)
				return false;
			if (title2 != t.title2)
				return false;
			if (startDate1 != t.startDate1)
				return false;
			if (startDate2 != t.startDate2)
				return false;
			if (endDate1 != t.endDate1)
				return false;
			if (endDate2 != t.endDate2)
				return false;

			return true;
		}

		/// <summary>
		/// Orders by startDate1, then by roomName1 using culture-sensitive string.Compare, which
		/// puts null before any string. Example: with equal start dates and names "B12" and "A3",
		/// the result is positive, so the A3 entry sorts first. A non-null obj of another type
		/// throws InvalidCastException, and a null obj throws NullReferenceException.
		/// </summary>
		int IComparable.CompareTo(object obj)
		{
			TVTBookingSynchroErrorsElt t = (TVTBookingSynchroErrorsElt)obj;
			int r = 0;
			r = DateTime.Compare(startDate1, t.startDate1);
			if (r != 0)
				return r;

			r = string.Compare(roomName1, t.roomName1);
			return r;
		}

	}


}
