// Stand-in for Aspose.Email's PST writer (Aspose.Email.Mapi, Aspose.Email.Storage.Pst). No served
// package writes Outlook PST files, so this writes a plain record file at the given path instead:
// the display name, the folders and each message's MIME in its folder. Every record is appended
// at once, so the file's length grows with each message, which PST splitting reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MimeKit;

namespace Aspose.Email.Mapi
{
    [Flags]
    public enum MapiMessageFlags
    {
        MSGFLAG_READ = 0x1,
        MSGFLAG_UNMODIFIED = 0x2,
        MSGFLAG_SUBMIT = 0x4,
        MSGFLAG_UNSENT = 0x8,
    }

    public class MapiMessage
    {
        internal MimeMessage Mime;
        internal MapiMessageFlags Flags;

        public static MapiMessage FromMailMessage(MailMessage message)
        {
            return new MapiMessage { Mime = message.Mime };
        }

        public void SetMessageFlags(MapiMessageFlags flags)
        {
            Flags = flags;
        }
    }
}

namespace Aspose.Email.Storage.Pst
{
    public enum FileFormatVersion
    {
        Ansi,
        Unicode,
    }

    public enum StandardIpmFolder
    {
        Inbox,
        Appointments,
        Contacts,
        Drafts,
        Journal,
        Notes,
        Outbox,
        SentItems,
        Tasks,
    }

    /// <summary>
    /// The record file. Its lines: "PST version", "NAME display name", "FOLDER path" and
    /// "MESSAGE flags length path" followed by that many bytes of MIME and a newline; a path joins
    /// folder names with "/" from the root.
    /// </summary>
    public class PersonalStorage : IDisposable
    {
        readonly string path;

        PersonalStorage(string path)
        {
            this.path = path;
            RootFolder = new FolderInfo(this, "");
            Store = new PersonalStorageStore(this);
        }

        public static PersonalStorage Create(string path, FileFormatVersion version)
        {
            PersonalStorage storage = new PersonalStorage(path);
            File.WriteAllText(path, "PST " + version + "\n");
            storage.Append("NAME " + Path.GetFileNameWithoutExtension(path.Replace('\\', '/')) + "\n");
            return storage;
        }

        public FolderInfo RootFolder { get; }
        public PersonalStorageStore Store { get; }

        public FolderInfo CreatePredefinedFolder(string name, StandardIpmFolder kind)
        {
            return RootFolder.GetSubFolder(name) ?? RootFolder.AddSubFolder(name);
        }

        internal void Append(string record, byte[] data = null)
        {
            using (FileStream stream = new FileStream(path, FileMode.Append))
            {
                byte[] line = Encoding.UTF8.GetBytes(record);
                stream.Write(line, 0, line.Length);
                if (data != null)
                {
                    stream.Write(data, 0, data.Length);
                    stream.WriteByte((byte)'\n');
                }
            }
        }

        public void Dispose()
        {
        }
    }

    public class PersonalStorageStore
    {
        readonly PersonalStorage storage;

        internal PersonalStorageStore(PersonalStorage storage)
        {
            this.storage = storage;
        }

        public void ChangeDisplayName(string name)
        {
            storage.Append("NAME " + name + "\n");
        }
    }

    public class FolderInfo
    {
        readonly PersonalStorage storage;
        readonly string path;
        readonly Dictionary<string, FolderInfo> subFolders = new Dictionary<string, FolderInfo>();

        internal FolderInfo(PersonalStorage storage, string path)
        {
            this.storage = storage;
            this.path = path;
        }

        /// <summary>The subfolder of that name, or null when there is none.</summary>
        public FolderInfo GetSubFolder(string name)
        {
            subFolders.TryGetValue(name, out FolderInfo folder);
            return folder;
        }

        public FolderInfo AddSubFolder(string name)
        {
            FolderInfo folder = new FolderInfo(storage, path == "" ? name : path + "/" + name);
            subFolders.Add(name, folder);
            storage.Append("FOLDER " + folder.path + "\n");
            return folder;
        }

        public void AddMessage(Mapi.MapiMessage message)
        {
            using (MemoryStream mime = new MemoryStream())
            {
                message.Mime.WriteTo(mime);
                storage.Append("MESSAGE " + (int)message.Flags + " " + mime.Length + " " + path + "\n", mime.ToArray());
            }
        }
    }
}
