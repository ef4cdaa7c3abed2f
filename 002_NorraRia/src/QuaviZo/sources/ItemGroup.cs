/*
 * Uses the same XML element names as Item but has no START, END, NEXT or CYCLE, and serializes
 * under root element ITEM. It has three constructors and no other logic.
 */
namespace QuaviZo.sources
{
    [System.Xml.Serialization.XmlRootAttribute("ITEM"), System.Reflection.Obfuscation(Exclude = true)]
    public class ItemGroup
    {
        [System.Xml.Serialization.XmlElementAttribute("TYPE")]
        public int type;
        [System.Xml.Serialization.XmlElementAttribute("NAME")]
        public string name;
        [System.Xml.Serialization.XmlElementAttribute("DUR")]
        public int duration;
        [System.Xml.Serialization.XmlElementAttribute("LWT")]
        public int lwt = 0;
        [System.Xml.Serialization.XmlElementAttribute("IN")]
        public int inPoint = 0;
        [System.Xml.Serialization.XmlElementAttribute("OUT")]
        public int outPoint = 0;
        [System.Xml.Serialization.XmlElementAttribute("TDUR")]
        public int totalDuration = 0;
        [System.Xml.Serialization.XmlElementAttribute("COND")]
        public string cond = "";
        [System.Xml.Serialization.XmlElementAttribute("PAR1")]
        public string par1 = "";
        [System.Xml.Serialization.XmlElementAttribute("PAR2")]
        public string par2 = "";

        [System.Xml.Serialization.XmlElementAttribute("ID")]
        public int Id = 0;
        [System.Xml.Serialization.XmlElementAttribute("TITLE")]
        public string title = "";
        [System.Xml.Serialization.XmlElementAttribute("COMMENT")]
        public string comment = "";
        [System.Xml.Serialization.XmlElementAttribute("NEXTS")]
        public string Next = "";
        [System.Xml.Serialization.XmlElementAttribute("FLAG")]
        public int Flag = 0;

        /// <summary>
        /// Parameterless constructor required by XmlSerializer; name stays null until set.
        /// </summary>
        public ItemGroup()
        {
        }
        /// <summary>
        /// Sets type, name, duration, lwt, inPoint, outPoint and totalDuration; the string fields,
        /// Id and Flag keep their defaults.
        /// </summary>
        public ItemGroup(int mtype, string mname, int mduration, int mlwt,
        int inp, int outp, int td)
        {
            type = mtype;
            duration = mduration;
            name = mname;
            lwt = mlwt;
            inPoint = inp;
            outPoint = outp;
            totalDuration = td;
        }
        /// <summary>
        /// Three-value form; lwt, inPoint, outPoint and totalDuration are set to 0, matching their
        /// initializers.
        /// </summary>
        public ItemGroup(int mtype, string mname, int mduration)
        {
            type = mtype;
            duration = mduration;
            name = mname;
            lwt = 0; inPoint = 0; outPoint = 0; totalDuration = 0;
        }
    }
}
