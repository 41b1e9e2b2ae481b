/*
 * Runs the DOC, RTF and PDF jobs and reads their output back: Word files through OpenMcdf, RTF
 * through RtfPipe, and PDFs through the poppler-utils tools called by Tool. The attachment-mode
 * tests build their own fixture with Tree, which makes real .docx and .pdf attachments with
 * LibreOffice. They then run Pdf with one --attach mode each: embed, separate, pdf or append.
 * Every check on PDF text goes through Text, which flattens the layout to single spaces.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Telvaren.Tests
{
    /// <summary>The DOC, RTF and PDF jobs (through LibreOffice) and the PDF attachment modes.</summary>
    public class OfficeTests
    {
        /// <summary>
        /// The four Mail.Tree messages, in the ordinal order that Start.Files returns.
        /// </summary>
        static readonly string[] Messages = { "Inbox/Report", "Inbox/Sub/Deep/Deep message", "Inbox/Sub/Sub message", "Inbox/Subject" };

        /// <summary>What a command prints; the PDFs are read back with poppler-utils.</summary>
        static string Tool(string program, params string[] args)
        {
            // Each argument is wrapped in double quotes, so a path with spaces such as "Sub
            // message.pdf" stays one argument. Only standard output is captured.
            ProcessStartInfo info = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                // Reading to the end before waiting keeps a long listing from filling the pipe and
                // stalling the tool.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static string Text(string pdf)
        {
            // "-" sends pdftotext's text to standard output. Splitting on spaces, newlines and
            // form feeds (page breaks) and rejoining turns "From: a\n\nSubject\f" into "From: a
            // Subject", so patterns can cross lines and pages.
            return string.Join(" ", Tool("pdftotext", pdf, "-").Split(new[] { ' ', '\n', '\f' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Inbox/a.eml "Report" with notes.txt, memo.docx, pic.png and paper.pdf, Inbox/b.eml "Plain"
        /// with none, Inbox/Sub/c.eml "Sub message" with notes.txt; gives the Inbox path.
        /// </summary>
        static string Tree(string folder)
        {
            string notes = Path.Combine(folder, "notes.txt"), memo = Path.Combine(folder, "memo.txt"), paper = Path.Combine(folder, "paper.txt"), pic = Path.Combine(folder, "pic.png");
            File.WriteAllText(notes, "Attached notes");
            File.WriteAllText(memo, "Memo words");
            File.WriteAllText(paper, "Paper words");
            File.WriteAllBytes(pic, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGP4z8AARAwQCgAf7gP9i18U1AAAAABJRU5ErkJggg=="));
            // LibreOffice converts memo.txt and paper.txt into memo.docx and paper.pdf in the same
            // folder, so the attachments are real Word and PDF files. The text sources themselves
            // are never attached.
            Tool("soffice", "--headless", "--convert-to", "docx", "--outdir", folder, memo);
            Tool("soffice", "--headless", "--convert-to", "pdf", "--outdir", folder, paper);
            string root = Path.Combine(folder, "Inbox");
            Mail.Write(Path.Combine(root, "a.eml"), "alice@example.com", "Report", "Hello Bob", attachments: new[] { notes, Path.Combine(folder, "memo.docx"), pic, Path.Combine(folder, "paper.pdf") });
            Mail.Write(Path.Combine(root, "b.eml"), "carol@example.com", "Plain", "No attachments");
            Mail.Write(Path.Combine(root, "Sub", "c.eml"), "dave@example.com", "Sub message", "Deeper", attachments: notes);
            return root;
        }

        static string Pdf(string folder, params string[] options)
        {
            // Runs a PDF job over a freshly built Tree, with the given options placed after the
            // positional arguments.
            return Start.Job(new[] { "PDF", Path.Combine(folder, "out"), Tree(folder) }.Concat(options).ToArray());
        }

        [Fact]
        public void DocWritesAWordDocumentForEachMessage()
        {
            string folder = Start.Folder();
            string output = Start.Job("DOC", Path.Combine(folder, "out"), Mail.Tree(folder));
            Assert.Equal(Messages.Select(m => m + ".doc"), Start.Files(output, "*.doc"));
            using (var document = OpenMcdf.RootStorage.OpenRead(Path.Combine(output, "Inbox/Report.doc")))
            using (var stream = document.OpenStream("WordDocument"))
            {
                // The WordDocument stream is read whole in one call and decoded as UTF-16
                // (Encoding.Unicode), because that is how the pattern below expects the text.
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                Assert.Matches("From:(.|\n)*alice@example.com(.|\n)*Subject:(.|\n)*Report(.|\n)*Hello Bob", Encoding.Unicode.GetString(data));
            }
        }

        [Fact]
        public void RtfWritesRichTextForEachMessage()
        {
            string folder = Start.Folder();
            string output = Start.Job("RTF", Path.Combine(folder, "out"), Mail.Tree(folder));
            Assert.Equal(Messages.Select(m => m + ".rtf"), Start.Files(output, "*.rtf"));
            // LibreOffice dates the document year 0, which RtfPipe refuses, so its \info group goes.
            string rtf = Regex.Replace(File.ReadAllText(Path.Combine(output, "Inbox/Report.rtf")), @"\{\\info(\{[^{}]*\})*\}", "");
            string html = RtfPipe.Rtf.ToHtml(rtf, new RtfPipe.RtfHtmlSettings());
            // RtfPipe's HTML must show the header fields and then the body, in order.
            Assert.Matches("From:(.|\n)*alice@example.com(.|\n)*Subject:(.|\n)*Report(.|\n)*Hello Bob", html);
        }

        [Fact]
        public void PdfWritesHeaderAndBodyForEachMessage()
        {
            string folder = Start.Folder();
            string output = Start.Job("PDF", Path.Combine(folder, "out"), Mail.Tree(folder));
            Assert.Equal(Messages.Select(m => m + ".pdf"), Start.Files(output));
            Assert.Matches("From: alice@example.com .*Subject: Report Hello Bob", Text(Path.Combine(output, "Inbox/Report.pdf")));
        }

        [Fact]
        public void EmbedPutsTheAttachmentsInsideThePdf()
        {
            string output = Pdf(Start.Folder(), "--attach", "embed");
            // Embedding writes nothing beside the PDFs, and b.eml comes out as Plain.pdf.
            Assert.Equal(new[] { "Inbox/Plain.pdf", "Inbox/Report.pdf", "Inbox/Sub/Sub message.pdf" }, Start.Files(output));
            // pdfdetach -list prints a count line first, which is skipped. Each remaining entry
            // has backslashes turned into slashes and is cut to what follows its last slash. The
            // names are then sorted.
            string[] embedded = Tool("pdfdetach", "-list", Path.Combine(output, "Inbox/Report.pdf")).Split('\n').Skip(1).Where(l => l != "").Select(l => Path.GetFileName(l.Replace('\\', '/'))).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "memo.docx", "notes.txt", "paper.pdf", "pic.png" }, embedded);
            Assert.Contains("Hello Bob", Text(Path.Combine(output, "Inbox/Report.pdf")));
            // The Sub message carries only notes.txt, so its PDF reports a single embedded file.
            Assert.Contains("1 embedded files", Tool("pdfdetach", "-list", Path.Combine(output, "Inbox/Sub/Sub message.pdf")));
        }

        [Fact]
        public void SeparateWritesTheAttachmentsBesideThePdf()
        {
            string folder = Start.Folder();
            string output = Pdf(folder, "--attach", "separate");
            Assert.Equal(new[] { "Inbox/Attachments/memo.docx", "Inbox/Attachments/notes.txt", "Inbox/Attachments/paper.pdf", "Inbox/Attachments/pic.png", "Inbox/Plain.pdf", "Inbox/Report.pdf", "Inbox/Sub/Attachments/notes.txt", "Inbox/Sub/Sub message.pdf" }, Start.Files(output));
            // The copied attachment must match the source .docx byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "memo.docx")), File.ReadAllBytes(Path.Combine(output, "Inbox/Attachments/memo.docx")));
        }

        [Fact]
        public void PdfModeConvertsEachAttachmentToItsOwnPdf()
        {
            string output = Pdf(Start.Folder(), "--attach", "pdf");
            // Each attachment becomes a PDF named after its own base name in the Attachments
            // folder beside its message. paper.pdf keeps its name.
            Assert.Equal(new[] { "Inbox/Attachments/memo.pdf", "Inbox/Attachments/notes.pdf", "Inbox/Attachments/paper.pdf", "Inbox/Attachments/pic.pdf", "Inbox/Plain.pdf", "Inbox/Report.pdf", "Inbox/Sub/Attachments/notes.pdf", "Inbox/Sub/Sub message.pdf" }, Start.Files(output));
            Assert.Equal("Memo words", Text(Path.Combine(output, "Inbox/Attachments/memo.pdf")));
            Assert.Equal("Attached notes", Text(Path.Combine(output, "Inbox/Attachments/notes.pdf")));
            Assert.Equal("Paper words", Text(Path.Combine(output, "Inbox/Attachments/paper.pdf")));
            // The image yields no text, so its PDF is checked by pdfimages listing an image.
            Assert.Contains(" image ", Tool("pdfimages", "-list", Path.Combine(output, "Inbox/Attachments/pic.pdf")));
        }

        [Fact]
        public void AppendMergesTheAttachmentPdfsAfterTheBody()
        {
            string output = Pdf(Start.Folder(), "--attach", "append");
            Assert.Equal(new[] { "Inbox/Plain.pdf", "Inbox/Report.pdf", "Inbox/Sub/Sub message.pdf" }, Start.Files(output));
            string report = Path.Combine(output, "Inbox/Report.pdf");
            // The body comes first and some attachment's text follows straight after it. Which
            // attachment comes first is left open, so the next line checks each of the three texts
            // for presence.
            Assert.Matches("^From: alice@example.com .*Hello Bob (Attached notes|Memo words|Paper words) ", Text(report));
            Assert.Equal(new[] { "Attached notes", "Memo words", "Paper words" }, new[] { "Attached notes", "Memo words", "Paper words" }.Where(Text(report).Contains));
            // pic.png has no text, so the page count is the only check that it was appended too.
            // Five pages fits the body plus four one-page attachments.
            Assert.Contains("Pages:           5", Tool("pdfinfo", report));
            Assert.EndsWith("Deeper Attached notes", Text(Path.Combine(output, "Inbox/Sub/Sub message.pdf")));
        }

        [Fact]
        public void SinglePdfMergesEachFolderIntoOnePdfNamedAfterIt()
        {
            string folder = Start.Folder();
            Tree(folder);
            // A type that gives no PDF leaves an empty Attachments folder; the body still comes out.
            File.WriteAllText(Path.Combine(folder, "data.csv"), "1,2");
            // A message file passed on its own as a source is placed under a folder named after
            // its parent, Loose.
            string loose = Mail.Write(Path.Combine(folder, "Loose", "x.eml"), "erin@example.com", "Loose one", "Loose body", attachments: Path.Combine(folder, "data.csv"));
            string output = Start.Job("PDF", Path.Combine(folder, "out"), Path.Combine(folder, "Inbox"), loose, "--single-pdf", "--attach", "append");
            // Each source folder gets one PDF, named after the folder and placed inside it, so
            // Inbox and Inbox/Sub stay apart. The append mode leaves no attachment files in the
            // listing.
            Assert.Equal(new[] { "Inbox/Inbox.pdf", "Inbox/Sub/Sub.pdf", "Loose/Loose.pdf" }, Start.Files(output));
            string inbox = Text(Path.Combine(output, "Inbox/Inbox.pdf"));
            Assert.Contains("Subject: Plain No attachments", inbox);
            Assert.Matches("Subject: Report Hello Bob .*Paper words", inbox);
            Assert.Matches("Subject: Sub message Deeper Attached notes", Text(Path.Combine(output, "Inbox/Sub/Sub.pdf")));
            Assert.Contains("Subject: Loose one Loose body", Text(Path.Combine(output, "Loose/Loose.pdf")));
        }
    }
}
