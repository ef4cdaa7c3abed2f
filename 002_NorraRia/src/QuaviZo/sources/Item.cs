/*
 * Record in which every field maps to an XML element with a short upper-case name, so the
 * serialized form doesn't follow the field names. Three constructors fill different subsets of
 * fields, and copyFrom overwrites an existing instance field by field. Any new field must be added
 * to copyFrom by hand.
 */
namespace QuaviZo.sources
{
    public class Item
    {
        [System.Xml.Serialization.XmlElementAttribute("TYPE")]
        public int type;
        [System.Xml.Serialization.XmlElementAttribute("DUR")]
        public int duration;
        [System.Xml.Serialization.XmlElementAttribute("START")]
        public int start;
        [System.Xml.Serialization.XmlElementAttribute("END")]
        public int end;
        /// <summary>
        /// next (element NEXT, an int) and Next (element NEXTS, a string) are separate fields that
        /// differ only in case.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("NEXT")]
        public int next;
        [System.Xml.Serialization.XmlElementAttribute("CYCLE")]
        public int cycle;
        [System.Xml.Serialization.XmlElementAttribute("NAME")]
        public string name;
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
        /// XmlSerializer needs this public parameterless constructor; name stays null here until
        /// set.
        /// </summary>
        public Item()
        {
        }
        /// <summary>
        /// Sets eleven values. cond, par1, par2, title, comment and Next keep their empty defaults,
        /// and Id and Flag stay 0.
        /// </summary>
        public Item(int mtype, string mname, int mduration, int mstart, int mend, int mnext, int mcycle, int mlwt,
        int inp, int outp, int td)
        {
            type = mtype;
            duration = mduration;
            start = mstart;
            end = mend;
            next = mnext;
            cycle = mcycle;
            name = mname;
            lwt = mlwt;
            inPoint = inp;
            outPoint = outp;
            totalDuration = td;
        }
        /// <summary>
        /// Only type, name and duration are given; every other int is set to 0, the value it
        /// already holds.
        /// </summary>
        public Item(int mtype, string mname, int mduration)
        {
            type = mtype;
            duration = mduration;
            name = mname;
            start = 0; end = 0; next = 0; cycle = 0;
            lwt = 0; inPoint = 0; outPoint = 0; totalDuration = 0;
        }
        /// <summary>
        /// Copies all nineteen fields from i. A null i throws NullReferenceException on the first
        /// assignment, before anything changes.
        /// </summary>
        public void copyFrom(Item i)
        {
            this.type = i.type;
            this.duration = i.duration;
            this.name = i.name;
            this.start = i.start;
            this.end = i.end;
            this.next = i.next;
            this.cycle = i.cycle;
            this.lwt = i.lwt;
            this.inPoint = i.inPoint;
            this.outPoint = i.outPoint;
            this.totalDuration = i.totalDuration;
            this.cond = i.cond;
            this.par1 = i.par1;
            this.par2 = i.par2;
            this.Id = i.Id;
            this.title = i.title;
            this.comment = i.comment;
            this.Next = i.Next;
            this.Flag = i.Flag;
        }
    }
}
