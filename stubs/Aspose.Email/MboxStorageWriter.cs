// Replacement for Aspose.Email's mbox writer (Aspose.Email.Storage.Mbox): writes mboxrd through
// MimeKit.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;

namespace Aspose.Email.Storage.Mbox
{
    public abstract class MboxStorageWriter : IDisposable
    {
        protected readonly Stream stream;
        readonly bool leaveOpen;

        protected MboxStorageWriter(Stream stream, bool leaveOpen)
        {
            this.stream = stream;
            this.leaveOpen = leaveOpen;
        }

        public abstract void WriteMessage(MailMessage message);

        public void Dispose()
        {
            stream.Flush();
            if (!leaveOpen)
            {
                stream.Dispose();
            }
        }
    }

    public class MboxrdStorageWriter : MboxStorageWriter
    {
        public MboxrdStorageWriter(Stream stream, bool leaveOpen) : base(stream, leaveOpen)
        {
        }

        /// <summary>
        /// Writes at the stream's position a "From " line, the message with every line that starts
        /// with ">*From " quoted by one more ">", and a blank line.
        /// </summary>
        public override void WriteMessage(MailMessage message)
        {
            MemoryStream mime = new MemoryStream();
            message.Mime.WriteTo(new FormatOptions { NewLineFormat = NewLineFormat.Unix }, mime);
            // Latin-1 maps each byte to one char and back, so 8-bit content is kept as it was.
            Encoding bytes = Encoding.GetEncoding("ISO-8859-1");
            string text = Regex.Replace(bytes.GetString(mime.ToArray()), "^(>*From )", ">$1", RegexOptions.Multiline);
            if (!text.EndsWith("\n"))
            {
                text += "\n";
            }
            DateTime date = message.Mime.Headers.Contains(HeaderId.Date) ? message.Mime.Date.UtcDateTime : DateTime.UtcNow;
            string sender = message.Mime.From.Mailboxes.Select(m => m.Address).FirstOrDefault() ?? "MAILER-DAEMON";
            string fromLine = "From " + sender + " " + date.ToString("ddd MMM ", CultureInfo.InvariantCulture) + date.Day.ToString().PadLeft(2) + date.ToString(" HH:mm:ss yyyy", CultureInfo.InvariantCulture) + "\n";
            byte[] data = bytes.GetBytes(fromLine + text + "\n");
            stream.Write(data, 0, data.Length);
        }
    }
}
