// Runs Debian's LibreOffice headless to convert files; the Word, UseOffice, PdfVision and
// PdfGenerator replacements hand their conversions on to it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Stubs
{
    static class LibreOffice
    {
        static readonly string program = new[] { "/usr/bin/soffice", "/usr/bin/libreoffice", "/usr/lib/libreoffice/program/soffice" }.FirstOrDefault(File.Exists);

        public static bool Installed => program != null;

        /// <summary>
        /// Writes source as target through the export filter, e.g. "pdf" or "doc:MS Word 97"; HTML
        /// is read as a Writer document. Paths may use "\" as MONO_IOMAP allows. Throws when
        /// LibreOffice writes nothing.
        /// </summary>
        public static void Convert(string source, string target, string filter)
        {
            source = Path.GetFullPath(source.Replace('\\', '/'));
            target = Path.GetFullPath(target.Replace('\\', '/'));
            string outDir = Path.Combine(Path.GetTempPath(), "telvaren-lo-" + Guid.NewGuid().ToString("N"));
            string profile = "file://" + Path.Combine(Path.GetTempPath(), "telvaren-lo-profile");
            string infilter = source.EndsWith(".html") || source.EndsWith(".htm") ? " \"--infilter=HTML (StarWriter)\"" : "";
            ProcessStartInfo start = new ProcessStartInfo(program, "--headless --norestore --nologo \"-env:UserInstallation=" + profile + "\"" + infilter + " --convert-to \"" + filter + "\" --outdir \"" + outDir + "\" \"" + source + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            try
            {
                using (Process process = Process.Start(start))
                {
                    process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    string written = Directory.Exists(outDir) ? Directory.GetFiles(outDir).FirstOrDefault() : null;
                    if (written == null)
                    {
                        throw new IOException("LibreOffice could not convert " + source + ": " + error);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(written, target, true);
                }
            }
            finally
            {
                if (Directory.Exists(outDir))
                {
                    Directory.Delete(outDir, true);
                }
            }
        }
    }
}
