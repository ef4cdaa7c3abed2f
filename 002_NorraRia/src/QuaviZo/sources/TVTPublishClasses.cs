/*
 * Data classes for publish and sync descriptors that XmlSerializer reads and writes. TVTSInfoFile
 * is the root of an info document and nests a list of TVTSInfoFileDesign entries, each with its
 * own list of image names. TVTSRectsITEM holds one numbered rectangle, and TVTSyncFile holds a
 * named file with a flag. Fields marked XmlIgnore, such as every and pel, are not in the XML and
 * must be set in code after loading.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class TVTSRectsITEM
    {

        private byte numField;

        /// <summary>
        /// left, top, tx and ty are ushort, so they range from 0 to 65535 and cannot be negative;
        /// num is a byte, 0 to 255.
        /// </summary>
        private ushort leftField;

        private ushort topField;

        private ushort txField;

        private ushort tyField;

        public byte num
        {
            get
            {
                return this.numField;
            }
            set
            {
                this.numField = value;
            }
        }
        public ushort left
        {
            get
            {
                return this.leftField;
            }
            set
            {
                this.leftField = value;
            }
        }
        public ushort top
        {
            get
            {
                return this.topField;
            }
            set
            {
                this.topField = value;
            }
        }

        public ushort tx
        {
            get
            {
                return this.txField;
            }
            set
            {
                this.txField = value;
            }
        }

        public ushort ty
        {
            get
            {
                return this.tyField;
            }
            set
            {
                this.tyField = value;
            }
        }
    }

    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public class TVTSyncFile
    {
        public int type;
        public bool doit;
        public string name = "";
    }

    [System.Xml.Serialization.XmlRootAttribute("TVTSInfoFile")]
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public class TVTSInfoFile
    {
        public int type;
        public DateTime date;
        public long len;
        public string name = "";
        public string s1 = "";
        /// <summary>
        /// Both hours keep 3 when the XML has no startHour or endHour element, because the
        /// deserializer leaves the initializer value in place.
        /// </summary>
        public int startHour = 3;
        public int endHour = 3;
        public int v1;
        public int v2;
        [XmlIgnoreAttribute]
        public int every;
        public int id;
        public string XMLScreenOn = "";
        public string XMLScreenOff = "";
        public string XMLScreenState = "";
        public int ChangeOnlyAfterEndOfCycle;
        public int playlistMode;
        public bool iptv;
        public string iptvDir = "";
        public string emergencyDatabase = "";
        public int scheduleLevelId;
        public string SamsungScreenCommand = "";
        public int generalSwitchOff;
        [XmlIgnoreAttribute]
        public TVTPublishElt pel=null;
        /// <summary>
        /// Written as a Fields element that holds one Field element per design. It starts as an
        /// empty list, not null.
        /// </summary>
        [XmlArray("Fields")]
        [XmlArrayItem("Field")]
        public List<TVTSInfoFileDesign> fields=new List<TVTSInfoFileDesign>();
    }

    [System.Xml.Serialization.XmlRootAttribute("TVTSInfoFileDesign")]
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public class TVTSInfoFileDesign
    {
        public string DesignName="";
        /// <summary>
        /// Written as an Images element with one Image string per entry.
        /// </summary>
        [XmlArray("Images")]
        [XmlArrayItem("Image")]
        public List<string> images=new List<string>();
    }
}
