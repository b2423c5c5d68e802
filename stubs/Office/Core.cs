// Stand-in for Microsoft Office's shared interop types (Microsoft.Office.Core) and the plain
// helpers the Word, Excel and PowerPoint stand-ins share: reading an Office Open XML package and
// writing a minimal PDF of blank pages. Only what LorvoLor's converters use is here.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0,
        msoTriStateMixed = -2,
    }

    public enum MsoEditingType
    {
        msoEditingAuto = 0,
    }

    public enum MsoSegmentType
    {
        msoSegmentCurve = 1,
    }

    /// <summary>
    /// An opened Office Open XML document (.docx/.xlsx/.pptx, a zip package). Opening fails as in
    /// Office for a missing file, and for a file that is not a package, which is also how a
    /// password-encrypted document looks (the stand-in opens no protected documents). Pictures
    /// added are stored in the package, and Save writes the package out.
    /// </summary>
    internal class OfficePackage
    {
        private readonly MemoryStream data = new MemoryStream();

        public OfficePackage(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The document is not found.", path);
            }
            byte[] bytes = File.ReadAllBytes(path);
            data.Write(bytes, 0, bytes.Length);
            using (new ZipArchive(data, ZipArchiveMode.Read, true))
            {
            }
        }

        /// <summary>Text of a part, or "" when the package has no such part.</summary>
        public string Part(string name)
        {
            data.Position = 0;
            using (ZipArchive zip = new ZipArchive(data, ZipArchiveMode.Read, true))
            {
                ZipArchiveEntry entry = zip.GetEntry(name);
                if (entry == null)
                {
                    return "";
                }
                using (StreamReader reader = new StreamReader(entry.Open()))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>The number attribute attr of the first element tag in a part, or def.</summary>
        public double Number(string part, string tag, string attr, double def)
        {
            Match m = Regex.Match(Part(part), "<" + tag + "\\b[^>]*\\b" + attr + "=\"(-?[0-9.]+)\"");
            return m.Success ? double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : def;
        }

        public int Count(string part, string pattern)
        {
            return Regex.Matches(Part(part), pattern).Count;
        }

        public void AddFile(string folder, string file)
        {
            data.Position = 0;
            using (ZipArchive zip = new ZipArchive(data, ZipArchiveMode.Update, true))
            {
                zip.CreateEntryFromFile(file, folder + "/" + zip.Entries.Count + Path.GetExtension(file));
            }
        }

        public void Save(string path)
        {
            File.WriteAllBytes(path, data.ToArray());
        }
    }

    /// <summary>Writes a PDF of blank pages, all of one size in points.</summary>
    internal static class FixedFormat
    {
        public static void WritePdf(string path, int pageCount, double width, double height)
        {
            StringBuilder kids = new StringBuilder();
            for (int i = 0; i < pageCount; i++)
            {
                kids.Append(i + 3).Append(" 0 R ");
            }
            string[] objects = new string[pageCount + 2];
            objects[0] = "<< /Type /Catalog /Pages 2 0 R >>";
            objects[1] = string.Format(System.Globalization.CultureInfo.InvariantCulture, "<< /Type /Pages /Kids [{0}] /Count {1} /MediaBox [0 0 {2} {3}] >>", kids, pageCount, width, height);
            for (int i = 0; i < pageCount; i++)
            {
                objects[i + 2] = "<< /Type /Page /Parent 2 0 R >>";
            }
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            StringBuilder xref = new StringBuilder();
            for (int i = 0; i < objects.Length; i++)
            {
                xref.AppendFormat("{0:D10} 00000 n \n", pdf.Length);
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
            }
            int start = pdf.Length;
            pdf.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n{1}", objects.Length + 1, xref);
            pdf.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Length + 1, start);
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        }
    }
}
