// Replacement for Aspose.Email (a paid library that is not used here): the message members that
// Telvaren calls, handing on to MimeKit for reading and writing MIME and to MsgKit for .msg files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;

namespace Aspose.Email
{
    /// <summary>This replacement takes no licence; SetLicense changes nothing.</summary>
    public class License
    {
        /// <summary>
        /// This stub accepts any name and does nothing, unlike Aspose.Email, which loads and
        /// applies the named licence and throws when it cannot find it.
        /// </summary>
        public void SetLicense(string licenseName)
        {
        }
    }

    public class MailAddress
    {
        public MailAddress(string address, string displayName)
        {
            Address = address;
            DisplayName = displayName;
        }

        public string Address { get; }
        public string DisplayName { get; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(DisplayName) ? Address : "\"" + DisplayName + "\" <" + Address + ">";
        }
    }

    public class MailAddressCollection : List<MailAddress>
    {
        internal MailAddressCollection(InternetAddressList list)
        {
            AddRange(list.Mailboxes.Select(m => new MailAddress(m.Address, m.Name)));
        }

        public override string ToString()
        {
            return string.Join(", ", this.Select(m => m.ToString()));
        }
    }

    public class Attachment : IDisposable
    {
        readonly MimeEntity entity;

        internal Attachment(MimeEntity entity)
        {
            this.entity = entity;
        }

        public string Name
        {
            get
            {
                string name = entity is MimePart part ? part.FileName : entity.ContentDisposition?.FileName ?? entity.ContentType.Name;
                return string.IsNullOrEmpty(name) ? (entity is MessagePart ? "message.eml" : "attachment") : name;
            }
        }

        /// <summary>Writes the attachment's decoded content to path.</summary>
        public void Save(string path)
        {
            using (FileStream stream = File.Create(path))
            {
                if (entity is MessagePart message)
                {
                    message.Message.WriteTo(stream);
                }
                else
                {
                    ((MimePart)entity).Content.DecodeTo(stream);
                }
            }
        }

        public void Dispose()
        {
        }
    }

    public class AttachmentCollection : List<Attachment>
    {
    }

    /// <summary>The formats that MailMessage.Save writes.</summary>
    public class SaveOptions
    {
        internal enum Kind { Eml, Msg, Mhtml, Html }

        internal Kind kind;

        internal SaveOptions(Kind kind)
        {
            this.kind = kind;
        }

        public static SaveOptions DefaultEml => new SaveOptions(Kind.Eml);
        public static SaveOptions DefaultMsg => new SaveOptions(Kind.Msg);
        public static SaveOptions DefaultMhtml => new SaveOptions(Kind.Mhtml);
    }

    [Flags]
    public enum HtmlFormatOptions
    {
        None = 0,
        WriteHeader = 1,
        RenderCalendarEvent = 2,
    }

    public class HtmlSaveOptions : SaveOptions
    {
        public HtmlSaveOptions() : base(Kind.Html)
        {
        }

        public HtmlFormatOptions HtmlFormatOptions { get; set; }
    }

    public class MailMessage
    {
        internal readonly MimeMessage Mime;

        internal MailMessage(MimeMessage mime)
        {
            Mime = mime;
        }

        /// <summary>
        /// Reads an .eml file, or an .emlx file: a line with the message's byte count, that many
        /// bytes of message, then a plist.
        /// </summary>
        public static MailMessage Load(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            int lineEnd = Array.IndexOf(data, (byte)'\n');
            if (lineEnd > 0 && int.TryParse(Encoding.ASCII.GetString(data, 0, lineEnd).Trim(), out int length))
            {
                data = data.Skip(lineEnd + 1).Take(length).ToArray();
            }
            using (MemoryStream stream = new MemoryStream(data))
            {
                return new MailMessage(MimeMessage.Load(stream));
            }
        }

        /// <summary>The first sender, or null when the message has none.</summary>
        public MailAddress From
        {
            get
            {
                MailboxAddress from = Mime.From.Mailboxes.FirstOrDefault();
                return from == null ? null : new MailAddress(from.Address, from.Name);
            }
        }

        public MailAddressCollection To => new MailAddressCollection(Mime.To);
        public MailAddressCollection CC => new MailAddressCollection(Mime.Cc);
        public MailAddressCollection Bcc => new MailAddressCollection(Mime.Bcc);
        public string Subject => Mime.Subject ?? "";

        /// <summary>The Date header's own clock time, not turned into local time.</summary>
        public DateTime Date => Mime.Date.DateTime;

        public AttachmentCollection Attachments
        {
            get
            {
                AttachmentCollection attachments = new AttachmentCollection();
                attachments.AddRange(Mime.Attachments.Select(a => new Attachment(a)));
                return attachments;
            }
        }

        public void Save(string path, SaveOptions options)
        {
            switch (options.kind)
            {
                case SaveOptions.Kind.Eml:
                    Mime.WriteTo(path);
                    break;
                case SaveOptions.Kind.Msg:
                    using (MemoryStream eml = new MemoryStream())
                    using (FileStream msg = File.Create(path))
                    {
                        Mime.WriteTo(eml);
                        eml.Position = 0;
                        MsgKit.Converter.ConvertEmlToMsg(eml, msg);
                    }
                    break;
                case SaveOptions.Kind.Mhtml:
                    MimeMessage page = new MimeMessage();
                    page.From.AddRange(Mime.From);
                    page.To.AddRange(Mime.To);
                    page.Cc.AddRange(Mime.Cc);
                    page.Subject = Subject;
                    page.Date = Mime.Date;
                    MultipartRelated related = new MultipartRelated();
                    related.Add(new TextPart("html") { Text = ToHtml(HtmlFormatOptions.WriteHeader | HtmlFormatOptions.RenderCalendarEvent) });
                    foreach (MimePart resource in Mime.BodyParts.OfType<MimePart>().Where(p => !p.IsAttachment && p.ContentId != null))
                    {
                        related.Add(resource);
                    }
                    page.Body = related;
                    page.WriteTo(path);
                    break;
                default:
                    File.WriteAllText(path, ToHtml(((HtmlSaveOptions)options).HtmlFormatOptions), Encoding.UTF8);
                    break;
            }
        }

        /// <summary>
        /// The message as one HTML page: the header block (From, Sent, To, Cc, Subject), the body,
        /// and below it the event of a calendar part.
        /// </summary>
        internal string ToHtml(HtmlFormatOptions options)
        {
            StringBuilder html = new StringBuilder();
            html.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>").Append(WebUtility.HtmlEncode(Subject)).Append("</title></head><body>\n");
            if ((options & HtmlFormatOptions.WriteHeader) != 0)
            {
                html.Append("<table class=\"header\">\n");
                AppendRow(html, "From", Mime.From.ToString());
                AppendRow(html, "Sent", Mime.Headers.Contains(HeaderId.Date) ? Mime.Date.ToString("dddd, MMMM d, yyyy h:mm tt") : "");
                AppendRow(html, "To", Mime.To.ToString());
                if (Mime.Cc.Count > 0)
                {
                    AppendRow(html, "Cc", Mime.Cc.ToString());
                }
                AppendRow(html, "Subject", Subject);
                html.Append("</table>\n<hr>\n");
            }
            if (Mime.HtmlBody != null)
            {
                Match body = Regex.Match(Mime.HtmlBody, "<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                html.Append(body.Success ? body.Groups[1].Value : Mime.HtmlBody);
            }
            else
            {
                html.Append("<div>").Append(WebUtility.HtmlEncode(Mime.TextBody ?? "").Replace("\r\n", "\n").Replace("\n", "<br>\n")).Append("</div>");
            }
            html.Append('\n');
            TextPart calendar = Mime.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.ContentType.IsMimeType("text", "calendar"));
            if ((options & HtmlFormatOptions.RenderCalendarEvent) != 0 && calendar != null)
            {
                html.Append("<hr>\n<table class=\"event\">\n");
                // iCalendar folds long lines by starting the next one with a space or tab.
                string[] lines = Regex.Replace(calendar.Text, "\r?\n[ \t]", "").Split('\n');
                foreach (var line in lines.SkipWhile(l => !l.StartsWith("BEGIN:VEVENT")).TakeWhile(l => !l.StartsWith("END:VEVENT")))
                {
                    Match property = Regex.Match(line.TrimEnd('\r'), "^(SUMMARY|LOCATION|DTSTART|DTEND|ORGANIZER|DESCRIPTION)[^:]*:(.*)$");
                    if (property.Success)
                    {
                        AppendRow(html, property.Groups[1].Value, property.Groups[2].Value.Replace("\\n", "\n").Replace("\\,", ","));
                    }
                }
                html.Append("</table>\n");
            }
            html.Append("</body></html>\n");
            return html.ToString();
        }

        static void AppendRow(StringBuilder html, string name, string value)
        {
            html.Append("<tr><th align=\"left\">").Append(name).Append(":</th><td>").Append(WebUtility.HtmlEncode(value)).Append("</td></tr>\n");
        }
    }
}
