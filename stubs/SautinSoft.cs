// Replacements for SautinSoft UseOffice and PdfVision and for NReco.PdfGenerator (not served
// here): Office, HTML and image files go to PDF through LibreOffice, PDFs merge through
// iTextSharp. Methods answer 0 on success, as the originals do; no serial is checked.
using System;
using System.IO;
using System.Text;

namespace SautinSoft
{
    public class UseOffice
    {
        public enum eDirection
        {
            DOC_to_PDF,
            DOCX_to_PDF,
            XLS_to_PDF,
            XLSX_to_PDF,
            PPT_to_PDF,
            PPTX_to_PDF,
            HTML_to_PDF,
        }

        public string Serial { get; set; }

        /// <summary>0 when LibreOffice is there to convert with, 1 when it is missing.</summary>
        public int InitWord()
        {
            return Stubs.LibreOffice.Installed ? 0 : 1;
        }

        public int ConvertFile(string inputFile, string outputFile, eDirection direction)
        {
            try
            {
                Stubs.LibreOffice.Convert(inputFile, outputFile, "pdf");
                return 0;
            }
            catch (Exception)
            {
                return 2;
            }
        }

        public void CloseWord()
        {
        }
    }

    public class PdfVision
    {
        public string Serial { get; set; }

        /// <summary>Writes the pages of the PDFs, in order, into one PDF.</summary>
        public int MergePDFFileArrayToPDFFile(string[] pdfFiles, string outputFile)
        {
            try
            {
                byte[] merged;
                using (MemoryStream output = new MemoryStream())
                {
                    iTextSharp.text.Document document = new iTextSharp.text.Document();
                    iTextSharp.text.pdf.PdfCopy copy = new iTextSharp.text.pdf.PdfCopy(document, output);
                    document.Open();
                    foreach (var file in pdfFiles)
                    {
                        iTextSharp.text.pdf.PdfReader reader = new iTextSharp.text.pdf.PdfReader(File.ReadAllBytes(file));
                        for (int page = 1; page <= reader.NumberOfPages; page++)
                        {
                            copy.AddPage(copy.GetImportedPage(reader, page));
                        }
                        copy.FreeReader(reader);
                        reader.Close();
                    }
                    document.Close();
                    merged = output.ToArray();
                }
                File.WriteAllBytes(outputFile, merged);
                return 0;
            }
            catch (Exception)
            {
                return 2;
            }
        }

        public int ConvertImageFileToPDFFile(string imageFile, string pdfFile)
        {
            try
            {
                Stubs.LibreOffice.Convert(imageFile, pdfFile, "pdf");
                return 0;
            }
            catch (Exception)
            {
                return 2;
            }
        }
    }
}

namespace NReco.PdfGenerator
{
    public class HtmlToPdfConverter
    {
        /// <summary>The HTML as PDF bytes, through LibreOffice.</summary>
        public byte[] GeneratePdf(string htmlContent)
        {
            string html = Path.Combine(Path.GetTempPath(), "telvaren-" + Guid.NewGuid().ToString("N") + ".html");
            string pdf = Path.ChangeExtension(html, ".pdf");
            try
            {
                File.WriteAllText(html, htmlContent, Encoding.UTF8);
                Stubs.LibreOffice.Convert(html, pdf, "pdf");
                return File.ReadAllBytes(pdf);
            }
            finally
            {
                File.Delete(html);
                File.Delete(pdf);
            }
        }
    }
}
