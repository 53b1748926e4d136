/*
 * Checks that TeeLogStream passes writes, seeks and reads through to the inner stream. Each call
 * must be logged as a "### … : description ###" line followed by its data, cut at a cap. The
 * file-logging constructor must append to an existing log or overwrite it, as asked.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace DaldeLia.Tests
{
    public class TeeLogStreamTests
    {
        [Fact]
        public void CallsPassThroughAndAreLoggedCutAtTheCaps()
        {
            var inner = new MemoryStream();
            var log = new MemoryStream();
            // With caps 3 and 5 the 11-byte write is logged as "hello..." and the 11-byte read as
            // "hel...", so the third argument caps logged reads and the fourth caps logged writes.
            var tee = new TeeLogStream(inner, log, 3, 5);

            tee.Write(Encoding.ASCII.GetBytes("hello world"), 0, 11);
            tee.Seek(0, SeekOrigin.Begin);
            var read = new byte[11];
            Assert.Equal(11, tee.Read(read, 0, 11));

            Assert.Equal("hello world", Encoding.ASCII.GetString(inner.ToArray()));
            Assert.Equal("hello world", Encoding.ASCII.GetString(read));
            var logged = Encoding.UTF8.GetString(log.ToArray());
            // Only the description after the colon is compared; the word before it must contain no
            // space but is not checked.
            var markers = Regex.Matches(logged, "### [^ ]+ : (.*) ###").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(new[] { "Write 11 bytes", "Seek 0 from Begin to position 0", "Read 11 of 11 bytes" }, markers);
            Assert.Contains("###" + System.Environment.NewLine + "hello...", logged);
            Assert.EndsWith("###" + System.Environment.NewLine + "hel...", logged);
        }

        [Fact]
        public void FileLogAppendsOnlyWhenAsked()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "earlier");

            using (var tee = new TeeLogStream(new MemoryStream(), file, true))
            {
                tee.WriteByte(65);
            }
            Assert.StartsWith("earlier", File.ReadAllText(file));

            // With false the file is overwritten: "earlier" is gone, and the log ends with the
            // one-byte write's marker and byte 65 shown as "A".
            using (var tee = new TeeLogStream(new MemoryStream(), file, false))
            {
                tee.WriteByte(65);
            }
            var text = File.ReadAllText(file);
            Assert.DoesNotContain("earlier", text);
            Assert.EndsWith("Write 1 bytes ###" + System.Environment.NewLine + "A", text);
        }
    }
}
