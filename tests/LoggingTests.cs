/*
 * These tests run Logging against a fresh temporary directory for each test and read back the
 * dated files it writes. Reports are written asynchronously, so each test queues reports with
 * AddReport and then polls the expected file through WaitForLines instead of reading it at once. A
 * Logging needs BaseFile set and Enable switched on before it writes; Create does both. The
 * expected file name is the base name with an underscore-separated year, month and day before the
 * extension. Each expected line holds that date, the time to hundredths, the source when traced,
 * and the text.
 */
using System;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using Xunit;

namespace ZensaRia.Tests {
    /// <summary>
    /// All Logging tests stay in this class so that they never run in parallel on the shared worker.
    /// </summary>
    public class LoggingTests : IDisposable {
        /// <summary>
        /// The 80 ms part shows up as .08 in every expected time field.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2021, 3, 4, 5, 6, 7, 80);
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own directory.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public LoggingTests() {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose() {
            // Recursive, so the dated log files and the symlink go with the directory.
            Directory.Delete(_dir, true);
        }

        private Logging Create(string fileName = "air.txt") {
            Logging logging = new Logging();
            logging.BaseFile = Path.Combine(_dir, fileName);
            logging.Enable = true;
            return logging;
        }

        /// <summary>
        /// Waits at most five seconds for the file to hold the given number of lines.
        /// </summary>
        private string[] WaitForLines(string fileName, int count) {
            string path = Path.Combine(_dir, fileName);
            string[] lines = new string[0];
            // 100 tries of 50 ms give the five seconds. The loop stops once enough lines are read
            // and otherwise returns whatever it read last, so a slow write shows up as a failed
            // assert rather than a hang.
            for (int i = 0; i < 100 && lines.Length < count; i++) {
                Thread.Sleep(50);
                // The dated file exists only after the worker's first write.
                if (!File.Exists(path)) continue;
                // FileShare.ReadWrite lets the read open the file even while the logger still has
                // it open for writing. RemoveEmptyEntries drops the empty piece after the last
                // newline.
                using (StreamReader sr = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    lines = sr.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            }
            return lines;
        }

        [Fact]
        public void WritesReportsToTheDailyFile() {
            using (Logging logging = new Logging()) {
                logging.BaseFile = Path.Combine(_dir, "air_2020_01_02.txt");
                // A base name that already carries a date suffix is expected to read back with the
                // suffix removed.
                Assert.Equal(Path.Combine(_dir, "air.txt"), logging.BaseFile);
                logging.Enable = true;
                logging.AddReport(Day, "src", "<b>Hi</b>");
                Assert.Equal(new[] { "2021_03_04|05:06:07.08|src|Hi" }, WaitForLines("air_2021_03_04.txt", 1));
                // With TraceSource off the source field is left out, and with StripTags off the
                // markup stays; the first report showed both defaults.
                logging.TraceSource = false;
                logging.StripTags = false;
                logging.AddReport(Day, "src", "<b>Raw</b>");
                // The report's own timestamp, not the clock, picks the file, so one day later goes
                // to the next day's file.
                logging.AddReport(Day.AddDays(1), "src", "Later");

                Assert.Equal("2021_03_04|05:06:07.08|<b>Raw</b>", WaitForLines("air_2021_03_04.txt", 2)[1]);
                Assert.Equal(new[] { "2021_03_05|05:06:07.08|Later" }, WaitForLines("air_2021_03_05.txt", 1));
            }
        }

        [Fact]
        public void DropsReportsWhileDisabled() {
            using (Logging logging = Create()) {
                // The report queued while disabled must not turn up once logging is enabled again.
                logging.Enable = false;
                logging.AddReport(Day, "src", "Dropped");
                logging.Enable = true;
                logging.AddReport(Day, "src", "Kept");
                Assert.Equal(new[] { "2021_03_04|05:06:07.08|src|Kept" }, WaitForLines("air_2021_03_04.txt", 1));
            }
        }

        /// <summary>
        /// Using libc ties this test to Unix-like systems; symlink returns 0 on success.
        /// </summary>
        [DllImport("libc")]
        private static extern int symlink(string target, string link);

        [Fact]
        public void FailingWriteDoesNotHoldTheSharedWriter() {
            // A day's file that points at /dev/full fails every write.
            Assert.Equal(0, symlink("/dev/full", Path.Combine(_dir, "full_2021_03_04.txt")));
            using (Logging full = Create("full.txt"))
            using (Logging other = Create()) {
                full.AddReport(Day, "full", "Lost");
                other.AddReport(Day, "other", "Kept");
                // Both instances share one worker, so the other report must still arrive after the
                // failed write.
                Assert.Single(WaitForLines("air_2021_03_04.txt", 1));
            }
        }

        [Fact]
        public void SharedWriterStopsOnlyWithTheLastLogging() {
            Logging first = Create();
            Logging second = Create();
            // Disposing one instance must not stop the worker while another is still alive.
            first.Dispose();
            second.AddReport(Day, "second", "One");
            Assert.Single(WaitForLines("air_2021_03_04.txt", 1));
            second.Dispose();

            using (Logging third = Create()) {
                third.AddReport(Day, "third", "Two");
                // Index 1, because "One" from the earlier instances is still the first line.
                Assert.Equal("2021_03_04|05:06:07.08|third|Two", WaitForLines("air_2021_03_04.txt", 2)[1]);
            }
        }
    }
}
