/*
 * Runs the OUTLOOK and OUTLOOKADMIN jobs with the Exchange MAILBOX argument pointing at a local
 * folder. Each test then reads back the .eml files stored below that folder's user directory.
 * Mailbox turns them into ordinal-sorted folder: subject lines, so each expected array must be
 * written in that order.
 */
using System.IO;
using System.Linq;
using MimeKit;
using Xunit;

namespace Telvaren.Tests
{
    /// <summary>The OUTLOOK and OUTLOOKADMIN uploads, into the local mailbox folder.</summary>
    public class ExchangeTests
    {
        /// <summary>Each mail folder below the user's mailbox with the subjects it holds.</summary>
        static string[] Mailbox(string mailbox, string user)
        {
            string root = Path.Combine(mailbox, user);
            return Directory.GetFiles(root, "*.eml", SearchOption.AllDirectories)
                .Select(f => Path.GetDirectoryName(f).Substring(root.Length + 1) + ": " + MimeMessage.Load(f).Subject)
                .OrderBy(m => m, System.StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void OutlookPutsEachMessageIntoItsFolderAndAddsOnASecondRun()
        {
            string folder = Start.Folder();
            string mailbox = Path.Combine(folder, "mailbox");
            string loose = Mail.Write(Path.Combine(folder, "Loose", "x.eml"), "x@example.com", "Loose");
            string[] args = { "OUTLOOK", Path.Combine(folder, "out"), Mail.Tree(folder), loose, "--ews", mailbox, "me@example.com", "secret" };
            // A folder named as one deeper down (Inbox/Deep beside Inbox/Sub/Deep) keeps its own messages.
            Mail.Write(Path.Combine(folder, "Inbox", "Deep", "e.eml"), "e@example.com", "Top deep");
            // Listed in ordinal order. The loose file lands in a folder named after its own parent
            // folder, and Inbox/Deep and Inbox/Sub/Deep stay apart.
            string[] once = { "Inbox/Deep: Top deep", "Inbox/Sub/Deep: Deep message", "Inbox/Sub: Sub message", "Inbox: ", "Inbox: Report", "Loose: Loose" };
            Start.Job(args);
            Assert.Equal(once, Mailbox(mailbox, "me@example.com"));
            Start.Job(args);
            // A second run adds copies rather than replacing anything. Each expected line
            // therefore appears twice, side by side after sorting.
            Assert.Equal(once.SelectMany(m => new[] { m, m }), Mailbox(mailbox, "me@example.com"));
            // A folder the mailbox refuses (a file stands in its way): its messages go nowhere else and are not counted.
            args[5] = Path.Combine(folder, "refused");
            // args[5] is the MAILBOX value. A plain file named Sub inside Inbox stops Inbox/Sub
            // and everything below it, so only the messages outside that branch arrive, and the
            // progress line reads Inbox, 3 of 5.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(args[5], "me@example.com", "Inbox")).FullName, "Sub"), "");
            Assert.Contains("Inbox, 3 of 5", Start.Run(args).Output);
            Assert.Equal(new[] { "Inbox/Deep: Top deep", "Inbox: ", "Inbox: Report", "Loose: Loose" }, Mailbox(args[5], "me@example.com"));
        }

        [Fact]
        public void OutlookAdminPutsEachRootIntoItsOwnUsersMailbox()
        {
            string folder = Start.Folder();
            string mailbox = Path.Combine(folder, "mailbox");
            string second = Path.Combine(folder, "Archive");
            Mail.Write(Path.Combine(second, "2019", "y.eml"), "y@example.com", "Old");
            Start.Job("OUTLOOKADMIN", Path.Combine(folder, "out"), Mail.Tree(folder), second, "--ews", mailbox, "admin@example.com", "secret", "--users", "ann@example.com,ben@example.com");
            Assert.Equal(new[] { "Inbox/Sub/Deep: Deep message", "Inbox/Sub: Sub message", "Inbox: ", "Inbox: Report" }, Mailbox(mailbox, "ann@example.com"));
            Assert.Equal(new[] { "Archive/2019: Old" }, Mailbox(mailbox, "ben@example.com"));
            Assert.False(Directory.Exists(Path.Combine(mailbox, "admin@example.com")));
        }
    }
}
