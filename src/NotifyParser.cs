/*
 * Parses an XML notification fragment into two item slots, plus a start time, named markers with
 * durations, and comment titles. UpdateNotifyInfo clears all results, wraps the text in a root
 * element so several top-level elements parse, and walks the elements in order. Element names
 * starting with next_ fill slot 1 and all others fill slot 0. Later elements for a slot can
 * overwrite what earlier ones set. The properties, getters and the two collection views read these
 * results. The views hold the parser rather than a copy, so they show whatever the latest update
 * produced.
 */
using System;
using System.IO;
using System.Xml;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;


namespace ZensaRia
{
	public class NotifyParser
	{
		/// <summary>
		/// Slot count: 0 for the current item, 1 for the next one.
		/// </summary>
		private const int MAX_DEPTH = 2;

		public NotifyParser() {		    
			_startTime = 0.0;
            // Both slots are filled here, so the getters never see a null slot before the first
            // update.
            for (int i = 0; i < _info.Length; i++) _info[i] = new Info();

            _commentsList = new List<string>();
            _markersDict = new Dictionary<string, Double>();
		}
		
		public string filePath
		{
			get {return _info[0].path;}
		}
		
		public string nextFilePath
		{
			get {return _info[1].path;}
		}
		
		public double fileDuration
		{
			get {return _info[0].duration;}
		}
		
		public double nextFileDuration
		{
			get {return _info[1].duration;}
		}

		public double startTime
		{
			get {return _startTime;}
		}

		public int NotifyType 
		{
			get { return _info[0].type;}
		}
		
		public int NextNotifyType 
		{
			get { return _info[1].type;}
		}
		

		public string GetFirstString()
		{
			string retString = string.Empty;

			if(_commentsList.Count != 0)
				retString =  _commentsList[0];
			return retString;
		}

		public string GetBckgrFileName()
		{
			string retString = string.Empty;

		
			// Gives only the file-name part, e.g. clip.avi for a path of media\clip.avi, or empty
			// when the slot has no path.
			if(string.Empty != _info[0].path)
				retString = Path.GetFileName(_info[0].path);
			return retString;
		}

		public string GetNextBckgrFileName()
		{
			string retString = string.Empty;

		
			if(string.Empty != _info[1].path)
				retString = Path.GetFileName(_info[1].path);
			return retString;
		}

		private double	_startTime;

		public int GetCommentsCount()
		{
			return _commentsList.Count;
		}

		CommentsCollection _commentsIterator;
		public CommentsCollection Comments 
		{
		    get {
		        // One view is created lazily and reused for the parser's lifetime.
		        if (_commentsIterator == null) _commentsIterator = new CommentsCollection(this);
		        return _commentsIterator;
		    }
		}

		public int GetMarkersCount()
		{
			return _markersDict.Count;
		}

		MarkersCollection _markersIterator;
		public MarkersCollection Markers 
		{
		    get {
		        if (_markersIterator == null) _markersIterator = new MarkersCollection(this);
		        return _markersIterator;
		    }
		}

		/// <summary>
		/// Each call first resets both item slots, the start time, the markers and the comments.
		/// </summary>
		public void	UpdateNotifyInfo(string notify_str)
		{
			CleareNotifyInfo();
			bool split = false;
			// Per slot: set when a movie's file has the .slblock extension, so that the next
			// taskitem for that slot may replace the movie's details.
			bool[] linked = new bool[MAX_DEPTH];
			for(int i = 0; i < linked.Length; i++) linked[i] = false;

			string[] linkedPath = new string[MAX_DEPTH];
			for(int i = 0; i < linkedPath.Length; i++) linkedPath[i] = string.Empty;


			// Without a single root, a fragment with more than one top-level element would fail to
			// parse after the first.
			string str = "<root>" + notify_str + "</root>";

			TextReader reader = null; XmlTextReader xmlReader = null;
			try{
				reader = new StringReader(str);

				
				xmlReader = new XmlTextReader(reader);
				xmlReader.WhitespaceHandling = WhitespaceHandling.None;

				while(xmlReader.Read())
				{
					switch(xmlReader.NodeType)
					{
						case XmlNodeType.Element:
							if(xmlReader.HasAttributes)
							{
								// next_movie, for example, goes to slot 1, while movie goes to
								// slot 0.
								int index =  xmlReader.Name.StartsWith("next_")?1:0;
								if(xmlReader.Name == "titletime")
								{
									for(int i = 0; i < xmlReader.AttributeCount; i++)
									{
										xmlReader.MoveToAttribute(i);
										if(xmlReader.Name == "start")
											_startTime = (double)((new DoubleConverter()).ConvertFromInvariantString(xmlReader.Value));
									}
									xmlReader.MoveToElement();
								}
								else if(xmlReader.Name == "mark")
								{
									string name = string.Empty;
									for(int i = 0; i < xmlReader.AttributeCount; i++)
									{
										xmlReader.MoveToAttribute(i);
										if(xmlReader.Name == "name")
											name = xmlReader.Value;
										else if(xmlReader.Name == "duration")
											if(_startTime >= 0 && !string.IsNullOrEmpty(name)) {
												double duration = (double)((new DoubleConverter()).ConvertFromInvariantString(xmlReader.Value));
												_markersDict.Add(name, duration); 
												name = string.Empty;
											}
									}
									xmlReader.MoveToElement();
								}
								else if(xmlReader.Name.EndsWith("movie"))
								{
									Info new_info = new Info();
									new_info.type = 1;
									for(int i = 0; i < xmlReader.AttributeCount; i++)
									{
										xmlReader.MoveToAttribute(i);
										if(xmlReader.Name == "file")
										{
											new_info.path = xmlReader.Value;
											if(System.IO.Path.GetExtension(new_info.path).ToLower() == ".slblock")
												linked[index] = true;
										}
										else if(xmlReader.Name == "duration")
											new_info.duration = ParceSMPTE(xmlReader.Value);
									}
									// A movie replaces the whole slot, dropping values set by
									// earlier elements.
									_info[index] = new_info;
									if(linked[index])
										linkedPath[index] = new_info.path.ToLower();
									xmlReader.MoveToElement();
								}
								else if(xmlReader.Name.EndsWith("taskitem") && linked[index])
								{
									bool check = false;
									// The slot is copied, so a taskitem whose task does not match
									// the linked movie path, ignoring case, leaves the slot
									// unchanged.
									Info new_info = new Info(_info[index]);
									for(int i = 0; i < xmlReader.AttributeCount; i++)
									{
										xmlReader.MoveToAttribute(i);
										if(xmlReader.Name == "file")
											new_info.path = xmlReader.Value;
										else if(xmlReader.Name == "duration")
											new_info.duration = ParceSMPTE(xmlReader.Value);
										else if(xmlReader.Name == "task")
											check = xmlReader.Value.ToLower() == linkedPath[index];
									}
									if(check)
										_info[index] = new_info;
									// Only the first taskitem after a linked movie is considered,
									// whether it matched or not.
									linked[index] = false;
									linkedPath[index] = string.Empty;
									xmlReader.MoveToElement();
								}
								else if(xmlReader.Name.EndsWith("live"))
								{
									// Unlike movie, this edits the existing slot, so attributes it
									// lacks keep earlier values.
									_info[index].type = 2;						
									for(int i = 0; i < xmlReader.AttributeCount; i++)
									{
										xmlReader.MoveToAttribute(i);
										if(xmlReader.Name == "channel")
											_info[index].path = xmlReader.Value;
										else if(xmlReader.Name == "duration")
											_info[index].duration = ParceSMPTE(xmlReader.Value);
									}
									xmlReader.MoveToElement();
								}
								else if(xmlReader.Name.EndsWith("defaultpicture"))
								{
									_info[index].type = 3;				
									for(int i = 0; i < xmlReader.AttributeCount; i++)
									{
										xmlReader.MoveToAttribute(i);
										if(xmlReader.Name == "defaultid")
											_info[index].path = xmlReader.Value;
										else if(xmlReader.Name == "duration")
											_info[index].duration = ParceSMPTE(xmlReader.Value);
									}
									xmlReader.MoveToElement();
								}
								else if(xmlReader.Name.EndsWith("picture"))
								{
									_info[index].type = 4;				
									for(int i = 0; i < xmlReader.AttributeCount; i++)
									{
										xmlReader.MoveToAttribute(i);
										if(xmlReader.Name == "file")
											_info[index].path = xmlReader.Value;
										else if(xmlReader.Name == "duration")
											_info[index].duration = ParceSMPTE(xmlReader.Value);
									}
									xmlReader.MoveToElement();
								}
								else if(xmlReader.Name.EndsWith("rpmfragment"))
								{
									_info[index].type = 4;
									for(int i = 0; i < xmlReader.AttributeCount; i++)
									{
										xmlReader.MoveToAttribute(i);
										if(xmlReader.Name == "file")
											_info[index].path = xmlReader.Value;
										else if(xmlReader.Name == "duration")
											_info[index].duration = ParceSMPTE(xmlReader.Value);
									}
									xmlReader.MoveToElement();
								} 
								else if(xmlReader.Name == "comment")
								{
									for(int i=0; i< xmlReader.AttributeCount;i++)
									{
										xmlReader.MoveToAttribute(i);
										if(xmlReader.Name == "title")
										{
											// Titles that come after an attribute-less after
											// element get the $#after#$ prefix, so callers can
											// tell which comments followed it.
											string newStr = (split? "$#after#$" : "") +  xmlReader.Value.Trim();
											_commentsList.Add(newStr);
										}
									}
									xmlReader.MoveToElement();
								}

							}
							else
							{
								// Only an after element without attributes sets the split; one
								// with attributes falls through the chain above unmatched.
								if(xmlReader.Name == "after")
									split = true;
							}
							break;
					}
				}
			}
			catch (Exception) 
			{
			}
			finally 
			{
				if (reader != null) reader.Close();
				if (xmlReader != null) xmlReader.Close();
			}


		}
		/// <summary>
		/// Reads hours:minutes:seconds into seconds: 01:02:03.5 gives 3600 + 120 + 3.5 = 3723.5. A
		/// value with fewer than three parts gives 0, and a fourth part is ignored. A non-numeric
		/// part makes the converter throw.
		/// </summary>
		public static double ParceSMPTE(string FileDuration)
		{
			double ret_duration = 0;
			string[] strSplit = FileDuration.Split(':');
			if(strSplit.Length >= 3) 
			{
				DoubleConverter _doubleConvert = new DoubleConverter();
				double hours	= (double) _doubleConvert.ConvertFromInvariantString(strSplit[0]) * 3600.0;
				double minutes	= (double) _doubleConvert.ConvertFromInvariantString(strSplit[1]) * 60.0;
				double seconds	= (double) _doubleConvert.ConvertFromInvariantString(strSplit[2]);
				ret_duration = hours + minutes + seconds;
			}
			return ret_duration;
		}

		public void CleareNotifyInfo()
		{
			_startTime = 0.0;
			for(int i = 0; i < _info.Length; i++) _info[i] = new Info();

            _commentsList.Clear();
            _markersDict.Clear();
		}
		
		/// <summary>
		/// Type codes: 0 none, 1 movie, 2 live, 3 defaultpicture, 4 picture or rpmfragment.
		/// </summary>
		private class Info
		{
            public int type = 0;
			public string path = string.Empty;
			public double duration = 0;

			public Info() {}
			public Info(Info r) {type = r.type; path = r.path; duration = r.duration;}
			public void Clean() {type = 0; path = string.Empty; duration = 0;}
		}	

        public class CommentsCollection {
            private readonly NotifyParser outer;
            
            internal CommentsCollection(NotifyParser outer) {
                this.outer = outer;
            }
            
            public int Length {
                get {return outer._commentsList.Count;}
            }

            public string this[int index] {
                get {return outer._commentsList[index];}
            }
            
            /// <summary>
            /// A public GetEnumerator is enough for foreach, which uses this method without
            /// IEnumerable.
            /// </summary>
            public IEnumerator<string> GetEnumerator() {
                return outer._commentsList.GetEnumerator();
            }
        }
        
        public class MarkersCollection {
            private readonly NotifyParser outer;

            internal MarkersCollection(NotifyParser outer) {
                this.outer = outer;
            }

            public int Length {
                get {return outer._markersDict.Count;}
            }
            
            /// <summary>
            /// An unknown name throws KeyNotFoundException; check Contains first.
            /// </summary>
            public double this[string name] {
                get {return outer._markersDict[name];}
            }

            public IEnumerator<string> GetEnumerator() {
                return outer._markersDict.Keys.GetEnumerator();
            }

            public bool Contains(string name) {
                return outer._markersDict.ContainsKey(name);
            }
        }
        
        #region Private members

        /// <summary>
        /// Field initializers run before the constructor body, so the constructor loop can fill
        /// this array.
        /// </summary>
        private Info[] _info = new Info[MAX_DEPTH];
		private List<string>	_commentsList;
		private Dictionary<string, Double>	_markersDict;

        #endregion
	}
}
