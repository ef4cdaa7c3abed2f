/*
 * Gathers weather values for up to ten towns into a single flat record and stores it as indented
 * UTF-8 XML. Build reads myMeteo.towns and replaces items with one TownForMapItem whose numbered
 * fields 1 to 10 hold towns 0 to 9. write hands the object to SerializeObject, and load reads a
 * file back into a new instance without changing the one it is called on. Failures in saving and
 * loading are printed to the console and not thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Linq;

namespace QuaviZo.sources
{
	[XmlRoot("TownForMap")]
	[System.Reflection.Obfuscation(Exclude = true)]
	public class TownForMap
	{
		
		/// <summary>
		/// Serialized as a TownForMapItems element with one TownForMapItem child per entry; Build
		/// leaves at most one entry.
		/// </summary>
		[XmlArray("TownForMapItems")]
		[XmlArrayItem("TownForMapItem")]
		public List<TownForMapItem> items=new List<TownForMapItem>();



	public TownForMap()
		{

		}

		/// <summary>
		/// Decodes UTF-8 bytes; SerializeObject uses it to turn the serializer's in-memory output
		/// into the text written to the file.
		/// </summary>
		public static string UTF8ByteArrayToString(byte[] characters)
		{

			UTF8Encoding encoding = new UTF8Encoding();
			string constructedString = encoding.GetString(characters);
			return (constructedString);
		}

		public static byte[] StringToUTF8ByteArray(string pXmlString)
		{
			UTF8Encoding encoding = new UTF8Encoding();
			byte[] byteArray = encoding.GetBytes(pXmlString);
			return byteArray;
		}

		/// <summary>
		/// Serializes any object through XmlSerializer into memory first, then writes the decoded
		/// text with File.CreateText, which replaces an existing file. Errors, including a null
		/// pObject or a path that cannot be written, end in a console message and never reach the
		/// caller.
		/// </summary>
		public static void SerializeObject(object pObject, string filename)
		{
			try
			{
				string XmlOut = null;
				MemoryStream memoryStream = new MemoryStream();
				XmlSerializer xs = new XmlSerializer(pObject.GetType());
				XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
				xmlTextWriter.Formatting = Formatting.Indented;
				xs.Serialize(xmlTextWriter, pObject);
				// BaseStream is the same memory stream given to the writer, and ToArray returns
				// every byte written whatever the stream position is.
				memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
				XmlOut = TownForMap.UTF8ByteArrayToString(memoryStream.ToArray());
				System.IO.StreamWriter file = File.CreateText(filename);
				file.Write(XmlOut);
				file.Close();
				file.Dispose();
			}
			catch (System.Exception E)
			{
				Console.WriteLine("error:" + E.Message.ToString());
			}
		}

		/// <summary>
		/// Returns a new TownForMap read from fname. If the file cannot be opened or read, the
		/// result is null. If reading works but deserializing fails, the result is the empty
		/// instance created just before, so callers may see either null or an empty items list.
		/// </summary>
		public TownForMap load(string fname)
		{
			TownForMap p = null;
		try
		{
			System.IO.StreamReader file = new System.IO.StreamReader(fname);
			string text = file.ReadToEnd();
			file.Close();
			file.Dispose();
			p = new TownForMap();
			XmlSerializer x1 = new XmlSerializer(this.GetType());
			// The text is re-encoded to UTF-8 bytes to give the serializer a stream to read from.
			MemoryStream str = new MemoryStream(TownForMap.StringToUTF8ByteArray(text));
			p = (TownForMap)x1.Deserialize(str);
			 }
		catch(Exception e)
			{
				Console.WriteLine("error: " + e.Message.ToString());
			}
			return p;
		}
		public void write(string fname)
		{
			try
			{
				TownForMap.SerializeObject(this, fname);
			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e.Message.ToString());
			}
		}

		/// <summary>
		/// Replaces items with one item built from the first ten towns, where town k fills the
		/// fields numbered k+1 and towns past the tenth are ignored. With a null or empty town
		/// list, items ends empty. Example: three towns fill fields 1 to 3, while fields 4 to 10
		/// keep the item's defaults.
		/// </summary>
		public void Build(TVTMeteoClass myMeteo)

		{
			items = new List<TownForMapItem>();
			if(myMeteo != null && myMeteo.towns!=null && myMeteo.towns.Count>0)
			{
				TownForMapItem i = new TownForMapItem();
				if (myMeteo.towns.Count > 0)
				{
					i.nameV1 = myMeteo.towns[0].name;
					i.curTempV1 = myMeteo.towns[0].temp;
					i.curImgV1 = myMeteo.towns[0].img;
					i.tempMaxV1 = myMeteo.towns[0].tempMaxJ;
					i.tempMinV1 = myMeteo.towns[0].tempMinJ;
					i.FeelsLikeC1 = myMeteo.towns[0].FeelsLikeC;
					i.hourly1 = myMeteo.towns[0].hourly;
					// The town's hourlyJ1 goes to hourlyJn and its hourlyJ2 to hourlyJJn; the same
					// pattern repeats for every slot.
					i.hourlyJ1 = myMeteo.towns[0].hourlyJ1;
					i.hourlyJJ1 = myMeteo.towns[0].hourlyJ2;
					i.imgV1 = myMeteo.towns[0].imgJ;

				}
				if (myMeteo.towns.Count > 1)
				{
					i.nameV2 = myMeteo.towns[1].name;
					i.curTempV2 = myMeteo.towns[1].temp;
					i.curImgV2 = myMeteo.towns[1].img;
					i.tempMaxV2 = myMeteo.towns[1].tempMaxJ;
					i.tempMinV2 = myMeteo.towns[1].tempMinJ;
					i.FeelsLikeC2 = myMeteo.towns[1].FeelsLikeC;
					i.hourly2 = myMeteo.towns[1].hourly;
					i.hourlyJ2 = myMeteo.towns[1].hourlyJ1;
					i.hourlyJJ2 = myMeteo.towns[1].hourlyJ2;
					i.imgV2 = myMeteo.towns[1].imgJ;
				}
				if (myMeteo.towns.Count > 2)
				{
					i.nameV3 = myMeteo.towns[2].name;
					i.curTempV3 = myMeteo.towns[2].temp;
					i.curImgV3 = myMeteo.towns[2].img;
					i.tempMaxV3 = myMeteo.towns[2].tempMaxJ;
					i.tempMinV3 = myMeteo.towns[2].tempMinJ;
					i.FeelsLikeC3 = myMeteo.towns[2].FeelsLikeC;
					i.hourly3 = myMeteo.towns[2].hourly;
					i.hourlyJ3 = myMeteo.towns[2].hourlyJ1;
					i.hourlyJJ3 = myMeteo.towns[2].hourlyJ2;
					i.imgV3 = myMeteo.towns[2].imgJ;
				}
				if (myMeteo.towns.Count > 3)
				{
					i.nameV4 = myMeteo.towns[3].name;
					i.curTempV4 = myMeteo.towns[3].temp;
					i.curImgV4 = myMeteo.towns[3].img;
					i.tempMaxV4 = myMeteo.towns[3].tempMaxJ;
					i.tempMinV4 = myMeteo.towns[3].tempMinJ;
					i.FeelsLikeC4 = myMeteo.towns[3].FeelsLikeC;
					i.hourly4 = myMeteo.towns[3].hourly;
					i.hourlyJ4 = myMeteo.towns[3].hourlyJ1;
					i.hourlyJJ4 = myMeteo.towns[3].hourlyJ2;
					i.imgV4 = myMeteo.towns[3].imgJ;

				}
				if (myMeteo.towns.Count > 4)
				{
					i.nameV5 = myMeteo.towns[4].name;
					i.curTempV5 = myMeteo.towns[4].temp;
					i.curImgV5 = myMeteo.towns[4].img;
					i.tempMaxV5 = myMeteo.towns[4].tempMaxJ;
					i.tempMinV5 = myMeteo.towns[4].tempMinJ;
					i.FeelsLikeC5 = myMeteo.towns[4].FeelsLikeC;
					i.hourly5 = myMeteo.towns[4].hourly;
					i.hourlyJ5 = myMeteo.towns[4].hourlyJ1;
					i.hourlyJJ5 = myMeteo.towns[4].hourlyJ2;
					i.imgV5 = myMeteo.towns[4].imgJ;
				}
				if (myMeteo.towns.Count > 5)
				{
					i.nameV6 = myMeteo.towns[5].name;
					i.curTempV6 = myMeteo.towns[5].temp;
					i.curImgV6 = myMeteo.towns[5].img;
					i.tempMaxV6 = myMeteo.towns[5].tempMaxJ;
					i.tempMinV6 = myMeteo.towns[5].tempMinJ;
					i.FeelsLikeC6 = myMeteo.towns[5].FeelsLikeC;
					i.hourly6 = myMeteo.towns[5].hourly;
					i.hourlyJ6 = myMeteo.towns[5].hourlyJ1;
					i.hourlyJJ6 = myMeteo.towns[5].hourlyJ2;
					i.imgV6 = myMeteo.towns[5].imgJ;

				}
				if (myMeteo.towns.Count > 6)
				{
					i.nameV7 = myMeteo.towns[6].name;
					i.curTempV7 = myMeteo.towns[6].temp;
					i.curImgV7 = myMeteo.towns[6].img;
					i.tempMaxV7 = myMeteo.towns[6].tempMaxJ;
					i.tempMinV7 = myMeteo.towns[6].tempMinJ;
					i.FeelsLikeC7 = myMeteo.towns[6].FeelsLikeC;
					i.hourly7 = myMeteo.towns[6].hourly;
					i.hourlyJ7 = myMeteo.towns[6].hourlyJ1;
					i.hourlyJJ7 = myMeteo.towns[6].hourlyJ2;
					i.imgV7 = myMeteo.towns[6].imgJ;
				}
				if (myMeteo.towns.Count > 7)
				{
					i.nameV8 = myMeteo.towns[7].name;
					i.curTempV8 = myMeteo.towns[7].temp;
					i.curImgV8 = myMeteo.towns[7].img;
					i.tempMaxV8 = myMeteo.towns[7].tempMaxJ;
					i.tempMinV8 = myMeteo.towns[7].tempMinJ;
					i.FeelsLikeC8 = myMeteo.towns[7].FeelsLikeC;
					i.hourly8 = myMeteo.towns[7].hourly;
					i.hourlyJ8 = myMeteo.towns[7].hourlyJ1;
					i.hourlyJJ8 = myMeteo.towns[7].hourlyJ2;
					i.imgV8 = myMeteo.towns[7].imgJ;

				}
				if (myMeteo.towns.Count > 8)
				{
					i.nameV9 = myMeteo.towns[8].name;
					i.curTempV9 = myMeteo.towns[8].temp;
					i.curImgV9 = myMeteo.towns[8].img;
					i.tempMaxV9 = myMeteo.towns[8].tempMaxJ;
					i.tempMinV9 = myMeteo.towns[8].tempMinJ;
					i.FeelsLikeC9 = myMeteo.towns[8].FeelsLikeC;
					i.hourly9 = myMeteo.towns[8].hourly;
					i.hourlyJ9 = myMeteo.towns[8].hourlyJ1;
					i.hourlyJJ9 = myMeteo.towns[8].hourlyJ2;
					i.imgV9 = myMeteo.towns[8].imgJ;

				}
				if (myMeteo.towns.Count > 9)
				{
					i.nameV10 = myMeteo.towns[9].name;
					i.curTempV10 = myMeteo.towns[9].temp;
					i.curImgV10 = myMeteo.towns[9].img;
					i.tempMaxV10 = myMeteo.towns[9].tempMaxJ;
					i.tempMinV10 = myMeteo.towns[9].tempMinJ;
					i.FeelsLikeC10 = myMeteo.towns[9].FeelsLikeC;
					i.hourly10 = myMeteo.towns[9].hourly;
					i.hourlyJ10 = myMeteo.towns[9].hourlyJ1;
					i.hourlyJJ10 = myMeteo.towns[9].hourlyJ2;
					i.imgV10 = myMeteo.towns[9].imgJ;

				}
				items.Add(i);
			}
		}
	}
}
