// Replacement for Aspose.Email's IMAP client (Aspose.Email.Clients.Imap), handing on to MailKit.
using MailKit;
using MailKit.Security;

namespace Aspose.Email.Clients.Imap
{
    public class ImapClient
    {
        readonly MailKit.Net.Imap.ImapClient client = new MailKit.Net.Imap.ImapClient();

        /// <summary>
        /// Connects and logs in at once: TLS from the start on port 993, otherwise STARTTLS where
        /// the server offers it. A refused login throws the server's answer.
        /// </summary>
        public ImapClient(string host, int port, string username, string password)
        {
            client.Timeout = 60000;
            client.Connect(host, port, port == 993 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
            client.Authenticate(username, password);
        }

        public bool ExistFolder(string folderName)
        {
            try
            {
                client.GetFolder(folderName);
                return true;
            }
            catch (FolderNotFoundException)
            {
                return false;
            }
        }

        /// <summary>Creates the folder, and each missing folder above it ("Root/Sub/Leaf").</summary>
        public void CreateFolder(string folderName)
        {
            IMailFolder parent = client.GetFolder(client.PersonalNamespaces[0]);
            foreach (var name in folderName.Split(parent.DirectorySeparator))
            {
                string path = parent.FullName == "" ? name : parent.FullName + parent.DirectorySeparator + name;
                parent = ExistFolder(path) ? client.GetFolder(path) : parent.Create(name, true);
            }
        }

        public string AppendMessage(string folderName, MailMessage message)
        {
            return client.GetFolder(folderName).Append(message.Mime)?.ToString();
        }
    }
}
