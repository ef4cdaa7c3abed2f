/*
 * Holds one record's content in several forms (plain, HTML, custom and text) with a source string,
 * nine integer and nine string variables, and a modification flag with four offsets. It carries a
 * PropertyChanged event and a helper to raise it, and copie duplicates the content and variables.
 */
using System.ComponentModel;
using System.Web;


namespace QuaviZo.sources
{
    public class TELREVEXTemplateEnreg: INotifyPropertyChanged
    {
        public string source;
        public string content;
        public string contentHTML;
        public string contentCustom;
        public string contentText;
        public int var1;
        public int var2;
        public int var3;
        public int var4;
        public int var5;
        public int var6;
        public int var7;
        public int var8;
        public int var9;
        public string vars1;
        public string vars2;
        public string vars3;
        public string vars4;
        public string vars5;
        public string vars6;
        public string vars7;
        public string vars8;
        public string vars9;

        /// <summary>
        /// copie does not carry over modified or the four offsets, so a copy starts unmodified with
        /// zero offsets.
        /// </summary>
        public bool modified;
        public int modDx;
        public int modDy;
        public int modTx;
        public int modTy;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name only when a handler is attached.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Only vars1 to vars5 become empty strings; vars6 to vars9 stay null and var6 to var9 stay
        /// 0.
        /// </summary>
        public TELREVEXTemplateEnreg()
        {
            source = "";
            content = "";
            contentHTML = "";
            contentCustom = "";
            contentText = "";
            vars1 = ""; var1 = 0;
            vars2 = ""; var2 = 0;
            vars3 = ""; var3 = 0;
            vars4 = ""; var4 = 0;
            vars5 = ""; var5 = 0;
            modified = false;
            modDx = 0;
            modDy = 0;
            modTx = 0;
            modTy = 0;
        }
        /// <summary>
        /// Copies source, the four content strings and all nine integer and nine string variables,
        /// so null vars6 to vars9 stay null in the copy.
        /// </summary>
        public TELREVEXTemplateEnreg copie()
        {
            TELREVEXTemplateEnreg r = new TELREVEXTemplateEnreg();
            r.source = source;
            r.content = content;
            r.contentText = contentText;
            r.contentHTML = contentHTML;
            r.contentCustom = contentCustom;
            r.var1 = var1;
            r.var2 = var2;
            r.var3 = var3;
            r.var4 = var4;
            r.var5 = var5;
            r.var6 = var6;
            r.var7 = var7;
            r.var8 = var8;
            r.var9 = var9;
            r.vars1 = vars1;
            r.vars2 = vars2;
            r.vars3 = vars3;
            r.vars4 = vars4;
            r.vars5 = vars5;
            r.vars6 = vars6;
            r.vars7 = vars7;
            r.vars8 = vars8;
            r.vars9 = vars9;
            return r;
        }
    }
}
