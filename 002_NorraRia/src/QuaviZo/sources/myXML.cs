using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    /// <summary>
    /// Mutable data holder whose public fields are read and written directly by callers and by the
    /// hand-written XML save and load below. No member validates its input, and nothing here
    /// synchronises access to the fields.
    /// </summary>
    public class myXML
    {
        /// <summary>
        /// Integer settings: saveMyXMLToString writes each one as decimal text in its own element,
        /// and loadMyXMLFromString reads it back with Int32.Parse, leaving the field at 0 when the
        /// element is missing or its text does not parse. The exception is id, which this class
        /// neither writes, reads nor copies.
        /// </summary>
        public int flag1;
        public int flag2;
        public int screenType;
        public int screenWidth;
        public int screenHeight;
        public int canvaType;
        public int themeId;
        public int specialType;
        public int modelId;
        public int soundLevel;
        public int id;
        public int previewDesignID;
        public int previewThumbnailID;
        public int typeBDD;
        public int typeVue;

        public int index;
        public int rowHeight;
        public int maxWidth;

        /// <summary>
        /// Set to true by construitTableau when checkOrders finds two sorted rows sharing an order
        /// value. Nothing in this class resets it, so a caller that wants the result of one
        /// particular save has to clear it before that save. XmlIgnore keeps the field out of
        /// XmlSerializer output.
        /// </summary>
        [XmlIgnore]
        public bool updatedOrders;

        /// <summary>
        /// String settings start as "" rather than null. The save and load code compares them with
        /// "" to decide what to write, and an element missing from a loaded document leaves this
        /// default in place.
        /// </summary>
        public string var1 = "";
        public string var2 = "";
        public string var3 = "";
        public string var4 = "";
        public string var5 = "";
        public string param1 = "";
        public string param2 = "";
        public string param3 = "";
        public string backgroundColor = "";
        public string weightList = "";
        /// <summary>
        /// Comma-separated condition string that prendConditions parses. saveMyXMLToString may
        /// empty it before writing; see the check at the start of that method.
        /// </summary>
        public string tvtcond = "";
        public string theme = "";
        /// <summary>
        /// Holds "num,value" pairs separated by ";". metArgument splits it into the argument
        /// strings declared further down, and faitArgument rebuilds it from them.
        /// </summary>
        public string specialTypeParameter = "";
        public string modelSource = "";
        public string synchroParams = "";
        /// <summary>
        /// Column definitions, each myField carrying its own records list; row i of the table is
        /// records[i] of every field. Saving indexes every field's records with row numbers taken
        /// from fields[0], so all the lists must hold the same number of records. loadRecord keeps
        /// this true by adding exactly one record per field for each ITEM.
        /// </summary>
        public List<myField> fields = new List<myField>();
        /// <summary>
        /// Accumulates exception messages from save and load, each followed by "\r\n". saveMyXML
        /// clears it first, while the load methods only append to it. loadMRecord writes to the
        /// error field of the object being loaded, not to this one.
        /// </summary>
        public string error = "";

        public string previewDesign = "";
        public string previewThumbnail = "";

        public string title = "";

        // calculé après le load
        [XmlIgnore]
        public string publishedDate = "";
        /// <summary>
        /// These six strings, publishedDate above included, mirror the argument codes 30, 31, 32,
        /// 33, 36 and 37 of specialTypeParameter. metArgument fills them and faitArgument writes
        /// them back. They are not part of the XML document, copie does not copy them, and they
        /// stay "" until metArgument runs.
        /// </summary>
        [XmlIgnore]
        public string startDate = "";
        [XmlIgnore]
        public string endDate = "";
        [XmlIgnore]
        public string playListIds = "";
        [XmlIgnore]
        public string OPType = "";
        [XmlIgnore]
        public string Hairdressers = "";

        public myXML()
        {

        }

        /// <summary>
        /// Returns a new instance carrying every setting that the XML save writes, plus a copy of
        /// each field made by myField.copie. Adding fields to, or removing them from, the copy's
        /// list therefore leaves this instance untouched. id, error, updatedOrders and the six
        /// argument strings are not copied and keep their defaults in the result. Whether the
        /// records inside a field are duplicated is decided by myField.copie.
        /// </summary>
        public myXML copie()
        {
            myXML res = new myXML();

            res.previewDesignID = previewDesignID;
            res.previewDesign = previewDesign;
            res.previewThumbnailID = previewThumbnailID;
            res.previewThumbnail = previewThumbnail;
            res.typeBDD = typeBDD;
            res.typeVue = typeVue;
            res.title = title;
            res.rowHeight = rowHeight;
            res.maxWidth = maxWidth;
            res.index = index;
            res.var1 = var1;
            res.flag1 = flag1;
            res.flag2 = flag2;
            res.var2 = var2;
            res.var3 = var3;
            res.var4 = var4;
            res.var5 = var5;
            res.param1 = param1;
            res.param2 = param2;
            res.param3 = param3;
            res.screenType = screenType;
            res.screenWidth = screenWidth;
            res.screenHeight = screenHeight;
            res.canvaType = canvaType;
            res.backgroundColor = backgroundColor;
            res.weightList = weightList;
            res.tvtcond = tvtcond;
            res.theme = theme;
            res.themeId = themeId;
            res.specialTypeParameter = specialTypeParameter;
            res.specialType = specialType;
            res.modelSource = modelSource;
            res.modelId = modelId;
            res.soundLevel = soundLevel;
            res.synchroParams = synchroParams;

            if (fields.Count > 0)
            {
                for (int i = 0; i < fields.Count; i++)
                {
                    myField fsrc = fields[i].copie();
                    res.fields.Add(fsrc);
                }
            }
            return res;
        }
        /// <summary>
        /// Builds a sortable view of the rows. fields[0] gives each row's id and fields[orderf - 1]
        /// gives its order (orderf is 1-based), both parsed as integers, and place keeps the row's
        /// index in the records lists so the caller can write rows in the new order. With exactly
        /// one row it returns null. With no rows it returns an empty list, though fields[0] must
        /// still exist. When rows exist, fields must hold at least orderf entries.
        /// </summary>
        public List<myRecordO>? construitTableau(int orderf,bool checkOrders=false)
        {
            List<myRecordO> list = new List<myRecordO>();
            // A single row needs no sorting. Its order cell is set to "1" in the stored field
            // itself, a change that appears in the saved output, and the null result tells
            // saveMyXMLToString to write rows in their natural order.
            if (fields[0].records.Count == 1)
            {
                fields[(orderf - 1)].records[0].val = "1";
                return null;
            }

            // A cell that does not parse as an integer becomes 0; for example, an empty order cell
            // gives order 0. Such rows still take part in the sort.
            for (int i = 0; i < fields[0].records.Count; i++)
            {
                {
                    int id = 0;
                    try { id = Int32.Parse(fields[0].records[i].val); } catch { }
                    int order = 0;
                    try { order = Int32.Parse(fields[orderf - 1].records[i].val); } catch { }

                    myRecordO rec = new myRecordO();
                    rec.id = id;
                    rec.order = order;
                    rec.place = i;
                    list.Add(rec);
                }
            }
            // The ordering comes from myRecordO's own comparison. The duplicate check below
            // compares only neighbours, so it finds repeated order values only when that
            // comparison places them side by side.
            list.Sort();
            if(list.Count>0)
            {
                if(checkOrders)
                {
                    // Scans the sorted list for an order equal to the one before it. lastord
                    // starts at 0, so a first entry with order 0 also counts as a repeat; for
                    // example, orders 0, 2, 5 set link.
                    bool link = false;
                    int lastord = 0;
                    int ord = 0;
                    for(int j=0;j<list.Count;j++)
                    {
                        ord = list[j].order;
                        if(ord==lastord)
                        {
                            link = true;
                        }
                        lastord = ord;
                    }
                    // Any repeat renumbers the whole list 1..n by sorted position and raises
                    // updatedOrders; for example, sorted orders 1, 3, 3, 7 become 1, 2, 3, 4. The
                    // new numbers live only in the returned entries, and the records' order text
                    // stays as it was.
                    if(link)
                    {
                        updatedOrders = true;
                        for (int j = 0; j < list.Count; j++)
                        {
                            list[j].order = j+1;
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Created once for the type and shared by shufflePdfs and inserePdfInList1, so successive
        /// calls draw from one pseudo-random sequence.
        /// </summary>
        private static Random rnd = new();

        //  fisherYates : sorte à la façon cartes de poker
        public static void shufflePdfs(List<int> myPDFs)
        {
            // A null list, or one with 0, 1 or 2 entries, is returned as it is. Larger lists are
            // shuffled in place, so the caller's own list is reordered.
            if (myPDFs == null || myPDFs.Count < 3)
                return;

            int n = myPDFs.Count;
            for (int i = 0; i < n; i++)
            {
                // r is drawn from i to n - 1 inclusive, because Random.Next excludes its upper
                // bound. For example, with n = 5 and i = 2, Next(0, 3) gives 0 to 2, so r is 2, 3
                // or 4. Swapping position i with an equal or later position gives every ordering
                // the same chance.
                int r = i + rnd.Next(0, n - i);
                int t = myPDFs[r];
                myPDFs[r] = myPDFs[i];
                myPDFs[i] = t;
            }
        }

        /// <summary>
        /// Returns false when myPDF2 already appears within rangeEcart (3) entries on either side
        /// of the slot where it would be inserted at index place, and true otherwise. The list is
        /// only read. For place 5, the backward scan looks at indexes 4, 3 and 2, and the forward
        /// scan looks at 5, 6 and 7, which are the entries that would follow the inserted value.
        /// Both scans stop early at the ends of the list.
        /// </summary>
        public static bool chercheSiBienInsere(List<int> myPDFs, int myPDF2, int place)
        {
            int rangeEcart = 3;

            int count = myPDFs.Count;

            if (place > 0)
            {
                place--;
                // place now points at the entry just before the slot. j walks backwards at most
                // three steps and never goes below 0.
                for (int i = 0, j=place; j>=0 && i<rangeEcart; i++,j--)
                {
                    if (myPDFs[j] == myPDF2)
                    {
                        return false;
                    }
                }
            }

            // For a positive place, this brings place back to the slot, so the forward scan starts
            // with the entry that would end up right after the inserted value. j walks forward at
            // most three steps and never passes the last index.
            place++;
            if (place<count)
            {
                for (int i = 0,j=place; j<count && i<rangeEcart; i++,j++)
                {
                    if (myPDFs[j]==myPDF2)
                    {
                        return false;
                    }
                }

            }
            return true;
        }

        // insertion 1 à 1 avec essai d'éviter de se mettre à côté d'un identique
        public static void inserePdfInList1(List<int> myPDFs, int myPDF2)
        {
            // Up to ten random slots are tried. The value is inserted exactly once per call, so
            // the list grows by one each time.
            int essai = 10;

            for (int j=0;j<essai;j++)
            {
                int count = myPDFs.Count;
                // Next(0, count + 1) returns a value from 0 to count, so the end of the list is
                // one of the possible slots.
                int place = rnd.Next(0, count + 1);
                bool doIt = false;
                // The tenth try skips the neighbour check, so a value that has a copy near every
                // slot is still placed, possibly right next to that copy.
                if (j==essai-1)
                {
                    doIt = true;
                }
                else if (chercheSiBienInsere(myPDFs, myPDF2, place))
                {
                    doIt = true;
                }
                if (doIt)
                {
                    // A slot equal to count means after the last entry, which is done with Add.
                    if (place == count)
                    {
                        myPDFs.Add(myPDF2);
                    }
                    else
                    {
                        myPDFs.Insert(place, myPDF2);
                    }
                    return;
                }
            }
        }

        // le principal
        public static void inserePdfInList(List<int> myPDFs, List<int> myPDFs2)
        {
            // Does nothing when either list is null or empty; in particular, an empty myPDFs never
            // receives the values of myPDFs2.
            if (myPDFs == null || myPDFs.Count == 0)
                return;
            if (myPDFs2 == null || myPDFs2.Count == 0)
                return;

            // Values are placed one at a time in myPDFs2 order, each against the list as already
            // grown, so a later value also avoids copies of values inserted before it.
            for (int i=0;i<myPDFs2.Count;i++)
            {
                inserePdfInList1(myPDFs, myPDFs2[i]);
            }
        }

        /// <summary>
        /// Tests bit number numByte of val, counting from 0 at the lowest bit. For example, val = 6
        /// (binary 110) gives mask 2 and true for numByte 1, and mask 1 and false for numByte 0.
        /// </summary>
        public bool getBitFromValue(int val,int numByte)
        {
            int mask = 1 << numByte;
            if ((val & mask)!=0)
            {
                return true;
            }
            return false;
        }

        // tranform string to condition
        public timeConditions prendConditions(string cond)
        {
            // Parses a condition string such as "st:10,et:20,jj:3" into a fresh timeConditions.
            // Each comma-separated token is matched against the known prefixes, and the first
            // prefix that matches stores its parsed value. A value that fails to parse leaves that
            // member at its default, and any other non-empty token is kept in customDates. An
            // empty string returns the defaults, and any exception is swallowed so the partly
            // filled result is returned.
            timeConditions res = new timeConditions();
            try
            {
                if (cond != "")
                {
                    int j = 0;
                    string t;
                    string param;
                    // Tokens are not trimmed, so " st:10" with a leading space is not recognised
                    // as st and ends up in customDates.
                    string[]? tabCond = cond.Split(',');
                    if (tabCond != null)
                    {
                        if (tabCond.Count() > 0)
                        {
                            for (int i = 0; i < tabCond.Count(); i++)
                            {
                                bool found = false;
                                param = tabCond[i];
                                // found makes the checks exclusive: once a prefix matches, the
                                // later prefix checks and the customDates fallback are skipped for
                                // that token. If a key repeats, the later token wins; for example,
                                // "st:5,st:9" leaves st = 9.
                                if (!found)
                                {
                                    if (param.StartsWith("st:"))
                                    {
                                        t = param.Substring(3);
                                        try { res.st = int.Parse(t); } catch { }
                                        found = true;
                                    }
                                }
                                if (!found)
                                {
                                    if (param.StartsWith("et:"))
                                    {
                                        t = param.Substring(3);
                                        try { res.et = int.Parse(t); } catch { }
                                        found = true;
                                    }
                                }
                                if (!found)
                                {
                                    if (param.StartsWith("sd:"))
                                    {
                                        t = param.Substring(3);
                                        // The date must match the exact pattern d/M/yyyy under the
                                        // fr-FR culture: a one- or two-digit day and month and a
                                        // four-digit year, separated by slashes. Anything else
                                        // leaves sd unchanged, and the token is still counted as
                                        // found.
                                        CultureInfo enUS = new System.Globalization.CultureInfo("fr-FR");
                                        try
                                        {
                                            res.sd = DateTime.ParseExact(t, "d/M/yyyy", enUS);
                                        }
                                        catch
                                        {
                                        }
                                        found = true;
                                    }
                                }
                                if (!found)
                                {
                                    if (param.StartsWith("ed:"))
                                    {
                                        t = param.Substring(3);
                                        CultureInfo enUS = new System.Globalization.CultureInfo("fr-FR");
                                        try
                                        {
                                            res.ed = DateTime.ParseExact(t, "d/M/yyyy", enUS);

                                        }
                                        catch
                                        {
                                        }
                                        found = true;
                                    }
                                }

                                if (!found)
                                {
                                    if (param.StartsWith("wg:"))
                                    {
                                        t = param.Substring(3);
                                        try { res.wg = int.Parse(t); } catch { }
                                        found = true;
                                    }
                                }

                                if (!found)
                                {
                                    // jj is a bit set: bit k of its integer value sets days[k] for
                                    // k from 0 to 6, and higher bits are not read. For example,
                                    // jj:65 (binary 1000001) sets days[0] and days[6] and clears
                                    // the others. If the text does not parse, the day flags are
                                    // still rewritten from whatever jj already holds.
                                    if (param.StartsWith("jj:"))
                                    {
                                        t = param.Substring(3);
                                        try { res.jj = int.Parse(t); } catch { }
                                        bool val = getBitFromValue(res.jj, 1);
                                        res.days[1] = val;
                                        val = getBitFromValue(res.jj, 2);
                                        res.days[2] = val;
                                        val = getBitFromValue(res.jj, 3);
                                        res.days[3] = val;
                                        val = getBitFromValue(res.jj, 4);
                                        res.days[4] = val;
                                        val = getBitFromValue(res.jj, 5);
                                        res.days[5] = val;
                                        val = getBitFromValue(res.jj, 6);
                                        res.days[6] = val;
                                        val = getBitFromValue(res.jj, 0);
                                        res.days[0] = val;

                                        found = true;
                                    }
                                }

                                if (!found)
                                {
                                    // Each substring length matches its prefix: 3 for the
                                    // two-letter keys, 4 for "dur:", 6 for "setMD:", "setED:",
                                    // "setIN:" and "stats:", and 7 for "hidden:".
                                    if (param.StartsWith("dur:"))
                                    {
                                        t = param.Substring(4);
                                        try { res.dur = int.Parse(t); } catch { }
                                        found = true;
                                    }
                                }

                                if (!found)
                                {
                                    if (param.StartsWith("setMD:"))
                                    {
                                        t = param.Substring(6);
                                        try { res.setMD = int.Parse(t); } catch { }
                                        found = true;
                                    }
                                }
                                if (!found)
                                {
                                    if (param.StartsWith("setED:"))
                                    {
                                        t = param.Substring(6);
                                        try { res.setED = int.Parse(t); } catch { }
                                        found = true;
                                    }
                                }
                                if (!found)
                                {
                                    if (param.StartsWith("setIN:"))
                                    {
                                        t = param.Substring(6);
                                        try { res.setIN = int.Parse(t); } catch { }
                                        found = true;
                                    }
                                }

                                if (!found)
                                {
                                    if (param.StartsWith("stats:"))
                                    {
                                        t = param.Substring(6);
                                        try { res.stats = int.Parse(t); } catch { }
                                        found = true;
                                    }
                                }

                                if (!found)
                                {
                                    if (param.StartsWith("hidden:"))
                                    {
                                        t = param.Substring(7);
                                        try { res.hidden = int.Parse(t); } catch { }
                                        found = true;
                                    }
                                }
                                // Unknown tokens are collected in their original order and joined
                                // with commas. Empty tokens, such as the one between ",,", are
                                // dropped, so "a,,b" gives "a,b".
                                if (!found && param != "")
                                {
                                    if (res.customDates != "")
                                    {
                                        res.customDates += ",";
                                    }
                                    res.customDates += param;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return res;
        }
        /// <summary>
        /// Serialises the table to indented XML text and returns it, or returns "" after appending
        /// the exception message to error. It changes this object first: it may empty tvtcond, may
        /// raise var5, and through construitTableau may set an order cell or updatedOrders, so
        /// calling it twice can give different results. With mustBeCarefull, values starting with
        /// either media path prefix get an id attribute even when their id is 0.
        /// </summary>
        public string saveMyXMLToString(bool forPreview, bool mustBeCarefull, bool checkOrders = false, bool doNotChangeVar5 = false)
        {
            try
            {
                // A condition whose st value exceeds 360 and equals its et value is dropped by
                // emptying tvtcond before it is written. For example, "st:400,et:400" is cleared,
                // while "st:400,et:410" and "st:100,et:100" are kept.
                if (tvtcond != "")
                {
                    timeConditions cond = prendConditions(tvtcond);
                    if (cond.st > 360)
                    {
                        if (cond.st == cond.et)
                        {
                            tvtcond = "";
                        }
                    }
                }

                // si le champ est rempli
                try
                {
                    // When var4 is set, var5 acts as a counter that every save raises by one,
                    // unless doNotChangeVar5 is true. "" becomes "1", "7" becomes "8", and
                    // non-numeric text restarts at "1". The new value is stored in var5 before it
                    // is written.
                    if (this.var4 != "")
                    {
                        // si doNotChangeVar5 est à vrai on ne change pas le compteur du champ 5
                        if (!doNotChangeVar5)
                        {
                            int var5Int = 0;
                            if (this.var5 != "")
                            {
                                try { var5Int = int.Parse(this.var5); }
                                catch { var5Int = 0; }
                            }
                            var5Int = var5Int + 1;
                            this.var5 = var5Int.ToString();
                        }
                    }

                }
                catch
                {
                }

                bool bitperiodic = false;
                if ((flag1 & 1) != 0)
                {
                    bitperiodic = true;
                }
                if (forPreview)
                {
                    bitperiodic = false;
                }
                // Rows are reordered only when a fifth field exists and is named "tvtorder".
                // construitTableau(5, ...) then reads ids from fields[0] and order values from
                // fields[4]. Otherwise list stays null, as it also does when there is a single
                // row.
                List<myRecordO>? list = null;
                if (fields.Count > 4)
                {
                    if (fields[4].name == "tvtorder")
                    {
                        list = construitTableau(5,checkOrders);
                    }
                }

                // The XmlWriter writes into a StringWriter, so the whole document is built in
                // memory. The Flush and Close calls below must run before output.ToString(), or
                // buffered text would be missing from the result.
                using (var output = new StringWriter())
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    XmlWriter writer = XmlWriter.Create(output, settings);

                    // Scalar settings are written in a fixed order as children of TVTDatabase. The
                    // loader matches them by element name, not by position, but it expects the
                    // exact capitalisation used here, such as Var1 to Var5, Flag1, Flag2 and
                    // Param1 to Param3.
                    writer.WriteStartDocument();
                    writer.WriteStartElement("TVTDatabase");
                    writer.WriteElementString("previewDesignID", this.previewDesignID.ToString());
                    writer.WriteElementString("previewDesign", this.previewDesign.ToString());
                    writer.WriteElementString("previewThumbnailID", this.previewThumbnailID.ToString());
                    writer.WriteElementString("previewThumbnail", this.previewThumbnail.ToString());

                    writer.WriteElementString("typeBDD", this.typeBDD.ToString());
                    writer.WriteElementString("typeVue", this.typeVue.ToString());

                    writer.WriteElementString("title", this.title);
                    writer.WriteElementString("rowHeight", this.rowHeight.ToString());
                    writer.WriteElementString("maxWidth", this.maxWidth.ToString());
                    writer.WriteElementString("index", this.index.ToString());
                    writer.WriteElementString("Var1", this.var1);
                    writer.WriteElementString("Var2", this.var2);
                    writer.WriteElementString("Var3", this.var3);
                    writer.WriteElementString("Var4", this.var4);
                    writer.WriteElementString("Var5", this.var5);
                    writer.WriteElementString("Flag1", this.flag1.ToString());
                    writer.WriteElementString("Param1", this.param1);
                    writer.WriteElementString("Param2", this.param2);
                    writer.WriteElementString("Flag2", this.flag2.ToString());
                    writer.WriteElementString("Param3", this.param3);
                    writer.WriteElementString("screenType", this.screenType.ToString());
                    writer.WriteElementString("screenWidth", this.screenWidth.ToString());
                    writer.WriteElementString("screenHeight", this.screenHeight.ToString());
                    writer.WriteElementString("canvaType", this.canvaType.ToString());
                    writer.WriteElementString("backgroundColor", this.backgroundColor);
                    writer.WriteElementString("weightList", this.weightList);
                    writer.WriteElementString("tvtcond", this.tvtcond);
                    writer.WriteElementString("theme", this.theme);
                    writer.WriteElementString("themeId", this.themeId.ToString());
                    writer.WriteElementString("specialType", this.specialType.ToString());
                    writer.WriteElementString("specialTypeParameter", this.specialTypeParameter);
                    writer.WriteElementString("modelSource", this.modelSource);
                    writer.WriteElementString("modelId", this.modelId.ToString());
                    writer.WriteElementString("soundLevel", this.soundLevel.ToString());
                    writer.WriteElementString("synchroParams", this.synchroParams);

                    // FIELDS holds the schema as one element per field, named after the field. A
                    // field name that is not a valid XML element name makes WriteStartElement
                    // throw, and the whole save then returns "".
                    writer.WriteStartElement("FIELDS");

                    if (this.fields.Count > 0)
                    {
                        for (int i = 0; i < this.fields.Count; i++)
                        {
                            // Attributes are written only when they differ from their defaults
                            // (true flags, non-empty strings, non-zero numbers), so the loader
                            // treats a missing attribute as the default.
                            writer.WriteStartElement(this.fields[i].name);
                            if (fields[i].notVisibleTVT)
                            {
                                writer.WriteAttributeString("notVisibleTVT", "true");
                            }
                            if (fields[i].notVisibleWEB)
                            {
                                writer.WriteAttributeString("notVisibleWEB", "true");
                            }
                            if (fields[i].hideColumnWEB)
                            {
                                writer.WriteAttributeString("hideColumnWEB", "true");
                            }
                            if (fields[i].notEditWEB)
                            {
                                writer.WriteAttributeString("notEditWEB", "true");
                            }
                            if (fields[i].heritage)
                            {
                                writer.WriteAttributeString("heritage", "true");
                            }
                            if (fields[i].columnTitle != "")
                            {
                                writer.WriteAttributeString("columnTitle", fields[i].columnTitle);
                            }
                            if (fields[i].columnWidth != 0)
                            {
                                writer.WriteAttributeString("columnWidth", fields[i].columnWidth.ToString());
                            }
                            if (fields[i].columnMinWidth != 0)
                            {
                                writer.WriteAttributeString("columnMinWidth", fields[i].columnMinWidth.ToString());
                            }
                            if (fields[i].defaultValue != "")
                            {
                                writer.WriteAttributeString("defaultValue", fields[i].defaultValue);
                            }
                            if (fields[i].numList != 0)
                            {
                                writer.WriteAttributeString("numList", fields[i].numList.ToString());
                            }
                            if (fields[i].tableID != 0)
                            {
                                writer.WriteAttributeString("tableID", fields[i].tableID.ToString());
                            }
                            if(fields[i].tableName!="")
                            {
                                writer.WriteAttributeString("tableName", fields[i].tableName);
                            }
                            if (fields[i].tableField != "")
                            {
                                writer.WriteAttributeString("tableField", fields[i].tableField);
                            }
                            if (fields[i].obligatoire)
                            {
                                writer.WriteAttributeString("obligatoire", "true");
                            }

                            // The field type becomes the element's text. Subfield definitions
                            // follow inside an sfields child, each as an element named after the
                            // subfield with its type as text; subfield flags are not written.
                            writer.WriteString(this.fields[i].type);

                            if (this.fields[i].fields.Count > 0)
                            {
                                writer.WriteStartElement("sfields");

                                for (int j = 0; j < this.fields[i].fields.Count; j++)
                                {
                                    writer.WriteStartElement(fields[i].fields[j].name);
                                    writer.WriteString(this.fields[i].fields[j].type);
                                    writer.WriteEndElement();
                                }
                                writer.WriteEndElement();
                            }
                            writer.WriteEndElement();
                        }
                    }
                    writer.WriteEndElement();
                    // Set while writing ITEMS whenever a record of a column without subfields has
                    // mfl set. It decides whether the MITEMS section is written after ITEMS.
                    bool foundMFL = false;
                    writer.WriteStartElement("ITEMS");

                    // Sorted path: ITEM elements follow the order of list, and place maps each
                    // entry back to the row index used in every field's records.
                    if (list!=null)
                    {
                        // si fields contient au moins un record
                        if (this.fields.Count > 0 && this.fields[0].records.Count > 0)
                        {
                            for (int i1 = 0; i1 < list.Count; i1++)
                            {
                                int i = list[i1].place;

                                writer.WriteStartElement("ITEM");
                                for (int j = 0; j < this.fields.Count; j++)
                                {
                                    if (fields[j].fields.Count > 0)
                                    {
                                        writer.WriteStartElement(this.fields[j].name);
                                        // s'il y a des fields supplementaires et des records supplementaires
                                        if (this.fields[j].fields.Count > 0 && this.fields[j].records[i].recordls.Count > 0)
                                        {
                                            for (int k = 0; k < this.fields[j].records[i].recordls.Count; k++)
                                            {
                                                writer.WriteStartElement("SITEM");
                                                for (int l = 0; l < this.fields[j].fields.Count; l++)
                                                {
                                                    bool bitIDTest = false;
                                                    // A value gets an id attribute when its record has a
                                                    // non-zero id; otherwise it is written as plain
                                                    // element text.
                                                    if (this.fields[j].records[i].recordls[k].records[l].id != 0)
                                                    {
                                                        // si l'ID est défini on utilise l'ID
                                                        bitIDTest = true;
                                                    } 
                                                    else if(mustBeCarefull)
                                                    {
                                                        // With mustBeCarefull, values starting with either
                                                        // of the two media path prefixes (they differ only
                                                        // in the case of "medias") keep the
                                                        // element-with-attribute form even without an id,
                                                        // which gives id="0".
                                                        if(this.fields[j].records[i].recordls[k].records[l].val.StartsWith("TVTCloud:/medias/") ||
                                                        this.fields[j].records[i].recordls[k].records[l].val.StartsWith("TVTCloud:/Medias/")
                                                        )
                                                        bitIDTest = true;
                                                    }
                                                    if (bitIDTest)
                                                    {
                                                        writer.WriteStartElement(this.fields[j].fields[l].name);
                                                        writer.WriteAttributeString("id", this.fields[j].records[i].recordls[k].records[l].id.ToString());
                                                        writer.WriteString(this.fields[j].records[i].recordls[k].records[l].val);
                                                        writer.WriteEndElement();
                                                    }
                                                    else
                                                    {
                                                        writer.WriteElementString(this.fields[j].fields[l].name, this.fields[j].records[i].recordls[k].records[l].val);
                                                    }
                                                }
                                                writer.WriteEndElement();
                                            }

                                        }
                                        writer.WriteEndElement();
                                    }
                                    else
                                    {
                                        bool bitIDTest = false;
                                        if (this.fields[j].records[i].id != 0)
                                        {
                                            // si l'ID est défini on utilise l'ID
                                            bitIDTest = true;
                                        } else if (mustBeCarefull)
                                        {
                                            if (this.fields[j].records[i].val.StartsWith("TVTCloud:/medias/") ||
                                            this.fields[j].records[i].val.StartsWith("TVTCloud:/Medias/")
                                            )
                                                bitIDTest = true;
                                        }
                                        // A record with a pending edit (mfl, set by loadMField)
                                        // still writes its original val and id here; the edited
                                        // values go to MITEMS.
                                        if (this.fields[j].records[i].mfl)
                                        {
                                            foundMFL = true;
                                        }
                                        if (bitIDTest)
                                        {
                                            writer.WriteStartElement(this.fields[j].name);
                                            writer.WriteAttributeString("id", this.fields[j].records[i].id.ToString());
                                            writer.WriteString(this.fields[j].records[i].val);
                                            writer.WriteEndElement();
                                        }
                                        else
                                        {
                                            string val = this.fields[j].records[i].val;
                                            // An empty value in a column named validate, in any
                                            // letter case, is written as "false". loadField
                                            // applies the same rule when reading.
                                            if (this.fields[j].name.ToLower() == "validate" && val=="")
                                            {
                                                val = "false";
                                            }
                                            writer.WriteElementString(this.fields[j].name, val);
                                        }
                                    }
                                }
                                writer.WriteEndElement();
                            }
                        }
                    }
                    else
                    {
                        // si fields contient au moins un record
                        if (this.fields.Count > 0 && this.fields[0].records.Count > 0)
                        {
                            // Natural order: rows are written by index, with fields[0] deciding
                            // how many there are. The body is the same as in the sorted path
                            // above.
                            for (int i = 0; i < this.fields[0].records.Count; i++)
                            {
                                writer.WriteStartElement("ITEM");
                                for (int j = 0; j < this.fields.Count; j++)
                                {
                                    if (fields[j].fields.Count > 0)
                                    {
                                        writer.WriteStartElement(this.fields[j].name);
                                        // s'il y a des fields supplementaires et des records supplementaires
                                        if (this.fields[j].fields.Count > 0 && this.fields[j].records[i].recordls.Count > 0)
                                        {
                                            for (int k = 0; k < this.fields[j].records[i].recordls.Count; k++)
                                            {
                                                writer.WriteStartElement("SITEM");
                                                for (int l = 0; l < this.fields[j].fields.Count; l++)
                                                {
                                                    bool bitIDTest = false;
                                                    if (this.fields[j].records[i].recordls[k].records[l].id != 0)
                                                    {
                                                        // si l'ID est défini on utilise l'ID
                                                        bitIDTest = true;
                                                    }
                                                    else if (mustBeCarefull)
                                                    {
                                                        if (this.fields[j].records[i].recordls[k].records[l].val.StartsWith("TVTCloud:/medias/") ||
                                                        this.fields[j].records[i].recordls[k].records[l].val.StartsWith("TVTCloud:/Medias/")
                                                        )
                                                            bitIDTest = true;
                                                    }
                                                    if (bitIDTest)
                                                    {
                                                        writer.WriteStartElement(this.fields[j].fields[l].name);
                                                        writer.WriteAttributeString("id", this.fields[j].records[i].recordls[k].records[l].id.ToString());
                                                        writer.WriteString(this.fields[j].records[i].recordls[k].records[l].val);
                                                        writer.WriteEndElement();
                                                    }
                                                    else
                                                    {
                                                        writer.WriteElementString(this.fields[j].fields[l].name, this.fields[j].records[i].recordls[k].records[l].val);
                                                    }
                                                }
                                                writer.WriteEndElement();
                                            }

                                        }
                                        writer.WriteEndElement();
                                    }
                                    else
                                    {
                                        bool bitIDTest = false;
                                        if (this.fields[j].records[i].id != 0)
                                        {
                                            // si l'ID est défini on utilise l'ID
                                            bitIDTest = true;
                                        }
                                        else if (mustBeCarefull)
                                        {
                                            if (this.fields[j].records[i].val.StartsWith("TVTCloud:/medias/") ||
                                            this.fields[j].records[i].val.StartsWith("TVTCloud:/Medias/")
                                            )
                                                bitIDTest = true;
                                        }
                                        if (this.fields[j].records[i].mfl)
                                        {
                                            foundMFL = true;
                                        }
                                        if (bitIDTest)
                                        {
                                            writer.WriteStartElement(this.fields[j].name);
                                            writer.WriteAttributeString("id", this.fields[j].records[i].id.ToString());
                                            writer.WriteString(this.fields[j].records[i].val);
                                            writer.WriteEndElement();
                                        }
                                        else
                                        {
                                            string val = this.fields[j].records[i].val;
                                            if (this.fields[j].name.ToLower() == "validate" && val == "")
                                            {
                                                val = "false";
                                            }
                                            writer.WriteElementString(this.fields[j].name, val);
                                        }
                                    }
                                }
                                writer.WriteEndElement();
                            }
                        }
                    }
                    writer.WriteEndElement();

                    // MITEMS repeats every row in which at least one field's record has mfl set,
                    // in natural row order. loadMRecord later finds the row again through the
                    // value of its first field.
                    if (foundMFL)
                    {
                        writer.WriteStartElement("MITEMS");
                        if (this.fields.Count > 0 && this.fields[0].records.Count > 0)
                        {
                            for (int i = 0; i < this.fields[0].records.Count; i++)
                            {
                                // A row qualifies when the record of any field in that row has mfl
                                // set.
                                bool foundRecord = false;
                                for (int j = 0; j < this.fields.Count; j++)
                                {
                                    if (this.fields[j].records[i].mfl)
                                    {
                                        foundRecord = true;
                                    }
                                }
                                if (foundRecord)
                                {
                                    writer.WriteStartElement("MITEM");
                                    for (int j = 0; j < this.fields.Count; j++)
                                    {
                                        // For columns with subfields, the SITEM content is written
                                        // from the original recordls exactly as in ITEMS.
                                        if (fields[j].fields.Count > 0)
                                        {
                                            writer.WriteStartElement(this.fields[j].name);
                                            // s'il y a des fields supplementaires et des records supplementaires
                                            if (this.fields[j].fields.Count > 0 && this.fields[j].records[i].recordls.Count > 0)
                                            {
                                                for (int k = 0; k < this.fields[j].records[i].recordls.Count; k++)
                                                {
                                                    writer.WriteStartElement("SITEM");
                                                    for (int l = 0; l < this.fields[j].fields.Count; l++)
                                                    {
                                                        bool bitIDTest = false;
                                                        if (this.fields[j].records[i].recordls[k].records[l].id != 0)
                                                        {
                                                            // si l'ID est défini on utilise l'ID
                                                            bitIDTest = true;
                                                        }
                                                        else if (mustBeCarefull)
                                                        {
                                                            if (this.fields[j].records[i].recordls[k].records[l].val.StartsWith("TVTCloud:/medias/") ||
                                                            this.fields[j].records[i].recordls[k].records[l].val.StartsWith("TVTCloud:/Medias/")
                                                            )
                                                                bitIDTest = true;
                                                        }

                                                        if (bitIDTest)
                                                        {
                                                            writer.WriteStartElement(this.fields[j].fields[l].name);
                                                            writer.WriteAttributeString("id", this.fields[j].records[i].recordls[k].records[l].id.ToString());
                                                            writer.WriteString(this.fields[j].records[i].recordls[k].records[l].val);
                                                            writer.WriteEndElement();
                                                        }
                                                        else
                                                        {
                                                            writer.WriteElementString(this.fields[j].fields[l].name, this.fields[j].records[i].recordls[k].records[l].val);
                                                        }
                                                    }
                                                    writer.WriteEndElement();
                                                }

                                            }
                                            writer.WriteEndElement();
                                        }
                                        else
                                        {
                                            bool bitIDTest = false;
                                            // For an edited record, the id test uses mid and mval
                                            // instead of id and val, and the element carries those
                                            // edited values. Unedited fields of the row are
                                            // written with their original values, so each MITEM is
                                            // a complete row.
                                            if (this.fields[j].records[i].mfl)
                                            {
                                                //modifié
                                                if (this.fields[j].records[i].mid != 0)
                                                {
                                                    // si l'ID est défini on utilise l'ID
                                                    bitIDTest = true;
                                                }
                                                else if (mustBeCarefull)
                                                {
                                                    if (this.fields[j].records[i].mval.StartsWith("TVTCloud:/medias/") ||
                                                    this.fields[j].records[i].mval.StartsWith("TVTCloud:/Medias/")
                                                    )
                                                        bitIDTest = true;
                                                }
                                            }
                                            else
                                            {
                                                if (this.fields[j].records[i].id != 0)
                                                {
                                                    // si l'ID est défini on utilise l'ID
                                                    bitIDTest = true;
                                                }
                                                else if (mustBeCarefull)
                                                {
                                                    if (this.fields[j].records[i].val.StartsWith("TVTCloud:/medias/") ||
                                                    this.fields[j].records[i].val.StartsWith("TVTCloud:/Medias/")
                                                    )
                                                        bitIDTest = true;
                                                }
                                            }
                                            if (bitIDTest)
                                            {
                                                writer.WriteStartElement(this.fields[j].name);

                                                // modifié
                                                if (this.fields[j].records[i].mfl)
                                                {
                                                    writer.WriteAttributeString("id", this.fields[j].records[i].mid.ToString());
                                                    writer.WriteString(this.fields[j].records[i].mval);
                                                }
                                                else
                                                {
                                                    writer.WriteAttributeString("id", this.fields[j].records[i].id.ToString());
                                                    writer.WriteString(this.fields[j].records[i].val);
                                                }
                                                writer.WriteEndElement();
                                            }
                                            else
                                            {
                                                if (this.fields[j].records[i].mfl)
                                                {
                                                    //modifié
                                                    writer.WriteElementString(this.fields[j].name, this.fields[j].records[i].mval);
                                                }
                                                else
                                                {
                                                    writer.WriteElementString(this.fields[j].name, this.fields[j].records[i].val);
                                                }
                                            }
                                        }
                                    }
                                    writer.WriteEndElement();
                                }
                            }
                        }

                        writer.WriteEndElement();
                    }
                    // WriteEndDocument closes the TVTDatabase root element, which is still open at
                    // this point.
                    writer.WriteEndDocument();
                    writer.Flush();
                    writer.Close();
                    return output.ToString();

                }
            }
            catch (Exception ex)
            {
                // Any failure ends here, including a field whose record list is shorter than that
                // of fields[0]. The message is appended to error and "" is returned, with the
                // changes to tvtcond and var5 already made.
                error = error + ex.Message + "\r\n";
            }

            return "";
        }

        /// <summary>
        /// Writes the document produced with forPreview and mustBeCarefull both false to filename,
        /// replacing any existing file. error is cleared first, so after the call it holds only the
        /// messages from this save.
        /// </summary>
        public void saveMyXML(string filename,bool checkOrders=false, bool doNotChangeVar5=false)
        {
            try
            {
                error = "";
                string xml = saveMyXMLToString(false, false,checkOrders, doNotChangeVar5);
                // Text of 10 characters or fewer, which includes the "" returned on failure,
                // counts as a failed save, and the file is not touched.
                if (xml != "" && xml!=null && xml.Length>10)
                {
                    // append is false, so the file is rewritten from the start with the XML text,
                    // UTF-8 encoded.
                    StreamWriter ecr = new StreamWriter(filename, false, UTF8Encoding.UTF8);

                    ecr.Write(xml);
                    ecr.Flush();
                    ecr.Close();
                    ecr.Dispose();
                }
                else
                {
                    // This text is appended after any exception message that saveMyXMLToString
                    // already added to the cleared error.
                    error += "xml=null or empty";
                }

            }
            catch (Exception ex)
            {
                error = error + ex.Message + "\r\n";
            }
        }
        /// <summary>
        /// Builds the values of one SITEM. For each subfield definition in order, it takes every
        /// child node with that name and copies its text to val, its id attribute to id and its
        /// thumb attribute to vign. records therefore follow the order of f.fields, not the XML
        /// order, so records[l] matches fields[l] when each subfield appears once. A subfield
        /// missing from the SITEM adds nothing, and the later records move up one index.
        /// </summary>
        public myRecordL loadSRecord(myField f, XmlNodeList nodel)
        {
            myRecordL res = new myRecordL();
            for (int j = 0; j < f.fields.Count; j++)
            {
                for (int k = 0; k < nodel.Count; k++)
                {
                    if (nodel[k].Name == f.fields[j].name)
                    {
                        XmlNode n4 = nodel[k];
                        myRecord r2 = new myRecord();
                        r2.val = nodel[k].InnerText;
                        // An id attribute that is not an integer leaves id at its default, and
                        // other attributes are ignored.
                        XmlNamedNodeMap atts = n4.Attributes;
                        foreach (XmlAttribute att in atts)
                        {
                            if (att.Name == "id")
                            {
                                try
                                {
                                    r2.id = Int32.Parse(att.Value);
                                }
                                catch
                                {
                                }
                            }
                            // saveMyXMLToString writes no thumb attribute, so vign does not
                            // survive a save and reload through this class.
                            if (att.Name == "thumb")
                            {
                                try
                                {
                                    r2.vign = att.Value;
                                }
                                catch
                                {
                                }
                            }

                        }
                        res.records.Add(r2);

                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Appends exactly one record to every field for the given ITEM, which keeps all fields'
        /// record lists the same length while rows load. Each field's value comes from loadField.
        /// </summary>
        public void loadRecord(myXML res, XmlNodeList nodel)
        {
            for (int i = 0; i < res.fields.Count; i++)
            {
                loadField(res.fields[i], nodel);
            }
        }
        /// <summary>
        /// Turns the first child node named like the field into a record; later nodes with the same
        /// name are ignored. When no node matches, an empty record is added so the row still has a
        /// cell for this field.
        /// </summary>
        public void loadField(myField f, XmlNodeList nodel)
        {
            myRecord r;

            // Column with subfields: val stays "", and each SITEM child that has content adds one
            // myRecordL built by loadSRecord. Other child nodes are skipped.
            if (f.fields.Count > 0)
            {
                for (int j = 0; j < nodel.Count; j++)
                {
                    if (nodel[j].Name == f.name)
                    {
                        r = new myRecord();
                        r.val = "";
                        XmlNode n = nodel[j];
                        if (n.ChildNodes != null && n.ChildNodes.Count > 0)
                        {
                            for (int k = 0; k < n.ChildNodes.Count; k++)
                            {
                                XmlNode n2 = n.ChildNodes[k];
                                if (n2.Name == "SITEM")
                                {
                                    if (n2.HasChildNodes)
                                    {
                                        if (n2.ChildNodes.Count > 0)
                                        {
                                            r.recordls.Add(loadSRecord(f, n2.ChildNodes));
                                        }
                                    }
                                }
                            }
                        }
                        // This early return keeps the count at one record per call; without it,
                        // the fallback at the end would add a second record.
                        f.records.Add(r);
                        return;
                    }
                }
            }
            else
            {
                for (int i = 0; i < nodel.Count; i++)
                {
                    if (nodel[i].Name == f.name)
                    {
                        XmlNode n3 = nodel[i];
                        r = new myRecord();
                        // InnerText joins all the text below the node, so the value is the node's
                        // full text content.
                        r.val = nodel[i].InnerText;
                        if (f.name.ToLower() == "validate" && r.val == "")
                        {
                            r.val = "false";
                        }
                        XmlNamedNodeMap atts = n3.Attributes;
                        foreach (XmlAttribute att in atts)
                        {
                            if (att.Name == "id")
                            {
                                try
                                {
                                    r.id = Int32.Parse(att.Value);
                                }
                                catch
                                {
                                }
                            }
                            if (att.Name == "thumb")
                            {
                                try
                                {
                                    r.vign = att.Value;
                                }
                                catch
                                {
                                }
                            }

                        }
                        f.records.Add(r);
                        return;
                    }
                }

            }
            // Reached only when no node matched f.name.
            r = new myRecord();
            r.val = "";
            f.records.Add(r);

            return;
        }

        // VERSION 24.5 Loads the records of an element and checks if a record is edited
        public void loadMRecord(myXML res, XmlNodeList nodel)
        {
            // Attaches one MITEM's edited values to a row that is already loaded. The text of the
            // MITEM's first child, taken by position whatever its name, is compared with the
            // values in fields[0], and the first equal row wins, so the first field acts as the
            // row key. Every other field's value is then read by loadMField. Rows must already
            // exist, which is why MITEMS has to come after ITEMS in the document.
            int num = -1;
            if (res.fields.Count == 0 || nodel.Count == 0)
            {
                return;
            }
            myField myf0 = res.fields[0];
            XmlNode no = nodel[0];
            // The comparison is exact; for example, a first child with text 42 matches a row whose
            // first field's val is "42" but not one holding " 42".
            string s = nodel[0].InnerText;
            for (int a = 0; a < res.fields[0].records.Count; a++)
            {
                if (res.fields[0].records[a].val == s)
                {
                    num = a;
                    break;
                }
            }
            // No matching row: the problem is recorded in the error of the object being loaded,
            // and the MITEM is skipped.
            if (num == -1)
            {
                res.error += "loadMRecord: cannot find num\r\n";
                return;
            }


            // Starts at 1 because field 0 is the key and is never marked as edited.
            for (int i = 1; i < res.fields.Count; i++)
            {
                loadMField(res.fields[i], num, nodel);
            }
        }

        // Loads the records of an element and checks if record is edited
        public void loadMField(myField f, int num, XmlNodeList nodel)
        {

            // Marks records[num] as edited using the first node named like the field: mfl becomes
            // true, mval gets the text, mid gets the id attribute and mvign the thumb attribute.
            // Fields with subfields are left alone. A field with no node in the MITEM is not
            // changed, so only the columns present in the MITEM are marked. num must be a valid
            // row index for this field.
            if (f.fields.Count > 0)
            {
            }
            else
            {
                for (int i = 0; i < nodel.Count; i++)
                {
                    if (nodel[i].Name == f.name)
                    {
                        XmlNode n3 = nodel[i];
                        // Only the edit members are touched. val and id keep the values loaded
                        // from ITEMS, which the saver writes back under ITEMS while the edit goes
                        // to MITEMS.
                        f.records[num].mfl = true;
                        f.records[num].mval = nodel[i].InnerText;

                        XmlNamedNodeMap atts = n3.Attributes;
                        foreach (XmlAttribute att in atts)
                        {
                            if (att.Name == "id")
                            {
                                try
                                {
                                    f.records[num].mid = Int32.Parse(att.Value);
                                }
                                catch
                                {
                                }
                            }
                            if (att.Name == "thumb")
                            {
                                try
                                {
                                    f.records[num].mvign = att.Value;
                                }
                                catch
                                {
                                }
                            }

                        }
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Parses XML text into a new myXML and returns it. It returns null when the text is not
        /// well-formed, lacks a leading XML declaration, has a node other than TVTDatabase right
        /// after that declaration, contains no recognised element, or throws while loading.
        /// Messages go to this instance's error, not to the returned object. Apart from error, no
        /// state of this instance is used.
        /// </summary>
        public myXML loadMyXMLFromString(string strData)
        {
            // res is created on the first recognised element, so a null result also means that
            // nothing was recognised.
            myXML res = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strData);
                // avec la déclaration <?xml version="1.0" encoding="utf-8"?>
                if (doc.ChildNodes != null && doc.ChildNodes.Count > 0 && doc.ChildNodes[0].NodeType == XmlNodeType.XmlDeclaration && doc.ChildNodes[1].Name == "TVTDatabase")
                {
                    // The root is taken as the document's second node, right after the
                    // declaration; a comment or processing instruction between them makes the
                    // check above fail.
                    XmlNode n = doc.ChildNodes[1];
                    if (n.HasChildNodes)
                    {
                        if (n.ChildNodes.Count > 0)
                        {
                            // Children are handled by name, in document order. Unknown elements
                            // are ignored, and a repeated element overwrites the earlier value.
                            // The order of scalar elements does not matter, but FIELDS must come
                            // before ITEMS, and ITEMS before MITEMS, for rows and edits to attach.
                            for (int i = 0; i < n.ChildNodes.Count; i++)
                            {
                                XmlNode n2 = n.ChildNodes[i];
                                // An integer element whose text fails to parse leaves the default
                                // 0 but still creates res.
                                if (n2.Name == "previewDesignID")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.previewDesignID = Int32.Parse(t1);
                                    }
                                    catch
                                    {
                                    }
                                }

                                if (n2.Name == "previewDesign")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.previewDesign = t1;
                                    }
                                    catch
                                    {
                                    }
                                }


                                if (n2.Name == "previewThumbnailID")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.previewThumbnailID = Int32.Parse(t1);
                                    }
                                    catch
                                    {
                                    }
                                }

                                if (n2.Name == "previewThumbnail")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.previewThumbnail = t1;
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (n2.Name == "typeBDD")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.typeBDD = Int32.Parse(t1);

                                    }
                                    catch
                                    {
                                    }

                                }
                                if (n2.Name == "typeVue")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.typeVue = Int32.Parse(t1);

                                    }
                                    catch
                                    {
                                    }

                                }
                                if (n2.Name == "rowHeight")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.rowHeight = Int32.Parse(t1);
                                    }
                                    catch
                                    {
                                    }

                                }
                                if (n2.Name == "maxWidth")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.maxWidth = Int32.Parse(t1);
                                    }
                                    catch
                                    {
                                    }

                                }

                                if (n2.Name == "title")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.title = t1;
                                    }
                                    catch
                                    {
                                    }

                                }
                                if (n2.Name == "index")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.index = Int32.Parse(t1);
                                    }
                                    catch
                                    {
                                    }

                                }
                                if (n2.Name == "Var1")
                                {

                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.var1 = t1;
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (n2.Name == "Var2")
                                {

                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.var2 = t1;
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (n2.Name == "Var3")
                                {

                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.var3 = t1;
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (n2.Name == "Var4")
                                {

                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.var4 = t1;
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (n2.Name == "Var5")
                                {

                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.var5 = t1;
                                    }
                                    catch
                                    {
                                    }
                                }

                                if (n2.Name == "Flag1")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        try
                                        {
                                            res.flag1 = Int32.Parse(t1);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }

                                if (n2.Name == "Param1")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.param1 = t1;
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (n2.Name == "Param2")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.param2 = t1;
                                    }
                                    catch
                                    {
                                    }
                                }

                                if (n2.Name == "Flag2")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        try
                                        {
                                            res.flag2 = Int32.Parse(t1);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }


                                if (n2.Name == "Param3")
                                {

                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        res.param3 = t1;
                                    }
                                    catch
                                    {
                                    }
                                }

                                if (n2.Name == "screenType")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        try
                                        {
                                            res.screenType = Int32.Parse(t1);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (n2.Name == "screenWidth")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        try
                                        {
                                            res.screenWidth = Int32.Parse(t1);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }

                                if (n2.Name == "screenHeight")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        try
                                        {
                                            res.screenHeight = Int32.Parse(t1);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (n2.Name == "canvaType")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        try
                                        {
                                            res.canvaType = Int32.Parse(t1);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (n2.Name == "backgroundColor")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        try
                                        {
                                            res.backgroundColor = t1;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (n2.Name == "weightList")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        try
                                        {
                                            res.weightList = t1;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (n2.Name == "tvtcond")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        try
                                        {
                                            res.tvtcond = t1;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (n2.Name == "theme")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        try
                                        {
                                            res.theme = t1;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (n2.Name == "themeId")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        try
                                        {
                                            res.themeId = Int32.Parse(t1);

                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }


                                if (n2.Name == "specialTypeParameter")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        try
                                        {
                                            res.specialTypeParameter = t1;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }

                                if (n2.Name == "specialType")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        try
                                        {
                                            res.specialType = Int32.Parse(t1);

                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (n2.Name == "modelSource")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        try
                                        {
                                            res.modelSource = t1;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (n2.Name == "modelId")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        try
                                        {
                                            res.modelId = Int32.Parse(t1);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (n2.Name == "soundLevel")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        try
                                        {
                                            res.soundLevel = Int32.Parse(t1);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (n2.Name == "synchroParams")
                                {
                                    string t1 = n2.InnerText;
                                    try
                                    {
                                        if (res == null)
                                        {
                                            res = new myXML();
                                        }
                                        try
                                        {
                                            res.synchroParams = t1;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }

                                // Each FIELDS child becomes a myField whose name is the element
                                // name and whose type is the element's InnerText.
                                if (n2.Name == "FIELDS")
                                {
                                    if (n2.HasChildNodes)
                                    {
                                        if (n2.ChildNodes.Count > 0)
                                        {
                                            for (int j = 0; j < n2.ChildNodes.Count; j++)
                                            {
                                                XmlNode n4 = n2.ChildNodes[j];
                                                myField f = new myField();
                                                f.name = n4.Name;
                                                f.type = n4.InnerText;
                                                // Boolean attributes are set by their presence
                                                // alone, and the value is not read, so
                                                // notVisibleTVT="false" still sets the flag. Numeric
                                                // attributes that fail to parse keep their defaults.
                                                if (n4.Attributes.Count > 0)
                                                {
                                                    for (int k = 0; k < n4.Attributes.Count; k++)
                                                    {
                                                        if (n4.Attributes[k].Name == "notVisibleTVT")
                                                        {
                                                            f.notVisibleTVT = true;
                                                        }
                                                        if (n4.Attributes[k].Name == "notVisibleWEB")
                                                        {
                                                            f.notVisibleWEB = true;
                                                        }
                                                        if (n4.Attributes[k].Name == "notEditWEB")
                                                        {
                                                            f.notEditWEB = true;
                                                        }
                                                        if (n4.Attributes[k].Name == "hideColumnWEB")
                                                        {
                                                            f.hideColumnWEB = true;
                                                        }
                                                        if (n4.Attributes[k].Name == "heritage")
                                                        {
                                                            f.heritage = true;
                                                        }
                                                        if (n4.Attributes[k].Name == "obligatoire")
                                                        {
                                                            f.obligatoire = true;
                                                        }
                                                        if (n4.Attributes[k].Name == "columnTitle")
                                                        {
                                                            f.columnTitle = n4.Attributes[k].Value;
                                                        }
                                                        if (n4.Attributes[k].Name == "columnWidth")
                                                        {
                                                            try
                                                            {
                                                                f.columnWidth = int.Parse(n4.Attributes[k].Value);
                                                            }
                                                            catch
                                                            {
                                                            }
                                                        }
                                                        if (n4.Attributes[k].Name == "columnMinWidth")
                                                        {
                                                            try
                                                            {
                                                                f.columnMinWidth = int.Parse(n4.Attributes[k].Value);
                                                            }
                                                            catch
                                                            {
                                                            }
                                                        }
                                                        if (n4.Attributes[k].Name == "defaultValue")
                                                        {
                                                            f.defaultValue = n4.Attributes[k].Value;
                                                        }
                                                        if (n4.Attributes[k].Name == "numList")
                                                        {
                                                            try
                                                            {
                                                                f.numList = int.Parse(n4.Attributes[k].Value);
                                                            }
                                                            catch
                                                            {
                                                            }
                                                        }
                                                        if (n4.Attributes[k].Name == "tableID")
                                                        {
                                                            try
                                                            {
                                                                f.tableID = int.Parse(n4.Attributes[k].Value);
                                                            }
                                                            catch
                                                            {
                                                            }
                                                        }
                                                        if(n4.Attributes[k].Name=="tableName")
                                                        {
                                                            f.tableName= n4.Attributes[k].Value;
                                                        }
                                                        if (n4.Attributes[k].Name == "tableField")
                                                        {
                                                            f.tableField = n4.Attributes[k].Value;
                                                        }
                                                    }
                                                }
                                                // Subfield definitions are read only when the field
                                                // element's first child node is named sfields.
                                                XmlNode n5 = n4.ChildNodes[0];
                                                if (n5 != null && n5.Name == "sfields")
                                                {
                                                    for (int k = 0; k < n5.ChildNodes.Count; k++)
                                                    {
                                                        XmlNode n6 = n5.ChildNodes[k];
                                                        myField f2 = new myField();
                                                        f2.name = n6.Name;
                                                        f2.type = n6.InnerText;

                                                        // Only these four flags are read for subfields, and
                                                        // other attributes are ignored. As with fields,
                                                        // presence alone sets a flag.
                                                        if (n6.Attributes.Count > 0)
                                                        {
                                                            for (int a = 0; a < n6.Attributes.Count; a++)
                                                            {
                                                                if (n6.Attributes[a].Name == "notVisibleTVT")
                                                                {
                                                                    f2.notVisibleTVT = true;
                                                                }
                                                                if (n6.Attributes[a].Name == "notVisibleWEB")
                                                                {
                                                                    f2.notVisibleWEB = true;
                                                                }
                                                                if (n6.Attributes[a].Name == "heritage")
                                                                {
                                                                    f2.heritage = true;
                                                                }
                                                                if (n6.Attributes[a].Name == "obligatoire")
                                                                {
                                                                    f2.obligatoire = true;
                                                                }
                                                            }
                                                        }

                                                        f.fields.Add(f2);
                                                    }

                                                }
                                                // A FIELDS element with at least one child is enough
                                                // to create res.
                                                if (res == null)
                                                {
                                                    res = new myXML();
                                                }
                                                res.fields.Add(f);
                                            }
                                        }
                                    }
                                }
                                // ITEMS is ignored when no earlier element created res. Each ITEM
                                // with child nodes becomes one row through loadRecord, and an
                                // empty ITEM adds no row.
                                if (n2.Name == "ITEMS")
                                {
                                    if (n2.HasChildNodes)
                                    {
                                        if (n2.ChildNodes.Count > 0)
                                        {
                                            if (res != null)
                                            {
                                                for (int j = 0; j < n2.ChildNodes.Count; j++)
                                                {
                                                    XmlNode n3 = n2.ChildNodes[j];
                                                    if (n3.Name == "ITEM")
                                                    {
                                                        if (n3.HasChildNodes)
                                                        {
                                                            if (n3.ChildNodes.Count > 0)
                                                            {
                                                                loadRecord(res, n3.ChildNodes);
                                                            }
                                                        }

                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                // VERSION 24.5 Loads the records of an element and checks if record is edited
                                if (n2.Name == "MITEMS")
                                {
                                    // MITEMS needs rows already loaded from ITEMS. Each MITEM with
                                    // children updates one of them through loadMRecord.
                                    if (n2.HasChildNodes)
                                    {
                                        if (n2.ChildNodes.Count > 0)
                                        {
                                            if (res != null)
                                            {
                                                for (int j = 0; j < n2.ChildNodes.Count; j++)
                                                {
                                                    XmlNode n3 = n2.ChildNodes[j];
                                                    if (n3.Name == "MITEM")
                                                    {
                                                        if (n3.HasChildNodes)
                                                        {
                                                            if (n3.ChildNodes.Count > 0)
                                                            {
                                                                loadMRecord(res, n3.ChildNodes);
                                                            }
                                                        }

                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }



                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Any failure, including malformed XML, discards the partly built object, and null
                // is returned.
                error = error + ex.Message + "\r\n";

                res = null;

            }


            return res;

        }

        /// <summary>
        /// Reads the whole file as UTF-8 and parses it with loadMyXMLFromString. On a read or parse
        /// failure it returns null and appends the reason to this instance's error, which is not
        /// cleared first.
        /// </summary>
        public myXML loadMyXML(string filename)
        {
            myXML? res = null;
            try
            {
                StreamReader lire = new StreamReader(filename, UTF8Encoding.UTF8);
                string strData = lire.ReadToEnd();
                lire.Close();
                lire.Dispose();

                res = loadMyXMLFromString(strData);

            }
            catch (Exception ex)
            {
                error = error + ex.Message + "\r\n";

                res = null;

            }


            return res;

        }

        // *********************** fonctions utilisées par le programme de scheduling

        public string remplaceArgument(string source, int num, string val)
        {
            // Sets the value of argument num in a "num,value;" list and returns the new string. If
            // "num," occurs, the text before it is kept, the pair up to the next ";" is replaced,
            // and the rest follows; for example, "30,a;31,b;32,c" with num 31 and val "x" gives
            // "30,a;31,x;32,c". If it does not occur, the pair is appended after a ";" separator.
            string res = source;
            try
            {
                string cmp = num.ToString() + ",";
                // The search is plain text, and the first occurrence of "num," is used.
                int i = source.IndexOf(cmp);
                if (i != -1)
                {
                    if (i != 0)
                    {
                        res = source.Substring(0, i);
                    }
                    else
                    {
                        res = "";
                    }
                    // source now starts at the matched pair. s2 gets whatever follows that pair's
                    // ";", or stays "" when the pair is the last one.
                    source = source.Substring(i);
                    i = source.IndexOf(";");
                    string s2 = "";
                    if (i != -1)
                    {
                        s2 = source.Substring(i + 1);
                    }
                    string s3 = "";
                    if (res != "")
                    {
                        s3 += res;
                    }
                    // The new pair ends with ";" even when the old pair was the last one and had
                    // none.
                    s3 = s3 + num.ToString() + "," + val + ";";
                    if (s2 != "")
                    {
                        s3 += s2;
                    }
                    res = s3;
                }
                else
                {
                    // The new pair is added after the existing arguments.
                    if (res != "" && !res.EndsWith(";"))
                    {
                        // A separator is added when the existing text does not end with one; for
                        // example, "30,a" with num 31 and val "b" gives "30,a;31,b;", and an empty
                        // source gives "31,b;".
                        res += ";";
                    }
                    res = res + num.ToString() + "," + val + ";";
                }
            }
            catch
            {
                res = source;
            }
            return res;

        }
        // specialTypeParameter contient les arguments suivants
        // 30 : publishedDate
        // 31 : startDate
        // 32 : endDate
        // 33 : playList
        // 36 : OP type
        // 37 : coiffeurs

        public void metArgument()
        {
            // Refreshes the six argument strings from specialTypeParameter. All of them are
            // cleared first, so codes missing from the parameter end up "", and a null or empty
            // parameter leaves all six empty.
            publishedDate = "";
            startDate = "";
            endDate = "";
            playListIds = "";
            OPType = "";
            Hairdressers = "";

            if (this.specialTypeParameter != null && this.specialTypeParameter != "")
            {
                publishedDate = getArgument(this.specialTypeParameter, 30);
                startDate = getArgument(this.specialTypeParameter, 31);
                endDate = getArgument(this.specialTypeParameter, 32);
                playListIds = getArgument(this.specialTypeParameter, 33);
                OPType = getArgument(this.specialTypeParameter, 36);
                Hairdressers = getArgument(this.specialTypeParameter, 37);
            }
        }
        /// <summary>
        /// Returns the value for code num in a "num,value;num,value" string, or "" when the code is
        /// absent or the text cannot be read. Codes must ascend, because the scan stops with "" at
        /// the first code larger than num. For "30,x;31,y" and num 31, key "30" is skipped and
        /// debut moves to the ";" at index 4. The next key "31" matches, and with no ";" after it
        /// the rest, "y", is returned.
        /// </summary>
        public string getArgument(string source, int num)
        {
            int debut = -1;
            int milieu = -1;
            int fin = -1;
            try
            {
                if (source == null || source == "")
                {
                    return "";
                }
                while (true)
                {
                    // debut is the index of the ";" that ends the previous pair (-1 at the start),
                    // and milieu is the "," after the current key; the key is the text between
                    // them.
                    milieu = source.IndexOf(',', debut + 1);
                    if (milieu == -1)
                    {
                        return "";
                    }
                    string s = source.Substring(debut + 1, milieu - debut - 1);
                    // A key that is not an integer throws, and the catch returns "", so one bad
                    // key hides every later pair.
                    int numint = Int32.Parse(s);
                    if (numint > num)
                    {
                        return "";
                    }
                    if (numint == num)
                    {
                        // The value ends at the next ";", or at the end of the string for the last
                        // pair.
                        fin = source.IndexOf(';', milieu + 1);
                        if (fin == -1)
                        {
                            return source.Substring(milieu + 1);
                        }
                        return source.Substring(milieu + 1, fin - milieu - 1);
                    }
                    debut = source.IndexOf(';', milieu + 1);
                    if (debut == -1)
                    {
                        return "";
                    }
                }
            }
            catch
            {
            }
            return "";
        }
        /// <summary>
        /// Rebuilds specialTypeParameter from scratch using the six argument strings, in the
        /// ascending code order 30, 31, 32, 33, 36, 37 that getArgument depends on. Empty strings
        /// are left out, and any other pairs the parameter held are lost.
        /// </summary>
        public void faitArgument()
        {
            specialTypeParameter = "";
            if (publishedDate != "")
            {
                specialTypeParameter = addArgument(specialTypeParameter, 30, publishedDate);
            }
            if (startDate != "")
            {
                specialTypeParameter = addArgument(specialTypeParameter, 31, startDate);
            }
            if (endDate != "")
            {
                specialTypeParameter = addArgument(specialTypeParameter, 32, endDate);
            }
            if (playListIds != "")
            {
                specialTypeParameter = addArgument(specialTypeParameter, 33, playListIds);
            }
            if (OPType != "")
            {
                specialTypeParameter = addArgument(specialTypeParameter, 36, OPType);
            }
            if (Hairdressers != "")
            {
                specialTypeParameter = addArgument(specialTypeParameter, 37, Hairdressers);
            }
        }
        /// <summary>
        /// Appends one "num,arg" pair, joined with ";" and with no trailing separator. For example,
        /// "" with 30 and "x" gives "30,x", and then 31 with "y" gives "30,x;31,y". A null source
        /// counts as empty, and a null or empty arg returns source unchanged.
        /// </summary>
        public string addArgument(string source, int num, string arg)
        {
            if (source == null)
            {
                source = "";
            }
            if (arg == null || arg == "")
            {
                return source;
            }
            if (source == "")
            {
                return source + num.ToString() + "," + arg;
            }
            return source + ";" + num.ToString() + "," + arg;
        }
        /// <summary>
        /// Parses decimal text and returns 0 for null, empty or unparsable input, so a result of 0
        /// does not distinguish a real zero from a failure.
        /// </summary>
        public int convertInt(string source)
        {
            try
            {
                int res = Int32.Parse(source);

                return res;
            }
            catch
            {
            }
            return 0;
        }


        /// <summary>
        /// Parses d/M/yyyy under the fr-FR culture, the same pattern prendConditions uses, and
        /// returns null when the text does not match.
        /// </summary>
        public DateTime? convertDate(string source)
        {
            try
            {
                CultureInfo enUS = new System.Globalization.CultureInfo("fr-FR");
                DateTime date = DateTime.ParseExact(source, "d/M/yyyy", enUS);
                return date;
            }
            catch
            {
            }

            return null;
        }
    }
}
