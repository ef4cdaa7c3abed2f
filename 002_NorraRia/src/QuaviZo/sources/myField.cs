using System.Collections.Generic;
using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// One column of a myXML database: its settings, its sub-columns, and one record per row.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class myField
    {
        public string name = "";
        public string type = "";
        public bool notVisibleTVT = false;
        public bool notVisibleWEB = false;
        public bool hideColumnWEB = false;
        public bool notEditWEB = false;
        public bool heritage = false;
        public bool obligatoire = false;
        public string columnTitle = "";
        public int columnWidth = 0;
        public int columnMinWidth = 0;
        public string defaultValue = "";
        public int numList = 0;
        public int tableID = 0;
        public string tableName = "";
        public string tableField = "";
        public List<myField> fields = new List<myField>();
        public List<myRecord> records = new List<myRecord>();

        /// <summary>
        /// Copy of the settings and sub-columns; the records are not copied.
        /// </summary>
        public myField copie()
        {
            myField res = (myField)MemberwiseClone();
            res.fields = new List<myField>();
            foreach (myField f in fields)
                res.fields.Add(f.copie());
            res.records = new List<myRecord>();
            return res;
        }
    }

    /// <summary>
    /// One value of a column: the text, its media id and thumbnail, and its sub-rows. mfl marks
    /// a pending edit, whose value, id and thumbnail are mval, mid and mvign.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class myRecord
    {
        public string val = "";
        public int id = 0;
        public string vign = "";
        public bool mfl = false;
        public string mval = "";
        public int mid = 0;
        public string mvign = "";
        public List<myRecordL> recordls = new List<myRecordL>();
    }

    /// <summary>
    /// One sub-row: a record per sub-column.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class myRecordL
    {
        public List<myRecord> records = new List<myRecord>();
    }

    /// <summary>
    /// Row id, order and stored place, sorted by order.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class myRecordO : IComparable<myRecordO>
    {
        public int id = 0;
        public int order = 0;
        public int place = 0;

        public int CompareTo(myRecordO? other) => other == null ? 1 : order.CompareTo(other.order);
    }
}
