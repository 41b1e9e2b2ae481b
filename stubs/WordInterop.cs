// Stand-in for the Microsoft Word automation (Microsoft.Office.Interop.Word). Word is a host
// program that is not rebuilt: Documents.Open only remembers the file, and SaveAs has LibreOffice
// write it as a Word 97 .doc or an .rtf.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Word
{
    public enum WdSaveFormat
    {
        wdFormatDocument = 0,
        wdFormatRTF = 6,
    }

    public enum WdViewType
    {
        wdPrintView = 3,
    }

    public class Application
    {
        public Documents Documents { get; } = new Documents();
        public bool Visible { get; set; }

        public void Quit()
        {
        }
    }

    public class Documents
    {
        public Document Add()
        {
            return new Document();
        }

        public Document Open(string fileName)
        {
            return new Document { fileName = fileName };
        }
    }

    public class Document
    {
        internal string fileName;

        /// <summary>
        /// Always empty here, unlike Word, where it lists the document's inline pictures.
        /// </summary>
        public List<InlineShape> InlineShapes { get; } = new List<InlineShape>();
        public Window ActiveWindow { get; } = new Window();

        public void Activate()
        {
        }

        public void SaveAs(string fileName, WdSaveFormat fileFormat)
        {
            Stubs.LibreOffice.Convert(this.fileName, fileName, fileFormat == WdSaveFormat.wdFormatRTF ? "rtf:Rich Text Format" : "doc:MS Word 97");
        }

        /// <summary>
        /// Ignores saveChanges, unlike Word, which saves the document when it is true.
        /// </summary>
        public void Close(bool saveChanges)
        {
        }
    }

    public class InlineShape
    {
        public LinkFormat LinkFormat { get; set; }
    }

    public class LinkFormat
    {
        public bool SavePictureWithDocument { get; set; }

        public void BreakLink()
        {
        }
    }

    public class Window
    {
        public View View { get; } = new View();
    }

    public class View
    {
        public WdViewType Type { get; set; }
    }
}
