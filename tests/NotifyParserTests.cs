/*
 * These tests feed NotifyParser fragments of self-closing tags and check what it fills in: the
 * current slot and the next slot, the start time, the named markers and the comments. The type
 * codes checked here are 1 for movie, 2 for live, 3 for defaultpicture, and 4 for picture and
 * rpmfragment. A next_ prefix on a tag fills the next slot instead of the current one. Slot
 * durations are hh:mm:ss text converted to seconds, while marker durations are plain seconds.
 */
using System.Collections.Generic;
using Xunit;

namespace ZensaRia.Tests {
    public class NotifyParserTests {
        /// <summary>
        /// The titletime start value becomes startTime, 12.5.
        /// </summary>
        private const string Fragment =
            "<titletime start=\"12.5\"/>" +
            "<movie file=\"clips/news.avi\" duration=\"00:01:30\"/>" +
            "<next_live channel=\"studio1\" duration=\"00:00:45.5\"/>" +
            "<mark name=\"in\" duration=\"1.25\"/><mark name=\"out\" duration=\"88\"/>" +
            "<comment title=\" Hello \"/><after/><comment title=\"Bye\"/>";

        private static NotifyParser Parse(string fragment) {
            NotifyParser parser = new NotifyParser();
            parser.UpdateNotifyInfo(fragment);
            return parser;
        }

        /// <summary>
        /// Drains an enumerator into a list so a whole sequence can be compared in one assert.
        /// </summary>
        private static List<string> Collect(IEnumerator<string> items) {
            List<string> list = new List<string>();
            while (items.MoveNext()) list.Add(items.Current);
            return list;
        }

        [Fact]
        public void ParsesCurrentAndNextItemsMarkersAndComments() {
            NotifyParser parser = Parse(Fragment);

            Assert.Equal(1, parser.NotifyType);
            Assert.Equal("clips/news.avi", parser.filePath);
            Assert.Equal("news.avi", parser.GetBckgrFileName());
            // "00:01:30" is 1 × 60 + 30 = 90 seconds.
            Assert.Equal(90.0, parser.fileDuration);
            Assert.Equal(2, parser.NextNotifyType);
            Assert.Equal("studio1", parser.nextFilePath);
            // A live item has no path, so the channel name comes back unchanged.
            Assert.Equal("studio1", parser.GetNextBckgrFileName());
            Assert.Equal(45.5, parser.nextFileDuration);
            Assert.Equal(12.5, parser.startTime);
            // Markers enumerate their names in fragment order, and the indexer maps a name to its
            // duration.
            Assert.Equal(new[] { "in", "out" }, Collect(parser.Markers.GetEnumerator()));
            Assert.Equal(1.25, parser.Markers["in"]);
            Assert.Equal(88.0, parser.Markers["out"]);
            // Titles are trimmed, and an after tag puts "$#after#$" in front of the next comment.
            Assert.Equal(new[] { "Hello", "$#after#$Bye" }, Collect(parser.Comments.GetEnumerator()));
            Assert.Equal("Hello", parser.GetFirstString());
        }

        [Fact]
        public void SecondCallGivesTheSameResult() {
            const string fragment = "<movie file=\"a.avi\" duration=\"00:00:10\"/><mark name=\"in\" duration=\"1.25\"/>" +
                "<next_defaultpicture defaultid=\"logo\" duration=\"00:00:05\"/><comment title=\"one\"/><comment title=\"two\"/>";
            NotifyParser parser = Parse(fragment);
            // Parsing the same fragment twice must not double the markers or the comments.
            parser.UpdateNotifyInfo(fragment);

            Assert.Equal("a.avi", parser.filePath);
            Assert.Equal(3, parser.NextNotifyType);
            Assert.Equal("logo", parser.nextFilePath);
            Assert.Equal(5.0, parser.nextFileDuration);
            // Only one marker remains after the second parse.
            Assert.Equal(1, parser.Markers.Length);
            Assert.Equal(1.25, parser.Markers["in"]);
            Assert.Equal(new[] { "one", "two" }, Collect(parser.Comments.GetEnumerator()));
        }

        [Fact]
        public void TaskItemRefinesOnlyTheLinkedBlock() {
            // The taskitem's task matches the movie's file only when case is ignored, and the test
            // expects it to replace the movie's path and duration.
            NotifyParser parser = Parse("<movie file=\"blocks/A.slblock\" duration=\"00:10:00\"/>" +
                "<taskitem task=\"BLOCKS/a.SLBLOCK\" file=\"clips/one.avi\" duration=\"00:00:20\"/>");
            Assert.Equal(1, parser.NotifyType);
            Assert.Equal("clips/one.avi", parser.filePath);
            Assert.Equal(20.0, parser.fileDuration);

            // A taskitem for another block leaves the slot as it was and ends the link.
            parser.UpdateNotifyInfo("<next_movie file=\"blocks/B.slblock\" duration=\"00:10:00\"/>" +
                "<next_taskitem task=\"blocks/other.slblock\" file=\"clips/two.avi\" duration=\"00:00:20\"/>" +
                "<next_taskitem task=\"blocks/b.slblock\" file=\"clips/three.avi\" duration=\"00:00:30\"/>");
            // The first next_taskitem names another block, so the slot keeps the block's 600
            // seconds. The later matching one is then ignored.
            Assert.Equal("blocks/B.slblock", parser.nextFilePath);
            Assert.Equal(600.0, parser.nextFileDuration);
            // This fragment has no current item, so the current slot left over from the first
            // parse is cleared.
            Assert.Equal(string.Empty, parser.filePath);
        }

        [Fact]
        public void DefaultPictureIsTypeThreeAndPictureAndRpmFragmentTypeFour() {
            NotifyParser parser = Parse("<defaultpicture defaultid=\"logo\" duration=\"00:00:05\"/>" +
                "<next_picture file=\"img/card.png\" duration=\"00:00:07\"/>");
            Assert.Equal(3, parser.NotifyType);
            // For a default picture, defaultid stands in for the file path.
            Assert.Equal("logo", parser.filePath);
            Assert.Equal(4, parser.NextNotifyType);
            // For a picture, the directory part is stripped from the name.
            Assert.Equal("card.png", parser.GetNextBckgrFileName());

            parser.UpdateNotifyInfo("<rpmfragment file=\"frag/x.rpm\" duration=\"00:00:08\"/>");
            Assert.Equal(4, parser.NotifyType);
            Assert.Equal(8.0, parser.fileDuration);
        }

        [Fact]
        public void BrokenFragmentKeepsWhatWasReadBeforeTheBreak() {
            // The next_movie tag is never closed, so reading stops there.
            NotifyParser parser = Parse("<movie file=\"a.avi\" duration=\"00:00:10\"/><comment title=\"one\"/>" +
                "<next_movie file=\"b.avi\" <comment title=\"two\"/>");
            // The slot and the comment read before the break are kept; the next slot and the later
            // comment are not.
            Assert.Equal("a.avi", parser.filePath);
            Assert.Equal(string.Empty, parser.nextFilePath);
            Assert.Equal(new[] { "one" }, Collect(parser.Comments.GetEnumerator()));
        }

        [Fact]
        public void ParceSMPTEConvertsToSeconds() {
            // 1 × 3600 + 2 × 60 + 3.5 = 3723.5.
            Assert.Equal(3723.5, NotifyParser.ParceSMPTE("01:02:03.5"));
            // Two fields instead of three give 0 rather than an exception.
            Assert.Equal(0.0, NotifyParser.ParceSMPTE("02:03"));
        }
    }
}
