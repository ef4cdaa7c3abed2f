/*
 * Defines the XML-serializable model of an IPTV setup: channels, DRM entries, channel groups,
 * groups of session ids, tariffs, genres and languages. Each class keeps its persisted state in
 * public lowercase fields, which XmlSerializer writes, and exposes [XmlIgnore] properties over
 * them, most of which raise PropertyChanged for data binding. Every class has compare, and all but
 * IPTVDRM have copy. IPTVChannel and IPTVGenre pack several numbered strings into one field in the
 * form "1,a;2,b", read by getArgument and rebuilt by modifieArgument through addArgument.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Net.Http;
using System.Timers;
using System.Xml.Serialization;
using static System.Runtime.CompilerServices.RuntimeHelpers;
using System.Collections.ObjectModel;
namespace QuaviZo.sources
{
	/// <summary>
	/// category and drm are plain integers that are persisted; categoryC and drmC are text kept
	/// only in memory, and their properties are read-only in effect because the setters discard the
	/// value.
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class IPTVChannel : INotifyPropertyChanged, IComparable
	{
		public string name = "";
		public string logo = "";
		public int compteur;
		public int number;
		public string title = "";
		public string description = "";
		public int category;
		public string url = "";
		public int drm;
		public int audioChannel;
		public bool protectedChannel;
		public string XMLId = "";

		[XmlIgnore]
		public string categoryC = "";
		[XmlIgnore]
		public string drmC = "";
		[XmlIgnore]
		public bool selected;

		/// <summary>
		/// Unlike most properties here, Compteur raises no PropertyChanged, so bindings on it don't
		/// refresh when it changes.
		/// </summary>
		[XmlIgnore]
		public int Compteur
		{
			get { return compteur; }
			set { compteur = value; }
		}

		[XmlIgnore]
		public bool ProtectedChannel
		{
			get { return protectedChannel; }
			set { protectedChannel = value; OnPropertyChanged("ProtectedChannel"); }
		}


		[XmlIgnore]
		public int Number
		{
			get { return number; }
			set { number = value; OnPropertyChanged("Number"); }
		}

		[XmlIgnore]
		public int Category
		{
			get { return category; }
			set { category = value; OnPropertyChanged("Category"); }
		}

		[XmlIgnore]
		public int Drm
		{
			get { return drm; }
			set { drm = value; OnPropertyChanged("Drm"); }
		}

		[XmlIgnore]
		public string Name
		{
			get { return name; }
			set { name = value; OnPropertyChanged("Name"); }
		}

		[XmlIgnore]
		public string Url
		{
			get { return url; }
			set { url = value; OnPropertyChanged("Url"); }
		}

		[XmlIgnore]
		public string Description
		{
			get { return description; }
			// Description0 is derived from description, so its notification is raised here too, or
			// views bound to it would keep the old text.
			set { description = value; OnPropertyChanged("Description"); OnPropertyChanged("Description0"); }
		}
		[XmlIgnore]
		public string Title
		{
			get { return title; }
			// Title0 is derived from title and is notified here for the same reason.
			set { title = value; OnPropertyChanged("Title"); OnPropertyChanged("Title0"); }
		}

		/// <summary>
		/// Returns entry 1 of the keyed description; "1,News;2,Info" gives "News". Plain text
		/// without a comma gives "", and plain text containing a comma makes getArgument's
		/// int.Parse throw.
		/// </summary>
		[XmlIgnore]
		public string Description0
		{
			get { return getArgument(description, 1); }
			set { return; }
		}
		[XmlIgnore]
		public string Title0
		{
			get { return getArgument(title, 1); }
			set { return; }
		}

		[XmlIgnore]
		public string CategoryC
		{
			get { return categoryC; }
			set { return; }
		}
		[XmlIgnore]
		public string DrmC
		{
			get { return drmC; }
			set { return; }
		}
		[XmlIgnore]
		public bool Selected
		{
			get { return selected; }
			set { selected = value; OnPropertyChanged("Selected"); }
		}

		[XmlIgnore]
		public string Logo
		{
			get { return logo; }
			// A second notification named "thumbnail" is raised so bindings on that name also
			// refresh when the logo changes.
			set { logo = value; OnPropertyChanged("Logo"); OnPropertyChanged("thumbnail"); }
		}

		#region INotifyPropertyChanged implementation

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises only when a handler is attached, and there is no equality check, so assigning the
		/// same value still notifies.
		/// </summary>
		protected void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion

		//-------------------------------
		// Constructor del IPTVChannel
		//-------------------------------
		public IPTVChannel()
        {
		}


		public IPTVChannel copy()
        {
			// Builds a new instance from persisted fields; event handlers of the source are not
			// carried over. Strings are shared, which is harmless since they are immutable.
			IPTVChannel ip = new IPTVChannel();
			ip.compteur = compteur;
			ip.number = number;
			ip.name = name;
			ip.logo = logo;
			ip.category = category;
			ip.title = title;
			ip.description = description;
			ip.audioChannel = audioChannel;
			ip.url = url;
			ip.protectedChannel = protectedChannel;
			ip.XMLId = XMLId;

			return ip;
        }
		//-------------------------------------
		// Il indique que cette copmaraison est moins grande que lautre afin de faire un sort
		//--------------------------------------
		int IComparable.CompareTo(object obj)
		{
			// Orders by number ascending: with numbers 5 and 2, the 5 channel returns 1 and so
			// List.Sort puts the 2 channel first. Equal numbers return 0, and List.Sort doesn't
			// keep their original order.
			IPTVChannel otherNode = (IPTVChannel)obj;
			if (otherNode.number > number)
			{
				return -1;
			}
			else if (otherNode.number < number)
			{
				return 1;
			}

			return 0;
		}

		public bool compare(IPTVChannel ip)
        {
			// Checks exactly the eleven fields copy sets, so a fresh copy compares true with its
			// source; returns false at the first difference, and string fields compare by content.
			if( ip.compteur != compteur)
            {
				return false;
            }

			if (ip.number != number)
			{
				return false;
			}
			if (ip.name != name)
			{
				return false;
			}

			if (ip.logo != logo)
			{
				return false;
			}

			if (ip.category != category)
			{
				return false;
			}

			if (ip.title != title)
			{
				return false;
			}

			if (ip.description != description)
			{
				return false;
			}

			if (ip.audioChannel != audioChannel)
			{
				return false;
			}

			if (ip.url != url)
			{
				return false;
			}
			if (ip.protectedChannel != protectedChannel)
			{
				return false;
			}
			if (ip.XMLId != XMLId)
			{
				return false;
			}
			return true;
		}

		//-------------------------------
		// Cette fonction permet d'extraire un argument contenu dans une chaine de la forme 1,arg1;2,arg2... 
		// 
		// --------------------------
		public string getArgument(string source, int num)
		{
			// current marks the ';' before the entry being read (-1 for the first entry), and
			// trouve marks that entry's ','. Tracing "1,Foo;3,Bar" with num 3: key "1" is skipped,
			// current moves to the ';' at index 5, key "3" matches, and with no later ';' the
			// rest, "Bar", is returned.
			int current = -1;

			int trouve;
			int trouveR;
			int val;

			if (source == null || source == "")
				return "";

			do
			{
				trouve = source.IndexOf(',', current + 1);
				if (trouve == -1)
				{
					return "";
				}
				String s = source.Substring(current + 1, trouve - current - 1);

				// The text before each ',' must parse as an integer or int.Parse throws; a value
				// containing ';' is cut there and its remainder is read as the next entry.
				val = int.Parse(s);
				// Keys are expected in ascending order, so a larger key ends the search:
				// "1,Foo;3,Bar" with num 2 returns "" on key 3.
				if (val > num)
				{
					return "";
				}
				if (val == num)
				{
					trouveR = source.IndexOf(';', trouve + 1);
					if (trouveR == -1)
						return source.Substring(trouve + 1);
					return source.Substring(trouve + 1, trouveR - trouve - 1);
				}

				// Skips the non-matching value by jumping to the next ';'; when none is left the
				// loop ends and "" is returned.
				trouveR = source.IndexOf(';', trouve + 1);

				current = trouveR;
			}
			while (trouveR != -1);

			return "";
		}

		//-------------------------------
		// Cette fonction permet de remplacer un argument contenu dans une chaine de la forme 1,arg1;2,arg2... 
		// 
		// --------------------------
		public string modifieArgument(string source, int numMax, int num, string val)
		{
			int i;
			// Rebuilds the whole string from entries 1..numMax, so output keys are always
			// ascending as getArgument needs. Keys above numMax are dropped, and a duplicated key
			// keeps only its first value. Example: "1,Foo;3,Bar", numMax 10, num 2, val "Baz"
			// gives "1,Foo;2,Baz;3,Bar".
			string retour = "";
			List<string> lst = new List<string>();
			for (i = 0; i < numMax; i++)
			{
				lst.Add(getArgument(source, i + 1));
			}
			// A num outside 1..numMax changes nothing but still normalises the string; null
			// becomes "", which removes that entry.
			if (num > 0 && num <= numMax)
			{
				num--;
				if (val == null)
					val = "";
				lst[num] = val;
			}
			for (i = 0; i < numMax; i++)
			{
				// Empty entries are left out entirely rather than written as "2,", so absent and
				// empty mean the same thing.
				if (lst[i] != "")
				{
					retour = addArgument(retour, i + 1, lst[i]);
				}
			}

			return retour;
		}

		//-------------------------------
		// Cette fonction permet d'ajouter un argument contenu dans une chaine de la forme 1,arg1;2,arg2... 
		// 
		// --------------------------
		public string addArgument(string source, int num, string arg)
		{
			// Appends "num,arg", putting ';' only between entries: ("1,Foo", 2, "Baz") gives
			// "1,Foo;2,Baz". It neither sorts nor checks duplicates, so ascending order depends on
			// callers adding keys in order, as modifieArgument does.
			if (source == null)
				source = "";

			if (arg == null)
				return source;

			// A null or empty arg returns source unchanged, so no entry with an empty value is
			// ever written.
			if (arg == "")
				return source;

			if (source == "")
				return source + num.ToString() + "," + arg;
			return source + ";" + num.ToString() + "," + arg ;
		}

	}


	/// <summary>
	/// DRM entry persisted through its four public fields; its property setters raise no
	/// PropertyChanged.
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class IPTVDRM : INotifyPropertyChanged, IComparable
	{
		public string name = "";
		public int compteur;
		public string type = "";
		public string url = "";

		[XmlIgnore]
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		[XmlIgnore]
		public string Compteur
		{
			get { return compteur.ToString(); }
			// Exposes the integer as text; text that isn't an integer, null included, leaves
			// compteur unchanged because the parse exception is caught.
			set
			{
				try
				{
					compteur = int.Parse(value);
				}
				catch
				{
				}
			}
		}

		[XmlIgnore]
		public string Type
		{
			get { return type; }
			set { type = value; }
		}


		[XmlIgnore]
		public string Url
		{
			get { return url; }
			set { url = value; }
		}

		#region INotifyPropertyChanged implementation

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion

		//-------------------------------
		// Constructor del IPTVDRM
		//-------------------------------
		public IPTVDRM()
		{
		}


		//-------------------------------------
		// Il indique que cette copmaraison est moins grande que lautre afin de faire un sort
		//--------------------------------------
		int IComparable.CompareTo(object obj)
		{
			IPTVDRM otherNode = (IPTVDRM)obj;
			// Sorts by name using String.Compare, which is culture-sensitive and places a null
			// name before any string.
			return String.Compare(name, otherNode.name);
		}

		//-------------------------------------
		// Il indique si les deux objets sont identiques
		//--------------------------------------
		public bool compare(IPTVDRM ip)
		{
			if (ip.name != name)
			{
				return false;
			}
			if (ip.compteur != compteur)
			{
				return false;
			}
			if (ip.type != type)
			{
				return false;
			}
			if (ip.url != url)
			{
				return false;
			}
			return true;
		}
	}

		/// <summary>
		/// Named set of channels: channelIDs is persisted, while IPTVChannels holds channel objects
		/// only in memory, and nothing in this class links the two.
		/// </summary>
		[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class IPTVChannelGroup : INotifyPropertyChanged
	{
		public string name = "";
		public int compteur;
		public int number;
		public ObservableCollection<int> channelIDs = new ObservableCollection<int>();

		[XmlIgnore]
		public ObservableCollection<IPTVChannel> IPTVChannels = new ObservableCollection<IPTVChannel>();

		[XmlIgnore]
		public int Compteur
		{
			get { return compteur; }
			set { compteur = value; }
		}


		[XmlIgnore]
		public int Number
		{
			get { return number; }
			set { number = value; OnPropertyChanged("Number"); }
		}

		[XmlIgnore]
		public string Name
		{
			get { return name; }
			set { name = value; OnPropertyChanged("Name"); }
		}


		[XmlIgnore]
		public bool selected;

		[XmlIgnore]
		public bool Selected
		{
			get { return selected; }
			set { selected = value; OnPropertyChanged("Selected"); }
		}
		#region INotifyPropertyChanged implementation

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion

		//-------------------------------
		// Constructor del IPTVChannelGroup
		//-------------------------------
		public IPTVChannelGroup()
		{

		}

		public IPTVChannelGroup copy()
		{
			// The ids are added one by one into the new instance's own collection, so editing the
			// copy's ids leaves the source alone; the copy's IPTVChannels starts empty.
			IPTVChannelGroup ip = new IPTVChannelGroup();
			ip.compteur = compteur;
			ip.number = number;
			ip.name = name;
			if (channelIDs.Count > 0)
			{
				for (int i = 0; i < channelIDs.Count; i++)
				{
					ip.channelIDs.Add(channelIDs[i]);
				}
			}

			return ip;
		}

		//-------------------------------------
		// Il indique si les deux objets sont identiques
		//--------------------------------------
		public bool compare(IPTVChannelGroup ip)
		{
			if (ip.compteur != compteur)
			{
				return false;
			}

			if (ip.number != number)
			{
				return false;
			}
			if (ip.name != name)
			{
				return false;
			}

			// Id lists must match in length and order: [1,2] against [2,1] is false.
			if (ip.channelIDs.Count != channelIDs.Count)
			{
				return false;
			}
			for (int i = 0; i < channelIDs.Count; i++)
			{
				if (ip.channelIDs[i] != channelIDs[i])
				{
					return false;
				}
			}
			return true;
		}
	}


	/// <summary>
	/// Same pattern as IPTVChannelGroup over sessionIDs, plus an integer typeEnvoi, with no
	/// in-memory object list.
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class IPTVGroup : INotifyPropertyChanged
	{
		public string name = "";
		public int compteur;
		public int number;
		public int typeEnvoi;
		public ObservableCollection<int> sessionIDs = new ObservableCollection<int>();

		[XmlIgnore]
		public int Compteur
		{
			get { return compteur; }
			set { compteur = value; }
		}


		[XmlIgnore]
		public int Number
		{
			get { return number; }
			set { number = value; OnPropertyChanged("Number"); }
		}

		[XmlIgnore]
		public string Name
		{
			get { return name; }
			set { name = value; OnPropertyChanged("Name"); }
		}


		[XmlIgnore]
		public bool selected;

		[XmlIgnore]
		public bool Selected
		{
			get { return selected; }
			set { selected = value; OnPropertyChanged("Selected"); }
		}
		#region INotifyPropertyChanged implementation

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion

		//-------------------------------
		// Constructor del IPTVGroup
		//-------------------------------
		public IPTVGroup()
		{

		}

		public IPTVGroup copy()
		{
			// typeEnvoi and the session ids are copied too, the ids into a fresh collection.
			IPTVGroup ip = new IPTVGroup();
			ip.compteur = compteur;
			ip.number = number;
			ip.name = name;
			ip.typeEnvoi = typeEnvoi;
			if (sessionIDs.Count > 0)
			{
				for (int i = 0; i < sessionIDs.Count; i++)
				{
					ip.sessionIDs.Add(sessionIDs[i]);
				}
			}

			return ip;
		}

		//-------------------------------------
		// Il indique si les deux objets sont identiques
		//--------------------------------------

		public bool compare(IPTVGroup ip)
		{
			if (ip.compteur != compteur)
			{
				return false;
			}

			if (ip.number != number)
			{
				return false;
			}
			if (ip.name != name)
			{
				return false;
			}

			if (ip.typeEnvoi != typeEnvoi)
			{
				return false;
			}

				// Session ids are compared position by position, so the same ids in another order
				// compare false.
				if (ip.sessionIDs.Count != sessionIDs.Count)
			{
				return false;
			}
			for (int i = 0; i < sessionIDs.Count; i++)
			{
				if (ip.sessionIDs[i] != sessionIDs[i])
				{
					return false;
				}
			}

			return true;
		}

	}

	/// <summary>
	/// Tariff whose amount is stored as text; channelGroupIDs is persisted, while IPTVChannels
	/// holds IPTVChannelGroup objects only in memory.
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class IPTVTariff : INotifyPropertyChanged
	{
		public string name = "";
		public string description = "";
		public int compteur;
		public int number;
		public string amount = "";
		public ObservableCollection<int> channelGroupIDs = new ObservableCollection<int>();

		[XmlIgnore]
		public ObservableCollection<IPTVChannelGroup> IPTVChannels = new ObservableCollection<IPTVChannelGroup>();

		[XmlIgnore]
		public int Compteur
		{
			get { return compteur; }
			set { compteur = value; }
		}


		[XmlIgnore]
		public int Number
		{
			get { return number; }
			set { number = value; OnPropertyChanged("Number"); }
		}

		[XmlIgnore]
		public string Name
		{
			get { return name; }
			set { name = value; OnPropertyChanged("Name"); }
		}
		[XmlIgnore]
		public string Amount
		{
			get { return amount; }
			set { amount = value; OnPropertyChanged("Amount"); }
		}
		[XmlIgnore]
		public string Description
		{
			get { return description; }
			set { description = value; OnPropertyChanged("Description"); }
		}
		#region INotifyPropertyChanged implementation

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion

		//-------------------------------
		// Constructor del IPTVTariff
		//-------------------------------
		public IPTVTariff()
		{

		}

		public IPTVTariff copy()
		{
			// Group ids go into the copy's own collection, so the two instances don't share one
			// list.
			IPTVTariff ip = new IPTVTariff();
			ip.compteur = compteur;
			ip.number = number;
			ip.name = name;
			if (channelGroupIDs.Count > 0)
			{
				for (int i = 0; i < channelGroupIDs.Count; i++)
				{
					ip.channelGroupIDs.Add(channelGroupIDs[i]);
				}
			}

			return ip;
		}

		//-------------------------------------
		// Il indique si les deux objets sont identiques
		//--------------------------------------
		public bool compare(IPTVTariff ip)
		{
			if (ip.compteur != compteur)
			{
				return false;
			}

			if (ip.number != number)
			{
				return false;
			}
			if (ip.name != name)
			{
				return false;
			}

			if (ip.channelGroupIDs.Count != channelGroupIDs.Count)
			{
				return false;
			}
			for (int i = 0; i < channelGroupIDs.Count; i++)
			{
				if (ip.channelGroupIDs[i] != channelGroupIDs[i])
				{
					return false;
				}
			}
			return true;
		}

		public void putIDsInChannelGroupIDs()
		{
			// Replaces channelGroupIDs with a new collection holding each in-memory group's
			// compteur in list order. Because IPTVChannels is never serialized, this call is how
			// group membership reaches the XML. Handlers on the old collection stay attached to
			// the old instance, and an empty IPTVChannels gives an empty id list.
			channelGroupIDs = new ObservableCollection<int>();

			if (IPTVChannels.Count > 0)
			{
				for (int i = 0; i < IPTVChannels.Count; i++)
				{
					channelGroupIDs.Add(IPTVChannels[i].compteur);
				}
			}
		}
	}


	/// <summary>
	/// Genre with a base name and translations packed into traducs as a keyed string; only Name1 to
	/// Name4 raise PropertyChanged.
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class IPTVGenre : INotifyPropertyChanged
	{
		public string name =  "";
		public string traducs = "";
		public int compteur;
		[XmlIgnore]
		public int Compteur
		{
			get { return compteur; }
			set { compteur = value; }
		}

		[XmlIgnore]
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		/// <summary>
		/// Name1 to Name4 map to keys 1 to 4 of traducs. Each setter rebuilds traducs with numMax
		/// 10, so keys 5 to 10 survive, keys above 10 are dropped, and "" or null removes that key.
		/// Example: traducs "1,Rock" with Name3 set to "Roc" gives "1,Rock;3,Roc".
		/// </summary>
		[XmlIgnore]
		public string Name1
		{
			get { if (traducs != "") return getArgument(traducs, 1); return ""; }
			set { string s = value; traducs = modifieArgument(traducs, 10, 1, s); OnPropertyChanged("Name1"); }
		}

		[XmlIgnore]
		public string Name2
		{
			get { if (traducs != "") return getArgument(traducs, 2); return ""; }
			set { string s = value; traducs = modifieArgument(traducs, 10, 2, s); OnPropertyChanged("Name2"); }
		}

		[XmlIgnore]
		public string Name3
		{
			get { if (traducs != "") return getArgument(traducs, 3); return ""; }
			set { string s = value; traducs = modifieArgument(traducs, 10, 3, s); OnPropertyChanged("Name3"); }
		}

		[XmlIgnore]
		public string Name4
		{
			get { if (traducs != "") return getArgument(traducs, 4); return ""; }
			set { string s = value; traducs = modifieArgument(traducs, 10, 4, s); OnPropertyChanged("Name4"); }
		}
		#region INotifyPropertyChanged implementation

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion

		//-------------------------------
		// Constructor del IPTVGenre
		//-------------------------------
		public IPTVGenre()
		{
		}

		//-------------------------------
		// Cette fonction permet d'extraire un argument contenu dans une chaine de la forme 1,arg1;2,arg2... 
		// 
		// --------------------------
		public string getArgument(string source, int num)
		{
			// Same scan as IPTVChannel.getArgument: keys are integers in ascending order, the
			// first match wins, and "" means absent.
			int current = -1;

			int trouve;
			int trouveR;
			int val;

			if (source == null || source == "")
				return "";

			do
			{
				trouve = source.IndexOf(',', current + 1);
				if (trouve == -1)
				{
					return "";
				}
				String s = source.Substring(current + 1, trouve - current - 1);

				val = int.Parse(s);
				if (val > num)
				{
					return "";
				}
				if (val == num)
				{
					trouveR = source.IndexOf(';', trouve + 1);
					if (trouveR == -1)
						return source.Substring(trouve + 1);
					return source.Substring(trouve + 1, trouveR - trouve - 1);
				}

				trouveR = source.IndexOf(';', trouve + 1);

				current = trouveR;
			}
			while (trouveR != -1);

			return "";
		}

		//-------------------------------
		// Cette fonction permet de remplacer un argument contenu dans une chaine de la forme 1,arg1;2,arg2... 
		// 
		// --------------------------
		public string modifieArgument(string source, int numMax, int num, string val)
		{
			int i;
			// Reads keys 1..numMax, replaces key num, and re-adds the non-empty values in
			// ascending key order; this keeps traducs in the order getArgument relies on.
			string retour = "";
			List<string> lst = new List<string>();
			for (i = 0; i < numMax; i++)
			{
				lst.Add(getArgument(source, i + 1));
			}
			if (num > 0 && num <= numMax)
			{
				num--;
				if (val == null)
					val = "";
				lst[num] = val;
			}
			for (i = 0; i < numMax; i++)
			{
				if (lst[i] != "")
				{
					retour = addArgument(retour, i + 1, lst[i]);
				}
			}

			return retour;
		}

		//-------------------------------
		// Cette fonction permet d'ajouter un argument contenu dans une chaine de la forme 1,arg1;2,arg2... 
		// 
		// --------------------------
		public string addArgument(string source, int num, string arg)
		{
			// Appends "num,arg" with ';' between entries; an empty or null arg leaves source
			// unchanged.
			if (source == null)
				source = "";

			if (arg == null)
				return source;

			if (arg == "")
				return source;

			if (source == "")
				return source + num.ToString() + "," + arg;
			return source + ";" + num.ToString() + "," + arg;
		}

		//-------------------------------------
		// Copy d'un IPTVGenre
		//--------------------------------------
		public IPTVGenre copy()
		{
			// traducs is copied as one string, so all translations carry over along with name and
			// compteur.
			IPTVGenre ip = new IPTVGenre();
			ip.compteur = compteur;
			ip.name = name;
			ip.traducs = traducs;

			return ip;
		}

		//-------------------------------------
		// Il indique si les deux objets sont identiques
		//--------------------------------------
		public bool compare(IPTVGenre ip)
		{
			// Compares traducs as a whole string, so the same translations written in another
			// order would differ; modifieArgument always writes ascending keys, which avoids that
			// for strings it built.
			if (ip.compteur != compteur)
			{
				return false;
			}
			if (ip.name != name)
			{
				return false;
			}
			if (ip.traducs != traducs)
			{
				return false;
			}
			return true;
		}
	}

	/// <summary>
	/// Language entry with a name and a logo; only Name has a property, and it raises no
	/// notification.
	/// </summary>
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class IPTVLangue : INotifyPropertyChanged
	{
		public string name = "";
		public string logo = "";

		[XmlIgnore]
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		#region INotifyPropertyChanged implementation

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion

		//-------------------------------
		// Constructor del IPTVLangue
		//-------------------------------
		public IPTVLangue()
		{
		}
		//-------------------------------------
		// Copy d'un IPTVLangue
		//--------------------------------------
		public IPTVLangue copy()
		{
			IPTVLangue ip = new IPTVLangue();
			ip.name = name;
			ip.logo = logo;

			return ip;
		}

		//-------------------------------------
		// Il indique si les deux objets sont identiques
		//--------------------------------------
		public bool compare(IPTVLangue ip)
		{
			if (ip.name != name)
			{
				return false;
			}
			if (ip.logo != logo)
			{
				return false;
			}
			return true;
		}

	}
}
