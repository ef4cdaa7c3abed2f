/*
 * Persists a template as XML: ten integer and ten string settings plus a list of
 * TELREVEXTemplateDefField entries stored under Fields/Field. load builds a fresh instance from a
 * file rather than filling this one. If reading fails, load falls back to a default with one
 * field. save serializes this instance to indented UTF-8 after creating the parent folders through
 * creeTousDirectory. curConfig and numConfig are runtime-only values set by load, and copie makes
 * a deep copy that includes cloned fields.
 */
using System;
using System.Text;
using System.Linq;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;

namespace QuaviZo.sources
{
    /// <summary>
    /// Fixes the XML root element name, so save writes files with a TELREVEXTemplateDef root and
    /// load expects that root.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("TELREVEXTemplateDef")]
    public class TELREVEXTemplateDef: INotifyPropertyChanged
    {
        public int var1 = 0;
        public int var2 = 0;
        public int var3 = 0;
        public int var4 = 0;
        public int var5 = 0;
        public int var6 = 0;
        public int var7 = 0;
        public int var8 = 0;
        public int var9 = 0;
        public int var10 = 0;
        public string vars1 = "";
        public string vars2 = "";
        public string vars3 = "";
        public string vars4 = "";
        public string vars5 = "";
        public string vars6 = "";
        public string vars7 = "";
        public string vars8 = "";
        public string vars9 = "";
        public string vars10 = "";


        /// <summary>
        /// Serialized as a Fields element with one Field child per entry; the constructor creates
        /// the list empty, and copie turns a null list into an empty one.
        /// </summary>
        [XmlArray("Fields"), XmlArrayItem("Field")]
        public List<TELREVEXTemplateDefField> fields;

        /// <summary>
        /// Not serialized; load sets it to 0 after reading or in the fallback.
        /// </summary>
        [XmlIgnore]
        public int curConfig = 0;
        /// <summary>
        /// Not serialized; load sets it to the number of fields read, or to 1 for the fallback
        /// template.
        /// </summary>
        [XmlIgnore]
        public int numConfig = 0;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name only when at least one handler is attached,
        /// so it is safe to call with no subscribers.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        public TELREVEXTemplateDef()
        {
            fields = new List<TELREVEXTemplateDefField>();
            var1 = 0;
            var2 = 0;
            var3 = 0;
            var4 = 0;
            var5 = 0;
            var6 = 0;
            var7 = 0;
            var8 = 0;
            var9 = 0;
            var10 = 0;
            vars1 = "";
            vars2 = "";
            vars3 = "";
            vars4 = "";
            vars5 = "";
            vars6 = "";
            vars7 = "";
            vars8 = "";
            vars9 = "";
            vars10 = "";

        }

        /// <summary>
        /// Returns a new template read from filename and leaves this instance unchanged; the caller
        /// must use the returned object.
        /// </summary>
        public TELREVEXTemplateDef load(string filename)
        {
            TELREVEXTemplateDef tvtd = null;
            try
            {
                // Reads the whole file into a string; StreamReader strips a leading byte-order
                // mark when it finds one.
                StreamReader sr = new StreamReader(filename);
                string source1 = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();

                XmlSerializer serializer = new XmlSerializer(typeof(TELREVEXTemplateDef));
                // Re-encodes the text as UTF-8 bytes because the serializer reads here from a
                // stream rather than from the string.
                MemoryStream ms = new MemoryStream(StringToUTF8ByteArray(source1));
                

                tvtd = (TELREVEXTemplateDef)serializer.Deserialize(ms);
                tvtd.curConfig = 0;
                // numConfig equals the number of Field entries read; an empty Fields element gives
                // 0.
                tvtd.numConfig = tvtd.fields.Count;
            }
            catch (Exception e)
            {
                // Exceptions from opening, reading or parsing land here; when one occurs before
                // Deserialize returns, tvtd stays null and the fallback below applies.
                String s2 = "fail to load " + filename + " error:" + e.Message;
            }
            // A missing or unreadable file still yields a non-null template, holding exactly one
            // default field whose var1 is 1.
            if (tvtd == null)
            {
                tvtd = new TELREVEXTemplateDef();
                TELREVEXTemplateDefField tvtdefField = new TELREVEXTemplateDefField();
                tvtd.fields.Add(tvtdefField);
                tvtd.curConfig = 0;
                tvtd.numConfig = 1;
            }
            return tvtd;
        }
        /// <summary>
        /// Decodes every byte as UTF-8 and skips no byte-order mark, so a mark at the start becomes
        /// a U+FEFF character in the string.
        /// </summary>
        public String UTF8ByteArrayToString(Byte[] characters)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            string constructedString = encoding.GetString(characters, 0, characters.Length);
            return (constructedString);
        }
        public byte[] StringToUTF8ByteArray(string pXmlString)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(pXmlString);
            return byteArray;
        }
        /// <summary>
        /// Creates dir when it does not exist; any failure, such as an invalid path or missing
        /// rights, is ignored here and only shows later when the file cannot be written.
        /// </summary>
        public void TELREVEXCreateDirectory(string dir)
        {
            try
            {
                if (Directory.Exists(dir) == false)
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Treats the last backslash-separated piece as the file name and never creates it; any
        /// exception is swallowed, so a bad path surfaces only when save calls CreateText.
        /// </summary>
        public void creeTousDirectory(string filename)
        {
            try
            {
                string fn = filename;

                // For C:\a\b\f.xml, path is first "C:", then "C:\a" is added before the loop and
                // "C:\a\b" inside it; "C:\a" and every directory built in the loop are created.
                int idx = fn.IndexOf('\\');
                // A UNC path such as \\srv\share\d\f.xml starts the search after the two leading
                // backslashes, so the first piece is \\srv, followed by \\srv\share and then
                // \\srv\share\d.
                if (fn.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    idx = fn.IndexOf('\\', 2);
                }
                // With no backslash at all, idx is -1 and Substring throws; the catch below
                // absorbs it, so a bare file name creates nothing.
                String path = fn.Substring(0, idx);
                fn = fn.Substring(idx + 1);
                if (idx != -1)
                {
                    idx = fn.IndexOf('\\');
                    // A single-level path such as C:\f.xml stops here after creating only C:.
                    if (idx == -1)
                    {
                        TELREVEXCreateDirectory(path);
                        return;
                    }
                    path = path + "\\" + fn.Substring(0, idx);
                    fn = fn.Substring(idx + 1);
                    TELREVEXCreateDirectory(path);
                    idx = fn.IndexOf('\\');
                }
                while (idx != -1)
                {
                    path = path + "\\" + fn.Substring(0, idx);
                    fn = fn.Substring(idx + 1);
                    TELREVEXCreateDirectory(path);
                    idx = fn.IndexOf('\\');
                }
            }
            catch (Exception e)
            {
                String s = "error in creeTousDirectory1: " + e.Message;
            }
        }

        /// <summary>
        /// Writes this template as indented UTF-8 XML and creates the parent directories first. The
        /// file is replaced, and a failure throws an IOException that names the file.
        /// </summary>
        public void save(string filename)
        {
            try
            {
                string xmlstr = null;
                MemoryStream msx = new MemoryStream();

                System.Xml.Serialization.XmlSerializer dataSerializer = new System.Xml.Serialization.XmlSerializer(typeof(TELREVEXTemplateDef));
                XmlTextWriter xw = new XmlTextWriter(msx, Encoding.UTF8);
                xw.Formatting = Formatting.Indented;
                dataSerializer.Serialize(xw, this);

                // BaseStream is the same msx given to the writer, so reading it back yields the
                // serialized bytes.
                msx = (MemoryStream)xw.BaseStream;
                xmlstr = UTF8ByteArrayToString(msx.ToArray());

                // Parent folders must exist before File.CreateText, which does not create them.
                creeTousDirectory(filename);
                System.IO.StreamWriter file = System.IO.File.CreateText(filename);
                file.Write(xmlstr);
                file.Close();
            }
            catch (Exception ex)
            {
                string s = "fail to save " + filename + " error:" + ex.Message;
                throw new IOException(s, ex);
            }
        }
        /// <summary>
        /// Deep copy: scalars are copied and each field is cloned through its own copie, so editing
        /// the copy's fields leaves this template untouched; curConfig and numConfig keep their
        /// zero defaults in the copy.
        /// </summary>
        public TELREVEXTemplateDef copie()
        {
            TELREVEXTemplateDef tvtd = new TELREVEXTemplateDef();
            tvtd.var1 = var1;
            tvtd.var2 = var2;
            tvtd.var3 = var3;
            tvtd.var4 = var4;
            tvtd.var5 = var5;
            tvtd.var6 = var6;
            tvtd.var7 = var7;
            tvtd.var8 = var8;
            tvtd.var9 = var9;
            tvtd.var10 = var10;
            tvtd.vars1 = vars1;
            tvtd.vars2 = vars2;
            tvtd.vars3 = vars3;
            tvtd.vars4 = vars4;
            tvtd.vars5 = vars5;
            tvtd.vars6 = vars6;
            tvtd.vars7 = vars7;
            tvtd.vars8 = vars8;
            tvtd.vars9 = vars9;
            tvtd.vars10 = vars10;
            if (fields != null)
            {
                tvtd.fields = new List<TELREVEXTemplateDefField>();
                if (fields.Count > 0)
                {
                    for (int i = 0; i < fields.Count; i++)
                    {
                        tvtd.fields.Add(fields[i].copie());
                    }
                }
            }
            return tvtd;
        }

    }
}
