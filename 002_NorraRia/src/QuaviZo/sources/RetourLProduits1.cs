/*
 * Parses product-list XML text into a RetourLProduits1 holding a status, a message and a list of
 * Produit1 items. It also declares RF* classes that carry only string or string-array values.
 * loadFromString first rewrites a bare root tag to add the XML-schema namespaces and, when absent,
 * an XML declaration. It then deserializes the text through a UTF-8 byte stream.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace QuaviZo.sources
{
    public class RetourLProduits1
    {
        /// <summary>
        /// Public fields rather than properties; XmlSerializer maps each to a child element of the
        /// same name.
        /// </summary>
        public string statut;
        public string message;

        /// <summary>
        /// Initialized here, so a new or deserialized object has an empty list rather than null
        /// when the XML has no liste_produits element.
        /// </summary>
        public List<Produit1> liste_produits = new List<Produit1>();

        public static byte[] StringToUTF8ByteArray(String pXmlString)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }

        /// <summary>
        /// Returns a new object and leaves this instance unchanged. Null text throws at IndexOf
        /// before retour is set, so the result is null. A failure inside Deserialize returns the
        /// empty instance created just before it, and in neither case is anything printed.
        /// </summary>
        public RetourLProduits1 loadFromString(string s)
        {
            RetourLProduits1 retour = null;
            try
            {
                // Example: "<RetourLProduits1><statut>ok</statut></RetourLProduits1>" has no xsi
                // declaration, so the root gains the declaration and both xmlns attributes. Text
                // that declares xsi anywhere, in any letter case, is left as is.
                int ii = s.IndexOf("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", StringComparison.OrdinalIgnoreCase);
                if (ii == -1)
                {
                    // Adds the schema namespaces, and the XML declaration when the text has none,
                    // only to a bare <RetourLProduits1> root when the xsi declaration is absent.
                    s = s.Replace("<RetourLProduits1>", (s.IndexOf("<?xml") != -1 ? "" : "<?xml version=\"1.0\" encoding=\"utf-8\"?>") +
                       "<RetourLProduits1 xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                       "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
                }
                // retour is set before Deserialize runs, which is why a parse error still returns
                // a non-null object.
                retour = new RetourLProduits1();
                System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(this.GetType());
                System.IO.MemoryStream ms = new System.IO.MemoryStream(StringToUTF8ByteArray(s));
                retour = (RetourLProduits1)x.Deserialize(ms);
            }
            catch (Exception msg) { string t = "in EcranCommandParams load: " + msg.Message.ToString(); }
            return retour;
        }



    }
    /**
     * RâTO pour la classe field_groups 
     * "group_classification" => array(3) {
              "children" => array(5) {
                "field_tranche_age" => array(2) {
     * 
     * première partie de la classe
     * types: chef d'orchestre, rattachement espace, soliste, compositeur, 
     * group classification, informations secutix, TVA, group_formation_musicale
        Type d'affichage
     */
    public class RFVisuel
    {
        /// <summary>
        /// Like every RF* class here, this one has only string or string-array properties with
        /// public setters, so XmlSerializer writes each as a child element named after the
        /// property.
        /// </summary>
        public string field_visuel { get; set; }
        public string legend { get; set; }
    }

    public class RFSub_Type 
    {
        public string type_id { get; set; }
        public string type_name { get; set; }

    }
    public class RFField_Rattachement_Espace 
    {
        public string espace_id { get; set; }
        public string espace_name { get; set; }
        public string espace_visuel { get; set; }
    }
    public class RFField_Chef_D_Orchestre
    {
        public string chef_d_orchestre_id { get; set; }
        public string chef_d_orchestre_name { get; set; }
        public string chef_d_orchestre_firstname { get; set; }
        public string chef_d_orchestre_profession { get; set; }
    }

    public class RFField_soliste
    {
        public string soliste_name { get; set; }
        public string soliste_profession { get; set; }
        public string soliste_name_new { get; set; }
        public string soliste_firstname { get; set; }
    }

    public class RFGroup_Compositeur
    {
        public string compositeur_id { get; set; }
        public string compositeur_name { get; set; }
        public string compositeur_firstname { get; set; }
    }

    public class RFGroup_Classification 
    {
        public string field_tranche_age { get; set; }
    }

    public class RFGroup_Informations_Secutix 
    {
        public string field_product_id { get; set; }
        /// <summary>
        /// An array property is written as one element wrapping a string child per entry; a null
        /// array leaves the element out.
        /// </summary>
        public string[] field_performance_id { get; set; }
    }

    public class RFGroup_Tarification 
    {
        /// <summary>
        /// Prices are kept as text arrays, so no numeric parsing or range check happens in this
        /// class.
        /// </summary>
        public string[] field_prix_minimum { get; set; }
        public string[] field_prix_maximum { get; set; }
        /// <summary>
        /// Kept as a string, with no conversion to bool, so whatever text the XML holds is stored
        /// unchanged.
        /// </summary>
        public string field_evenement_gratuit { get; set; }

    }

    public class RFGroup_Formation_Musicale 
    {
        public string formation_musicale_id { get; set; }
        public string formation_musicale_name { get; set; }
        public string formation_musicale_visuel { get; set; }

    }

    public class RFBody 
    {
        public string value { get; set; }
        public string summary { get; set; }
        public string format { get; set; }
        public string safe_value { get; set; }
        public string safe_summary { get; set; }

    }
}
