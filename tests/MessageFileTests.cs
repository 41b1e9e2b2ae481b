/*
 * Each test makes a fresh folder with Start.Folder and builds the sample mail tree with Mail.Tree.
 * It runs one job through Start.Job and compares the relative paths from Start.Files with the
 * expected mirror of the source folders. The written messages are then read back with MimeKit or
 * MsgReader. The filter, per-folder limit, Ctrl+C and usage tests use the EML job to check rules
 * that every format shares.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using MimeKit;
using Xunit;

namespace Telvaren.Tests
{
    /// <summary>The EML, EMLX, MSG, HTML and MHTML jobs, and the rules every job shares.</summary>
    public class MessageFileTests
    {
        /// <summary>
        /// Gives the four sample messages in the ordinal order that Start.Files returns:
        /// "Inbox/Sub/" sorts before "Inbox/Subject" because '/' comes before 'j'. The message
        /// whose subject is empty is expected under the name "Subject".
        /// </summary>
        static string[] Names(string extension)
        {
            return new[] { "Inbox/Report", "Inbox/Sub/Deep/Deep message", "Inbox/Sub/Sub message", "Inbox/Subject" }.Select(n => n + extension).ToArray();
        }

        [Fact]
        public void EmlWritesEachMessageInTheMirroredTree()
        {
            string folder = Start.Folder();
            string output = Start.Job("EML", Path.Combine(folder, "out"), Mail.Tree(folder));
            Assert.Equal(Names(".eml"), Start.Files(output));
            MimeMessage report = MimeMessage.Load(Path.Combine(output, "Inbox/Report.eml"));
            Assert.Equal("alice@example.com", report.From.Mailboxes.Single().Address);
            // The attachments must keep the order in which they were added to the source message:
            // notes.txt, then data.bin.
            Assert.Equal(new[] { "notes.txt", "data.bin" }, report.Attachments.Select(a => a.ContentDisposition.FileName));
        }

        [Fact]
        public void EmlxWritesEmlContent()
        {
            string folder = Start.Folder();
            string output = Start.Job("EMLX", Path.Combine(folder, "out"), Mail.Tree(folder));
            Assert.Equal(Names(".emlx"), Start.Files(output));
            Assert.Equal("Deep message", MimeMessage.Load(Path.Combine(output, "Inbox/Sub/Deep/Deep message.emlx")).Subject);
        }

        [Fact]
        public void MsgWritesOutlookMessages()
        {
            string folder = Start.Folder();
            string output = Start.Job("MSG", Path.Combine(folder, "out"), Mail.Tree(folder));
            Assert.Equal(Names(".msg"), Start.Files(output));
            using (var report = new MsgReader.Outlook.Storage.Message(Path.Combine(output, "Inbox/Report.msg")))
            {
                Assert.Equal("Report", report.Subject);
                Assert.Equal("alice@example.com", report.Sender.Email);
                Assert.Contains("Hello Bob", report.BodyText);
                Assert.Equal(2, report.Attachments.Count);
            }
        }

        [Fact]
        public void HtmlWritesHeaderAndBodyWithAttachmentsBeside()
        {
            string folder = Start.Folder();
            string output = Start.Job("HTML", Path.Combine(folder, "out"), Mail.Tree(folder));
            // Only Report has attachments, so a single Attachments folder appears beside the Inbox
            // pages. Ordinal sorting puts "Inbox/Attachments" ahead of "Inbox/Report", matching
            // Start.Files.
            Assert.Equal(new[] { "Inbox/Attachments/data.bin", "Inbox/Attachments/notes.txt" }.Concat(Names(".html")).OrderBy(n => n, System.StringComparer.Ordinal), Start.Files(output));
            string page = File.ReadAllText(Path.Combine(output, "Inbox/Report.html"));
            // Because (.|\n)* spans lines, the page must show the From, To, Cc and Subject lines
            // in that order, followed by the body.
            Assert.Matches("From:.*alice@example.com(.|\n)*To:.*bob@example.com(.|\n)*Cc:.*carol@example.com(.|\n)*Subject:.*Report(.|\n)*Hello Bob", page);
            // data.bin holds 256 bytes, so this length shows the binary attachment was written
            // whole.
            Assert.Equal(256, File.ReadAllBytes(Path.Combine(output, "Inbox/Attachments/data.bin")).Length);
        }

        [Fact]
        public void MhtmlWritesRelatedPages()
        {
            string folder = Start.Folder();
            string output = Start.Job("MHTML", Path.Combine(folder, "out"), Mail.Tree(folder));
            Assert.Equal(new[] { "Inbox/Attachments/data.bin", "Inbox/Attachments/notes.txt" }.Concat(Names(".mht")).OrderBy(n => n, System.StringComparer.Ordinal), Start.Files(output));
            MimeMessage page = MimeMessage.Load(Path.Combine(output, "Inbox/Report.mht"));
            // The page must be multipart/related with a text root that carries the body; if the
            // cast on Root fails, the test fails.
            var related = Assert.IsType<MultipartRelated>(page.Body);
            Assert.Contains("Hello Bob", ((TextPart)related.Root).Text);
        }

        [Fact]
        public void NameSchemeComesFromTheStart()
        {
            string folder = Start.Folder();
            string output = Start.Job("EML", Path.Combine(folder, "out"), Mail.Tree(folder), "--name", "Date(YYYY - MM - DD) + From + Subject");
            // Dropping the "/Sub/" paths leaves the two messages that sit directly in Inbox. They
            // sort by their date prefix: 05 March first, then 06 March.
            string[] names = Start.Files(output).Where(n => !n.Contains("/Sub/")).ToArray();
            Assert.Equal(2, names.Length);
            Assert.Matches("^Inbox/2024-[0-9]+-[0-9]+_alice@example.com_Report.eml$", names[0]);
            // The message with no From header gets the name scheme's fallback sender, and its
            // empty subject becomes the word Subject.
            Assert.Matches("^Inbox/2024-[0-9]+-[0-9]+_Contact@domain.com_Subject.eml$", names[1]);
        }

        /// <summary>
        /// Each case lists the expected files joined by '|' and gives the options that follow the
        /// three positional arguments. In the sample tree, the date range keeps the messages of 06
        /// and 07 March, and subject Contains "Sub" keeps only "Sub message". The message with no
        /// From fails sender Contains but passes Doesn't Contains. The .emlx message is the only
        /// one not sent to bob, since Mail.Write uses bob as the default To. Only Report has a Cc
        /// and attachments, and only Sub message has a Bcc.
        /// </summary>
        [Theory]
        [InlineData("Inbox/Sub/Sub message.eml|Inbox/Subject.eml", "--date", "2024-03-06", "2024-03-07 23:59")]
        [InlineData("Inbox/Sub/Sub message.eml", "--subject", "Contains", "Sub")]
        [InlineData("Inbox/Sub/Deep/Deep message.eml|Inbox/Sub/Sub message.eml|Inbox/Subject.eml", "--subject", "Doesn't Contains", "Report")]
        [InlineData("Inbox/Report.eml|Inbox/Sub/Deep/Deep message.eml|Inbox/Sub/Sub message.eml", "--sender", "Contains", "example.com")]
        [InlineData("Inbox/Sub/Deep/Deep message.eml|Inbox/Sub/Sub message.eml|Inbox/Subject.eml", "--sender", "Doesn't Contains", "alice")]
        [InlineData("Inbox/Report.eml|Inbox/Sub/Sub message.eml|Inbox/Subject.eml", "--to", "Contains", "bob")]
        [InlineData("Inbox/Report.eml", "--cc", "Contains", "carol")]
        [InlineData("Inbox/Report.eml|Inbox/Sub/Deep/Deep message.eml|Inbox/Subject.eml", "--bcc", "Doesn't Contains", "boss")]
        [InlineData("Inbox/Report.eml", "--with-attachments")]
        [InlineData("Inbox/Sub/Deep/Deep message.eml|Inbox/Sub/Sub message.eml|Inbox/Subject.eml", "--without-attachments")]
        public void FiltersKeepOnlyTheMatchingMessages(string expected, params string[] filter)
        {
            string folder = Start.Folder();
            string output = Start.Job(new[] { "EML", Path.Combine(folder, "out"), Mail.Tree(folder) }.Concat(filter).ToArray());
            Assert.Equal(expected.Split('|'), Start.Files(output));
        }

        [Fact]
        public void DemoTakesAtMostTwentyMessagesAFolder()
        {
            string folder = Start.Folder();
            string root = Path.Combine(folder, "Many");
            // Twenty-two messages go into one folder, which is two over the limit, and twenty-two
            // more go into loose. One message goes into the subfolder Many/Sub.
            for (int n = 0; n < 22; n++)
            {
                Mail.Write(Path.Combine(root, n + ".eml"), "a@example.com", "Message " + n);
                Mail.Write(Path.Combine(folder, "loose", n + ".eml"), "a@example.com", "Loose " + n);
            }
            Mail.Write(Path.Combine(root, "Sub", "x.eml"), "a@example.com", "In sub");
            string[] loose = Enumerable.Range(0, 22).Select(n => Path.Combine(folder, "loose", n + ".eml")).ToArray();
            // The loose files are passed one by one as separate sources, yet exactly twenty of
            // them come out, so together they count as one folder.
            string output = Start.Job(new[] { "EML", Path.Combine(folder, "out"), root }.Concat(loose).ToArray());
            Assert.Equal(20, Start.Files(output, "Message *").Length);
            // The subfolder's message is still written, so the limit starts again for each folder
            // rather than applying to the whole run.
            Assert.Single(Start.Files(output, "In sub.eml"));
            Assert.Equal(20, Start.Files(output, "Loose *").Length);
        }

        [Fact]
        public void CtrlCStopsAfterTheMessageInHand()
        {
            string folder = Start.Folder();
            // Each body is 26 characters × 40000 lines, about a megabyte, so the run is still busy
            // when the signal is sent.
            string body = string.Concat(Enumerable.Repeat("A long line of body text.\n", 40000));
            foreach (var root in new[] { "R1", "R2" })
            {
                for (int n = 0; n < 20; n++)
                {
                    Mail.Write(Path.Combine(folder, root, n + ".eml"), "a@example.com", "Message " + n, body);
                }
            }
            using (Process process = Process.Start(Start.Info("EML", Path.Combine(folder, "out"), Path.Combine(folder, "R1"), Path.Combine(folder, "R2"))))
            {
                string line;
                // Waits for the first output line containing " of 20" so that the interrupt comes
                // after work has begun. The loop also ends if standard output closes first.
                while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains(" of 20"))
                {
                }
                // kill -INT sends SIGINT, as Ctrl+C would. Waiting on kill only ensures the signal
                // was sent.
                Process.Start("kill", "-INT " + process.Id).WaitForExit();
                string rest = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                Assert.Contains("Stopped.", rest);
                string[] written = Directory.GetFiles(Path.Combine(folder, "out"), "*.eml", SearchOption.AllDirectories);
                // There are forty messages in all, so at most 39 files proves the run stopped
                // early. Every file that was written must hold the whole body, so no message was
                // cut off halfway.
                Assert.InRange(written.Length, 0, 39);
                Assert.All(written, f => Assert.Equal(body, MimeMessage.Load(f).TextBody));
            }
        }

        /// <summary>
        /// Each case must exit with code 2 and print the usage: too few arguments, an unknown
        /// format, an unknown option, and an unknown subject mode.
        /// </summary>
        [Theory]
        [InlineData("EML", "out")]
        [InlineData("WORD", "out", ".")]
        [InlineData("EML", "out", ".", "--colour")]
        [InlineData("EML", "out", ".", "--subject", "Starts", "x")]
        public void WrongArgumentsPrintTheUsage(params string[] args)
        {
            var run = Start.Run(args);
            Assert.Equal(2, run.Code);
            Assert.Contains("Usage: Telvaren.exe FORMAT OUTPUT SOURCE", run.Output);
        }
    }
}
