/*
 * Holds one additional-media entry as twelve string properties, each a plain get/set over a
 * private backing field, in the shape XmlSerializer reads and writes. There is no logic: position,
 * size, ratio and opacity values stay as text and are never parsed or checked here.
 */
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    /// <summary>
    /// AnonymousType leaves the type unnamed in a generated schema, and XmlRoot with an empty
    /// namespace and IsNullable false lets an instance be the document root without a namespace.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class TVTAdditionalMedias
    {
        /// <summary>
        /// XmlSerializer ignores private fields, so the public properties below define the XML;
        /// each becomes an element with the property's name.
        /// </summary>
        private string dxField;
        private string dyField;
        private string txField;
        private string tyField;
        private string typeField;
        private string uniqueIDField;
        private string mediaURLField;
        private string imageratioField;
        private string opacityField;
        private string canvaIdField;
        private string mediaIdField;
        private string isFormTypeField;

        /// <summary>
        /// The value is stored exactly as set; a null value is left out of the XML rather than
        /// written as an empty element.
        /// </summary>
        public string dx
        {
            get
            {
                return this.dxField;
            }
            set
            {
                this.dxField = value;
            }
        }

        public string dy
        {
            get
            {
                return this.dyField;
            }
            set
            {
                this.dyField = value;
            }
        }

        public string tx
        {
            get
            {
                return this.txField;
            }
            set
            {
                this.txField = value;
            }
        }

        public string ty
        {
            get
            {
                return this.tyField;
            }
            set
            {
                this.tyField = value;
            }
        }

        public string type
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }

        public string uniqueID
        {
            get
            {
                return this.uniqueIDField;
            }
            set
            {
                this.uniqueIDField = value;
            }
        }

        /// <summary>
        /// Kept as raw text; nothing here checks that it is a well-formed address.
        /// </summary>
        public string mediaURL
        {
            get
            {
                return this.mediaURLField;
            }
            set
            {
                this.mediaURLField = value;
            }
        }

        public string imageratio
        {
            get
            {
                return this.imageratioField;
            }
            set
            {
                this.imageratioField = value;
            }
        }

        /// <summary>
        /// Held as a string, so any numeric range is up to whoever reads it.
        /// </summary>
        public string opacity
        {
            get
            {
                return this.opacityField;
            }
            set
            {
                this.opacityField = value;
            }
        }

        public string canvaId
        {
            get
            {
                return this.canvaIdField;
            }
            set
            {
                this.canvaIdField = value;
            }
        }

        public string mediaId
        {
            get
            {
                return this.mediaIdField;
            }
            set
            {
                this.mediaIdField = value;
            }
        }

        public string isFormType
        {
            get
            {
                return this.isFormTypeField;
            }
            set
            {
                this.isFormTypeField = value;
            }
        }
    }
}
