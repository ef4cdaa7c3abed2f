/*
 * Holds per-device records and device parameter sets, and moves them to and from XML. TVTComputer
 * keeps its player settings packed in the serialized field Param1. putArgument unpacks positions 1
 * to 31 into XML-ignored properties, and faitArgument packs them back, so edits to those
 * properties are kept only after faitArgument runs. TVTComputer sorts by PCName and
 * TVTComputerState by stateDate. TVTDeviceParameters offers a field-by-field difference test and a
 * copy. TVTDevicesParameters wraps a list of them with XmlSerializer save and load to strings and
 * files, and its save and load methods catch exceptions instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Device record whose public fields without XmlIgnore go through XmlSerializer. The XmlIgnore
    /// members hold runtime state or values that are unpacked from Param1.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class TVTComputer: basicParametersClass, IComparable
    {
        /// <summary>
        /// Sort key used by CompareTo; string.Compare orders it culture-sensitively, with null
        /// before any text.
        /// </summary>
        public string PCName = "";
        public string machineCode = "";
        public string MAC = ""; 

        /// <summary>
        /// Param1 is the packed argument string: putArgument reads from it and faitArgument
        /// rebuilds it, each through the inherited getArgument and addArgument at positions 1 to
        /// 31.
        /// </summary>
        public string Param1 = "";   // paramètres de l'agent client
        public string Param2 = "";
        public string Param3 = "";
        public string Param4 = "";
        public string Param5 = "";

        public DateTime lastModified = new DateTime(1900, 1, 1);
        public DateTime dateCommande = new DateTime(1900, 1, 1);
        public DateTime dateFinGarantie = new DateTime(1900, 1, 1);
        public String numeroSerie = "";
        public String numeroCommande = "";
        public String site = "";

        /// <summary>
        /// XmlIgnore members from here on are left out when this object is serialized, so they
        /// reset to their initializers on a round trip through XML.
        /// </summary>
        [XmlIgnore]
        public String since = "";
        [XmlIgnore]
        public DateTime sinceDate = new DateTime(1900, 1, 1);
        [XmlIgnore]
        public String currentElement = "";
        [XmlIgnore]
        public String _PCInfo = "";
        [XmlIgnore]
        public String _PCInfoWS = "";

        /// <summary>
        /// compteur, company_ID, type, Level and compteurLANVORIX have no XmlIgnore, so they are
        /// written and read by XmlSerializer.
        /// </summary>
        public int compteur;
        [XmlIgnore]
        public int state;
        public int company_ID;
        public int type;
        public int Level;
        public int compteurLANVORIX;
        [XmlIgnore]
        public TVToolsResponseComputersLANVORIX computer = null;
        [XmlIgnore]
        public bool stop=false;
        [XmlIgnore]
        public int currentElementSinceI=0;
        [XmlIgnore]
        public bool diffuseurEstOK=false;
        [XmlIgnore]
        public bool done = false;
        [XmlIgnore]
        public int nothing = 0;

        /// <summary>
        /// This property and every one down to licence is skipped by XmlSerializer and starts as
        /// null. Its value lasts in XML only when it is packed into Param1 at the position used in
        /// putArgument and faitArgument.
        /// </summary>
        [XmlIgnore]
        public string version
        {
            get;
            set;
        }

        [XmlIgnore]
        public string TVLauncher
        {
            get;
            set;
        }

        [XmlIgnore]
        public string TVService
        {
            get;
            set;
        }

        [XmlIgnore]
        public string Brand
        {
            get;
            set;
        }

        [XmlIgnore]
        public string Display
        {
            get;
            set;
        }

        [XmlIgnore]
        public string Hardware
        {
            get;
            set;
        }

        /// <summary>
        /// Stored in Param1 at position 11 as the text "true"; false is not written at all.
        /// </summary>
        [XmlIgnore]
        public bool rooted
        {
            get;
            set;
        }

        [XmlIgnore]
        public string androidVersion
        {
            get;
            set;
        }

        [XmlIgnore]
        public string screenResolution
        {
            get;
            set;
        }

        [XmlIgnore]
        public string audio
        {
            get;
            set;
        }

        [XmlIgnore]
        public string timezone
        {
            get;
            set;
        }

        [XmlIgnore]
        public string levelName
        {
            get;
            set;
        }

        [XmlIgnore]
        public string ScreenOrientation
        {
            get;
            set;
        }

        [XmlIgnore]
        public string CacheUpdateDelay
        {
            get;
            set;
        }

        [XmlIgnore]
        public string StreamExoplayer
        {
            get;
            set;
        }

        [XmlIgnore]
        public string DisableExoplayer
        {
            get;
            set;
        }

        [XmlIgnore]
        public string VideoRenderMode
        {
            get;
            set;
        }

        [XmlIgnore]
        public string DisableWebSocket
        {
            get;
            set;
        }

        [XmlIgnore]
        public string EnableWebSocketServer
        {
            get;
            set;
        }

        [XmlIgnore]
        public string WebSocketServer
        {
            get;
            set;
        }

        [XmlIgnore]
        public string UserVariable0
        {
            get;
            set;
        }

        [XmlIgnore]
        public string UserVariable1
        {
            get;
            set;
        }

        [XmlIgnore]
        public string UserVariable2
        {
            get;
            set;
        }

        [XmlIgnore]
        public string UserVariable3
        {
            get;
            set;
        }

        [XmlIgnore]
        public string UserVariable4
        {
            get;
            set;
        }

        [XmlIgnore]
        public string UserVariable5
        {
            get;
            set;
        }

        [XmlIgnore]
        public string UserVariable6
        {
            get;
            set;
        }

        [XmlIgnore]
        public string UserVariable7
        {
            get;
            set;
        }

        [XmlIgnore]
        public string UserVariable8
        {
            get;
            set;
        }

        [XmlIgnore]
        public string lanInfo
        {
            get;
            set;
        }

        [XmlIgnore]
        public string licence
        {
            get;
            set;
        }

        /// <summary>
        /// Sets every property to "" (rooted to false) first, so values left over from an earlier
        /// Param1 never survive a reload. It then fills each property from its fixed position in
        /// Param1. After this call no property is null, which faitArgument depends on.
        /// </summary>
        public void putArgument()
        {
            string s = "";
            version = "";
            TVLauncher = "";
            TVService = "";
            Brand = "";
            Display = "";
            Hardware = "";
            rooted = false;
            androidVersion = "";
            screenResolution = "";
            audio = "";
            timezone = "";

            levelName = "";
            ScreenOrientation = "";
            CacheUpdateDelay = "";
            StreamExoplayer = "";
            DisableExoplayer = "";
            VideoRenderMode = "";
            DisableWebSocket = "";
            EnableWebSocketServer = "";
            WebSocketServer = "";

            UserVariable0 = "";
            UserVariable1 = "";
            UserVariable2 = "";
            UserVariable3 = "";
            UserVariable4 = "";
            UserVariable5 = "";
            UserVariable6 = "";
            UserVariable7 = "";
            UserVariable8 = "";
            lanInfo = "";
            licence = "";

            // A null or empty Param1 leaves every property at its cleared value, e.g. Param1 = ""
            // gives version = "" and rooted = false.
            if (Param1 != null && Param1 != "")
            {
                version = getArgument(Param1, 1);
                Brand = getArgument(Param1, 2);
                Display = getArgument(Param1, 3);
                Hardware = getArgument(Param1, 4);
                androidVersion = getArgument(Param1, 5);
                screenResolution = getArgument(Param1, 6);
                audio = getArgument(Param1, 7);
                timezone = getArgument(Param1, 8);
                TVLauncher = getArgument(Param1, 9);
                TVService = getArgument(Param1, 10);
                // s is only a holder for position 11, which is turned into the rooted flag below.
                s = getArgument(Param1, 11);
                // The match is exact and case-sensitive: "true" sets rooted, while "True" or "1"
                // leave it false.
                if (s == "true") rooted = true;
                levelName = getArgument(Param1, 12);
                ScreenOrientation = getArgument(Param1, 13);
                CacheUpdateDelay = getArgument(Param1, 14);
                StreamExoplayer = getArgument(Param1, 15);
                DisableExoplayer = getArgument(Param1, 16);
                VideoRenderMode = getArgument(Param1, 17);
                DisableWebSocket = getArgument(Param1, 18);
                EnableWebSocketServer = getArgument(Param1, 19);
                WebSocketServer = getArgument(Param1, 20);

                UserVariable0 = getArgument(Param1, 21);
                UserVariable1 = getArgument(Param1, 22);
                UserVariable2 = getArgument(Param1, 23);
                UserVariable3 = getArgument(Param1, 24);
                UserVariable4 = getArgument(Param1, 25);
                UserVariable5 = getArgument(Param1, 26);
                UserVariable6 = getArgument(Param1, 27);
                UserVariable7 = getArgument(Param1, 28);
                UserVariable8 = getArgument(Param1, 29);
                lanInfo = getArgument(Param1, 30);
                licence = getArgument(Param1, 31);
            }
        }

        /// <summary>
        /// Rebuilds Param1 from scratch, using the same position numbers that putArgument reads.
        /// Properties start as null and null != "" is true, so on an object where putArgument has
        /// not run, each null property reaches addArgument; run putArgument first.
        /// </summary>
        public void faitArgument()
        {
            Param1 = "";
            // Empty properties are left out, so Param1 holds only the positions that carry a
            // value. For example, with only Brand = "X" set, just position 2 is added.
            if (version != "") Param1 = addArgument(Param1, 1, version);
            if (Brand != "") Param1 = addArgument(Param1, 2, Brand);
            if (Display != "") Param1 = addArgument(Param1, 3, Display);
            if (Hardware != "") Param1 = addArgument(Param1, 4, Hardware);
            if (androidVersion != "") Param1 = addArgument(Param1, 5, androidVersion);
            if (screenResolution != "") Param1 = addArgument(Param1, 6, screenResolution);
            if (audio != "") Param1 = addArgument(Param1, 7, audio);
            if (timezone != "") Param1 = addArgument(Param1, 8, timezone);
            if (TVLauncher != "") Param1 = addArgument(Param1, 9, TVLauncher);
            if (TVService != "") Param1 = addArgument(Param1, 10, TVService);
            // Only a true rooted adds position 11; this mirrors the exact "true" test in
            // putArgument.
            if (rooted) Param1 = addArgument(Param1, 11, "true");
            if (levelName != "") Param1 = addArgument(Param1, 12, levelName);
            if (ScreenOrientation != "") Param1 = addArgument(Param1, 13, ScreenOrientation);
            if (CacheUpdateDelay != "") Param1 = addArgument(Param1, 14, CacheUpdateDelay);
            if (StreamExoplayer != "") Param1 = addArgument(Param1, 15, StreamExoplayer);
            if (DisableExoplayer != "") Param1 = addArgument(Param1, 16, DisableExoplayer);
            if (VideoRenderMode != "") Param1 = addArgument(Param1, 17, VideoRenderMode);
            if (DisableWebSocket != "") Param1 = addArgument(Param1, 18, DisableWebSocket);
            if (EnableWebSocketServer != "") Param1 = addArgument(Param1, 19, EnableWebSocketServer);
            if (WebSocketServer != "") Param1 = addArgument(Param1, 20, WebSocketServer);
            if (UserVariable0 != "") Param1 = addArgument(Param1, 21, UserVariable0);
            if (UserVariable1 != "") Param1 = addArgument(Param1, 22, UserVariable1);
            if (UserVariable2 != "") Param1 = addArgument(Param1, 23, UserVariable2);
            if (UserVariable3 != "") Param1 = addArgument(Param1, 24, UserVariable3);
            if (UserVariable4 != "") Param1 = addArgument(Param1, 25, UserVariable4);
            if (UserVariable5 != "") Param1 = addArgument(Param1, 26, UserVariable5);
            if (UserVariable6 != "") Param1 = addArgument(Param1, 27, UserVariable6);
            if (UserVariable7 != "") Param1 = addArgument(Param1, 28, UserVariable7);
            if (UserVariable8 != "") Param1 = addArgument(Param1, 29, UserVariable8);
            if (lanInfo != "") Param1 = addArgument(Param1, 30, lanInfo);
            if (licence != "") Param1 = addArgument(Param1, 31, licence);
        }

        /// <summary>
        /// Orders computers by PCName, so List.Sort or Array.Sort on TVTComputer items gives an
        /// alphabetical list. obj must be a TVTComputer; any other type fails the cast with
        /// InvalidCastException.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            TVTComputer c = (TVTComputer)obj;
            return string.Compare(this.PCName, c.PCName);
        }
    }

    [Obfuscation(Exclude = true)]
    public class TVTComputerProblem
    {
        public int compteur;
        public int compteurLANVORIX;
        public int state;
        public int type;
        public DateTime dt = new DateTime(1900, 1, 1);
        public string mails = "";
        public DateTime stateDate = new DateTime(1900, 1, 1);
        public string infos = "";
        public string Param1 = "";
        public string Param2 = "";
    }

    /// <summary>
    /// Timestamped state entry that sorts by its stateDate.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class TVTComputerState: IComparable
    {
        public int compteur;
        public int compteurC;
        public int compteurLANVORIX;
        public DateTime stateDate = new DateTime(1900, 1, 1);
        public int state;


        /// <summary>
        /// Ascending by stateDate, so after Sort the oldest entry comes first. For example, entries
        /// dated in March and January end up January, then March. The cast needs obj to be a
        /// TVTComputerState.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            TVTComputerState c = (TVTComputerState)obj;
            return System.DateTime.Compare(this.stateDate, c.stateDate);
        }
    }
    /// <summary>
    /// One device's parameter set: ten string slots var0 to var9 with matching int setVar0 to
    /// setVar9, the level, a schedule string and switch, plus optional per-platform blocks that may
    /// each be null.
    /// </summary>
    public class TVTDeviceParameters
    {
        public bool setParam;
        public string var0 = "";
        public string var1 = "";
        public string var2 = "";
        public string var3 = "";
        public string var4 = "";
        public string var5 = "";
        public string var6 = "";
        public string var7 = "";
        public string var8 = "";
        public string var9 = "";
        public int levelID;
        public string fullName;

        public int setVar0;
        public int setVar1;
        public int setVar2;
        public TVTDeviceParametersForAndroid androidParams;
        public TVTDeviceParametersForWindows windowsParams;
        public int setVar3;
        public int setVar4;
        public int setVar5;
        public int setVar6;
        public int setVar7;
        public int setVar8;
        public int setVar9;
        public string offDays = "";
        public bool generalSwitchOff;

        /// <summary>
        /// Despite its name, this returns true as soon as any field differs from p, and false only
        /// when every checked field matches. Strings use ==, which is an ordinal value comparison,
        /// so "a" and "A" count as different. p must not be null.
        /// </summary>
        public bool compare(TVTDeviceParameters p)
		{
			if(p.setParam!=setParam) return true;
			if(p.var0!=var0) return true;
			if(p.var1!=var1) return true;
			if(p.var2!=var2) return true;
			if(p.var3!=var3) return true;
			if(p.var4!=var4) return true;
			if(p.var5!=var5) return true;
			if(p.var6!=var6) return true;
			if(p.var7!=var7) return true;
			if(p.var8!=var8) return true;
			if(p.var9!=var9) return true;
			if(p.setVar0!=setVar0) return true;
			if(p.setVar1!=setVar1) return true;
			if(p.setVar2!=setVar2) return true;
			if(p.setVar3!=setVar3) return true;
			if(p.setVar4!=setVar4) return true;
			if(p.setVar5!=setVar5) return true;
			if(p.setVar6!=setVar6) return true;
			if(p.setVar7!=setVar7) return true;
			if(p.setVar8!=setVar8) return true;
			if(p.setVar9!=setVar9) return true;
            if (p.generalSwitchOff != generalSwitchOff) return true;
            if (p.offDays!=offDays) return true;
            if (p.levelID!=levelID) return true;
            if (p.fullName!=fullName) return true;
            // These four checks catch blocks that are present on one side only. After them, each
            // block is either null on both sides or present on both.
            if (p.androidParams!=null && androidParams == null) return true;
            if (p.windowsParams!=null && windowsParams == null) return true;
            if (p.androidParams==null && androidParams != null) return true;
            if (p.windowsParams==null && windowsParams != null) return true;
            // Both Windows blocks exist here, so modePortrait, scrx and scry are compared value by
            // value.
            if (p.windowsParams!=null && windowsParams != null)
			{
				if(p.windowsParams.modePortrait != windowsParams.modePortrait) return true;
				if(p.windowsParams.scrx != windowsParams.scrx) return true;
				if(p.windowsParams.scry != windowsParams.scry) return true;
			}
			// For Android only screenOrientation is compared; it is the only field that
			// TVTDeviceParametersForAndroid has.
			if(p.androidParams!=null && androidParams != null && p.androidParams.screenOrientation!=androidParams.screenOrientation) return true;
			return false;
		}

        /// <summary>
        /// Returns a new object for which compare(original) is false. The platform blocks are
        /// rebuilt rather than shared, so changing _t.windowsParams.scrx later leaves the source
        /// unchanged.
        /// </summary>
        public TVTDeviceParameters copy()
		{
			TVTDeviceParameters _t = new TVTDeviceParameters();
			// setParam, var0 to var9, setVar0 to setVar9, offDays, generalSwitchOff, levelID,
			// fullName and the platform blocks are copied.
			_t.setParam = setParam;
			_t.var0 = var0;
			_t.var1 = var1;
			_t.var2 = var2;
			_t.var3 = var3;
			_t.var4 = var4;
			_t.var5 = var5;
			_t.var6 = var6;
			_t.var7 = var7;
			_t.var8 = var8;
			_t.var9 = var9;
			_t.setVar0 = setVar0;
			_t.setVar1 = setVar1;
			_t.setVar2 = setVar2;
			_t.setVar3 = setVar3;
			_t.setVar4 = setVar4;
			_t.setVar5 = setVar5;
			_t.setVar6 = setVar6;
			_t.setVar7 = setVar7;
			_t.setVar8 = setVar8;
			_t.setVar9 = setVar9;
			_t.offDays = offDays;
			_t.generalSwitchOff = generalSwitchOff;
            _t.levelID = levelID;
            _t.fullName = fullName;
			// A null block stays null in the copy, which keeps the null-ness checks in compare
			// giving the same result for both objects.
			if(androidParams != null)
			{
				_t.androidParams = new TVTDeviceParametersForAndroid();
				_t.androidParams.screenOrientation = androidParams.screenOrientation;
			}
			if(windowsParams != null)
			{
				_t.windowsParams = new TVTDeviceParametersForWindows();
				_t.windowsParams.modePortrait = windowsParams.modePortrait;
				_t.windowsParams.scrx = windowsParams.scrx;
				_t.windowsParams.scry = windowsParams.scry;
			}
			return _t;
		}
	}

    
	/// <summary>
	/// Android-only setting; compare and copy use its screenOrientation.
	/// </summary>
	public class TVTDeviceParametersForAndroid
	{
        public int screenOrientation;
	}

	/// <summary>
	/// Windows-only settings; compare and copy both handle modePortrait, scrx and scry.
	/// </summary>
	public class TVTDeviceParametersForWindows
	{
		public int modePortrait;
		public int scrx;
		public int scry;
	}

	/// <summary>
	/// List of device parameter sets with XML persistence. The root element is TVTDevicesParameters
	/// and its parameters list is serialized as child elements.
	/// </summary>
	public class TVTDevicesParameters
	{

		public List<TVTDeviceParameters> parameters = new List<TVTDeviceParameters>();


		/// <summary>
		/// Decodes bytes as UTF-8; unlike the save and load methods, it catches nothing, so a null
		/// array throws.
		/// </summary>
		public static String UTF8ByteArrayToString(Byte[] characters)
		{
			UTF8Encoding encoding = new UTF8Encoding();
			String constructedString = encoding.GetString(characters);
			return (constructedString);
		}

		/// <summary>
		/// Encodes a string as UTF-8 bytes for the deserializers. A null string throws
		/// ArgumentNullException here; loadFromString rules that out before calling it.
		/// </summary>
		public static Byte[] StringToUTF8ByteArray(String pXmlString)
		{
			UTF8Encoding encoding = new UTF8Encoding();
			Byte[] byteArray = encoding.GetBytes(pXmlString);
			return byteArray;
		}

		// Serialize an object into an XML file
		public static void SerializeObject(Object pObject, String filename)
		{
			// Serializes pObject, using its runtime type, into memory as indented UTF-8 XML, then
			// decodes it to a string and writes it as a text file. A failure anywhere leaves only
			// a console message, and the file may be missing or left partly written.
			try
			{
				String XmlizedString = null;
				MemoryStream memoryStream = new MemoryStream();
				XmlSerializer xs = new XmlSerializer(pObject.GetType());
				XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
				xmlTextWriter.Formatting = Formatting.Indented;
				xs.Serialize(xmlTextWriter, pObject);
				// BaseStream is the same MemoryStream that was passed to the writer; the cast just
				// gets the buffer back so that ToArray can read it.
				memoryStream = (MemoryStream)(xmlTextWriter.BaseStream);
				XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
				// File.CreateText truncates any file that already exists at filename before
				// writing.
				StreamWriter f = File.CreateText(filename);
				f.Write(XmlizedString);
				f.Close();
				f.Dispose();
			}
			catch (Exception e)
			{
				Console.WriteLine("error:" + e.Message);
			}
		}

		/// <summary>
		/// Same path as SerializeObject but for this instance, returning the XML text. Any
		/// exception is swallowed and "" is returned, so an empty result means the save failed.
		/// </summary>
		public string saveToString()
		{
			try
			{
				String XmlizedString = null;
				MemoryStream memoryStream = new MemoryStream();

				// GetType() uses the runtime type, so a derived instance is serialized with its
				// own element layout.
				XmlSerializer xs = new XmlSerializer(GetType());
				XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
				xmlTextWriter.Formatting = Formatting.Indented;
				xs.Serialize(xmlTextWriter, this);
				memoryStream = (MemoryStream)(xmlTextWriter.BaseStream);
				XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());
				return XmlizedString;
			}
			catch
			{
			}
			return "";
		}

		/// <summary>
		/// Does not touch this; it builds and returns a separate instance. It returns null for null
		/// or empty input and also when the XML cannot be deserialized, with the error message
		/// printed.
		/// </summary>
		public TVTDevicesParameters loadFromString(string s)
		{
			if (s == null || s == "")
				return null;

			TVTDevicesParameters t = null;
			try
			{
				XmlSerializer mySerializer = new XmlSerializer(typeof(TVTDevicesParameters));
				MemoryStream ms = new MemoryStream(StringToUTF8ByteArray(s));
				t = (TVTDevicesParameters)mySerializer.Deserialize(ms);
			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e.Message);
			}
			return t;
		}

		/// <summary>
		/// Reads a whole file and deserializes it. If opening or reading the file throws, t is
		/// still null and null comes back. If only deserialization fails, t already holds the empty
		/// instance from just before, so the caller gets an object with an empty parameters list.
		/// </summary>
		public TVTDevicesParameters load(string fname)
		{
			TVTDevicesParameters t = null;
			try
			{
				// Put back the namespace in file to be sure it will work.
				StreamReader _f = new StreamReader(fname);
				string file = _f.ReadToEnd();
				_f.Close();
				_f.Dispose();
				// The search ignores case, and it only checks whether the namespace declaration
				// appears somewhere in the text.
				int _i = file.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
				// Replace matches only the exact, attribute-free root tag, so a root element that
				// has other attributes or extra whitespace is left unchanged.
				if (_i == -1)
					file = file.Replace("<TVTDevicesParameters>", "<TVTDevicesParameters xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
				
                // This assignment decides the result when Deserialize throws: the empty instance
                // is returned instead of null.
                t = new TVTDevicesParameters();
				XmlSerializer mySerializer = new XmlSerializer(GetType());
				MemoryStream ms = new MemoryStream(StringToUTF8ByteArray(file));
				t = (TVTDevicesParameters)mySerializer.Deserialize(ms);

			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e.Message);
			}
			return t;
		}

		/// <summary>
		/// Saves this list to fname through SerializeObject, which already catches its own errors,
		/// so this catch does not see those failures.
		/// </summary>
		public void write(string fname)
		{
			try
			{
				SerializeObject(this, fname);
			}
			catch (Exception e)
			{
				Console.WriteLine("error: " + e.Message);
			}
		}
	}


}
