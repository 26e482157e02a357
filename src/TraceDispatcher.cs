/*
 * Runs queued delegates in order on one background thread shared by the whole process.
 * GetInstanceAddRef creates and starts the thread on first use and counts each reference. Each
 * Dispose gives one reference back. At zero, the thread is told to stop and joined for up to a
 * second, and the singleton is cleared so that a later call builds a new one. Application exit
 * forces this shutdown whatever the count.
 */
using System;
using System.Xml.XPath;
using System.Threading;
using System.Collections;
using System.Windows.Forms;
using System.Collections.Generic;

namespace ZensaRia {
    internal class TraceDispatcher : IDisposable {
        private static object sync = new object();
        private static TraceDispatcher _instance = null;
        
        protected class TraceDispatcherObject {
            private Delegate _action;
            private object[] _actionParams;

            public TraceDispatcherObject(Delegate action, object[] actionParams) {
                _action = action;
                _actionParams = actionParams;
            }

            /// <summary>
            /// Exceptions from the action are swallowed, so one failing action does not end the
            /// thread.
            /// </summary>
            public void Invoke() {
                try {
                    _action.DynamicInvoke(_actionParams);
                }
                catch {}
            }
        }

        private TraceDispatcher() {
            _thread = new Thread(new ThreadStart(Run));
            Application.ApplicationExit += new EventHandler(Application_ApplicationExit);
        }

        private void Application_ApplicationExit(object sender, EventArgs e) {
            // Forcing the count to zero makes the next decrement reach zero or below, so shutdown
            // happens however many references remain.
            _refsCount = 0;
            Dispose(true);
        }

        ~TraceDispatcher() {
            Dispose(false);
        }

        public static TraceDispatcher GetInstanceAddRef() {
            lock (sync) {
                if (_instance == null) {
                    _instance = new TraceDispatcher();
                    _instance.Start();
                }
                _instance._refsCount++;
                return _instance;
            }
        }

        private int _refsCount = 0;
        protected Thread _thread;
        protected Queue<TraceDispatcherObject> _eventsQueue = new Queue<TraceDispatcherObject>();
        protected AutoResetEvent _queueNoBlank = new AutoResetEvent(false);
        protected bool _suiside = false;

        protected void Run() {
            while(!_suiside) {
                // The one-second timeout makes the loop recheck the stop flag even when nothing
                // signals the event.
                _queueNoBlank.WaitOne(1000);
                // Items still queued when the stop flag is set are not run.
                while(!_suiside && _eventsQueue.Count > 0) {
                    TraceDispatcherObject obj = null;
                    // BeginInvoke enqueues from other threads, so the dequeue needs the same lock.
                    lock(_eventsQueue) {
                        obj = _eventsQueue.Dequeue();
                    }
                    obj.Invoke();
                }
            }
        }

        public void Start() {
            _thread.Start();
        }

        public void Terminate() {
            _suiside = true;
            _queueNoBlank.Set();
            // Join waits at most one second; the method returns without waiting if the thread
            // never started.
            if (_thread.ThreadState == System.Threading.ThreadState.Unstarted) return;
            _thread.Join(1000);
        }

        public void BeginInvoke(Delegate action, object[] actionParams) {
            switch(_thread.ThreadState) {
                // Actions are dropped while the thread has not been started.
                case System.Threading.ThreadState.Unstarted:
                    return;
                default:
                    break;
            }
            TraceDispatcherObject obj = new TraceDispatcherObject(action, actionParams);
            lock(_eventsQueue) {
                _eventsQueue.Enqueue(obj);
            }
            _queueNoBlank.Set();
        }
		
		public void Dispose() {
		    Dispose(true);
		}

		private bool _disposed = false;
        
        private void Dispose(bool disposing) {
            if(!_disposed) {
                if(disposing) {
                    lock(sync) {
                        if((--_refsCount) <= 0) {
			                Terminate();
        			        Application.ApplicationExit -= new EventHandler(Application_ApplicationExit);
							_disposed = true;
							_instance = null;
                            GC.SuppressFinalize(this);
						}
                    }
                }
                else {
                    _suiside = true;
					_disposed = true;
                }
            }
        }
    }
}
