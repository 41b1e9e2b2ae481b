// Stand-in for Aspose.Email's Exchange Web Services client (Aspose.Email.Clients.Exchange). No
// Exchange server can be had, so the mailboxes are kept in a local folder: MAILBOX/USER for each
// user, mail folders as folders below it and each message as an .eml file. A folder's Uri is its
// local path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Aspose.Email.Clients.Exchange
{
    public class ExchangeFolderInfo
    {
        public string DisplayName { get; internal set; }
        public string Uri { get; internal set; }
        public int ChildFolderCount { get; internal set; }
    }

    public class ExchangeFolderInfoCollection : List<ExchangeFolderInfo>
    {
    }

    public class ExchangeMailboxInfo
    {
        public string RootUri { get; internal set; }
    }
}

namespace Aspose.Email.Clients.Exchange.WebService
{
    public enum ItemChoice
    {
        EmailAddress,
    }

    public interface IEWSClient
    {
        ExchangeMailboxInfo MailboxInfo { get; }
        bool UseSlashAsFolderSeparator { get; set; }
        ExchangeFolderInfo CreateFolder(string parentFolderUri, string folderName);
        ExchangeFolderInfoCollection ListSubFolders(string folderUri);
        string AppendMessage(string folderUri, MailMessage message);
        void ImpersonateUser(ItemChoice choice, string address);
    }

    public static class EWSClient
    {
        /// <summary>A client on the local mailbox folder, acting as the given user.</summary>
        public static IEWSClient GetEWSClient(string mailboxUri, string username, string password)
        {
            return new LocalMailboxClient(mailboxUri, username);
        }
    }

    class LocalMailboxClient : IEWSClient
    {
        readonly string mailbox;
        string user;

        internal LocalMailboxClient(string mailbox, string user)
        {
            this.mailbox = Path.GetFullPath(mailbox);
            this.user = user;
        }

        public ExchangeMailboxInfo MailboxInfo => new ExchangeMailboxInfo { RootUri = Path.Combine(mailbox, user) };

        public bool UseSlashAsFolderSeparator { get; set; }

        /// <summary>Throws when the folder exists; "a/b" creates both with the slash separator.</summary>
        public ExchangeFolderInfo CreateFolder(string parentFolderUri, string folderName)
        {
            string[] names = UseSlashAsFolderSeparator ? folderName.Split('/') : new[] { folderName };
            string path = Path.Combine(new[] { parentFolderUri }.Concat(names).ToArray());
            if (Directory.Exists(path))
            {
                throw new InvalidOperationException("The folder already exists: " + folderName);
            }
            return Info(Directory.CreateDirectory(path).FullName);
        }

        public ExchangeFolderInfoCollection ListSubFolders(string folderUri)
        {
            ExchangeFolderInfoCollection folders = new ExchangeFolderInfoCollection();
            folders.AddRange(Directory.GetDirectories(folderUri).OrderBy(d => d, StringComparer.Ordinal).Select(Info));
            return folders;
        }

        static ExchangeFolderInfo Info(string path)
        {
            return new ExchangeFolderInfo { DisplayName = Path.GetFileName(path), Uri = path, ChildFolderCount = Directory.GetDirectories(path).Length };
        }

        /// <summary>Saves the message as the next free "N.eml" in the folder.</summary>
        public string AppendMessage(string folderUri, MailMessage message)
        {
            int n = 1;
            while (File.Exists(Path.Combine(folderUri, n + ".eml")))
            {
                n++;
            }
            string path = Path.Combine(folderUri, n + ".eml");
            message.Save(path, SaveOptions.DefaultEml);
            return path;
        }

        public void ImpersonateUser(ItemChoice choice, string address)
        {
            user = address;
        }
    }
}
