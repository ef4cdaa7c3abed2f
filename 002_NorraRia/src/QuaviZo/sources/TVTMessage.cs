/*
 * Message record that packs typed values into the text fields Param1 and Param3. putArgument
 * resets the unpacked values, reads positions 1 to 10 of Param1 through getArgument, splits Param3
 * on commas into sessionIDs, and then calls putArgument on each ldi item. faitArgument does the
 * reverse, rebuilding Param1 and Param3 from the current values and writing only those that are
 * non-zero or non-empty. Because omitted positions unpack back to their reset defaults, a pack
 * followed by an unpack keeps the values. Messages sort by name.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace QuaviZo.sources
{
    public class TVTMessage : basicParametersClass, IComparable
    {
        public int compteur = 0;
        public string name = "";
        public int company_ID = 0;
        public string Bdds = "";
        public string Param1 = "";
        public string Param2 = "";
        public string Param3 = "";
        public string Param4 = "";
        public string Param5 = "";
        public int level = 0;
        public int dirType = 0;
        

        /// <summary>
        /// These fields are left out of XML; their values live only in memory and are filled from
        /// Param1 and Param3 by putArgument.
        /// </summary>
        [XmlIgnore] public int typeEnvoi = 0;
        [XmlIgnore] public int typeMessage = 0;
        [XmlIgnore] public int idTemplate = 0;
        [XmlIgnore] public int idImage = 0;
        [XmlIgnore] public int idTemplate2 = 0;
        [XmlIgnore] public int idImage2 = 0;
        [XmlIgnore] public string titre2 = null;
        [XmlIgnore] public string texte2 = null;
        [XmlIgnore] public int recurrence = 0;
        [XmlIgnore] public int oldRecurrence = 0;
        [XmlIgnore] public ScheduledJobs job = null;
        [XmlIgnore] public bool IsExpanded = false;
        [XmlIgnore] public bool IsSelected=false;
        [XmlIgnore] public List<int> sessionIDs = null;
        [XmlIgnore] public string jobDescription = "";
        [XmlIgnore] public string oldJobDescription = "";

        /// <summary>
        /// The new message copies only company_ID and Bdds. Every other field keeps its default,
        /// and both lists start empty.
        /// </summary>
        public TVTMessage copyApplication()
        {
            TVTMessage message = new TVTMessage();
            message.company_ID = company_ID;
            message.Bdds = Bdds;
            return message;
        }
        public List<TVTMessageItem> ldi = new List<TVTMessageItem>();
        public List<TVTMessageItem> ldiD = new List<TVTMessageItem>();

        public TVTMessage()
        {
        }

        public void putArgument()
        {
            // Resetting first ensures a position missing from Param1 yields 0 or "" rather than a
            // value left over from an earlier call.
            typeEnvoi = 0;
            typeMessage = 0;
            sessionIDs=null;
            idTemplate = 0;
            idImage = 0;
            idTemplate2 = 0;
            idImage2 = 0;
            titre2 = "";
            texte2 = "";
            recurrence = 0;
            oldRecurrence = 0;
            jobDescription = "";
            oldJobDescription = "";
            // With a null or empty Param1, every unpacked value stays reset; titre2 and texte2
            // become "" here instead of their initial null.
            if ((Param1 != null) && (Param1 != ""))
            {
                // Positions 1 to 6 hold typeEnvoi, typeMessage, idTemplate, idImage, idTemplate2
                // and idImage2. A non-numeric value makes Int32.Parse throw, and nothing in this
                // method catches it.
                string s = getArgument(Param1, 1);
                if (s != "")
                {
                    typeEnvoi = Int32.Parse(s);
                }
                s = getArgument(Param1, 2);
                if (s != "")
                {
                    typeMessage = Int32.Parse(s);
                }
                s = getArgument(Param1, 3);
                if (s != "")
                {
                    idTemplate = Int32.Parse(s);
                }
                s = getArgument(Param1, 4);
                if (s != "")
                {
                    idImage = Int32.Parse(s);
                }
                s = getArgument(Param1, 5);
                if (s != "")
                {
                    idTemplate2 = Int32.Parse(s);
                }
                s = getArgument(Param1, 6);
                if (s != "")
                {
                    idImage2 = Int32.Parse(s);
                }
                // Positions 7 and 8 are taken as text without parsing, so an absent position gives
                // "".
                titre2 = getArgument(Param1, 7);
                texte2 = getArgument(Param1, 8);
                s = getArgument(Param1, 9);
                if (s != "")
                {
                    recurrence = Int32.Parse(s);
                    // oldRecurrence and oldJobDescription hold the values as loaded, while
                    // recurrence and jobDescription may be edited afterwards.
                    oldRecurrence = recurrence;
                }

                jobDescription = getArgument(Param1, 10);
                oldJobDescription = jobDescription;
            }


            // For example, Param3 "4,7,12" gives sessionIDs [4, 7, 12]. An empty piece, as in
            // "4,,7", makes Int32.Parse throw.
            if ((Param3 != null) && (Param3 != ""))
            {
                sessionIDs = new List<int>();
                char[] c = new char[] { ',' };
                string[] s = Param3.Split(c);
                for (int j = 0; j < s.Length; j++)
                {
                    sessionIDs.Add(Int32.Parse(s[j]));
                }
            }

            if (ldi.Count > 0)
            {
                for (int i = 0; i < ldi.Count; i++)
                {
                    ldi[i].putArgument();
                }
            }
        }


        /// <summary>
        /// Param1 and Param3 are rebuilt from scratch; Param2, Param4 and Param5 are left as they
        /// are. A value of 0 or "" is skipped, and putArgument reads a skipped position back as
        /// that same default.
        /// </summary>
        public void faitArgument()
        {
            Param1 = "";
            Param3 = "";
            if (typeEnvoi != 0)
            {
                Param1 = addArgument(Param1, 1, typeEnvoi.ToString());
            }
            if (typeMessage != 0)
            {
                Param1 = addArgument(Param1, 2, typeMessage.ToString());
            }
            if (idTemplate != 0)
            {
                Param1 = addArgument(Param1, 3, idTemplate.ToString());
            }
            if (idImage != 0)
            {
                Param1 = addArgument(Param1, 4, idImage.ToString());
            }
            if (idTemplate2 != 0)
            {
                Param1 = addArgument(Param1, 5, idTemplate2.ToString());
            }
            if (idImage2 != 0)
            {
                Param1 = addArgument(Param1, 6, idImage2.ToString());
            }
            if (titre2 != "")
            {
                Param1 = addArgument(Param1, 7, titre2);
            }
            if (texte2 != "")
            {
                Param1 = addArgument(Param1, 8, texte2);
            }
            // Only recurrence is packed; oldRecurrence and oldJobDescription exist only in memory
            // and are rebuilt by putArgument.
            if (recurrence != 0)
            {
                Param1 = addArgument(Param1, 9, recurrence.ToString());
            }
            if (jobDescription != "")
            {
                Param1 = addArgument(Param1, 10, jobDescription);
            }

            // For example, sessionIDs [4, 7, 12] gives "4,7,12". A null or empty list leaves
            // Param3 as "".
            if ((sessionIDs!=null) && (sessionIDs.Count > 0))
            {
                for (int i = 0; i<sessionIDs.Count; i++)
                {
                    if (Param3=="")
                    {
                        Param3 = sessionIDs[i].ToString();
                    }
                    else
                    {
                        Param3 = Param3 + "," + sessionIDs[i].ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Uses culture-sensitive String.Compare on name, and a null name sorts first. Passing an
        /// object that is not a TVTMessage throws InvalidCastException at the cast.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            TVTMessage r = (TVTMessage)obj;
            return String.Compare(this.name, r.name);
        }
    }
}
