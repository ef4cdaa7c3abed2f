/*
 * Stores up to 540 integer rights indexed by id and converts them to and from a compact text of
 * id,value pairs separated by the ¤ character.
 */
using System;
using System.ComponentModel;
using System.Reflection;


namespace QuaviZo.sources
{
    [Obfuscation(Exclude = true)]
    public class TVTUserRights : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if(PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The index is the right id, and 0 means no right, so saveRights leaves zero entries out.
        /// </summary>
        public int[] rights = new int[540];
        public TVTUserRights()
        {
            for (int i = 0; i < 540; i++) rights[i] = 0;

        }

        // source: id1,droit¤id2,droit¤id3,droit
        public void chargeRights(string source)
        {
            // Clears every entry, then parses pairs from left to right: "3,1¤12,2" sets rights[3]
            // = 1 and rights[12] = 2. Ids outside 1..539 and empty values are skipped, and a
            // trailing part with no comma ends parsing. A non-numeric id or value throws
            // FormatException out of the method, after the earlier pairs have already been stored.
            int debut = -1;
            int fin = -1;
            int nombre = -1;
            string ch;
            int valeur = 0;

            for (int i = 0; i < 540; i++) rights[i] = 0;
            if (source == null || source == "")
            {
                return;
            }
            do
            {
                fin = source.IndexOf(',', debut + 1);
                if (fin == -1)
                {
                    return;
                }
                string tmp = source.Substring(debut + 1, fin - debut - 1);

                nombre = Int32.Parse(tmp);
                debut = source.IndexOf('\u00A4', fin + 1);
                if (debut == -1)
                {
                    ch = source.Substring(fin + 1);
                }
                else
                {
                    ch = source.Substring(fin + 1, debut - fin - 1);
                }
                if (ch != null && ch != "")
                {
                    valeur = Int32.Parse(ch);
                    if (nombre > 0 && nombre < 540) rights[nombre] = valeur;
                }
                debut = source.IndexOf('\u00A4', fin + 1);

            } while (debut != -1);
        }
        /// <summary>
        /// Writes nonzero entries in ascending id order, so all-zero rights give an empty string;
        /// passing the result to chargeRights restores ids 1..539.
        /// </summary>
        public string saveRights()
        {
            string source = "";
            for (int i = 0; i < 540; i++)
            {
                if (rights[i] != 0)
                {
                    if (source != "")
                    {
                        source = source + "¤";
                    }
                    source = source + i.ToString() + "," + rights[i].ToString();
                }
            }
            return source;
        }


    }
}
