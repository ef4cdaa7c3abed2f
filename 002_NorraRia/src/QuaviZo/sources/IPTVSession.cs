/*
 * Holds an IPTV configuration read from XML. TVTIPTVConfig carries two welcome-message strings and
 * lists of channels, radios, languages and DRM entries, built from TVTIPTVChannel, TVTIPTVLanguage
 * and TVTIPTVDRM objects whose public fields XmlSerializer maps to elements. loadFromString parses
 * an XML string into a new TVTIPTVConfig and returns it, leaving the instance it is called on
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Text;

namespace QuaviZo.sources
{
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class TVTIPTVLanguage
	{
		public string name = "";
		public string ext;

		public TVTIPTVLanguage()
		{

		}

	}

	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class TVTIPTVDRM
	{
		public int compteur;
		public string name = "";
		public string type = "";
		public string url = "";


		public TVTIPTVDRM()
		{

		}

	}


	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class TVTIPTVChannel
	{
		public int number;
		public int drmId;
		public string name = "";
		public string uri = "";
		public string logo = "";
		public string drmType = "";
		public string drmUrl = "";

		public TVTIPTVChannel()
		{

		}
	}

	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class TVTIPTVConfig
	{
		public string debutMessageBienvenue = "";
		public string finMessageBienvenue = "";
		/// <summary>
		/// Channels and Radios use the same TVTIPTVChannel type; only the list an entry sits in
		/// tells them apart.
		/// </summary>
		public List<TVTIPTVChannel> Channels = new List<TVTIPTVChannel>();
		public List<TVTIPTVChannel> Radios = new List<TVTIPTVChannel>();
		public List<TVTIPTVLanguage> Languages = new List<TVTIPTVLanguage>();
		public List<TVTIPTVDRM> DRMs = new List<TVTIPTVDRM>();

		public byte[] StringToUTF8ByteArray(String pXmlString)
		{
			UTF8Encoding encoding = new UTF8Encoding();
			Byte[] byteArray = encoding.GetBytes(pXmlString);
			return byteArray;
		}

		public TVTIPTVConfig loadFromString(String s)
		{
			// result stays null if any step below throws, so callers get null rather than an
			// exception on bad or null input.
			TVTIPTVConfig result = null;
			try
			{
				// Déserialise le XML contenu dans la chaine
				XmlSerializer deserializer = new XmlSerializer(typeof(TVTIPTVConfig));
				// The string becomes UTF-8 bytes so the serializer can read it as a stream; a null
				// s makes GetBytes throw inside the try, giving a null result.
				MemoryStream oStream = new MemoryStream(StringToUTF8ByteArray(s));
				result = (TVTIPTVConfig)deserializer.Deserialize(oStream);

			}
			catch (Exception e)
			{
				String erreur = "TVTIPTVConfig: fail to load From string error:" + e.Message;
			}
			return result;
		}


		}
}
