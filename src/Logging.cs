/*
 * Appends timestamped text reports to a log file named from a base path plus a daily date suffix.
 * AddReport queues a delegate on the shared TraceDispatcher thread. That delegate adds the report
 * to a pending list and, while holding a lock on the list, writes every pending report. A named
 * mutex is taken around each write, so writers in other processes using the same file also take
 * turns. CreateLogName opens the file and mutex on demand and reopens them when the report's day
 * differs from the open one; Clear closes both.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text.RegularExpressions;


namespace ZensaRia {
	public class Logging : IDisposable {
	    private const string dateFormat = "yyyy_MM_dd";
	    private const string timeFormat = "HH:mm:ss.ff";

	    private TraceDispatcher _dispatcher;
	    private string baseFile = string.Empty;
        private bool _stripTags = true;
        private bool _enable;
        private bool _traceSource = true;
	    private DateTime currDate = DateTime.Now.Date;
	    private string logPath = string.Empty;
		private Mutex fileLock;
		private FileStream logStream;
	    private List<Report> _reportList = new List<Report>();
		
        public Logging() {
            _dispatcher = TraceDispatcher.GetInstanceAddRef();
        }

        ~Logging() {
			Dispose(false);
        }

        public string BaseFile {
			get { return baseFile; }
			set {
			    // Any trailing date is removed first, so a dated file name given here still yields
			    // date-suffixed daily files.
			    value = ExcludeDate(value);
			    // Changing the base name closes the current stream and mutex before the new name
			    // is used. The writer holds the same lock, so they are not closed under a write.
			    lock (_reportList) {
			        if (baseFile != value) Clear();
                    baseFile = value;
                    // When enabled, today's file is opened at once and any failure is thrown to
                    // the caller.
                    if (Enable) CreateLogName(DateTime.Now.Date, false);
			    }
			}
		}
		
		private string ExcludeDate(string path) {
		    if (String.IsNullOrEmpty(path)) return string.Empty;
            // Removes a trailing three-number group from the name part, keeping directory and
            // extension: for run_12_3_4.log the name run_12_3_4 matches _12_3_4, giving run.log.
            // Each separator group in the pattern accepts an underscore or any other single
            // character.
            const string pattern = @"(_|.)?(\d{2,4})(_|.){1}(\d{1,2})(_|.){1}(\d{1,2})$";
		    return Path.Combine(Path.GetDirectoryName(path), Regex.Replace(Path.GetFileNameWithoutExtension(path), pattern, "") + Path.GetExtension(path));		
        }

        public bool Enable {
            get { return _enable; }
            set { _enable = value; }
        }
        
        public bool StripTags {
            get { return _stripTags; }
            set { _stripTags = value; }
        }

        public bool TraceSource {
            get { return _traceSource; }
            set { _traceSource = value; }
        }
		
		private bool CreateLogName(DateTime now, bool noException) {
		    if (String.IsNullOrEmpty(baseFile)) {
                Clear();
                return false;
		    }
			if (currDate != now.Date || String.IsNullOrEmpty(logPath) || fileLock == null) {
                Clear();
                try {
                    currDate = now.Date;
				    // With base logs\app.log the path becomes logs\app_ plus the date in
				    // yyyy_MM_dd form plus .log.
				    logPath = Path.Combine(Path.GetDirectoryName(BaseFile), Path.GetFileNameWithoutExtension(BaseFile) + now.ToString("_" + dateFormat) + Path.GetExtension(BaseFile));
                    if (fileLock != null) fileLock.Dispose();
					// Colons are removed and directory separators become underscores, since a
					// backslash in a mutex name is read as a namespace separator; every Logging
					// that resolves to the same path, in any process, shares this mutex.
					fileLock = new Mutex(false, logPath.Replace(":", "").Replace(Path.DirectorySeparatorChar, '_'));
					logStream = new FileStream(logPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
				} catch {
					Clear();
					// With noException the caller gets false, and the state stays cleared.
					if (!noException) throw;
                    return false;
				}
            }
            return true;
		}
		
		private void Clear() {
		    logPath = String.Empty;
            if (fileLock != null) fileLock.Dispose();
			fileLock = null;
            if (logStream != null) { 
				logStream.Flush();
                logStream.Close();
            }
            logStream = null;
		}
		
		public void AddReport(DateTime time, string source, string report) {
		    // Reports are dropped, not kept, while logging is disabled or has no base file.
		    if (!Enable || String.IsNullOrEmpty(BaseFile)) return;
            TraceAction action =
                delegate(DateTime t, string s, string r) {
                    lock (_reportList) {
                        _reportList.Add(new Report(t, s, r));
                        // The loop drains every pending report, including ones left over from an
                        // earlier call that could not write.
                        int wait = 0;

                        // wait untill all reports processed
                        while (_reportList.Count > 0) {
                            if (disposed) return;
                            // The first pass does not wait; later passes pause 100 ms before
                            // writing.
                            Thread.Sleep(wait); wait = 100;
                            // Uses the report's own time, so the report goes to its day's file. If
                            // the file cannot be opened, pending reports stay in the list.
                            if (!CreateLogName(t, true)) return;
                            fileLock.WaitOne();
                            try {
                                Report rpt = _reportList[0];
                                // Seeks to the end each time, because another process may have
                                // appended since the last write.
                                logStream.Position = logStream.Length;
                                // The writer is flushed but not disposed, because disposing a
                                // StreamWriter closes the stream it wraps.
                                TextWriter writer = new StreamWriter(logStream);
                                writer.WriteLine(rpt.ToString(StripTags, TraceSource));
                                writer.Flush();
                                // A report is removed only after a successful write, so a failed
                                // write is retried on the next call.
                                _reportList.RemoveAt(0);
                            }
                            catch {
                                return;
                            }
                            finally {
                                fileLock.ReleaseMutex();
                            }
                        }
                    }
                };
            _dispatcher.BeginInvoke(action, new object[] { time, source, report });
		}

        private delegate void TraceAction(DateTime time, string source, string report);

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Gives back the dispatcher reference; the shared thread stops only when this was the last
        /// one. On the finalizer path, only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            try {
                if(!disposed) {
                    if(disposing) {
                        if(_dispatcher != null)
                            _dispatcher.Dispose();
                        _dispatcher = null;
                        // Closes the stream and mutex; reports still queued see disposed and are dropped.
                        lock (_reportList) {
                            disposed = true;
                            Clear();
                        }
                    }
                }
            } catch {}
            disposed = true;
        }

        protected bool disposed = false;

        private class Report {
            private const string tagsPattern = "<[^<]+?>";
	        private DateTime _time;
	        private string _source;
	        private string _report;

            private string DoStripTags(bool stripTags) {
                // Removes each shortest run from < to the next > with no < inside: a<b>c</b>
                // becomes ac.
                if (stripTags) return Regex.Replace(_report, tagsPattern, "");
                return _report;
            }

            public Report(DateTime time, string source, string report) {
                _time = time;
                _source = source;
                _report = report;
            }

            public string ToString(bool stripTags, bool traceSource) {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0}|{1}|", _time.ToString(dateFormat), _time.ToString(timeFormat));
                if (traceSource) sb.AppendFormat("{0}|", _source);
                sb.Append(DoStripTags(stripTags));
                return sb.ToString();
            }
        }
	}
}
