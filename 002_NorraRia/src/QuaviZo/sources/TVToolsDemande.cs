/*
 * Request record made of typed properties plus an Extra string that carries a TVToolsDemandeExtra
 * object as XML text. setExtra packs TDExtra into Extra, and getFromExtra rebuilds TDExtra from
 * Extra; TDExtra itself is skipped when the record is serialized to XML. The constructor gives
 * every property a non-null starting value: 0, an empty string, a fixed DateTime in the year 1900,
 * or a new TVToolsDemandeExtra.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    public class TVToolsDemande
    {
        public int compteur { get; set; }
        public int userLevelId { get; set; }

        public int demandParentId { get; set; }
        public DateTime Created { get; set; }
        public int CreatedId { get; set; }
        public string CreatedName { get; set; }
        public DateTime LastUpdated { get; set; }
        public int LastUpdatedId { get; set; }
        public string LastUpdatedName { get; set; }
        public int Status { get; set; }

        public int AssigneeId { get; set; }
        public string AssigneeName { get; set; }
        public int Priority { get; set; }

        public int AuthorId { get; set; }
        public string AuthorName { get; set; }
        public string Title { get; set; }
        public string ContentForFrontEnd { get; set; }
        public string Extra { get; set; } // Conserve la chaîne brute
        public string StoreName { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public int totalCount { get; set; }
        public int TicketID { get; set; }

        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        [XmlIgnore]
        public TVToolsDemandeExtra TDExtra { get; set; } // Objet pour sérialisation/désérialisation



        /// <summary>
        /// A null TDExtra yields an empty Extra. Serialization errors are wrapped and rethrown,
        /// unlike getFromExtra, which swallows them.
        /// </summary>
        public void setExtra()
        {
            try
            {
                Extra = TDExtra != null ? SerializeExtra(TDExtra) : "";
            }
            catch (Exception ex)
            {
                throw new Exception("Error in setExtra", ex);
            }
        }

        /// <summary>
        /// Always leaves TDExtra non-null. An empty Extra, or one that fails to deserialize, is
        /// replaced by a fresh default object, and the error is discarded.
        /// </summary>
        public void getFromExtra()
        {
            try
            {
                TDExtra = string.IsNullOrEmpty(Extra) ? new TVToolsDemandeExtra() : DeserializeExtra(Extra);
            }
            catch (Exception)
            {
                TDExtra = new TVToolsDemandeExtra();
            }
        }
        /// <summary>
        /// StringWriter reports UTF-16, so the XML declaration in the returned text names utf-16.
        /// DeserializeExtra reads that text back from a StringReader.
        /// </summary>
        public static string SerializeExtra(TVToolsDemandeExtra extra)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(TVToolsDemandeExtra));
                using (StringWriter writer = new StringWriter())
                {
                    serializer.Serialize(writer, extra);
                    return writer.ToString();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error serializing TVToolsDemandeExtra", ex);
            }
        }



        /// <summary>
        /// A null or empty string returns a default object without parsing. Malformed XML is
        /// wrapped in a new exception.
        /// </summary>
        public static TVToolsDemandeExtra DeserializeExtra(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return new TVToolsDemandeExtra();

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(TVToolsDemandeExtra));
                using (StringReader reader = new StringReader(xml))
                {
                    return (TVToolsDemandeExtra)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error deserializing TVToolsDemandeExtra", ex);
            }
        }


        public TVToolsDemande()
        {
            compteur = 0;
            userLevelId = 0;
            demandParentId = 0;
            Created = new DateTime(1900, 1, 1);
            CreatedId = 0;
            CreatedName = "";
            LastUpdated = new DateTime(1900, 1, 1);
            LastUpdatedId = 0;
            LastUpdatedName = "";
            Status = 0;
            AssigneeId = 0;
            AssigneeName = "";
            Priority = 0;
            AuthorId = 0;
            AuthorName = "";
            Title = "";
            Extra = "";
            ContentForFrontEnd = "";
            this.TDExtra = new TVToolsDemandeExtra();
            StoreName = "";
            totalCount = 0;
            CategoryId = 0;
            CategoryName = "";
            TicketID = 0;
            StartDate = new DateTime(1900, 1, 1);
            EndDate = new DateTime(1900, 1, 1);
        }




    }

    /// <summary>
    /// Extra data for a request; its two int properties serialize as child elements and default to
    /// 0.
    /// </summary>
    public class TVToolsDemandeExtra
    {
        public int compteur { get; set; }
        public int truc { get; set; }

        public TVToolsDemandeExtra()
        {
        }
    }


}
