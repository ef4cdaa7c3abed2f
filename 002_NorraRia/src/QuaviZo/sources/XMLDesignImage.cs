/*
 * Image element settings stored as XML, extending XMLDesignObjetG with groups of Ombrage,
 * Extrusion, Texture, Cadre, gradient and keyframe values, nearly all of them plain ints that
 * start at zero.
 */
using System.Collections.Generic;

namespace QuaviZo.sources
{
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public class XMLDesignImage : XMLDesignObjetG
    {
        public string nomImage = "";
        public int transparent = 0;
        public int chromaKey = 0;
        public int myTemps = 0;
        public int Ombrage = 0;
        public int OmbrageDx = 0;
        public int OmbrageDy = 0;
        public int OmbrageRayon = 0;
        public int OmbrageAngle = 0;
        public int OmbrageFlou = 0;
        public int OmbrageIntensite = 0;
        public int OmbrageR = 0;
        public int OmbrageG = 0;
        public int OmbrageB = 0;
        public int Extrusion = 0;
        public int ETaille = 0;
        public int EDx = 0;
        public int EDy = 0;
        public int ExtrusionR = 0;
        public int ExtrusionG = 0;
        public int ExtrusionB = 0;
        public int TextureMode = 0;
        /// <summary>
        /// Private, so XmlSerializer neither writes nor reads it, while TextureMode beside it is
        /// public and serialized. The same holds for TextureT and Cadre.
        /// </summary>
        private string Texture = "";
        public int TextureTMode = 0;
        private string TextureT = "";
        public int CadreMode = 0;
        private string Cadre = "";
        public int AntiAR = 0;
        public int AntiAG = 0;
        public int AntiAB = 0;
        public int C1Degrade = 0;
        public int C2Degrade = 0;
        public int ModeDegrade = 0;  // 0 horizontal, 1== vertical, 2= diagonal
        public int ratio = 0;  // 0 fit, 1== fill
        public int keyFMode = 0;  // 0= none, 1= translate, 2= rotation
        public int keyFNbreNodes = 0;
        /// <summary>
        /// Serialized as a keyFNodes element with one keyFNode string per entry. Nothing in this
        /// class keeps keyFNbreNodes equal to the list count.
        /// </summary>
        [System.Xml.Serialization.XmlArrayAttribute("keyFNodes")]
        [System.Xml.Serialization.XmlArrayItemAttribute("keyFNode")]
        public List<string> keyFNode = new List<string>();

        public XMLDesignImage()
        {
        }
    }
}
