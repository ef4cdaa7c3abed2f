/*
 * Carries one set of display and navigation parameters: ten free-form command strings, ten integer
 * variables, login-form data, a script, timing values and optional nested objects, all
 * round-tripped as XML. saveMyXMLToString and write serialize the object through an XmlSerializer
 * onto a MemoryStream. load and loadFromString parse text back after normalizing its start and
 * root tag, so XML without the standard namespace declarations still deserializes. Failures are
 * never thrown to the caller: the message goes into the non-serialized error field of the instance
 * the method was called on, and the return value is empty text, null or an empty instance.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;


namespace QuaviZo.sources
{


    /// <summary>
    /// The root element name is fixed here, so the literal tag that loadFromString and load rewrite
    /// must stay in step with it.
    /// </summary>
    [XmlRoot("TVTAwesomiumParams")]
    [Obfuscation(Exclude = true)]
    public class TVTAwesomiumParams
    {


        /// <summary>
        /// Every public property below is written and read as an XML element named after it, so
        /// renaming one changes the stored format.
        /// </summary>
        public int com { get; set; }                                                                              //0
        public string command1 { get; set; }                                                                      //diverses commandes possibles                        1-10
        public string command2 { get; set; }
        public string command3 { get; set; }
        public string command4 { get; set; }
        public string command5 { get; set; }
        public string command6 { get; set; }
        public string command7 { get; set; }
        public string command8 { get; set; }
        public string command9 { get; set; }
        public string command10 { get; set; }
        public int var1 { get; set; }                                                                             //variables numeriques...
        public int var2 { get; set; }
        public int var3 { get; set; }
        public int var4 { get; set; }
        public int var5 { get; set; }
        public int var6 { get; set; }
        public int var7 { get; set; }
        public int var8 { get; set; }
        public int var9 { get; set; }
        public int var10 { get; set; }
        public int authType { get; set; }                                                                          //type d'authentification
        public string username { get; set; }                                                                       //nom
        public string password { get; set; }                                                                       //password
        public string urlAuthen { get; set; }                                                                      //l'url du formulaire d'authentification
        public string usernameT { get; set; }                                                                       //le texte ecrit dans le champs
        public string passwordT { get; set; }
        public string clickT { get; set; }
        public int usernameID { get; set; }                                                                        //et l'id de ce texte dan la page web
        public int passwordID { get; set; }
        public int clickID { get; set; }
        public string myJavascript { get; set; }                                                                   //render
        public int delaiAffichage { get; set; }                                                                     //delai en secondes avant de recommencer
        public string authenText { get; set; }                                                                     //texte d'authen si navigation
        public string authenText1 { get; set; }
        public int type { get; set; }                                                                                 //bitmap ou html ou video                    
        public int cacheType { get; set; }                                                                                 //type de gestion de cache             
        public string commandLineSwitches { get; set; }                                                                               //ligne de commande supplementaire
        public int engineType { get; set; }                                                                                //engineType,a cause de vista
        public int delayAfter { get; set; }                                                                                //0=normal                                  
        public int inactivityDelay { get; set; }                                                                                //0=normal 
        public int Flags { get; set; }                                                                                //0=normal 
        /// <summary>
        /// ytFiles, survey, cinema and gpP start null; XmlSerializer omits null members when
        /// writing, and on reading they stay null unless their element is present.
        /// </summary>
        public List<ytDownloadedFile> ytFiles { get; set; }                                                                                //fichiers lies a youtube
        public Survey survey { get; set; }                                                                                //survey
        public Cinema cinema { get; set; }                                                                                //Cinema
        public gpParameters gpP { get; set; }



        /// <summary>
        /// Not serialized; holds the message of the latest caught exception from the save and load
        /// methods and is never cleared on success, so it is only meaningful right after a failing
        /// call.
        /// </summary>
        [XmlIgnoreAttribute]
        public string error = "";

        /// <summary>
        /// Sets every string to empty and every number to zero except delaiAffichage, which
        /// defaults to 60; XmlSerializer also runs this constructor, so any element missing from
        /// the XML keeps these defaults.
        /// </summary>
        public TVTAwesomiumParams()
        {
            com = 0;

            command1 = "";                                              //1-10
            command2 = "";
            command3 = "";
            command4 = "";
            command5 = "";
            command6 = "";
            command7 = "";
            command8 = "";
            command9 = "";
            command10 = "";
            var1 = 0;                                                           //1-10
            var2 = 0;
            var3 = 0;
            var4 = 0;
            var5 = 0;
            var6 = 0;
            var7 = 0;
            var8 = 0;
            var9 = 0;
            var10 = 0;
            authType = 0;
            username = "";                                             //l'authentification
            password = "";
            urlAuthen = "";
            usernameT = "";
            passwordT = "";
            clickT = "";
            usernameID = 0;
            passwordID = 0;
            clickID = 0;
            myJavascript = "";
            delaiAffichage = 60;
            authenText = "";
            authenText1 = "";
            type = 0;                                                                  //type de navigation : html et non url
            cacheType = 0;
            commandLineSwitches = "";
            engineType = 0;                                     //defaut
            delayAfter = 0;                                                                  //0=normal
            inactivityDelay = 0;                                                  //0=normal
            Flags=0;                                                    //0 normal
            ytFiles=null;
            survey=null;
            cinema = null;
            gpP = null;


        }

        /// <summary>
        /// UTF-8 decoding of the serializer's output bytes into the returned text.
        /// </summary>
        public static string UTF8ByteArrayToString(Byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            string constructedString = encoding.GetString(characters);
            return (constructedString);
        }

        /// <summary>
        /// Encodes input text as UTF-8 for a MemoryStream; a null string throws, which the calling
        /// methods catch.
        /// </summary>
        public static Byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }

        /// <summary>
        /// Returns the indented XML of this object, or an empty string with error set when
        /// serialization fails.
        /// </summary>
        public string saveMyXMLToString()
        {
            string s = "";
            try
            {
            
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(this.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = Formatting.Indented;
                xs.Serialize(xmlTextWriter, this);
                // The writer's BaseStream is the MemoryStream created above, so its array holds
                // the whole document.
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                s = UTF8ByteArrayToString(memoryStream.ToArray());


            }
            catch (Exception e)
            {
                error = e.Message.ToString();
            }

            return (s);

        }

        /// <summary>
        /// An instance method rather than static so a failure can be recorded in error; the runtime
        /// type of pObject picks the serializer.
        /// </summary>
        public void SerializeObject(object pObject, string filename)
        {
            try
            {
                string XmlizedString = null;
                MemoryStream memoryStream = new MemoryStream();
                XmlSerializer xs = new XmlSerializer(pObject.GetType());
                XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
                xmlTextWriter.Formatting = Formatting.Indented;
                xs.Serialize(xmlTextWriter, pObject);
                memoryStream = (MemoryStream)xmlTextWriter.BaseStream;
                XmlizedString = UTF8ByteArrayToString(memoryStream.ToArray());

                // The file is created or overwritten only after serialization succeeds.
                StreamWriter SW_2 = File.CreateText(filename);
                SW_2.Write(XmlizedString);
                SW_2.Close();
                SW_2.Dispose();

            }
            catch (Exception e)
            {
                error = e.Message.ToString();
            }
        }


        /// <summary>
        /// Returns null if s is null, because s.IndexOf throws before A is assigned; after
        /// normalization A is an empty TVTAwesomiumParams, so a parse failure returns that empty
        /// object. error is set on this instance, not on the returned one.
        /// </summary>
        public TVTAwesomiumParams loadFromString(string s)
        {
            TVTAwesomiumParams A = null;

            try
            {
                // A declaration found at positions 1 to 9 is moved to the front by dropping what
                // precedes it, e.g. idx 3 turns "   <?xml version..." into "<?xml version..."; at
                // 0 nothing changes, and at 10 or later, or when absent, the text is left alone.
                int idx = s.IndexOf(@"<?xml version");
                if(idx!=0 && idx!=-1 && idx<10)
                {
                    s = s.Substring(idx);
                }


                // If the namespaces are missing, the bare root tag is replaced by one carrying
                // them, with an XML declaration in front when the string has none.
                idx = s.IndexOf(@"xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""", StringComparison.OrdinalIgnoreCase);
                // The search ignores case, so any casing of the xsi namespace declaration counts
                // as present and skips the rewrite.
                if (idx == -1)
                {
                     // Only an exact "<TVTAwesomiumParams>" with no attributes is rewritten. If
                     // the string already had its own declaration, no second one is added.
                     s = s.Replace(@"<TVTAwesomiumParams>", (s.IndexOf(@"<?xml") != -1 ? "" : @"<?xml version=""1.0"" encoding=""utf-8""?>") + @"<TVTAwesomiumParams xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">");
                }

                          
                // This empty instance is only what gets returned when Deserialize throws; on
                // success it is replaced.
                A = new TVTAwesomiumParams();
                XmlSerializer deserializer_in = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(s));
                A = (TVTAwesomiumParams)deserializer_in.Deserialize(memoryStream);
            }
            catch (Exception e)
            {
                error = e.Message.ToString();
            }

            return (A);
        }

        /// <summary>
        /// Same normalization and fallback rules as loadFromString but read from a file; a missing
        /// or unreadable file leaves A null and sets error.
        /// </summary>
        public TVTAwesomiumParams load(string fname)
        {
            TVTAwesomiumParams A = null;

            try
            {
                StreamReader SR;
                string TmpStr;
                SR = new StreamReader(fname);
                TmpStr = SR.ReadToEnd();
                SR.Close();

                // Normalization mirrors loadFromString: move a declaration found within the first
                // nine characters to the front, then give a bare root tag the namespace
                // attributes.
                int idx = TmpStr.IndexOf(@"<?xml version");
                if (idx != 0 && idx != -1 && idx < 10)
                {
                    TmpStr = TmpStr.Substring(idx);
                }

                idx = TmpStr.IndexOf(@"xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""", StringComparison.OrdinalIgnoreCase);
               
                if (idx == -1)
                {
                    TmpStr = TmpStr.Replace(@"<TVTAwesomiumParams>", (TmpStr.IndexOf(@"<?xml") != -1 ? "" : @"<?xml version=""1.0"" encoding=""utf-8""?>") + @"<TVTAwesomiumParams xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">");
                }
    


                A = new TVTAwesomiumParams();
                XmlSerializer deserializer_in = new XmlSerializer(this.GetType());
                MemoryStream memoryStream = new MemoryStream(StringToUTF8ByteArray(TmpStr));

                A = (TVTAwesomiumParams)deserializer_in.Deserialize(memoryStream);
               


            }
            catch (Exception e)
            {
                error = e.Message.ToString();
            }

            return (A);
        }
        /// <summary>
        /// SerializeObject catches its own failures into error, so this catch, which prints to the
        /// console, only sees exceptions outside that call.
        /// </summary>
        public void write(string fname)
        {
           
            try
            {
                SerializeObject(this, fname);
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message.ToString());
            }

        }


    }

}
