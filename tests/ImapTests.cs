/*
 * Uploads folders and loose files with the GMAIL job to a local Dovecot server, then reads the
 * result back through MailKit. The port, user and password come from tests/dovecot/dovecot.conf,
 * found three directories above the test binaries. The IMAP folder checked is the last segment of
 * each source folder's name, the name the job gives a root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MailKit;
using Xunit;

namespace Telvaren.Tests
{
    /// <summary>GMAIL into the Dovecot of tests/dovecot (started by tests/dovecot/start).</summary>
    public class ImapTests
    {
        static readonly string Conf = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "dovecot", "dovecot.conf"));
        /// <summary>
        /// Each value is the first regex match in the config. A missing setting gives an empty
        /// string rather than an exception here.
        /// </summary>
        static readonly string Port = Regex.Match(Conf, @"port = (\d+)").Groups[1].Value;
        static readonly string User = Regex.Match(Conf, @"username_filter = (\S+)").Groups[1].Value;
        static readonly string Password = Regex.Match(Conf, @"password=(\S+)").Groups[1].Value;

        static void Upload(params string[] sourcesAndOptions)
        {
            Start.Job(new[] { "GMAIL", Start.Folder() }.Concat(sourcesAndOptions).Concat(new[] { "--imap", "127.0.0.1", Port, User, Password }).ToArray());
        }

        /// <summary>"FOLDER SUBJECT" for each message in the IMAP folder root and below, root written as "Root".</summary>
        static string[] Mailbox(string root)
        {
            using (var client = new MailKit.Net.Imap.ImapClient())
            {
                client.Connect("127.0.0.1", int.Parse(Port), MailKit.Security.SecureSocketOptions.None);
                client.Authenticate(User, Password);
                List<string> messages = new List<string>();
                foreach (var folder in client.GetFolders(client.PersonalNamespaces[0]).Where(f => f.FullName == root || f.FullName.StartsWith(root + "/")))
                {
                    folder.Open(FolderAccess.ReadOnly);
                    // The source folder's name in each IMAP folder path is replaced by Root, so
                    // the expected arrays do not depend on the random test folder names.
                    messages.AddRange(folder.Select(m => folder.FullName.Replace(root, "Root") + " " + m.Subject));
                }
                return messages.OrderBy(m => m, StringComparer.Ordinal).ToArray();
            }
        }

        [Fact]
        public void GmailUploadsTreeAndLooseFile()
        {
            string root = Start.Folder(), loose = Start.Folder();
            Mail.Write(Path.Combine(root, "a.eml"), "alice@example.com", "A");
            Mail.Write(Path.Combine(root, "skip.eml"), "alice@example.com", "Skip me");
            Mail.Write(Path.Combine(root, "Sub", "c.eml"), "dave@example.com", "C");
            Mail.Write(Path.Combine(root, "Sub", "Deep", "d.emlx"), "frank@example.com", "D");
            string file = Mail.Write(Path.Combine(loose, "e.eml"), "erin@example.com", "E");
            // Doesn't Contains Skip keeps Skip me out of the upload. The .emlx in Sub/Deep is
            // uploaded like the .eml files, and the loose file goes to a folder named after its
            // own folder.
            Upload(root, file, "--subject", "Doesn't Contains", "Skip");
            Assert.Equal(new[] { "Root A", "Root/Sub C", "Root/Sub/Deep D" }, Mailbox(Path.GetFileName(root)));
            Assert.Equal(new[] { "Root E" }, Mailbox(Path.GetFileName(loose)));
        }

        [Fact]
        public void GmailAddsIntoExistingFolders()
        {
            string root = Start.Folder();
            Mail.Write(Path.Combine(root, "a.eml"), "alice@example.com", "A");
            Mail.Write(Path.Combine(root, "Sub", "c.eml"), "dave@example.com", "C");
            Upload(root);
            Upload(root);
            Assert.Equal(new[] { "Root A", "Root A", "Root/Sub C", "Root/Sub C" }, Mailbox(Path.GetFileName(root)));
        }

        [Fact]
        public void GmailStopsOnRefusedLogin()
        {
            // Only the password is wrong. The client is refused while the arguments are read,
            // which ends the run with exit code 1.
            var run = Start.Run("GMAIL", Start.Folder(), Start.Folder(), "--imap", "127.0.0.1", Port, User, "wrong");
            Assert.True(run.Code == 1, run.Output);
            Assert.Contains("Error: Authentication failed", run.Output);
        }
    }
}
