/*
 * Holds process-wide scheduler view settings and several XML-persisted configuration classes.
 * ScheduleSettings is a static bag of fields that every caller reads and writes directly, plus an
 * optional culture override. The classes with save or load methods use one pattern: XmlSerializer
 * writes through an indented UTF-8 XmlTextWriter into a MemoryStream, and the bytes become a
 * string or a file. Loading goes the other way, turning text into UTF-8 bytes and deserializing
 * them. Loaders return a new object and leave the instance they are called on unchanged. Errors
 * are caught inside each method, so callers see null, a default object or an empty string instead
 * of an exception.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Reflection;
using System.ComponentModel;
using QuaviZo.sources;
namespace QuaviZo.sources
{
  /// <summary>
  /// Every member is static, so a value set anywhere in the process is seen by every later reader,
  /// and nothing here resets it.
  /// </summary>
  public static class ScheduleSettings
  {
    public static CultureInfo CurrentCulture { get { return _CurrentCulture; } set { _CurrentCulture = value; } }
    /// <summary>
    /// Returns the override when one is set, otherwise the calling thread's current culture;
    /// assigning null to CurrentCulture switches back to that fallback.
    /// </summary>
    public static CultureInfo GetActiveCulture()
    {
      if (_CurrentCulture == null)
        return CultureInfo.CurrentCulture;
      return _CurrentCulture;
    }
    private static CultureInfo _CurrentCulture = null;

    public static int MasterMode = 2;
    /// <summary>
    /// Both default to 7; nothing here keeps DayNumber at or below MaxDayNumber, so code that
    /// changes either must keep them consistent.
    /// </summary>
    public static int DayNumber = 7;
    public static int MaxDayNumber = 7;
    public static int TimeRulerWidth = 40;
    public static int DayColumnWidth = 200;
    /// <summary>
    /// 1800 seconds is 30 minutes, so a 24-hour span cut at this step gives 48 slots.
    /// </summary>
    public static int TimeSlot = 1800; // seconds
    public static int startHour = 9; // special time of the day for best view of the schedule
    public static double nbHours = 24;
    public static int startHourFromOptionsP1 = 9; // special time of the day for best view of the schedule set from the TVT originel generator
    public static bool limitTimeSlot = false;
    /// <summary>
    /// Holds default(DateTime), which is DateTime.MinValue, until something assigns it.
    /// </summary>
    public static DateTime startDay;
    public static DateTime startDayTest;
    public static double TimeSlotSliceHeight = 23d;
    /// <summary>
    /// Read as .NET custom numeric formats, "00" pads to two digits, so hour 9 renders as "09" and
    /// minute 45 as "45".
    /// </summary>
    public static string TimeRulerHourFormatString = "00";
    public static string TimeRulerMinuteFormatString = "00";
    public static int minimalHeightSchedulerElement = 46;
    public static int extentedHeightSchedulerElement = 500;
    public static int ModeValidationSE = 0; // 0 definitif , 1 non definitif
    public static int ModeShowGrille = 0; // 0 non , 1 oui
    public static int ModeShowTimeBlockContentFL = 0;// 0 non , 1 oui
    public static int ModeShowGrid = 0; // 0 non , 1 oui
    public static int ModeShowGrid1 = 0; // 0 non , 1 oui
    public static int doNotShowRepetition = 0 ;// 0 non , 1 oui
    public static int ModeGroupsInDocumentWindow = 0; // 0 non , 1 oui
    public static int previewFullScreen = 0; // 0 non , 1 oui
    public static string m_Layout = "";
    public static string key = "";
    public static string name = "";
    public static int v1 = 0;
    public static int v2 = 0;
    public static int v3 = 0;
    public static string s1 = "";
    public static string s2 = "";
    public static string s3 = "";
    public static double WidthPreviewTemplate = 0;
    public static double HeightPreviewTemplate = 0;
    public static double HeightPasPreviewTemplate = 0;
    public static int prot = 0;
    public static int serveurMeteo = 0;
    public static int serveurFlags = 0;

  };

	/// <summary>
	/// The XmlElement names fix the stored element names, so renaming a C# field is harmless, but
	/// changing an ElementName stops existing XML from filling that field.
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class multiZoneConfig
	{
		[XmlElement(ElementName = "COORDTYPE")]
		public int coordType;
		[XmlElement(ElementName = "SCRX")]
		public int scrx;
		[XmlElement(ElementName = "SCRY")]
		public int scry;
		[XmlElement(ElementName = "ZONENUMBER")]
		public int zoneNumber;
	}

	/// <summary>
	/// Public fields without attributes are serialized as elements named after the field, so
	/// renaming one changes the stored XML. The static helpers and SerializeObject work on any
	/// object, while load and loadFromString create this type.
	/// </summary>
	public class irregularWallConfig : INotifyPropertyChanged
	{
		public string background ="";
		public int physicalWidth;
		public int physicalHeight;
		public int virtualWidth;
		public int virtualHeight;
		public int backgroundID;
    public int gridX;
    public int gridY;
    public bool hideGrid;

    /// <summary>
    /// Writes one irregularWalls wrapper element that holds an irregularWall element for each
    /// entry.
    /// </summary>
    [XmlArray("irregularWalls")]
    [XmlArrayItem("irregularWall")]
    public List<irregularWall> irregularWalls = new List<irregularWall>();
    
		/// <summary>
		/// Not persisted; a loaded instance gets the empty list from this initializer, because
		/// XmlSerializer builds objects through the parameterless constructor.
		/// </summary>
		[XmlIgnore]
		public List<everyWhereDatas> Devices = new List<everyWhereDatas>();
		/// <summary>
		/// Decodes the whole array; a UTF-8 preamble at the front is kept as a leading U+FEFF
		/// character in the string.
		/// </summary>
		public static string UTF8ByteArrayToString( byte[] characters)
		{
			UTF8Encoding  encoding = new UTF8Encoding();
			string constructedString = encoding.GetString( characters ,0, characters.Length);
			return( constructedString );
		}
		public static byte[] StringToUTF8ByteArray( string pXmlString )
		{
			UTF8Encoding  encoding = new UTF8Encoding();
			byte[] byteArray = encoding.GetBytes( pXmlString );
			return byteArray;
		}

		/// <summary>
		/// Serializes with GetType(), so a derived instance writes its own members too. On failure
		/// the message goes to the console and "" is returned.
		/// </summary>
		public string saveMyXMLToString()
		{
			string temp = "";
			try
			{
				MemoryStream memoryStream = new MemoryStream();
				XmlSerializer serializer = new XmlSerializer(GetType());
				// With Encoding.UTF8 the writer puts the UTF-8 preamble at the start of the
				// stream, so the returned string begins with U+FEFF.
				XmlTextWriter xmlTextWriter = new XmlTextWriter( memoryStream, Encoding.UTF8 );
				xmlTextWriter.Formatting = Formatting.Indented;
				serializer.Serialize( xmlTextWriter, this );
				memoryStream = ( MemoryStream )xmlTextWriter.BaseStream;
				temp = UTF8ByteArrayToString( memoryStream.ToArray() );
			}
			catch (Exception e)
			{
				System.Console.WriteLine("error:"+e.Message.ToString());
			}
			return temp;
		}

		/// <summary>
		/// The two steps are caught separately. If serialization fails, the error is printed and
		/// the file is left untouched.
		/// </summary>
		public static void SerializeObject( object pObject, string filename )
		{
			// Stays "" until serialization succeeds; the early return below keeps a failed
			// serialization from reaching the file step.
			string XmlizedString = "";
			try
			{
				MemoryStream memoryStream = new MemoryStream();
				// A null pObject fails here with a NullReferenceException, which the catch prints
				// before returning.
				XmlSerializer	serializer		= new XmlSerializer( pObject.GetType( ) );
				XmlTextWriter	xmlTextWriter	= new XmlTextWriter( memoryStream, Encoding.UTF8 );
				xmlTextWriter.Formatting =  Formatting.Indented;
				serializer.Serialize( xmlTextWriter, pObject );
				memoryStream	= ( MemoryStream )xmlTextWriter.BaseStream;
				XmlizedString	= UTF8ByteArrayToString( memoryStream.ToArray() );
			}
			catch ( Exception e )
			{
				System.Console.WriteLine( "error:" +e.Message.ToString());
				return;
			}
	
			try
			{
				// CreateText creates the file or truncates an existing one; the leading U+FEFF
				// from serialization is written as the bytes EF BB BF.
				StreamWriter sw2 = File.CreateText( filename );
				sw2.Write(XmlizedString);
				sw2.Close();
				sw2.Dispose();
			}
			catch ( Exception e )
			{
				System.Console.WriteLine( "error:" +e.Message.ToString());
			}
		}

		public irregularWallConfig loadFromString (string s) {
			irregularWallConfig temp = null;
			try
			{
				// The search is case-insensitive and looks anywhere in the text; when the xsi
				// declaration is already present, the text is parsed as given.
				int pos = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"",0,StringComparison.OrdinalIgnoreCase);
				if (pos ==-1)
				{
					// Adds both namespaces, and the XML declaration when the text has none, only
					// when the root tag is written exactly as "<irregularWallConfig>". A root that
					// already has attributes or whitespace is left untouched.
					s = s.Replace("<irregularWallConfig>", (s.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") + "<irregularWallConfig xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
				}
				// Because this default object is assigned before Deserialize, a parse failure
				// returns it instead of null.
				temp = new irregularWallConfig();
				// GetType() is this instance's runtime type, so a derived instance reads its own
				// elements, and the as cast still yields an irregularWallConfig.
				XmlSerializer serializer = new XmlSerializer(GetType());
				MemoryStream mem = new MemoryStream(StringToUTF8ByteArray(s));
				temp = serializer.Deserialize(mem) as irregularWallConfig;
			}
			catch ( Exception )
			{
			}
			return temp;
		}

		/// <summary>
		/// Reads the whole file and then follows loadFromString step by step. A missing or
		/// unreadable file returns null, while bad XML returns a default instance. For example,
		/// "&lt;irregularWallConfig&gt;&lt;gridX&gt;5&lt;/gridX&gt;&lt;/irregularWallConfig&gt;"
		/// gets the declaration and both namespaces added and loads with gridX 5.
		/// </summary>
		public irregularWallConfig load (string path) {
			irregularWallConfig temp = null;
			try
			{
				// StreamReader detects a UTF-8 preamble and drops it, so the text starts at the
				// XML itself.
				StreamReader sr = new StreamReader(path);
				String s = sr.ReadToEnd();
				sr.Close();
				sr.Dispose();
				
				int pos = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"",0,StringComparison.OrdinalIgnoreCase);
				if (pos ==-1)
				{
					s = s.Replace("<irregularWallConfig>", (s.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") + "<irregularWallConfig xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
				}
				
				temp = new irregularWallConfig();
				XmlSerializer serializer = new XmlSerializer(GetType());
				
				MemoryStream mem = new MemoryStream(StringToUTF8ByteArray(s));
				temp = serializer.Deserialize(mem) as irregularWallConfig;
			}
			catch ( Exception )
			{
			}
			return temp;
		}
		
		/// <summary>
		/// SerializeObject already catches its own errors, so the caller gets no sign of whether
		/// the file was written.
		/// </summary>
		public void write (string fname) { 	
			try
			{
				SerializeObject (this , fname);
			}
			catch ( Exception )
			{
			}
		}
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Raises PropertyChanged with the given name when at least one handler is attached, and does
    /// nothing otherwise.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
    {
      if (this.PropertyChanged != null)
      {
        this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
    }
}
  
	/// <summary>
	/// Gathers the lists of one data set in one object. Every list starts as null until it is
	/// assigned, and only list_langues is created up front.
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class tvtClass 
	{
		public TVTOptionsLANVORIX tvto;
        public List<Schedule> sl;
        public List<List<Schedule>> slMaster;
        public List<ScheduleLevels> list_sll;
		public List<CompaniesLevels> list_cll;
        public List<ScheduleGroups> list_sgl;
		public List<MediaItems> list_mil;
		public List<NorraRia.Models.Users.TVTUser> TVTUserL;
		public List<TVTUserGroup> TVTUserGroupL;
		public List<Champs> m_nomsChamps;
		public List<rensCategory> m_rensCategory;
		public List<RensListeDef> m_RensListeDef;
		public List<string> templateList;
        public List<TELREVEXDashboard> list_tvapl;
        public List<TVTMessage> list_tvmpl;
        public List<ScheduledJobs> list_jobs;

        public HeadTVTLangue list_langues = new HeadTVTLangue();
	}

	/// <summary>
	/// Field initializers set the defaults. XmlSerializer only overwrites fields whose elements
	/// appear in the XML, so older stored text still loads. Unlike irregularWallConfig, load here
	/// starts from a string, not a file.
	/// </summary>
	public class TVTConfig
	{
         public string WebServiceURL = "";
        public string WebServiceCompany ="";
        public string WebServicePassword = "";
        public string WebServiceName = "";
        public int WebServiceSendStateInterval = 10000;
        public int WebServiceSendCaptureInterval = 10000;
        public string DatasRootURL ="";
        public string ScheduleLevel ="";
        public bool logger = true;
        public int displayLogs = 120;
        public int maxLogs = 500;

        public bool showLogger=false;
        public int downloadRetry = 2;
        public bool useStorageInternal = true;
        public bool useSEFPlayer = true;
        
        public int checkFlagInterval = 10;
		public int timezone = 2;
		public int preloadDays = 1 ;
		public int width = 1920;
		public int height = 1080; 
		 public string TVTVar0 ="";
        public string TVTVar1 ="";
        public string TVTVar2 ="";
        public string TVTVar3 ="";
        public string TVTVar4 ="";

        public string TVTVar5 ="";
        public string TVTVar6 ="";
        public string TVTVar7 ="";
        public string TVTVar8 ="";
        public string TVTVar9 ="";

        public bool useLFDPlayer = false;
        public bool skipMD5Check = false;
        public bool forceHTML5ImageViewer = false;
        public bool forceHTML5VideoPlayer = false;
        public bool audioMute = false;
        public int orientation = 0;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances, so this one
        /// must stay.
        /// </summary>
        public TVTConfig()
        {
        }

        /// <summary>
        /// Returns a new object; on any failure, including null text, temp is still null, so the
        /// caller gets null. A stored text without a maxLogs element loads with maxLogs 500.
        /// </summary>
        public TVTConfig load (string res) {
			TVTConfig temp = null;
			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(TVTConfig));
				MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(res));
				temp = serializer.Deserialize(memoryStream) as TVTConfig;
			}
			catch ( Exception )
			{
			}
			return temp;
		}

		/// <summary>
		/// Instance copies of the encoding helpers. XmlSerializer ignores methods, so they do not
		/// affect the stored XML.
		/// </summary>
		public string UTF8ByteArrayToString( byte[] characters)
		{
			UTF8Encoding  encoding = new UTF8Encoding();
			string constructString = encoding.GetString( characters ,0, characters.Length);
			return( constructString );
		}
		public byte[] StringToUTF8ByteArray( string pXmlString )
		{
			UTF8Encoding  encoding = new UTF8Encoding();
			byte[] byteArray = encoding.GetBytes( pXmlString );
			return byteArray;
		}
		/// <summary>
		/// Returns "" on failure and prints nothing, so an empty result is the only sign of an
		/// error.
		/// </summary>
		public string save(){
			string res = "";
			try
			{
				MemoryStream memoryStream = new MemoryStream();
				XmlSerializer serializer = new XmlSerializer(typeof(TVTConfig));
				XmlTextWriter xmlTextWriter = new XmlTextWriter( memoryStream, Encoding.UTF8 );
				xmlTextWriter.Formatting = Formatting.Indented;
				serializer.Serialize( xmlTextWriter, this );
				memoryStream = ( MemoryStream )xmlTextWriter.BaseStream;
				res = UTF8ByteArrayToString( memoryStream.ToArray() );
			}
			catch ( Exception )
			{
			}
			return res;
		}
	}
	
	/// <summary>
	/// Stores only the items list; load and save follow the TVTConfig pattern and also return null
	/// or "" on failure.
	/// </summary>
	public class TVTConfig2
	{
        /// <summary>
        /// XmlSerializer adds stored items to the list that the initializer creates. Since that
        /// list starts empty, a loaded object holds exactly the stored items.
        /// </summary>
        public List<cItem> items = new List<cItem> ();
		
        
		/// <summary>
		/// Returns a new object, or null when deserialization throws, because no default object is
		/// created first.
		/// </summary>
		public TVTConfig2 load (string res) {
			TVTConfig2 temp = null;
			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(TVTConfig2));
				MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(res));
				temp = serializer.Deserialize(memoryStream) as TVTConfig2;
			}
			catch ( Exception )
			{
			}
			return temp;
		}

		public string UTF8ByteArrayToString( byte[] characters)
		{
			UTF8Encoding  encoding = new UTF8Encoding();
			string constructString = encoding.GetString( characters ,0, characters.Length);
			return( constructString );
		}
		public byte[] StringToUTF8ByteArray( string pXmlString )
		{
			UTF8Encoding  encoding = new UTF8Encoding();
			byte[] byteArray = encoding.GetBytes( pXmlString );
			return byteArray;
		}
		/// <summary>
		/// Produces the indented UTF-8 XML text that load accepts. On failure it returns "" without
		/// printing anything.
		/// </summary>
		public string save(){
			string res = "";
			try
			{
				MemoryStream memoryStream = new MemoryStream();
				XmlSerializer serializer = new XmlSerializer(typeof(TVTConfig2));
				XmlTextWriter xmlTextWriter = new XmlTextWriter( memoryStream, Encoding.UTF8 );
				xmlTextWriter.Formatting = Formatting.Indented;
				serializer.Serialize( xmlTextWriter, this );
				memoryStream = ( MemoryStream )xmlTextWriter.BaseStream;
				res = UTF8ByteArrayToString( memoryStream.ToArray() );
			}
			catch ( Exception )
			{
			}
			return res;
		}
	}
	
	
	/// <summary>
	/// XmlRoot keeps the root element name fixed even if the class is renamed. The five arrays are
	/// parallel, each with 30 entries by default.
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	[XmlRoot("TVTLayoutOptions")]
	public class TVTLayoutOptions
	{
    
		public int optionsNumber ;
		public int[] bufVX = new int[30];
		public int[] bufVX1 = new int[30];
		public int[] bufVX2 = new int[30];
		public string[] bufSX = new string[30];
		public string[] bufSX1 = new string[30];
		/// <summary>
		/// Field initializers run before this body, so each array already has 30 slots when the
		/// loop fills them.
		/// </summary>
		public TVTLayoutOptions()
		{
				// This bound must not exceed the 30 used in the array initializers; raising it
				// alone throws IndexOutOfRangeException once e reaches 30.
				optionsNumber = 30;
				for (int e = 0; e < optionsNumber; e++)
				{
		  			// String entries would otherwise be null; the int entries are already 0.
		  			bufSX[e] ="";
		  			bufSX1[e] ="";
		  			bufVX[e] = 0;
		  			bufVX1[e] = 0;
		  			bufVX2[e] = 0;
				}
		}
	}
	
	/// <summary>
	/// The ElementName values fix the stored names, so the field langue is stored as a Language
	/// element.
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	[XmlRoot("SilverlightOptions")]
	public class SilverlightOptions
	{
		[XmlElement(ElementName = "Language")]
		public int langue;
		[XmlElement(ElementName = "serverPassword")]
		public string serverPassword;
		[XmlElement(ElementName = "serverCompany")]
		public string serverCompany;
		[XmlElement(ElementName = "Messages")]
		public string Messages;

		/// <summary>
		/// Starts the strings as "" so a stored text without those elements loads them as ""
		/// instead of null.
		/// </summary>
		public SilverlightOptions () {
			langue = 0;
			serverPassword = "";
			serverCompany = "";
			Messages = "";
		}
	}
	
	/// <summary>
	/// Portraitsettings and Landscapesettings have the same four properties but are separate types,
	/// so XmlSerializer gives each its own root element name.
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
		public class Portraitsettings { 
			public int dx { get; set; } 
			public int dy { get; set; } 
			public int tx { get; set; } 
			public int ty { get; set; } 
		}
	
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
		public class Landscapesettings { 
			public int dx { get; set; } 
			public int dy { get; set; } 
			public int tx { get; set; } 
			public int ty { get; set; } 
		}

	/// <summary>
	/// Public read-write properties are serialized as elements named after the property. The
	/// constructor sets defaults, and load, loadFromString and write reuse the encoding and
	/// SerializeObject helpers below.
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class legalParameters { 
		public int id {get; set; }
		public string name {get; set; }
		public int mode {get; set; }
		public int type {get; set; }
		public int scheduleLevelId {get; set; }
		public string scheduleLevelName {get; set; }
		public int playlistId {get; set; }
		public string playlistName {get; set; }
		public string message {get; set; }
		public int pictoLevelId {get; set; }
		public string pictoLevelName {get; set; }
		public string logo {get; set; }
		public int logoId {get; set; }
		public string picture {get; set; }
		public int pictureId {get; set; }
		public string mainPicture {get; set; }
		public int mainPictureId {get; set; }
		public string villePourMeteo {get; set; }
		public string villePourAffichage {get; set; }
		public string siteInternet {get; set; }
		public string email {get; set; }
		public int headDirectoryThumbnailW {get; set; }
		public int headDirectoryThumbnailH {get; set; }
		public int directoryThumbnailW {get; set; }
		public int directoryThumbnailH {get; set; }
		public string headDirectoryBackgroundColor {get; set; }
		public string headDirectoryFontColor {get; set; }
		public string directoryBackgroundColor {get; set; }
		public string thumbnailBackgroundColor {get; set; }
    public string villePourAndroid {get; set; }
    public string param1 {get; set; }
    public string param2 {get; set; }
    public string param3 {get; set; }
    public int param1Id { get; set; }
    public int param2Id { get; set; }
    public int param3Id { get; set; }
    public string mainTitle { get; set; }
    public string mainBackground { get; set; }
    public int mainBackgroundId { get; set; }
    /// <summary>
    /// Sets every string to "" and every int to 0, so fields missing from a loaded text come back
    /// as "" or 0, not null.
    /// </summary>
    public legalParameters() {
			id =0;
			name ="";
			mode =0;
			type =0;
			message ="";
			scheduleLevelId =0;
			playlistId =0;
			playlistName ="";
			scheduleLevelName ="";
			pictoLevelName ="";
			pictoLevelId =0;
			logo ="";
			logoId =0;
			picture ="";
			pictureId =0;
			mainPicture ="";
			mainPictureId =0;
			villePourMeteo ="";
			villePourAffichage ="";
	 		siteInternet ="";
			email ="";
			headDirectoryThumbnailW =0;
			headDirectoryThumbnailH =0;
			directoryThumbnailW =0;
			directoryThumbnailH =0;
			headDirectoryBackgroundColor ="";
			headDirectoryFontColor ="";
			directoryBackgroundColor ="";
			thumbnailBackgroundColor ="";
      villePourAndroid = "";
      param1 = "";
      param2 = "";
      param3 = "";
      param1Id = 0;
      param2Id = 0;
      param3Id = 0;
      mainBackground = "";
      mainBackgroundId = 0;
      mainTitle = "";
    }
    /// <summary>
    /// Decodes the whole array, so any UTF-8 preamble stays in the string as a leading U+FEFF
    /// character.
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
		/// Serialization and the file write share one try block. Here a serialization failure
		/// leaves any existing file untouched, as in irregularWallConfig.SerializeObject.
		/// </summary>
		public static void SerializeObject(object pObject, string filename)
		{
			// One catch covers serialization, file creation and writing, and each failure only
			// prints its message.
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
				// Reached only when serialization succeeded, so an earlier failure never creates
				// or truncates the file.
				StreamWriter sw2 = File.CreateText(filename);
				sw2.Write(XmlizedString);
				sw2.Close();
				sw2.Dispose();
			}
			catch (Exception e)
			{
				System.Console.WriteLine("error:"+e.Message.ToString());
			}
		}
		public legalParameters load(string fname)
		{
			legalParameters res = null;
			try
			{
				StreamReader sr = new StreamReader(fname);
				string s = sr.ReadToEnd();
				sr.Close();
				sr.Dispose();
				// Assigned before parsing, so a failed Deserialize leaves this default object as
				// the result.
				res = new legalParameters();
				XmlSerializer xs = new XmlSerializer(GetType());
				MemoryStream mem = new MemoryStream(StringToUTF8ByteArray(s));
				res = ((legalParameters)xs.Deserialize(mem));
			}
			catch (Exception e)
			{
				System.Console.WriteLine("error: "+e.Message.ToString());
			}
			return res;
		}
		/// <summary>
		/// A null or unparsable string still returns the default instance, because it is created
		/// before the conversion to bytes. The error is printed.
		/// </summary>
		public legalParameters loadFromString(string s)
		{
			legalParameters res = null;
			try
			{
				res = new legalParameters();
				XmlSerializer xs = new XmlSerializer(GetType());
				MemoryStream mem = new MemoryStream(StringToUTF8ByteArray(s));
				res = ((legalParameters)xs.Deserialize(mem));
			}
			catch (Exception e)
			{
				System.Console.WriteLine("error: "+e.Message.ToString());
			}
			return res;
		}
		/// <summary>
		/// SerializeObject catches its own errors, so failures only appear on the console and the
		/// caller gets no result.
		/// </summary>
		public void write(string fname)
		{
			try
			{
				SerializeObject(this, fname);
			}
			catch (Exception e)
			{
				System.Console.WriteLine("error: " +e.Message.ToString());
			}
		}
		
	}
	
	
	/// <summary>
	/// One option set inside a legalParametersConfig; it is stored as nested elements through
	/// legalParametersOptions and its configs list.
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class legalParametersOption
	{ 
		public string name ="";
		public string defaultPictoDirectory ="";
		public string defaultLogo ="";
		public string defaultImage ="";
		public string defaultMainImage ="";
		public int scheduleLevelForCopy;
		public int mediaLevelForCopy;
		public int typel;
		public int headDirectoryThumbnailW;
		public int headDirectoryThumbnailH;
		public int directoryThumbnailW;
		public int directoryThumbnailH;
		public string defaultHeadDirectoryBackgroundColor ="";
		public string defaultHeadDirectoryFontColor ="";
		public string defaultDirectoryBackgroundColor ="";
		public string defaultThumbnailBackgroundColor ="";
	}

	/// <summary>
	/// Groups option sets under one name. Its options list is created empty, and XmlSerializer adds
	/// the stored entries to that list.
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class legalParametersConfig
	{ 
		public string name ="";
		public string password ="";
		public List<legalParametersOption> options = new List<legalParametersOption> ();
	}

    /// <summary>
    /// Top of the configs and options tree. It is the only level with load and write methods, so
    /// the whole tree is read and written as one XML document.
    /// </summary>
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class legalParametersOptions
	{
		public List<legalParametersConfig>  configs = new List<legalParametersConfig> ();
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
		/// Same steps as legalParameters.SerializeObject; the file is created only after
		/// serialization succeeds.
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
				StreamWriter sw2 = File.CreateText(filename);
				sw2.Write(XmlizedString);
				sw2.Close();
				sw2.Dispose();
			}
			catch (Exception e)
			{
				System.Console.WriteLine("error:"+e.Message.ToString());
			}
		}
		/// <summary>
		/// A file that cannot be read returns null, while unparsable content returns the default
		/// object created first. Either error is printed.
		/// </summary>
		public legalParametersOptions load(string fname)
		{
			legalParametersOptions res = null;
			try
			{
				StreamReader sr = new StreamReader(fname);
				string s = sr.ReadToEnd();
				sr.Close();
				sr.Dispose();
				// Created before parsing, so a failed Deserialize returns this object with an
				// empty configs list.
				res = new legalParametersOptions();
				XmlSerializer xs = new XmlSerializer(GetType());
				MemoryStream mem = new MemoryStream(StringToUTF8ByteArray(s));
				res = ((legalParametersOptions)xs.Deserialize(mem));
			}
			catch (Exception e)
			{
				System.Console.WriteLine("error: "+e.Message.ToString());
			}
			return res;
		}
		/// <summary>
		/// Null or bad text returns an object with an empty configs list, not null, because that
		/// object is created before the conversion.
		/// </summary>
		public legalParametersOptions loadFromString(string s)
		{
			legalParametersOptions res = null;
			try
			{
				res = new legalParametersOptions();
				XmlSerializer xs = new XmlSerializer(GetType());
				MemoryStream mem = new MemoryStream(StringToUTF8ByteArray(s));
				res = ((legalParametersOptions)xs.Deserialize(mem));
			}
			catch (Exception e)
			{
				System.Console.WriteLine("error: "+e.Message.ToString());
			}
			return res;
		}
		/// <summary>
		/// Writes this instance through SerializeObject; success is not reported, and errors only
		/// reach the console.
		/// </summary>
		public void write(string fname)
		{
			try
			{
				SerializeObject(this, fname);
			}
			catch (Exception e)
			{
				System.Console.WriteLine("error: " +e.Message.ToString());
			}
		}
	}
	
	/// <summary>
	/// All six values are ints that default to 0. They are stored as elements named after each
	/// field, with the same load and write pattern as legalParameters.
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class teamsParameters { 
		public int roomId;
		public int mediaItemId;
		public int resolutionDiffuseurDx;
		public int resolutionDiffuseurDy;
		public int resolutionDiffuseurTx;
		public int resolutionDiffuseurTy;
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
				StreamWriter sw2 = File.CreateText(filename);
				sw2.Write(XmlizedString);
				sw2.Close();
				sw2.Dispose();
			}
			catch (Exception e)
			{
				System.Console.WriteLine("error:"+e.Message.ToString());
			}
		}
		/// <summary>
		/// Returns null when the file cannot be read and a zeroed instance when its content does
		/// not parse, printing the error in both cases.
		/// </summary>
		public teamsParameters load(string fname)
		{
			teamsParameters res = null;
			try
			{
				StreamReader sr = new StreamReader(fname);
				string s = sr.ReadToEnd();
				sr.Close();
				sr.Dispose();
				// Assigned before Deserialize, so a parse failure leaves this zeroed object as the
				// result.
				res = new teamsParameters();
				XmlSerializer xs = new XmlSerializer(GetType());
				MemoryStream mem = new MemoryStream(StringToUTF8ByteArray(s));
				res = ((teamsParameters)xs.Deserialize(mem));
			}
			catch (Exception e)
			{
				System.Console.WriteLine("error: "+e.Message.ToString());
			}
			return res;
		}
		/// <summary>
		/// Null or unparsable text returns a zeroed instance and prints the error.
		/// </summary>
		public teamsParameters loadFromString(string s)
		{
			teamsParameters res = null;
			try
			{
				res = new teamsParameters();
				XmlSerializer xs = new XmlSerializer(GetType());
				MemoryStream mem = new MemoryStream(StringToUTF8ByteArray(s));
				res = ((teamsParameters)xs.Deserialize(mem));
			}
			catch (Exception e)
			{
				System.Console.WriteLine("error: "+e.Message.ToString());
			}
			return res;
		}
		/// <summary>
		/// Delegates to SerializeObject, which catches its own errors, so the caller is not told
		/// whether the file was written.
		/// </summary>
		public void write(string fname)
		{
			try
			{
				SerializeObject(this, fname);
			}
			catch (Exception e)
			{
				System.Console.WriteLine("error: " +e.Message.ToString());
			}
		}
		
	}
}
