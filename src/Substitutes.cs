/*
 * Loads literal text replacements from a file, one per line, and applies them to strings in file
 * order. Each line splits at any separator character into a pattern and its replacement. A failed
 * load leaves no substitutions active.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Windows.Forms;
using System.ComponentModel.Design;


namespace ZensaRia {
    public class Substitutes {
        public const string PropertyName = "SubstituteFile";
        public const string PropertyDisplayName = "Substitutions file";
        public const string PropertyDescr = "The name of the file containing the substitutions.";
        public const string PropertyFileMask = "Substitutions files (*.txt)|*.txt||";

        private SubstItem[] _substItems;
                
        private string _separators = "|";
        public string Separators {
            get { return _separators; }
            set { _separators = value; }
        }

        private string _substituteFile = string.Empty;
        public string SubstituteFile {
            get {return _substituteFile;}
        }

        public void ReadSubstitute(string name) {
			if (String.IsNullOrEmpty(name)) {
				_substItems = null;
				_substituteFile = String.Empty;
				return;
			}
			try {
                SubstItem[] items = null;
				// The system default code page is used unless the file starts with a byte order
				// mark.
				using (StreamReader sr = new StreamReader(name, Encoding.Default, true)) {
					ArrayList arr = new ArrayList();
					string str;
					while ((str = sr.ReadLine()) != null) {
                        SubstItem item = new SubstItem(str, Separators);
						// Blank lines and lines starting with a separator yield an empty pattern
						// and are skipped.
						if (!string.IsNullOrEmpty(item.Pattern)) arr.Add(item);
					}
					sr.Close();
					items = (SubstItem[])arr.ToArray(typeof(SubstItem));
				}
				_substItems = items;
				_substituteFile = name;
			}
			catch {
				// The previous list is dropped too, so a failed load leaves nothing to replace.
				_substItems = null;
				_substituteFile = String.Empty;
                throw;
			}
		}

		public string ReplaceSubsts(string str) {
			if (_substItems == null) return str;

			// Items apply in sequence, each to the previous output: with a|b then b|c, the text a
			// becomes c.
			for (int i=0; i < _substItems.Length; i++)
				str = str.Replace(_substItems[i].Pattern, _substItems[i].Subst);
			
			return str;
		}

		internal class SubstItem {
		    public string Pattern {
                get {return _pattern;}
            }
		
			public string Subst {
                get {return _subst;}
            }
			
            #region Private members
            
            private string _pattern = string.Empty;
			private string _subst = string.Empty;

            #endregion			

            public SubstItem(string str, string separators) {
				if (string.IsNullOrEmpty(str.Trim())) return;
			    // Only trailing whitespace is removed; leading spaces stay part of the pattern.
			    str= str.TrimEnd();
				string[] fields = str.Split(separators.ToCharArray());
				if (fields.Length >= 1) _pattern = fields[0];
				StringBuilder sb = new StringBuilder();
				// Fields after the first are joined without separators: x|y|z gives pattern x and
				// replacement yz, and a lone x gives an empty replacement, deleting x.
				for (int i = 1; i < fields.Length; i++) sb.Append(fields[i]);
				_subst = sb.ToString();
			}
		}
    }
}
