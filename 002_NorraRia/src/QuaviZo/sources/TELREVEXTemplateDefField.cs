/*
 * Describes one configuration entry of a template: a templateNum sort key plus ten integer and ten
 * string values. These values are held in public fields, which is what XML serialization writes.
 * Matching Var1–Var10 and Vars1–Vars10 properties are hidden from XML, and each setter stores into
 * its field and raises PropertyChanged. Listeners therefore see changes made through the
 * properties but not direct field writes. Entries sort ascending by templateNum, and copie clones
 * every stored value.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
    public class TELREVEXTemplateDefField: INotifyPropertyChanged, IComparable
    {
        /// <summary>
        /// Sort key for CompareTo; a lower templateNum sorts first.
        /// </summary>
        public int templateNum = 0;
        /// <summary>
        /// The constructor overrides this initializer and sets var1 to 1, unlike every other
        /// integer, which stays 0.
        /// </summary>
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
        /// Each property wraps the lower-case field of the same name; only the field is serialized,
        /// and the setter raises PropertyChanged with the property name.
        /// </summary>
        [XmlIgnore]
        public int Var1
        {
            get { return var1; }
            // Raises the event even when the new value equals the old one.
            set
            {
                var1 = value;
                OnPropertyChanged("Var1");
            }
        }
        [XmlIgnore]
        public int Var2
        {
            get { return var2; }
            set
            {
                var2 = value;
                OnPropertyChanged("Var2");
            }
        }
        [XmlIgnore]
        public int Var3
        {
            get { return var3; }
            set
            {
                var3 = value;
                OnPropertyChanged("Var3");
            }
        }
        [XmlIgnore]
        public int Var4
        {
            get { return var4; }
            set
            {
                var4 = value;
                OnPropertyChanged("Var4");
            }
        }
        [XmlIgnore]
        public int Var5
        {
            get { return var5; }
            set
            {
                var5 = value;
                OnPropertyChanged("Var5");
            }
        }
        [XmlIgnore]
        public int Var6
        {
            get { return var6; }
            set
            {
                var6 = value;
                OnPropertyChanged("Var6");
            }
        }
        [XmlIgnore]
        public int Var7
        {
            get { return var7; }
            set
            {
                var7 = value;
                OnPropertyChanged("Var7");
            }
        }
        [XmlIgnore]
        public int Var8
        {
            get { return var8; }
            set
            {
                var8 = value;
                OnPropertyChanged("Var8");
            }
        }
        [XmlIgnore]
        public int Var9
        {
            get { return var9; }
            set
            {
                var9 = value;
                OnPropertyChanged("Var9");
            }
        }
        [XmlIgnore]
        public int Var10
        {
            get { return var10; }
            set
            {
                var10 = value;
                OnPropertyChanged("Var10");
            }
        }
        /// <summary>
        /// String wrappers follow the same pattern; a null value is stored and notified as given.
        /// </summary>
        [XmlIgnore]
        public string Vars1
        {
            get { return vars1; }
            set
            {
                vars1 = value;
                OnPropertyChanged("Vars1");
            }
        }
        [XmlIgnore]
        public string Vars2
        {
            get { return vars2; }
            set
            {
                vars2 = value;
                OnPropertyChanged("Vars2");
            }
        }
        [XmlIgnore]
        public string Vars3
        {
            get { return vars3; }
            set
            {
                vars3 = value;
                OnPropertyChanged("Vars3");
            }
        }
        [XmlIgnore]
        public string Vars4
        {
            get { return vars4; }
            set
            {
                vars4 = value;
                OnPropertyChanged("Vars4");
            }
        }
        [XmlIgnore]
        public string Vars5
        {
            get { return vars5; }
            set
            {
                vars5 = value;
                OnPropertyChanged("Vars5");
            }
        }
        [XmlIgnore]
        public string Vars6
        {
            get { return vars6; }
            set
            {
                vars6 = value;
                OnPropertyChanged("Vars6");
            }
        }
        [XmlIgnore]
        public string Vars7
        {
            get { return vars7; }
            set
            {
                vars7 = value;
                OnPropertyChanged("Vars7");
            }
        }
        [XmlIgnore]
        public string Vars8
        {
            get { return vars8; }
            set
            {
                vars8 = value;
                OnPropertyChanged("Vars8");
            }
        }
        [XmlIgnore]
        public string Vars9
        {
            get { return vars9; }
            set
            {
                vars9 = value;
                OnPropertyChanged("Vars9");
            }
        }
        [XmlIgnore]
        public string Vars10
        {
            get { return vars10; }
            set
            {
                vars10 = value;
                OnPropertyChanged("Vars10");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when a handler is attached, so setters work without
        /// subscribers.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Resets every member; var1 becomes 1, so a field made by the fallback in
        /// TELREVEXTemplateDef.load starts with var1 at 1.
        /// </summary>
        public TELREVEXTemplateDefField()
        {
            templateNum = 0;
            var1 = 1;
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


        /** IComparable */
        int IComparable.CompareTo(object obj)
        {
            // Orders ascending by templateNum: with this at 2 and obj at 5 it returns -1, so 2
            // sorts first, and equal numbers give 0. Another type throws InvalidCastException, and
            // a null obj throws NullReferenceException at ql.templateNum.
            TELREVEXTemplateDefField ql = (TELREVEXTemplateDefField)obj;
            if (ql.templateNum > this.templateNum)
            {
                return -1;
            }
            if (ql.templateNum < this.templateNum)
            {
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Copies all 21 stored values into a new entry; the strings are shared references, which
        /// is harmless because strings are immutable, and the copy starts with no PropertyChanged
        /// subscribers.
        /// </summary>
        public TELREVEXTemplateDefField copie()
        {
            TELREVEXTemplateDefField tvdf = new TELREVEXTemplateDefField();
            tvdf.templateNum = templateNum;
            tvdf.var1 = var1;
            tvdf.var2 = var2;
            tvdf.var3 = var3;
            tvdf.var4 = var4;
            tvdf.var5 = var5;
            tvdf.var6 = var6;
            tvdf.var7 = var7;
            tvdf.var8 = var8;
            tvdf.var9 = var9;
            tvdf.var10 = var10;
            tvdf.vars1 = vars1;
            tvdf.vars2 = vars2;
            tvdf.vars3 = vars3;
            tvdf.vars4 = vars4;
            tvdf.vars5 = vars5;
            tvdf.vars6 = vars6;
            tvdf.vars7 = vars7;
            tvdf.vars8 = vars8;
            tvdf.vars9 = vars9;
            tvdf.vars10 = vars10;

            return tvdf;
        }

    }
}
