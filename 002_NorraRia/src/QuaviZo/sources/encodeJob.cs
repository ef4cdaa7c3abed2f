/*
 * Holds one job record: a type, a done state, an id, the user, an error text, a creation time and
 * an effective time, plus eight generic integer slots and eight string slots. Public fields with a
 * leading underscore carry the state that XmlSerializer writes. [XmlIgnore] properties without the
 * underscore wrap them and raise PropertyChanged with their own name on each set so bound views
 * refresh. Writing the fields directly skips that notification.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Text.Encodings.Web;
using System.Xml.Serialization;
using static System.Runtime.CompilerServices.RuntimeHelpers;

namespace QuaviZo.sources
{
	[System.Reflection.ObfuscationAttribute(Exclude = true)]
	public class encodeJob:  INotifyPropertyChanged
	{
		/// <summary>
		/// XmlSerializer writes these fields, not the properties, so element names keep the leading
		/// underscore.
		/// </summary>
		public int _compteur;
		public int _typeJob;
		public int _doneJob;
		public int _numID;
		public int _v1;
		public int _v2;
		public int _v3;
		public int _v4;
		public int _v5;
		public int _v6;
		public int _v7;
		public int _v8;
		public string _errorJob = "";
		public string _user = "";
		/// <summary>
		/// Both dates start at a fixed early date instead of default(DateTime), so a job whose
		/// dates were never set serializes with that date.
		/// </summary>
		public DateTime _creationDate = new DateTime(1900, 1, 1);
		public DateTime _effectiveDate = new DateTime(1900, 1, 1);
		public string _s1 = "";
		public string _s2 = "";
		public string _s3 = "";
		public string _s4 = "";
		public string _s5 = "";
		public string _s6 = "";
		public string _s7 = "";
		public string _s8 = "";

		/// <summary>
		/// Every property below gets its backing field and, on set, stores it and raises
		/// PropertyChanged with a string equal to its own name; renaming a property without
		/// changing that string would stop bindings on it from refreshing.
		/// </summary>
		[XmlIgnore]
		public int compteur
		{
			get { return _compteur; }
			set { _compteur = value; OnPropertyChanged("compteur"); }
		}

		[XmlIgnore]
		public int typeJob
		{
			get { return _typeJob; }
			set { _typeJob = value; OnPropertyChanged("typeJob"); }
		}
		[XmlIgnore]
		public int doneJob
		{
			get { return _doneJob; }
			set { _doneJob = value; OnPropertyChanged("doneJob"); }
		}

		[XmlIgnore]
		public int numID
		{
			get { return _numID; }
			set { _numID = value; OnPropertyChanged("numID"); }
		}

		[XmlIgnore]
		public string user
		{
			get { return _user; }
			set { _user = value; OnPropertyChanged("user"); }
		}

		[XmlIgnore]
		public string errorJob
		{
			get { return _errorJob; }
			set { _errorJob = value; OnPropertyChanged("errorJob"); }
		}
		[XmlIgnore]
		public int v1
		{
			get { return _v1; }
			set { _v1 = value; OnPropertyChanged("v1"); }
		}

		[XmlIgnore]
		public int v2
		{
			get { return _v2; }
			set { _v2 = value; OnPropertyChanged("v2"); }
		}


		[XmlIgnore]
		public int v3
		{
			get { return _v3; }
			set { _v3 = value; OnPropertyChanged("v3"); }
		}

		[XmlIgnore]
		public int v4
		{
			get { return _v4; }
			set { _v4 = value; OnPropertyChanged("v4"); }
		}

		[XmlIgnore]
		public int v5
		{
			get { return _v5; }
			set { _v5 = value; OnPropertyChanged("v5"); }
		}

		[XmlIgnore]
		public int v6
		{
			get { return _v6; }
			set { _v6 = value; OnPropertyChanged("v6"); }
		}

		[XmlIgnore]
		public int v7
		{
			get { return _v7; }
			set { _v7 = value; OnPropertyChanged("v7"); }
		}

		[XmlIgnore]
		public int v8
		{
			get { return _v8; }
			set { _v8 = value; OnPropertyChanged("v8"); }
		}

		[XmlIgnore]
		public string s1
		{
			get { return _s1; }
			set { _s1 = value; OnPropertyChanged("s1"); }
		}

		[XmlIgnore]
		public string s2
		{
			get { return _s2; }
			set { _s2 = value; OnPropertyChanged("s2"); }
		}
		[XmlIgnore]
		public string s3
		{
			get { return _s3; }
			set { _s3 = value; OnPropertyChanged("s3"); }
		}

		[XmlIgnore]
		public string s4
		{
			get { return _s4; }
			set { _s4 = value; OnPropertyChanged("s4"); }
		}
		[XmlIgnore]
		public string s5
		{
			get { return _s5; }
			set { _s5 = value; OnPropertyChanged("s5"); }
		}

		[XmlIgnore]
		public string s6
		{
			get { return _s6; }
			set { _s6 = value; OnPropertyChanged("s6"); }
		}
		[XmlIgnore]
		public string s7
		{
			get { return _s7; }
			set { _s7 = value; OnPropertyChanged("s7"); }
		}

		[XmlIgnore]
		public string s8
		{
			get { return _s8; }
			set { _s8 = value; OnPropertyChanged("s8"); }
		}


		[XmlIgnore]
		public DateTime creationDate
		{
			get { return _creationDate; }
			set { _creationDate = value; OnPropertyChanged("creationDate"); }
		}

		[XmlIgnore]
		public DateTime effectiveDate
		{
			get { return _effectiveDate; }
			set { _effectiveDate = value; OnPropertyChanged("effectiveDate"); }
		}



		#region INotifyPropertyChanged implementation

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			// Raises only when a handler is attached, and there is no equality check, so assigning
			// the current value still notifies.
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion


	}

}
