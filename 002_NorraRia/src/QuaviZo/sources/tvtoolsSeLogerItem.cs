/*
 * Listing record read from or written to XML by XmlSerializer, with one string property per
 * element plus a photo array. Each public property wraps a private backing field without checks.
 * Every value is kept as text, including numeric-looking ones such as prix, surface and
 * nbrePieces, so loading does no parsing and enforces no format. Unlike most classes here, the
 * backing fields start as null rather than "", so a missing element leaves its property null.
 */
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    public class tvtoolsSeLogerItem
    {

        /// <summary>
        /// Null until set, like every backing field below, so string operations on a value the XML
        /// did not supply throw NullReferenceException.
        /// </summary>
        private string codeAgenceField;

        private string refField;

        private string typeField;

        private string bienField;

        private string cpField;

        private string villeField;

        private string nbrePiecesField;

        private string nbreCouchagesField;

        private string surfaceField;

        private string situationField;

        private string vueField;

        private string proximitesField;

        private string prixField;

        private string wifiField;

        private string libelleField;

        private string libelle2Field;

        private string descriptifField;

        private string[] photoField;

        public string codeAgence
        {
            get
            {
                return this.codeAgenceField;
            }
            set
            {
                this.codeAgenceField = value;
            }
        }

        /// <summary>
        /// The @ prefix lets the C# keyword ref serve as the name; XmlSerializer uses the plain
        /// name, so the element is ref.
        /// </summary>
        public string @ref
        {
            get
            {
                return this.refField;
            }
            set
            {
                this.refField = value;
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

        public string bien
        {
            get
            {
                return this.bienField;
            }
            set
            {
                this.bienField = value;
            }
        }

        /// <summary>
        /// Kept as text, so a value such as "01000" keeps its leading zero, which an int would turn
        /// into 1000.
        /// </summary>
        public string cp
        {
            get
            {
                return this.cpField;
            }
            set
            {
                this.cpField = value;
            }
        }

        public string ville
        {
            get
            {
                return this.villeField;
            }
            set
            {
                this.villeField = value;
            }
        }

        public string nbrePieces
        {
            get
            {
                return this.nbrePiecesField;
            }
            set
            {
                this.nbrePiecesField = value;
            }
        }

        public string nbreCouchages
        {
            get
            {
                return this.nbreCouchagesField;
            }
            set
            {
                this.nbreCouchagesField = value;
            }
        }

        public string surface
        {
            get
            {
                return this.surfaceField;
            }
            set
            {
                this.surfaceField = value;
            }
        }

        public string situation
        {
            get
            {
                return this.situationField;
            }
            set
            {
                this.situationField = value;
            }
        }

        public string vue
        {
            get
            {
                return this.vueField;
            }
            set
            {
                this.vueField = value;
            }
        }

        public string proximites
        {
            get
            {
                return this.proximitesField;
            }
            set
            {
                this.proximitesField = value;
            }
        }

        /// <summary>
        /// Stored as text, so any content loads without error, and any arithmetic on it must parse
        /// it first.
        /// </summary>
        public string prix
        {
            get
            {
                return this.prixField;
            }
            set
            {
                this.prixField = value;
            }
        }

        /// <summary>
        /// A string rather than a bool, so any text the XML holds is accepted as is.
        /// </summary>
        public string wifi
        {
            get
            {
                return this.wifiField;
            }
            set
            {
                this.wifiField = value;
            }
        }

        public string libelle
        {
            get
            {
                return this.libelleField;
            }
            set
            {
                this.libelleField = value;
            }
        }

        public string libelle2
        {
            get
            {
                return this.libelle2Field;
            }
            set
            {
                this.libelle2Field = value;
            }
        }

        /// <summary>
        /// Can hold long text; XmlSerializer escapes markup characters when writing and restores
        /// them when reading.
        /// </summary>
        public string descriptif
        {
            get
            {
                return this.descriptifField;
            }
            set
            {
                this.descriptifField = value;
            }
        }

        /// <summary>
        /// XmlElement on an array makes each photo a repeated photo element directly inside the
        /// item, with no wrapping array element.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("photo")]
        public string[] photo
        {
            get
            {
                return this.photoField;
            }
            set
            {
                this.photoField = value;
            }
        }
    }
}
