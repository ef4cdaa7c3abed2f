/*
 * Holds an IPTV setup in memory (channels, radios, channel groups, tariffs, DRM entries and lookup
 * tables) and moves it to and from XML. loadFromString deserializes the whole object, then
 * rebuilds the derived links: genre and DRM display names on each channel, the channel lists
 * inside each channel group from their id lists, and the group lists inside each tariff, in that
 * order, so tariffs end up pointing at groups that already hold their channels. saveToString
 * writes the same object back, saveTVTIPTVConfigToString writes a reduced TVTIPTVConfig with only
 * channels, radios, DRM data and welcome texts, and fabriqueM3u turns one tariff into an M3U
 * playlist. compare and copy walk the same set of collections, and load and save failures are
 * reported through the error field instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Serilog;


namespace QuaviZo.sources
{
    [global::System.Reflection.Obfuscation(Exclude = true)]
    public class IPTVConfig : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when a handler is attached; the data members are plain
        /// public fields, so changing them raises nothing on its own.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Public fields without XmlIgnore, these collections included, are what saveToString
        /// writes and loadFromString reads back; the lists built from id lists after loading are
        /// rebuilt by loadFromString rather than read as links.
        /// </summary>
        public ObservableCollection<IPTVDRM> IPTVDRMS = new ObservableCollection<IPTVDRM>();
        public ObservableCollection<IPTVChannel> IPTVChannels = new ObservableCollection<IPTVChannel>();
        public ObservableCollection<IPTVChannel> IPTVRadios = new ObservableCollection<IPTVChannel>();
        public ObservableCollection<IPTVChannelGroup> IPTVChannelGroups = new ObservableCollection<IPTVChannelGroup>();

        public ObservableCollection<IPTVGenre> IPTVGenres = new ObservableCollection<IPTVGenre>();
        public ObservableCollection<IPTVLangue> IPTVLangues = new ObservableCollection<IPTVLangue>();
        public ObservableCollection<IPTVLocation> IPTVLocations = new ObservableCollection<IPTVLocation>();
        public ObservableCollection<IPTVDevice> IPTVDevices = new ObservableCollection<IPTVDevice>();

        public ObservableCollection<IPTVTariff> IPTVTariffs = new ObservableCollection<IPTVTariff>();

        public ObservableCollection<IPTVGroup> IPTVGroups = new ObservableCollection<IPTVGroup>();

        /// <summary>
        /// XmlIgnore keeps this list out of the XML, so after deserialization it holds only what
        /// the constructor's putCountrys call left in it.
        /// </summary>
        [XmlIgnore]
        public List<IPTVCountry> IPTVCountrys = new List<IPTVCountry>();

        /// <summary>
        /// Not serialized, so a saved and reloaded config starts with an empty client list.
        /// </summary>
        [XmlIgnore]
        public ObservableCollection<IPTVClient> IPTVClients = new ObservableCollection<IPTVClient>();

        /// <summary>
        /// Welcome texts are serialized with the config and passed into TVTIPTVConfig by
        /// saveTVTIPTVConfigToString; copy does not carry them into the new instance.
        /// </summary>
        public string debutMessageBienvenue = "";
        public string finMessageBienvenue = "";
        /// <summary>
        /// These id counters are serialized and copied by copy, so a reloaded or copied config
        /// keeps counting from the same values.
        /// </summary>
        public int uniqueID = 1;
        public int uniqueIDGroup = 1;
        public int uniqueIDGroup1 = 1;
        public int uniqueIDGenre = 1;
        public int uniqueIDLangue = 1;
        public int uniqueIDLocation = 1;
        public int uniqueIDDevice = 1;
        public int uniqueIDTariff = 1;
        public int uniqueIDDrm = 1;

        /// <summary>
        /// Filled by putKodiLanguages, which loadFromString calls on each loaded instance; it is
        /// not serialized.
        /// </summary>
        [XmlIgnore]
        public List<string> kodiLanguages = new List<string>();

        /// <summary>
        /// Has no initializer, so it stays null until assigned elsewhere; getXMLTVChannel checks
        /// for that.
        /// </summary>
        [XmlIgnore]
        public List<XMLTVChannel> XMLTVChannels;
        /// <summary>
        /// Receives the message of the last failure caught in directory creation, serialization,
        /// loading or saving; it is overwritten, not accumulated, and never cleared on success.
        /// </summary>
        [XmlIgnore]
        public String error = "";

        /// <summary>
        /// XmlSerializer also runs this constructor when it builds an instance during
        /// loadFromString.
        /// </summary>
        public IPTVConfig()
        {
            putCountrys();
        }
        public void putCountrys()
        {
            IPTVCountrys = new List<IPTVCountry>();


            IPTVCountrys.Sort();
        }
        /// <summary>
        /// Encodes the string as UTF-8 without any preamble; a null argument makes GetBytes throw.
        /// </summary>
        public byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }
        /// <summary>
        /// Decodes the whole array as UTF-8; used to turn the serializer's memory stream back into
        /// a string.
        /// </summary>
        public string UTF8ByteArrayToString(Byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            string constructedString = encoding.GetString(characters, 0, characters.Length);
            return (constructedString);
        }

        /// <summary>
        /// Creates one directory if it is missing; any exception is swallowed without setting
        /// error.
        /// </summary>
        public void TVTCreateDirectory(String dir)
        {
            try
            {
                if (Directory.Exists(dir) == false)
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Creates every parent directory of a file path split on backslashes, leaving out the last
        /// segment, which is taken as the file name. Example: "C:\a\b\f.xml" gives st "C:", then
        /// "C:\a", then the loop creates "C:\a\b" and stops at "f.xml"; Directory.CreateDirectory
        /// also creates any missing intermediate folders. With "C:\a\f.xml" the loop never runs and
        /// "C:\a" is created by the branch before it.
        /// </summary>
        public void creeTousDirectory(String filename)
        {
            try
            {
                string st;
                string sit;
                long numCar;

                sit = filename;

                // A UNC path begins with two backslashes, so the first split is looked for from
                // index 2 and the server name stays in the first segment: "\\srv\share\d\f" gives
                // "\\srv", then "\\srv\share", then "\\srv\share\d" is created.
                if (sit.StartsWith("\\\\", StringComparison.OrdinalIgnoreCase))
                {
                    numCar = sit.IndexOf('\\', 2);
                }
                else
                {
                    numCar = sit.IndexOf('\\');
                }
                // When no backslash is found, numCar is -1 and Substring throws here; the catch
                // turns that into error text and nothing is created. A path with only one
                // backslash fails the same way at the second Substring.
                st = sit.Substring(0, (int)numCar);
                sit = sit.Substring((int)numCar + 1);
                if (numCar != -1)
                {
                    numCar = sit.IndexOf('\\');
                    st = st + "\\" + sit.Substring(0, (int)numCar);
                    sit = sit.Substring((int)numCar + 1);
                    numCar = sit.IndexOf('\\');
                    // Covers the case where only one folder level follows the first segment, which
                    // the loop below would otherwise not create.
                    if (numCar == -1)
                    {
                        TVTCreateDirectory(st);
                    }
                    while (numCar != -1)
                    {
                        st = st + "\\" + sit.Substring(0, (int)numCar);
                        sit = sit.Substring((int)numCar + 1);
                        TVTCreateDirectory(st);
                        numCar = sit.IndexOf('\\');
                    }
                }
            }
            catch (Exception ex)
            {
                error = "error in creeTousDirectory1: " + ex.Message;
            }
        }

        /// <summary>
        /// Splits the fixed comma-separated list and appends each name to kodiLanguages.
        /// Parentheses and spaces stay part of the name, so "Chinese (Simple)" is one entry. The
        /// list is not cleared first, so a second call adds every name again.
        /// </summary>
        public void putKodiLanguages()
        {
            String lang;
            String langues = "Afrikaans,Albanian,Amharic,Arabic,Armenian,Azerbaijani,Basque,Belarusian,Bosnian,Bulgarian,Burmese,Catalan,Chinese (Simple),Chinese (Traditional),Croatian,Czech,Danish,Dutch,English,English (Australia),English (New Zealand),English (US),Esperanto,Estonian,Faroese,Finnish,French,French (Canada),Galician,German,Greek,Hebrew,Hindi (Devanagiri),Hungarian,Icelandic,Indonesian,Italian,Japanese,Korean,Latvian,Lithuanian,Macedonian,Malay,Malayalam,Maltese,Maori,Mongolian (Mongolia),Norwegian,Ossetic,Persian,Persian (Iran),Polish,Portuguese,Portuguese (Brazil),Romanian,Russian,Serbian,Serbian (Cyrillic),Sinhala,Slovak,Slovenian,Spanish,Spanish (Argentina),Spanish (Mexico),Swedish,Tajik,Tamil (India),Telugu,Thai,Turkish,Ukrainian,Uzbek,Vietnamese,Welsh";
            while (langues != "")

            {
                int pos = langues.IndexOf(',');
                if (pos != -1)
                {
                    lang = langues.Substring(0, pos);
                    langues = langues.Substring(pos + 1);
                }
                else
                {
                    lang = langues;
                    langues = "";

                }
                kodiLanguages.Add(lang);
            }
        }
        /// <summary>
        /// Sets the channel's categoryC to the name of the genre whose compteur equals its category
        /// id. Example: category 3 with genres {1:"News", 3:"Sport"} gives "Sport", while category
        /// 9 falls back to IPTVGenres[0].name, "News". With a null channel or no genres, categoryC
        /// is left unchanged.
        /// </summary>
        public void putGenre(IPTVChannel iptv)
        {
            if ((iptv != null) && (IPTVGenres.Count > 0))
            {
                iptv.categoryC = "";
                for (int i = 0; i < IPTVGenres.Count; i++)
                {
                    if (iptv.category == IPTVGenres[i].compteur)
                    {
                        iptv.categoryC = IPTVGenres[i].name;
                        break;
                    }
                }
                if (iptv.categoryC == "")
                {
                    iptv.categoryC = IPTVGenres[0].name;
                }

            }
        }
        /// <summary>
        /// Same lookup as putGenre for the DRM id: drmC becomes the matching DRM entry's name, or
        /// the first entry's name when no compteur matches, and nothing changes when the DRM list
        /// is empty.
        /// </summary>
        public void putDrm(IPTVChannel iptv)
        {
            if ((iptv != null) && (IPTVDRMS.Count > 0))
            {
                iptv.drmC = "";
                for (int i = 0; i < IPTVDRMS.Count; i++)
                {
                    if (iptv.drm == IPTVDRMS[i].compteur)
                    {
                        iptv.drmC = IPTVDRMS[i].name;
                        break;
                    }
                }
                if (iptv.drmC == "")
                {
                    iptv.drmC = IPTVDRMS[0].name;
                }
            }
        }

        /// <summary>
        /// Turns the group's stored channel ids into channel objects by matching compteur in
        /// IPTVChannels, in id-list order; ids with no match are skipped and radios are not
        /// searched. The group's list is not cleared, so calling this twice doubles its entries.
        /// </summary>
        public void putChannelsInGroup(IPTVChannelGroup group)
        {
            if ((group.channelIDs.Count > 0) && (IPTVChannels.Count > 0))
            {
                for (int i = 0; i < group.channelIDs.Count; i++)
                {
                    int c = group.channelIDs[i];
                    for (int j = 0; j < IPTVChannels.Count; j++)
                    {
                        if (IPTVChannels[j].compteur == c)
                        {
                            group.IPTVChannels.Add(IPTVChannels[j]);
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Looks up a location name by compteur; the first match wins. Id 0 with no match is
        /// treated as "no location" and gives an empty string, while any other unknown id gives a
        /// readable not-found message instead of throwing.
        /// </summary>
        public String getLocationName(int location)
        {
            if (IPTVLocations != null)
            {
                if (IPTVLocations.Count > 0)
                {
                    for (int j = 0; j < IPTVLocations.Count; j++)
                    {
                        if (IPTVLocations[j].compteur == location)
                        {
                            return (IPTVLocations[j].name);
                        }
                    }

                }
            }
            if (location == 0)
            {
                return "";
            }
            return "Location ID: " + location.ToString() + " not there...";
        }
        /// <summary>
        /// Same pattern as getLocationName for tariffs: the first tariff whose compteur matches
        /// gives its name, 0 with no match gives "", and any other id gives the not-found message
        /// text.
        /// </summary>
        public String getTariffName(int tariff)
        {
            if (IPTVTariffs != null)
            {
                if (IPTVTariffs.Count > 0)
                {
                    for (int j = 0; j < IPTVTariffs.Count; j++)
                    {
                        if (IPTVTariffs[j].compteur == tariff)
                        {
                            return (IPTVTariffs[j].name);
                        }
                    }

                }
            }
            if (tariff == 0)
            {
                return "";
            }
            return "Location ID: " + tariff.ToString() + " not there...";
        }

        /// <summary>
        /// Resolves each id in channelGroupIDs to the channel group with that compteur and appends
        /// it to the tariff's IPTVChannels list, which holds groups, not channels. Unknown ids are
        /// skipped, and the list is appended to, not rebuilt, on each call.
        /// </summary>
        public void putChannelGroupsInTariff(IPTVTariff group)
        {
            if ((group.channelGroupIDs.Count > 0) && (IPTVChannels.Count > 0))
            {
                for (int i = 0; i < group.channelGroupIDs.Count; i++)
                {
                    int c = group.channelGroupIDs[i];
                    for (int j = 0; j < IPTVChannelGroups.Count; j++)
                    {
                        if (IPTVChannelGroups[j].compteur == c)
                        {
                            group.IPTVChannels.Add(IPTVChannelGroups[j]);
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the sid of the first XMLTV entry that lists the given name, or "" when there is
        /// none.
        /// </summary>
        public String getXMLId(String name)
        {
            XMLTVChannel xmlTVChannel = getXMLTVChannel(name);
            if (xmlTVChannel != null)
            {
                return xmlTVChannel.sid;
            }
            return "";
        }
        /// <summary>
        /// Each XMLTV entry carries several alternative names; the name is compared with each of
        /// them by ordinal case-insensitive comparison, so "news" matches "NEWS". Entries are
        /// searched in list order and the first hit is returned; null comes back when the list is
        /// null, empty or holds no match.
        /// </summary>
        public XMLTVChannel? getXMLTVChannel(String name)
        {
            if ((XMLTVChannels != null) && (XMLTVChannels.Count > 0))
            {
                for (int i = 0; i < XMLTVChannels.Count; i++)
                {
                    if (XMLTVChannels[i].channels.Count > 0)
                    {
                        for (int j = 0; j < XMLTVChannels[i].channels.Count; j++)
                        {
                            if (String.Compare(XMLTVChannels[i].channels[j], name, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                return XMLTVChannels[i];
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Flattens a tariff into one list of channels, going group by group and then channel by
        /// channel. The running number is attached before sorting: groups A{x,y} and B{z} give "1 -
        /// x", "2 - y", "3 - z", so the numbers follow tariff and group order whatever order Sort
        /// leaves. A channel in two groups appears twice. A null or empty tariff gives an empty
        /// list.
        /// </summary>
        public List<IPTVChannelList> refaitListeChannels(IPTVTariff? curGroupe)
        {
            List<IPTVChannelList> iptvCl = new List<IPTVChannelList>();
            if ((curGroupe != null) && (curGroupe.IPTVChannels != null) && (curGroupe.IPTVChannels.Count > 0))
            {
                int ct = 1;
                for (int i = 0; i < curGroupe.IPTVChannels.Count; i++)
                {
                    IPTVChannelGroup g = curGroupe.IPTVChannels[i];
                    if ((g.IPTVChannels != null) && (g.IPTVChannels.Count > 0))
                    {
                        for (int j = 0; j < g.IPTVChannels.Count; j++)
                        {
                            IPTVChannelList iptvc = new IPTVChannelList();
                            iptvc.name = ct.ToString() + " - " + g.IPTVChannels[j].name;
                            iptvc.iptv = g.IPTVChannels[j];
                            iptvCl.Add(iptvc);
                            ct++;
                        }
                    }
                }
            }

            iptvCl.Sort();
            return iptvCl;
        }
        /// <summary>
        /// Builds the playlist text for one tariff: the "#EXTM3U" header, then for each channel of
        /// refaitListeChannels an "#EXTINF:-1" line and its url on the next line. A channel whose
        /// XMLId is not empty also gets a tvg-id attribute, e.g. "#EXTINF:-1 tvg-id=\"n1\",News".
        /// Returns "" for a null tariff or one with no channels.
        /// </summary>
        public string fabriqueM3u(IPTVTariff? myTariff)
        {
            string erreurs = "";
            string m3uFileContents = "";
            try
            {
                if (myTariff == null) return "";
                List<IPTVChannelList> iptvCl = refaitListeChannels(myTariff);
                if (iptvCl.Count > 0)
                {
                    m3uFileContents = "#EXTM3U\n";
                    for (int i = 0; i < iptvCl.Count; i++)
                    {
                        IPTVChannelList c = iptvCl[i];
                        if (c.iptv.XMLId == "")
                        {
                            m3uFileContents = m3uFileContents + "#EXTINF:-1," + c.iptv.name + "\n" + c.iptv.url + "\n";

                        }
                        else
                        {
                            m3uFileContents = m3uFileContents + "#EXTINF:-1 tvg-id=\"" + c.iptv.XMLId + "\"," + c.iptv.name + "\n" + c.iptv.url + "\n";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                erreurs = ex.Message.ToString();
            }
            return m3uFileContents;
        }
        /// <summary>
        /// Builds the reduced export form and serializes it to an indented UTF-8 XML string.
        /// Channels keep name, number, uri and logo; radios keep the same four fields but no DRM
        /// data. On a serialization failure error is set and "" is returned.
        /// </summary>
        public string saveTVTIPTVConfigToString()
        {
            // Convertir IPTVConfig en TVTIPTVConfig
            TVTIPTVConfig tvtIPTVConfig = new TVTIPTVConfig();
            tvtIPTVConfig.debutMessageBienvenue = this.debutMessageBienvenue;
            tvtIPTVConfig.finMessageBienvenue = this.finMessageBienvenue;
            if(IPTVChannels.Count > 0)
            {
                for (int i = 0; i < IPTVChannels.Count; i++)
                {
                    TVTIPTVChannel tvtIPTVChannel = new TVTIPTVChannel();
                    tvtIPTVChannel.name = this.IPTVChannels[i].name;
                    tvtIPTVChannel.number = this.IPTVChannels[i].number;
                    tvtIPTVChannel.uri = this.IPTVChannels[i].url;
                    tvtIPTVChannel.logo = this.IPTVChannels[i].logo;
                    // A drm value of 0 means the channel has no DRM; otherwise the entry with the
                    // same compteur supplies id, type and url, and an id with no matching entry
                    // leaves those fields unset.
                    if (this.IPTVChannels[i].drm != 0)
                    {
                        if ((IPTVDRMS != null) && (IPTVDRMS.Count>0))
                        {
                            for (int ij = 0; ij < IPTVDRMS.Count; ij++)
                            {
                                if (IPTVDRMS[ij].compteur == this.IPTVChannels[i].drm)
                                {
                                    tvtIPTVChannel.drmId = IPTVDRMS[ij].compteur;
                                    tvtIPTVChannel.drmType = IPTVDRMS[ij].type;
                                    tvtIPTVChannel.drmUrl = IPTVDRMS[ij].url;
                                    break;
                                }
                            }
                        }
                    }

                    tvtIPTVConfig.Channels.Add(tvtIPTVChannel);
                }
            }
            if (IPTVRadios.Count > 0)
            {
                for (int i = 0; i < IPTVRadios.Count; i++)
                {
                    TVTIPTVChannel tvtIPTVChannel = new TVTIPTVChannel();
                    tvtIPTVChannel.name = this.IPTVRadios[i].name;
                    tvtIPTVChannel.number = this.IPTVRadios[i].number;
                    tvtIPTVChannel.uri = this.IPTVRadios[i].url;
                    tvtIPTVChannel.logo = this.IPTVRadios[i].logo;
                    tvtIPTVConfig.Radios.Add(tvtIPTVChannel);
                }
            }
            // All DRM entries are exported as well, including ones no channel refers to.
            if (IPTVDRMS.Count > 0)
            {
                for (int i = 0; i < IPTVDRMS.Count; i++)
                {
                    TVTIPTVDRM tvtIPTVDRM = new TVTIPTVDRM();
                    tvtIPTVDRM.compteur = IPTVDRMS[i].compteur;
                    tvtIPTVDRM.name = IPTVDRMS[i].name;
                    tvtIPTVDRM.type = IPTVDRMS[i].type;
                    tvtIPTVDRM.url = IPTVDRMS[i].url;
                    tvtIPTVConfig.DRMs.Add(tvtIPTVDRM);
                }
            }

            try
            {
                string contents = null;
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer serializer = new XmlSerializer(typeof(TVTIPTVConfig));
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = Formatting.Indented;
                serializer.Serialize(xmlTextWriter, tvtIPTVConfig);
                // BaseStream is the same memory stream the writer was given; its whole buffer is
                // decoded back into the returned string.
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                contents = UTF8ByteArrayToString(memoryStream.ToArray());
                return contents;
            }

            catch (Exception ex)
            {
                error = "IPTVConfig::saveToString fail to serialize error:" + ex.Message;
            }

            return "";
        }

        /// <summary>
        /// Serializes this whole object, except members marked XmlIgnore, as indented UTF-8 XML. On
        /// failure error is set and "" is returned, so an empty result means the serialization
        /// failed.
        /// </summary>
        public string saveToString()
        {
            try
            {
                string contents = null;
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer serializer = new XmlSerializer(typeof(IPTVConfig));
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = Formatting.Indented;
                serializer.Serialize(xmlTextWriter, this);
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                contents = UTF8ByteArrayToString(memoryStream.ToArray());
                return contents;
            }

            catch (Exception ex)
            {
                error = "IPTVConfig::saveToString fail to serialize error:" + ex.Message;
            }

            return "";
        }

        /// <summary>
        /// Returns null for a null or empty string without setting error. Otherwise it deserializes
        /// a fresh instance and fills in what the XML holds only as ids. The steps run in this
        /// order because each tariff's groups must already contain their channels. Errors are
        /// written to this instance's error, not to the one returned, and after a failure the
        /// result is null or an instance only partly filled in.
        /// </summary>
        public IPTVConfig loadFromString(string s)
        {
            if (s == null || s == "")
            {
                return null;
            }
            IPTVConfig myC=null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(IPTVConfig));
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
                myC = (IPTVConfig)serializer.Deserialize(memoryStream);
                if (myC.IPTVChannels.Count > 0)
                {
                    for (int i = 0; i < myC.IPTVChannels.Count; i++)
                    {
                        myC.putGenre(myC.IPTVChannels[i]);
                        myC.putDrm(myC.IPTVChannels[i]);
                    }
                }
                if (myC.IPTVChannelGroups.Count > 0)
                {
                    for (int i = 0; i < myC.IPTVChannelGroups.Count; i++)
                    {
                        myC.putChannelsInGroup(myC.IPTVChannelGroups[i]);
                    }
                }
              
                if (myC.IPTVTariffs.Count > 0)
                {
                    for (int i = 0; i < myC.IPTVTariffs.Count; i++)
                    {
                        myC.putChannelGroupsInTariff(myC.IPTVTariffs[i]);
                    }
                }
                // IPTVCountrys is not in the XML, so this list starts with what the constructor
                // left in it.
                if(myC.IPTVCountrys.Count == 0) {
                    myC.putCountrys();
                }
                myC.putKodiLanguages();

            }
            catch (Exception ex)
            {
                error = "IPTVConfi::loadFromString fail to deserialize error:" + ex.Message;
            }

            return myC;
        }



        /// <summary>
        /// Reads the whole file as UTF-8 and hands the text to loadFromString. A read failure sets
        /// error and returns null, and an empty file also gives null through loadFromString.
        /// </summary>
        public IPTVConfig? load(String filename)
        {
            try
            {
                StreamReader sr = new StreamReader(filename, Encoding.UTF8);
                string result = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();
                return loadFromString(result);
            }
            catch (Exception ex)
            {
                error = "IPTVConfig fail to load " + filename + " error:" + ex.Message;
            }

            return null;
        }

        /// <summary>
        /// Serializes first, then creates the missing folders of the path, then overwrites the
        /// file. A failed serialization still writes its empty string, which leaves an empty file.
        /// Failures here set error instead of throwing.
        /// </summary>
        public void save(String filename)
        {
            try
            {
                string buf = saveToString();
                this.creeTousDirectory(filename);
                StreamWriter sw2 = File.CreateText(filename);
                sw2.Write(buf);
                sw2.Close();
                sw2.Dispose();
            }
            catch (Exception ex)
            {
                error = "IPTVConfig fail to save " + filename + " error:" + ex.Message;
            }
        }

        /// <summary>
        /// Compares the collections by position, so the same elements in a different order count as
        /// different; each pair is judged by the element type's own compare. The welcome texts, id
        /// counters and XmlIgnore lists are not compared. ipc must not be null.
        /// </summary>
        public bool compare(IPTVConfig ipc)
        {
            if (ipc.IPTVChannels.Count != IPTVChannels.Count)
            {
                return false;
            }
            if (ipc.IPTVChannels.Count > 0)
            {
                for (int i = 0; i < ipc.IPTVChannels.Count; i++)
                {
                    if (ipc.IPTVChannels[i].compare(IPTVChannels[i]) == false)
                    {
                        return false;
                    }
                }
            }

            if (ipc.IPTVRadios.Count != IPTVRadios.Count)
            {
                return false;
            }
            if (ipc.IPTVRadios.Count > 0)
            {
                for (int i = 0; i < ipc.IPTVRadios.Count; i++)
                {
                    if (ipc.IPTVRadios[i].compare(IPTVRadios[i]) == false)
                    {
                        return false;
                    }
                }
            }

            if (ipc.IPTVChannelGroups.Count != IPTVChannelGroups.Count)
            {
                return false;
            }
            if (ipc.IPTVChannelGroups.Count > 0)
            {
                for (int i = 0; i < ipc.IPTVChannelGroups.Count; i++)
                {
                    if (ipc.IPTVChannelGroups[i].compare(IPTVChannelGroups[i]) == false)
                    {
                        return false;
                    }
                }
            }

            if (ipc.IPTVGroups.Count != IPTVGroups.Count)
            {
                return false;
            }
            if (ipc.IPTVGroups.Count > 0)
            {
                for (int i = 0; i < ipc.IPTVGroups.Count; i++)
                {
                    if (ipc.IPTVGroups[i].compare(IPTVGroups[i]) == false)
                    {
                        return false;
                    }
                }
            }

            if (ipc.IPTVGenres.Count != IPTVGenres.Count)
            {
                return false;
            }
            if (ipc.IPTVGenres.Count > 0)
            {
                for (int i = 0; i < ipc.IPTVGenres.Count; i++)
                {
                    if (ipc.IPTVGenres[i].compare(IPTVGenres[i]) == false)
                    {
                        return false;
                    }
                }
            }
            if (ipc.IPTVLangues.Count != IPTVLangues.Count)
            {
                return false;
            }
            if (ipc.IPTVLangues.Count > 0)
            {
                for (int i = 0; i < ipc.IPTVLangues.Count; i++)
                {
                    if (ipc.IPTVLangues[i].compare(IPTVLangues[i]) == false)
                    {
                        return false;
                    }
                }
            }
            if (ipc.IPTVLocations.Count != IPTVLocations.Count)
            {
                return false;
            }
            if (ipc.IPTVLocations.Count > 0)
            {
                for (int i = 0; i < ipc.IPTVLocations.Count; i++)
                {
                    if (ipc.IPTVLocations[i].compare(IPTVLocations[i]) == false)
                    {
                        return false;
                    }
                }
            }
            if (ipc.IPTVDevices.Count != IPTVDevices.Count)
            {
                return false;
            }
            if (ipc.IPTVDevices.Count > 0)
            {
                for (int i = 0; i < ipc.IPTVDevices.Count; i++)
                {
                    if (ipc.IPTVDevices[i].compare(IPTVDevices[i]) == false)
                    {
                        return false;
                    }
                }
            }
            if (ipc.IPTVTariffs.Count != IPTVTariffs.Count)
            {
                return false;
            }
            if (ipc.IPTVTariffs.Count > 0)
            {
                for (int i = 0; i < ipc.IPTVTariffs.Count; i++)
                {
                    if (ipc.IPTVTariffs[i].compare(IPTVTariffs[i]) == false)
                    {
                        return false;
                    }
                }
            }
            if (ipc.IPTVDRMS.Count != IPTVDRMS.Count)
            {
                return false;
            }
            if (ipc.IPTVDRMS.Count > 0)
            {
                for (int i = 0; i < ipc.IPTVDRMS.Count; i++)
                {
                    if (ipc.IPTVDRMS[i].compare(IPTVDRMS[i]) == false)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The new instance runs the constructor, so putCountrys has already run on it. Elements
        /// are duplicated through each type's copy method, DRM entries field by field. The group
        /// and tariff links inside them depend on those methods.
        /// </summary>
        public IPTVConfig copy()
        {
            // Each collection is rebuilt in the same order, so compare on the original and the
            // copy matches position by position.
            IPTVConfig ipc = new IPTVConfig();

            if (IPTVChannels.Count > 0)
            {
                for (int i = 0; i < IPTVChannels.Count; i++)
                {
                    ipc.IPTVChannels.Add(IPTVChannels[i].copy());
                }
            }
            if (IPTVRadios.Count > 0)
            {
                for (int i = 0; i < IPTVRadios.Count; i++)
                {
                    ipc.IPTVRadios.Add(IPTVRadios[i].copy());
                }
            }
            if (IPTVChannelGroups.Count > 0)
            {
                for (int i = 0; i < IPTVChannelGroups.Count; i++)
                {
                    ipc.IPTVChannelGroups.Add(IPTVChannelGroups[i].copy());
                }
            }

            if (IPTVGroups.Count > 0)
            {
                for (int i = 0; i < IPTVGroups.Count; i++)
                {
                    ipc.IPTVGroups.Add(IPTVGroups[i].copy());
                }
            }

            if (IPTVGenres.Count > 0)
            {
                for (int i = 0; i < IPTVGenres.Count; i++)
                {
                    ipc.IPTVGenres.Add(IPTVGenres[i].copy());
                }
            }
            if (IPTVLangues.Count > 0)
            {
                for (int i = 0; i < IPTVLangues.Count; i++)
                {
                    ipc.IPTVLangues.Add(IPTVLangues[i].copy());
                }
            }
            if (IPTVLocations.Count > 0)
            {
                for (int i = 0; i < IPTVLocations.Count; i++)
                {
                    ipc.IPTVLocations.Add(IPTVLocations[i].copy());
                }
            }
            if (IPTVDevices.Count > 0)
            {
                for (int i = 0; i < IPTVDevices.Count; i++)
                {
                    ipc.IPTVDevices.Add(IPTVDevices[i].copy());
                }
            }

            if (IPTVTariffs.Count > 0)
            {
                for (int i = 0; i < IPTVTariffs.Count; i++)
                {
                    ipc.IPTVTariffs.Add(IPTVTariffs[i].copy());
                }
            }
            if (IPTVDRMS.Count > 0)
            {
                for (int i = 0; i < IPTVDRMS.Count; i++)
                {
                    ipc.IPTVDRMS.Add(new IPTVDRM { name = IPTVDRMS[i].name, compteur = IPTVDRMS[i].compteur, type = IPTVDRMS[i].type, url = IPTVDRMS[i].url });
                }
            }

            // The counters are carried over so new ids made in the copy keep counting from the
            // same values; the welcome texts, kodiLanguages and XMLTVChannels are not carried
            // over.
            ipc.uniqueID = uniqueID;
            ipc.uniqueIDGroup = uniqueIDGroup;
            ipc.uniqueIDGroup1 = uniqueIDGroup1;
            ipc.uniqueIDGenre = uniqueIDGenre;
            ipc.uniqueIDLangue = uniqueIDLangue;
            ipc.uniqueIDLocation = uniqueIDLocation;
            ipc.uniqueIDDevice = uniqueIDDevice;
            ipc.uniqueIDTariff = uniqueIDTariff;
            ipc.uniqueIDDrm = uniqueIDDrm;
            return ipc;
        }

    }
}
