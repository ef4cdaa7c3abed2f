/*
 * Dashboard item whose stored strings Param1 and Param4 pack several values as numbered arguments,
 * with decoded copies kept in XmlIgnore fields. putArgument reads Param1 into imageID, Title and
 * the user fields, copies Param2 into _param2, and rebuilds the mw list from Param4. faitArgument
 * writes those fields back into Param1 and Param4 only, so Param2, Param3 and Param5 are never
 * regenerated. CompareTo sorts items by name, and TVTDashboardItemMultiWall holds one wall entry
 * from the mw list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    [Obfuscation(Exclude = true)]
    public class TVTDashboardItem :  basicParametersClass, IComparable
    {
        public int compteur;
        public string name = "";
        public int dashboard;
        /// <summary>
        /// Packs arguments 1 to 10: imageID, Title, userID, then userID1/userIDS1,
        /// userID2/userIDS2, userID3/userIDS3 and userID4.
        /// </summary>
        public string Param1 = ""; // Nom du Dashboad + Title + User
        public string Param2 = "";
        public string Param3 = "";
        /// <summary>
        /// Argument 1 is the wall count, and arguments 2 onward each hold one wall as seven fields
        /// joined by ';'.
        /// </summary>
        public string Param4 = ""; // Liste de multi wallpapers
        public string Param5 = "";
        public int type;
        public int mid;
        /// <summary>
        /// Not serialized directly; it reaches storage only as Param4.
        /// </summary>
        [XmlIgnore()]
        public List<TVTDashboardItemMultiWall> mw;
        public int order;

        // PARAM1
        [XmlIgnore()]
        public int imageID;
        [XmlIgnore()]
        public string Title = "";
        [XmlIgnore()]
        public int userID;
        [XmlIgnore()]
        public int userID1;
        [XmlIgnore()]
        public string userIDS1 = "";
        [XmlIgnore()]
        public int userID2;
        [XmlIgnore()]
        public string userIDS2 = "";
        [XmlIgnore()]
        public int userID3;
        [XmlIgnore()]
        public string userIDS3 = "";
        [XmlIgnore()]
        public int userID4;

        // PARAM2
        [XmlIgnore()]
        public string _param2 = "";

        [XmlIgnore()]
        public bool myCheck;

        [XmlIgnore()]
        public bool myCheck1;

        // constructeur
        public TVTDashboardItem()
        {
        }
        /// <summary>
        /// Clears every decoded Param1 field first so values from an earlier parse cannot survive a
        /// missing argument. A missing argument leaves its int at 0, and a non-numeric one makes
        /// int.Parse throw FormatException.
        /// </summary>
        public void putArgument()
        {
            imageID = 0;
            userID = 0;
            userID1 = 0;
            userIDS1 = "";
            userID2 = 0;
            userIDS2 = "";
            userID3 = 0;
            userID4 = 0;
            userIDS3 = "";
            Title = "";
            string s;
            if (Param1 != null && Param1 != "")
            {
                s = getArgument(Param1, 1);
                if (s != "")
                    imageID = int.Parse(s);

                Title = getArgument(Param1, 2);

                s = getArgument(Param1, 3);
                if (s != "")
                    userID = int.Parse(s);

                s = getArgument(Param1, 4);
                if (s != "")
                    userID1 = int.Parse(s);

                userIDS1 = getArgument(Param1, 5);

                s = getArgument(Param1, 6);
                if (s != "")
                    userID2 = int.Parse(s);

                userIDS2 = getArgument(Param1, 7);

                s = getArgument(Param1, 8);
                if (s != "")
                    userID3 = int.Parse(s);

                userIDS3 = getArgument(Param1, 9);

                s = getArgument(Param1, 10);
                if (s != "")
                    userID4 = int.Parse(s);
            }
            // Param2 is copied unparsed; faitArgument does not write _param2 back.
            _param2 = Param2;

            // An empty Param4 sets mw to null, not to an empty list.
            if (Param4 != "")
            {
                mw = new List<TVTDashboardItemMultiWall>();
                s = getArgument(Param4, 1);
                if (s != "")
                {
                    // With a count of 2, walls are read from arguments 2 and 3, at index i + 2.
                    int total = int.Parse(s);
                    for (int i = 0; i < total; i++)
                    {
                        s = getArgument(Param4, i + 2);
                        // Fields are read by position: name;dx;dy;tx;ty;dir;template. A name, dir
                        // or template containing ';' would shift the fields after it.
                        List<string> l = s.Split(';').ToList<string>();
                        // A wall with missing fields or a bad number is dropped without error, and
                        // the rest still load, so mw can end up shorter than the count.
                        try
                        {
                            TVTDashboardItemMultiWall mw1 = new TVTDashboardItemMultiWall();
                            mw1.name = l[0];
                            mw1.dx = int.Parse(l[1]);
                            mw1.dy = int.Parse(l[2]);
                            mw1.tx = int.Parse(l[3]);
                            mw1.ty = int.Parse(l[4]);
                            mw1.dir = l[5];
                            mw1.template = l[6];
                            mw.Add(mw1);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            else mw = null;
        }
        /// <summary>
        /// Rebuilds Param1 and Param4 with the same argument numbers that putArgument reads,
        /// leaving out zero ints and empty strings. Param2, Param3 and Param5 keep their current
        /// values.
        /// </summary>
        public void faitArgument()
        {
            Param1 = "";
            if (imageID != 0)
                Param1 = addArgument(Param1, 1, imageID.ToString());
            if (Title != "")
                Param1 = addArgument(Param1, 2, Title);
            if (userID != 0)
                Param1 = addArgument(Param1, 3, userID.ToString());
            if (userID1 != 0)
                Param1 = addArgument(Param1, 4, userID1.ToString());
            if (userIDS1 != "")
                Param1 = addArgument(Param1, 5, userIDS1);
            if (userID2 != 0)
                Param1 = addArgument(Param1, 6, userID2.ToString());
            if (userIDS2 != "")
                Param1 = addArgument(Param1, 7, userIDS2);
            if (userID3 != 0)
                Param1 = addArgument(Param1, 8, userID3.ToString());
            if (userIDS3 != "")
                Param1 = addArgument(Param1, 9, userIDS3);
            if (userID4 != 0)
                Param1 = addArgument(Param1, 10, userID4.ToString());

            Param4 = "";
            // A null or empty mw leaves Param4 as "", which putArgument later turns back into a
            // null mw.
            if (mw != null && mw.Count > 0)
            {
                Param4 = addArgument(Param4, 1, mw.Count.ToString());
                for (int i = 0; i < mw.Count; i++)
                {
                    string val = mw[i].name + ";" + mw[i].dx.ToString() + ";" + mw[i].dy.ToString() + ";" + mw[i].tx.ToString() + ";" + mw[i].ty.ToString() + ";" + mw[i].dir + ";" + mw[i].template;
                    Param4 = addArgument(Param4, i + 2, val);

                }
            }
        }
        /// <summary>
        /// Culture-sensitive, case-sensitive comparison of name, where a null name sorts before any
        /// string. A non-dashboard argument throws InvalidCastException.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            TVTDashboardItem v = (TVTDashboardItem)obj;
            return string.Compare(name, v.name);
        }
    }
    /// <summary>
    /// One wall of the multi-wall list, with integer position and size fields and a text dir and
    /// template; it sorts by name like its parent.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class TVTDashboardItemMultiWall : basicParametersClass, IComparable
    {
        public string name = "";
        public int dx;
        public int dy;
        public int tx;
        public int ty;
        public string dir="";
        public string template = "";
        int IComparable.CompareTo(object obj)
        {
            TVTDashboardItemMultiWall v = (TVTDashboardItemMultiWall)obj;
            return string.Compare(name, v.name);
        }
        public TVTDashboardItemMultiWall()
        {
        }
    }
}
