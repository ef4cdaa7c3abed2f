using System.Collections.Generic;

namespace QuaviZo.sources
{
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public  class XMLDesignVideo : XMLDesignObjetG
    {
        /// <summary>
        /// Every public field is serialised as an element. Integer settings default to 0.
        /// </summary>
        public string nomVideo = "";
        public int pointEntree = 0;
        public int pointSortie = 0;
        public int modeVolume = 0;
        public int Volume = 0;
        public int modeAffichage = 0;
        public int DShow = 0;
        public int delaiVideo = 0;
        public string incrustation = "";
        public int sourceLength = 0;
        public int relancerSon = 0; // étalonnage du départ, en pourcentage de total source- en forcage
        public int modeRatio = 0;
        public int TailleOrigineX = 0;  // Taille d'origine de la vidéo après décodage
        public int TailleOrigineY = 0;
        public int cropDX = 0; // utilisé par le mode Autosize
        public int cropDY = 0;
        public int cropTX = 0;
        public int cropTY = 0;
        public int keyFMode = 0;  // 0= none, 1= translate, 2= rotation
        /// <summary>
        /// Should equal the number of entries in keyFNode.
        /// </summary>
        public int keyFNbreNodes = 0;
        /// <summary>
        /// Serialised as a keyFNodes element wrapping one keyFNode element per node string.
        /// </summary>
        [System.Xml.Serialization.XmlArrayAttribute("keyFNodes")]
        [System.Xml.Serialization.XmlArrayItemAttribute("keyFNode")]
        public List<string> keyFNode = new List<string>();

        public XMLDesignVideo()
        {
        }
    }
}
