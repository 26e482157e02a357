using System;
using System.IO;
using System.Threading;

namespace ZensaRia.Example {
    /// <summary>
    /// Does the host program's part: parses a notification fragment, rewrites its comments with a
    /// substitutions file and writes them to the daily log.
    /// Usage: Example.exe FRAGMENT SUBSTITUTIONS LOGFILE
    /// </summary>
    public static class Program {
        public static int Main(string[] args) {
            if (args.Length != 3) {
                Console.Error.WriteLine("Usage: Example.exe FRAGMENT SUBSTITUTIONS LOGFILE");
                return 1;
            }
            NotifyParser parser = new NotifyParser();
            parser.UpdateNotifyInfo(File.ReadAllText(args[0]));
            Console.WriteLine("Current: type {0}, {1}, {2} s", parser.NotifyType, parser.GetBckgrFileName(), parser.fileDuration);
            Console.WriteLine("Next: type {0}, {1}, {2} s", parser.NextNotifyType, parser.GetNextBckgrFileName(), parser.nextFileDuration);
            Console.WriteLine("Start time: {0}", parser.startTime);
            foreach (string name in parser.Markers)
                Console.WriteLine("Marker {0}: {1} s", name, parser.Markers[name]);

            Substitutes substitutes = new Substitutes();
            substitutes.ReadSubstitute(args[1]);
            Logging logging = new Logging();
            logging.Enable = true;
            logging.BaseFile = args[2];
            foreach (string comment in parser.Comments) {
                string text = substitutes.ReplaceSubsts(comment);
                Console.WriteLine("Comment: {0}", text);
                logging.AddReport(DateTime.Now, "Example", text);
            }
            // The reports are written on the worker thread, and Dispose drops what is still queued.
            Thread.Sleep(1000);
            logging.Dispose();
            return 0;
        }
    }
}
