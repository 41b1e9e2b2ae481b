/*
 * Start runs Telvaren.exe under Mono with every argument quoted, then collects the exit code, the
 * output and the list of files written. Mail builds MIME fixtures with MimeKit. A test takes a
 * folder from Folder, fills it with Mail.Tree or Mail.Write, runs Start.Job, and compares
 * Start.Files with the expected relative paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MimeKit;
using Xunit;

// The jobs keep their state in static fields, and the tries share LibreOffice and Dovecot.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvaren.Tests
{
    /// <summary>Runs Telvaren.exe under Mono the way its users do.</summary>
    static class Start
    {
        /// <summary>
        /// The program is expected beside the test assembly.
        /// </summary>
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Telvaren.exe");

        public static ProcessStartInfo Info(params string[] args)
        {
            // Each argument is quoted, with any inner quotes backslash-escaped, so values with
            // spaces such as "Doesn't Contains" or a name scheme arrive as one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // MONO_IOMAP=all asks Mono to map Windows-style paths, with backslashes and
            // letter-case differences, onto the file system.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return info;
        }

        /// <summary>Exit code and everything printed.</summary>
        public static (int Code, string Output) Run(params string[] args)
        {
            using (Process process = Process.Start(Info(args)))
            {
                // Standard error is drained asynchronously while standard output is read, so
                // neither pipe fills and stalls the child. Standard error is appended last.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                // Fails if the run takes more than 10 × 60 × 1000 ms, which is ten minutes.
                Assert.True(process.WaitForExit(10 * 60 * 1000), "Telvaren did not finish");
                return (process.ExitCode, output + error.Result);
            }
        }

        /// <summary>Runs a job that must succeed and gives the output folder it printed.</summary>
        public static string Job(params string[] args)
        {
            var run = Run(args);
            Assert.True(run.Code == 0, run.Output);
            // Exactly one line must start with "Output: ", or Single throws. Substring(8) drops
            // that eight-character prefix, and Trim removes a trailing carriage return.
            return run.Output.Split('\n').Single(l => l.StartsWith("Output: ")).Substring(8).Trim();
        }

        /// <summary>A new empty folder for one test.</summary>
        public static string Folder()
        {
            // A GUID in "N" form, 32 hex digits with no hyphens, keeps each test's folder apart
            // from the others.
            string folder = Path.Combine(Path.GetTempPath(), "telvaren-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>The files below folder, as paths relative to it with "/", sorted.</summary>
        public static string[] Files(string folder, string pattern = "*")
        {
            // Cuts the folder prefix and the leading '/' off each path. Sorting ordinally makes
            // the order independent of culture and file system.
            return Directory.GetFiles(folder, pattern, SearchOption.AllDirectories).Select(f => f.Substring(folder.Length).TrimStart('/')).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }
    }

    static class Mail
    {
        /// <summary>Writes a message file; an .emlx gets its byte-count line and plist.</summary>
        public static string Write(string path, string from, string subject, string body = "Body text", string to = "bob@example.com", string cc = null, string bcc = null, string date = "Tue, 05 Mar 2024 14:07:09 +0100", params string[] attachments)
        {
            MimeMessage message = new MimeMessage();
            // A null sender leaves the From header out entirely, as Tree does for b.eml.
            if (from != null)
            {
                message.From.Add(MailboxAddress.Parse(from));
            }
            message.To.Add(MailboxAddress.Parse(to));
            if (cc != null)
            {
                message.Cc.Add(MailboxAddress.Parse(cc));
            }
            if (bcc != null)
            {
                message.Bcc.Add(MailboxAddress.Parse(bcc));
            }
            message.Subject = subject;
            // The Date header takes the given text as it stands, so each test controls its exact
            // form and time zone.
            message.Headers.Replace(HeaderId.Date, date);
            BodyBuilder builder = new BodyBuilder { TextBody = body };
            foreach (var attachment in attachments)
            {
                builder.Attachments.Add(attachment);
            }
            message.Body = builder.ToMessageBody();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (MemoryStream mime = new MemoryStream())
            {
                message.WriteTo(mime);
                byte[] data = mime.ToArray();
                if (path.EndsWith(".emlx"))
                {
                    byte[] plist = System.Text.Encoding.ASCII.GetBytes("<?xml version=\"1.0\"?>\n<plist version=\"1.0\"><dict/></plist>\n");
                    // An .emlx file begins with the MIME length in ASCII digits and a newline,
                    // then the MIME bytes, then the plist. A 900-byte message, for example, starts
                    // with "900\n".
                    data = System.Text.Encoding.ASCII.GetBytes(data.Length + "\n").Concat(data).Concat(plist).ToArray();
                }
                File.WriteAllBytes(path, data);
            }
            return path;
        }

        /// <summary>
        /// A root "Inbox" with a.eml (two attachments), b.eml (no From, empty Subject) and
        /// Sub/c.eml, Sub/Deep/d.emlx; gives the root's path.
        /// </summary>
        public static string Tree(string folder)
        {
            string root = Path.Combine(folder, "Inbox");
            string notes = Path.Combine(folder, "notes.txt");
            string data = Path.Combine(folder, "data.bin");
            File.WriteAllText(notes, "Some notes");
            // data.bin holds each byte value from 0 to 255 once.
            File.WriteAllBytes(data, Enumerable.Range(0, 256).Select(b => (byte)b).ToArray());
            Write(Path.Combine(root, "a.eml"), "alice@example.com", "Report", "Hello Bob", cc: "carol@example.com", attachments: new[] { notes, data });
            Write(Path.Combine(root, "b.eml"), null, "", "No sender", date: "Wed, 06 Mar 2024 09:00:00 +0000");
            Write(Path.Combine(root, "Sub", "c.eml"), "dave@example.com", "Sub message", bcc: "boss@example.com", date: "Thu, 07 Mar 2024 10:00:00 +0000");
            Write(Path.Combine(root, "Sub", "Deep", "d.emlx"), "frank@example.com", "Deep message", to: "gina@example.com", date: "Fri, 08 Mar 2024 11:00:00 +0000");
            return root;
        }
    }
}
