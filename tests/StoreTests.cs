/*
 * Runs the PST and MBOX jobs and reads the output back. PstMessages walks the PST output as
 * newline-ended text records; each MESSAGE record is followed by the raw message bytes. Mbox
 * parses an mbox file with MimeKit. Both return what they find in file order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using Xunit;

namespace Telvaren.Tests
{
    /// <summary>The PST and MBOX jobs.</summary>
    public class StoreTests
    {
        /// <summary>The (folder, subject) of each message that a PST stand-in file records.</summary>
        static List<(string Folder, string Subject)> PstMessages(string path)
        {
            var messages = new List<(string, string)>();
            byte[] data = File.ReadAllBytes(path);
            int at = 0;
            while (at < data.Length)
            {
                int end = System.Array.IndexOf(data, (byte)'\n', at);
                // Splitting at most four ways keeps spaces inside the last field, the folder path.
                // A record whose third field is 1200 and fourth is "Inbox/Sub" means a 1200-byte
                // message in Inbox/Sub.
                string[] record = Encoding.UTF8.GetString(data, at, end - at).Split(new[] { ' ' }, 4);
                at = end + 1;
                // Records of any other kind are stepped over. A MESSAGE record is followed by
                // exactly its stated number of bytes plus one newline, so at moves on by length +
                // 1, which is 1201 for a 1200-byte message.
                if (record[0] == "MESSAGE")
                {
                    int length = int.Parse(record[2]);
                    messages.Add((record[3], MimeMessage.Load(new MemoryStream(data, at, length)).Subject));
                    at += length + 1;
                }
            }
            return messages;
        }

        [Fact]
        public void PstRecordsEachMessageInItsFolderOneFileARoot()
        {
            string folder = Start.Folder();
            string second = Path.Combine(folder, "second", "Inbox");
            Mail.Write(Path.Combine(second, "x.eml"), "x@example.com", "Second root");
            string output = Start.Job("PST", Path.Combine(folder, "out"), Mail.Tree(folder), second);
            // Both roots are named Inbox, so the second file takes the suffix _1.
            Assert.Equal(new[] { "Inbox.pst", "Inbox_1.pst" }, Start.Files(output));
            // Sorting by folder and then by subject descending puts Report ahead of the empty
            // subject.
            Assert.Equal(new[] { ("Inbox", "Report"), ("Inbox", ""), ("Inbox/Sub", "Sub message"), ("Inbox/Sub/Deep", "Deep message") }, PstMessages(Path.Combine(output, "Inbox.pst")).OrderBy(m => m.Folder).ThenByDescending(m => m.Subject));
            Assert.Equal(new[] { ("Inbox", "Second root") }, PstMessages(Path.Combine(output, "Inbox_1.pst")));
        }

        [Fact]
        public void PstSplitStartsNumberedPartsAtTheSizeLimit()
        {
            string folder = Start.Folder();
            string root = Path.Combine(folder, "Big");
            for (int n = 0; n < 6; n++)
            {
                Mail.Write(Path.Combine(root, n + ".eml"), "a@example.com", "Message " + n, new string('x', 600));
            }
            // Six 600-character bodies against 0.001 MB, which the assertions below take as
            // 1048.576 bytes, so two messages already pass the limit.
            string output = Start.Job("PST", Path.Combine(folder, "out"), root, "--split", "0.001 MB");
            string[] parts = Start.Files(output);
            // The parts are Big.pst, then Big(1).pst, Big(2).pst and so on. The expected list is
            // sorted ordinally because '(' sorts before '.', which puts Big(1).pst ahead of
            // Big.pst.
            Assert.Equal(new[] { "Big.pst" }.Concat(Enumerable.Range(1, parts.Length - 1).Select(n => "Big(" + n + ").pst")).OrderBy(p => p, System.StringComparer.Ordinal), parts);
            // There is at least one split and at most one part per message.
            Assert.InRange(parts.Length, 2, 6);
            // A part is closed once it reaches 0.001 MB, so every part but the last reached it.
            Assert.All(parts.Where(p => p != "Big(" + (parts.Length - 1) + ").pst"), p => Assert.True(new FileInfo(Path.Combine(output, p)).Length >= 1048.576));
            Assert.Equal(Enumerable.Range(0, 6).Select(n => "Message " + n), parts.SelectMany(p => PstMessages(Path.Combine(output, p))).Select(m => m.Subject).OrderBy(s => s));
        }

        static string[] Mbox(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                // MimeFormat.Mbox makes the parser treat each "From " line as the start of a
                // message.
                MimeParser parser = new MimeParser(stream, MimeFormat.Mbox);
                var subjects = new List<string>();
                while (!parser.IsEndOfStream)
                {
                    subjects.Add(parser.ParseMessage().Subject);
                }
                return subjects.ToArray();
            }
        }

        [Fact]
        public void MboxWritesOneFileAFolderWithQuotedFromLines()
        {
            string folder = Start.Folder();
            string root = Mail.Tree(folder);
            Mail.Write(Path.Combine(root, "Sub", "from.eml"), "a@example.com", "Quoting", "First\nFrom here on\n>From quoted\n");
            string output = Start.Job("MBOX", Path.Combine(folder, "out"), root);
            // Each folder gets one mbox, named after the folder and written beside it, so
            // Inbox/Sub's messages go to Inbox/Sub.mbox.
            Assert.Equal(new[] { "Inbox.mbox", "Inbox/Sub.mbox", "Inbox/Sub/Deep.mbox" }, Start.Files(output));
            Assert.Equal(new[] { "", "Report" }, Mbox(Path.Combine(output, "Inbox.mbox")).OrderBy(s => s));
            Assert.Equal(new[] { "Deep message" }, Mbox(Path.Combine(output, "Inbox/Sub/Deep.mbox")));
            string sub = File.ReadAllText(Path.Combine(output, "Inbox/Sub.mbox"));
            // Sub holds c.eml and from.eml, so exactly two lines may start with "From "; the
            // body's "From here on" must have been quoted.
            Assert.Equal(2, sub.Split('\n').Count(l => l.StartsWith("From ")));
            // Every body line made of '>' signs followed by "From" gains one more '>', so ">From
            // quoted" becomes ">>From quoted".
            Assert.Contains("\n>From here on\n>>From quoted\n", sub);
        }

        [Fact]
        public void MboxReopenedForLooseFilesKeepsTheirMessages()
        {
            string folder = Start.Folder();
            string[] loose = Enumerable.Range(0, 3).Select(n => Mail.Write(Path.Combine(folder, "Loose", n + ".eml"), "a@example.com", "Loose " + n)).ToArray();
            // The three files are separate sources from one folder. All three must end up in the
            // single Loose.mbox, in order, not only the last one written.
            string output = Start.Job(new[] { "MBOX", Path.Combine(folder, "out") }.Concat(loose).ToArray());
            Assert.Equal(new[] { "Loose 0", "Loose 1", "Loose 2" }, Mbox(Path.Combine(output, "Loose.mbox")));
        }
    }
}
