/*
 * Holds one message entry whose typed display settings are packed into the strings Param1 and
 * Param3 for storage. The typed fields carry XmlIgnore, so XmlSerializer writes only the packed
 * strings and the plain public fields. Call faitArgument before serializing to refresh Param1 and
 * Param3, and call putArgument after loading to unpack them again. Both methods use the positional
 * argument helpers of basicParametersClass with the same slot numbers, 1 to 8. Items sort by name
 * through IComparable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public class TVTMessageItem : basicParametersClass, System.IComparable
    {
        public int compteur = 0;
        public string name = "";
        public int dashboard = 0;
        public int type = 0;  // 1=Message standard, 2=Message Multiple
        public int mid = 0;
        public int order = 0;
        public DateTime dt;
        // Param1
        [XmlIgnoreAttribute]
        public int typeEnvoi = 0;  // 0=Screen, 1=Wall, 2=Screenlock, 3=Chat on Screen, 4=Notification on Screen, 5=Welcome Screen, 6=Wall lock, 7=Wall chat, 8=Wall Notification
        [XmlIgnoreAttribute]
        public int typeMessage = 0;  // 0=Full Screen, 1=Popup center, 2=Panel Top, 3=Panel Top Fixed,  4=Panel bottom, 5=Panel bottom Fixed, 6=Panel left, 7=Panel right
        [XmlIgnoreAttribute]
        public int idTemplate = 0;
        [XmlIgnoreAttribute]
        public int idImage = 0;
        [XmlIgnoreAttribute]
        public int idTemplate2 = 0;
        [XmlIgnoreAttribute]
        public int idImage2 = 0;
        [XmlIgnoreAttribute]
        public string titre2 = "";
        [XmlIgnoreAttribute]
        public string texte2 = "";
        /// <summary>
        /// Packed form of typeEnvoi, typeMessage, idTemplate, idImage, idTemplate2, idImage2,
        /// titre2 and texte2, held in argument slots 1 to 8 in that order.
        /// </summary>
        public string Param1 = "";
        public string Param2 = "";
        [XmlIgnoreAttribute]
        public string _param2 = "";
        [XmlIgnoreAttribute]
        public bool IsExpanded = false;
        [XmlIgnoreAttribute]
        public bool IsSelected = false;
        /// <summary>
        /// Comma-separated session IDs, for example "4,7,9"; this is the serialized form of
        /// sessionIDs.
        /// </summary>
        public string Param3 = "";
        [XmlIgnoreAttribute]
        public List<int> sessionIDs = null;
        public string Param4 = "";
        public string Param5 = "";
        [XmlIgnoreAttribute]
        public int imageID=0;
        [XmlIgnoreAttribute]
        public string Title="";

        public TVTMessageItem()
        {
        }

        /// <summary>
        /// Resets every packed field first, so a slot missing from Param1 keeps its default and not
        /// a value from an earlier call. Numeric slots go through int.Parse, so a non-numeric slot
        /// throws FormatException and leaves the later fields at their reset values.
        /// </summary>
        public void putArgument()
        {
            typeEnvoi = 0;
            typeMessage = 0;
            sessionIDs = null;
            idTemplate = 0;
            idImage = 0;
            idTemplate2 = 0;
            idImage2 = 0;
            titre2 = "";
            texte2 = "";
            if (Param1 != null && Param1 != "")
            {
                string argument = basicParametersClass.getArgument(Param1, 1);
                if (argument != "")
                {
                    typeEnvoi = int.Parse(argument);
                }
                argument = basicParametersClass.getArgument(Param1, 2);
                if (argument != "")
                {
                    typeMessage = int.Parse(argument);
                }
                argument = basicParametersClass.getArgument(Param1, 3);
                if (argument != "")
                {
                    idTemplate = int.Parse(argument);
                }
                argument = basicParametersClass.getArgument(Param1, 4);
                if (argument != "")
                {
                    idImage = int.Parse(argument);
                }
                argument = basicParametersClass.getArgument(Param1, 5);
                if (argument != "")
                {
                    idTemplate2 = int.Parse(argument);
                }
                argument = basicParametersClass.getArgument(Param1, 6);
                if (argument != "")
                {
                    idImage2 = int.Parse(argument);
                }
                titre2 = basicParametersClass.getArgument(Param1, 7);
                texte2 = basicParametersClass.getArgument(Param1, 8);
            }
            if (Param3 != null && Param3 != "")
            {
                // Each piece must parse as an int; an empty piece, as in "4,,7" or after a
                // trailing comma, throws FormatException. An empty or null Param3 leaves
                // sessionIDs null.
                sessionIDs = (from s in Param3.Split(',').ToList()
                                      select int.Parse(s)).ToList();

            }
        }

        /// <summary>
        /// Inverse of putArgument: it rebuilds Param1 from scratch and adds only non-default
        /// values, and putArgument reads an omitted slot back as the same 0 or "". For example,
        /// typeEnvoi 1 and idImage 12 with everything else at default produce only slots 1 and 4.
        /// </summary>
        public void faitArgument()
        {
            Param1 = "";
            Param3 = "";
            if (typeEnvoi != 0)
            {
                Param1 = basicParametersClass.addArgument(Param1, 1, typeEnvoi.ToString());
            }
            if (typeMessage != 0)
            {
                Param1 = basicParametersClass.addArgument(Param1, 2, typeMessage.ToString());
            }
            if (idTemplate != 0)
            {
                Param1 = basicParametersClass.addArgument(Param1, 3, idTemplate.ToString());
            }
            if (idImage != 0)
            {
                Param1 = basicParametersClass.addArgument(Param1, 4, idImage.ToString());
            }
            if (idTemplate2 != 0)
            {
                Param1 = basicParametersClass.addArgument(Param1, 5, idTemplate2.ToString());
            }
            if (idImage2 != 0)
            {
                Param1 = basicParametersClass.addArgument(Param1, 6, idImage2.ToString());
            }
            if (titre2 != "")
            {
                Param1 = basicParametersClass.addArgument(Param1, 7, titre2);
            }
            if (texte2 != "")
            {
                Param1 = basicParametersClass.addArgument(Param1, 8, texte2);
            }

            // Joins the IDs in list order, so [4, 7, 9] gives "4,7,9". A null or empty list leaves
            // Param3 as "".
            if (sessionIDs != null && sessionIDs.Count > 0)
            {
                for (int i = 0; i < sessionIDs.Count; i++)
                {
                    if(Param3=="")
                    {
                        Param3= sessionIDs[i].ToString();
                    }
                    else
                    {
                        Param3 = Param3 + "," + sessionIDs[i].ToString();
                    }
                }
            }

        }

        /// <summary>
        /// Explicit implementation, so it is reached only through IComparable, as by List.Sort with
        /// the default comparer. Orders by name with culture-sensitive string.Compare. A different
        /// type throws InvalidCastException at the cast, and a null obj throws at item.name.
        /// </summary>
        int System.IComparable.CompareTo(object obj)
        {
            TVTMessageItem item = (TVTMessageItem)obj;
            return string.Compare(this.name, item.name);
        }

    }

}
