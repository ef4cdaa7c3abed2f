/*
 * Describes a named dashboard entry: company, level and type numbers, a database string, five
 * free-form parameters and two lists of TVTDashboardItem. IsExpanded and IsSelected are kept out
 * of XML serialization. Instances sort by name through IComparable, and putArgument passes the
 * same call on to each item in ldi.
 */
using System;
using System.Web;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace QuaviZo.sources
{
    public class TELREVEXDashboard: IComparable
    {
        public int compteur = 0;
        public int company_ID = 0;
        public int level = 0;
        public int dirType = 0;
        public string name = "";
        public string Bdds = "";
        public string Param1 = "";
        public string Param2 = "";
        public string Param3 = "";
        public string Param4 = "";
        public string Param5 = "";

        [XmlIgnore]
        public bool IsExpanded = false;
        [XmlIgnore]
        public bool IsSelected = false;

        public List<TVTDashboardItem> ldi = new List<TVTDashboardItem>();
        public List<TVTDashboardItem> ldiD = new List<TVTDashboardItem>();

        public TELREVEXDashboard()
        {

        }

        /// <summary>
        /// Returns a new dashboard that carries only company_ID and Bdds; the name, level,
        /// parameters and both item lists keep their defaults, so the lists in the copy are empty.
        /// </summary>
        public TELREVEXDashboard copyApplication()
        {
            TELREVEXDashboard app = new TELREVEXDashboard();
            app.company_ID = this.company_ID;
            app.Bdds = this.Bdds;

            return app;
        }
        /// <summary>
        /// Calls putArgument on every item of ldi in list order and leaves ldiD untouched; an empty
        /// ldi does nothing.
        /// </summary>
        public void putArgument()
        {
            if (ldi.Count > 0)
            {
                for (int i = 0; i < ldi.Count; i++)
                {
                    ldi[i].putArgument();
                }
            }
        }
        public void faitArgument()
        {
        }
        int IComparable.CompareTo(object obj)
        {
            // Sorted by name; the cast throws if obj is not a TELREVEXTemplateDef dashboard of
            // this type.
            TELREVEXDashboard ql = (TELREVEXDashboard)obj;
            int rslt = System.String.Compare(this.name, ql.name);
            return rslt;
        }
    }
}
