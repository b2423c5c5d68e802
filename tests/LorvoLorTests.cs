// Tests of LorvoLor's jobs through ImageConvert, with the PDF and Office stand-ins in stubs/. The
// PDFs, images and Office packages are made here. Page rendering needs WPF and is not run.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LorvoLor;
using Xunit;
using Size = System.Drawing.Size;

/// <summary>
/// Each test gets a new temp subfolder and a fresh ImageConvert. Dispose deletes the folder along
/// with everything the helpers wrote.
/// </summary>
public class LorvoLorTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("lorvolor").FullName;
    private readonly ImageConvert convert = new ImageConvert();

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Pixel size is points × dpi / 72, truncated. So 612 × 200 / 72 = 1700 and 792 gives 2200.
    /// A4's 595 gives 1652.8, truncated to 1652, and 842 gives 2338.9, truncated to 2338.
    /// </summary>
    [Theory]
    [InlineData(1, 612, 792, 1700, 2200)]
    [InlineData(3, 595, 842, 1652, 2338)]
    public void PdfDocumentInfo_GivesPageCountAndFirstPageSize(int pages, double w, double h, int px, int py)
    {
        string pdf = Pdf("a.pdf", null, Enumerable.Repeat((w, h), pages).ToArray());
        DocumentInfo info = new DocumentInfo();

        Assert.Equal(Result.Success, convert.GetDocumentInfo(pdf, info, 200));
        Assert.Equal(pages, info.PageCount);
        Assert.Equal(new Size(px, py), info.TopPageSize);
        Assert.False(info.IsReferenceProtected);
        Assert.True(info.PdfSecurity.IsPermittedModifyDocument);
    }

    [Fact]
    public void GetPageSize_GivesEachAskedPageAtDpi()
    {
        string pdf = Pdf("a.pdf", null, (612, 792), (300, 200), (842, 595));
        List<Size> sizes = new List<Size>();

        Assert.Equal(Result.Success, convert.GetPageSize(pdf, new List<int> { 3, 2 }, ref sizes, 144));
        // Pages 3 and 2 are asked for in that order. Yet page 2's 300 × 200 (600 × 400 at 144 dpi)
        // comes first and page 3's 842 × 595 (1684 × 1190) second, so sizes are expected in page
        // order, not list order.
        Assert.Equal(new[] { new Size(600, 400), new Size(1684, 1190) }, sizes);
    }

    [Fact]
    public void OpenByHandle_ReadsTheDocumentUntilClosed()
    {
        string pdf = Pdf("a.pdf", null, (612, 792), (300, 200));
        DocumentInfo info = new DocumentInfo();
        int width = 0, height = 0;

        // The handle serves later calls until Close. At 72 dpi pixels equal points, so page 2
        // reads 300 × 200.
        int handle = convert.Open(pdf, null, null, false);
        convert.GetSinglePageSize(handle, 2, ref width, ref height);
        Assert.Equal(Result.Success, convert.GetDocumentInfo(handle, info, 72));
        convert.Close(handle);

        Assert.Equal((2, 300, 200), (info.PageCount, width, height));
        // After Close the same handle gives Error rather than an exception.
        Assert.Equal(Result.Error, convert.GetDocumentInfo(handle, new DocumentInfo()));
    }

    [Fact]
    public void EncryptedPdf_OpensOnlyWithItsPasswords()
    {
        string pdf = Pdf("e.pdf", "secret", (612, 792));
        DocumentInfo info = new DocumentInfo();

        // A missing or wrong user password gives 100601. The right user password with a wrong
        // owner password gives 100602.
        Assert.Equal(100601, Assert.Throws<ShUnauthorizedAccessException>(() => convert.Open(pdf, null, null, false)).HResult);
        Assert.Equal(100601, Assert.Throws<ShUnauthorizedAccessException>(() => convert.Open(pdf, "wrong", null, false)).HResult);
        Assert.Equal(100602, Assert.Throws<ShUnauthorizedAccessException>(() => convert.Open(pdf, "secret", "wrong", false)).HResult);
        // Without a password GetDocumentInfo reports ReferenceProtected instead of throwing. With
        // the user password it succeeds but still flags the file as reference-protected.
        Assert.Equal(Result.ReferenceProtected, convert.GetDocumentInfo(pdf, info));
        Assert.Equal(Result.Success, convert.GetDocumentInfo(pdf, info, 72, new PasswordParam { ReferencePassword = "secret" }));
        Assert.True(info.IsReferenceProtected);
        convert.Close(convert.Open(pdf, "secret", "owner", false));
    }

    [Fact]
    public void ConvertPdf_MakesOnePagePerImageOfItsSize()
    {
        string pdf = Path.Combine(dir, "out.pdf");
        string[] images = { Bmp("a.bmp", 200, 100), Bmp("b.bmp", 40, 80) };
        List<Size> sizes = new List<Size>();

        convert.ConvertPdf(images, pdf);

        // At 96 dpi each page's pixel size equals its image's size: 200 × 100 and 40 × 80.
        Assert.Equal(Result.Success, convert.GetPageSize(pdf, new List<int> { 1, 2 }, ref sizes, 96));
        Assert.Equal(new[] { new Size(200, 100), new Size(40, 80) }, sizes);
        // Converting again onto the now existing output file throws with code 70602.
        Assert.Equal(70602, Assert.Throws<ShFileNotFoundException>(() => convert.ConvertPdf(images, pdf)).HResult);
    }

    [Fact]
    public void WordDocumentInfo_ComesFromTheDocument()
    {
        // Two page breaks make three pages. w:pgSz is in twentieths of a point, so 11906 / 20 =
        // 595.3 and 16838 / 20 = 841.9, which truncate to 595 × 841 at 72 dpi.
        string docx = Zip("a.docx", ("word/document.xml", "<w:document><w:p><w:br w:type=\"page\"/></w:p><w:p><w:br w:type=\"page\"/></w:p><w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/></w:sectPr></w:document>"));
        DocumentInfo info = new DocumentInfo();

        Assert.Equal(Result.Success, convert.GetDocumentInfo(docx, info, 72));
        Assert.Equal((3, new Size(595, 841)), (info.PageCount, info.TopPageSize));
    }

    [Fact]
    public void WordInkPicture_SizesTheNewPictureAndNotAnEarlierOne()
    {
        object path = Zip("a.docx", ("word/document.xml", "<w:document/>")), none = Type.Missing;
        var document = new Microsoft.Office.Interop.Word.Application().Documents.OpenNoRepairDialog(ref path,
            ref none, ref none, ref none, ref none, ref none, ref none, ref none, ref none, ref none, ref none, ref none, ref none, ref none, ref none);
        string png = Path.Combine(dir, "P00001.isf.png");
        File.WriteAllBytes(png, new byte[] { 0 });

        // InlineShapes is 1-based, so index 2 is the picture from the second call. That picture,
        // not the first, must get the 100 × 50 size.
        new ConvertWord().AddPicture(document, png);
        new ConvertWord().AddPicture(document, png);
        Assert.Equal((100f, 50f), (document.InlineShapes[2].Width, document.InlineShapes[2].Height));
    }

    [Fact]
    public void PowerPointDocumentInfo_ComesFromThePresentation()
    {
        // Two sldId entries make two pages. sldSz is in EMU, 914400 per inch, so 9144000 is 10 in
        // and 6858000 is 7.5 in. At 96 dpi that gives 960 × 720.
        string pptx = Zip("a.pptx", ("ppt/presentation.xml", "<p:presentation><p:sldIdLst><p:sldId id=\"256\"/><p:sldId id=\"257\"/></p:sldIdLst><p:sldSz cx=\"9144000\" cy=\"6858000\"/></p:presentation>"));
        DocumentInfo info = new DocumentInfo();

        Assert.Equal(Result.Success, convert.GetDocumentInfo(pptx, info, 96));
        Assert.Equal((2, new Size(960, 720), false), (info.PageCount, info.TopPageSize, info.IsProtected));
    }

    [Fact]
    public void OfficeDocument_ThatIsNoPackage_CountsAsProtected()
    {
        // Plain text where a zip package should be is reported as ReferenceProtected.
        File.WriteAllText(Path.Combine(dir, "a.docx"), "encrypted");

        Assert.Equal(Result.ReferenceProtected, convert.GetDocumentInfo(Path.Combine(dir, "a.docx"), new DocumentInfo()));
    }

    [Theory]
    [InlineData(null, 100101)]
    [InlineData("", 100201)]
    [InlineData(" ", 100202)]
    [InlineData("a.txt", 100203)]
    [InlineData("missing.pdf", 100401)]
    public void Open_RejectsBadPaths(string name, int code)
    {
        // Null and blank names reach Open unchanged, while other names become full paths under
        // dir. The codes are: null 100101, empty 100201, blank 100202, wrong extension 100203,
        // missing file 100401.
        string path = name == null || name.Trim().Length == 0 ? name : Path.Combine(dir, name);

        Assert.Equal(code, Assert.ThrowsAny<Exception>(() => convert.Open(path, null, null, false)).HResult);
    }

    [Fact]
    public void Open_RejectsAFileThatIsNoPdf()
    {
        File.WriteAllText(Path.Combine(dir, "a.pdf"), "no pdf");

        Assert.Equal(50303, Assert.Throws<ShArgumentOutOfRangeException>(() => convert.Open(Path.Combine(dir, "a.pdf"), null, null, false)).HResult);
    }

    [Theory]
    [InlineData(null, 70101)]
    [InlineData("a.gif", 70206)]
    [InlineData("missing.png", 70401)]
    public void ConvertPdf_RejectsBadImages(string name, int code)
    {
        string[] src = name == null ? null : new[] { Path.Combine(dir, name) };
        // a.gif exists in every case, so the GIF case reaches the image-type check (70206) rather
        // than the missing-file one (70401). A null array gives 70101.
        File.WriteAllText(Path.Combine(dir, "a.gif"), "GIF89a");

        Assert.Equal(code, Assert.ThrowsAny<Exception>(() => convert.ConvertPdf(src, Path.Combine(dir, "out.pdf"))).HResult);
    }

    [Fact]
    public void PageAndDpiChecks_Throw()
    {
        string pdf = Pdf("a.pdf", null, (612, 792));
        List<Size> sizes = new List<Size>();

        // Asking for page 2 of a one-page PDF and passing an empty page list both count as out of
        // range.
        Assert.Throws<ShPageNumberOutOfRangeException>(() => convert.GetPageSize(pdf, new List<int> { 2 }, ref sizes));
        Assert.Throws<ShPageNumberOutOfRangeException>(() => convert.GetPageSize(pdf, new List<int>(), ref sizes));
        Assert.Throws<ShDPIOutOfRangeException>(() => convert.GetDocumentInfo(pdf, new DocumentInfo(), 0));
        // Here a missing file raises a plain FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => convert.GetDocumentInfo(Path.Combine(dir, "missing.pdf"), new DocumentInfo()));
    }

    [Fact]
    public void ConvertWithoutParam_ReportsErrorThroughTheCompletionEvent()
    {
        string pdf = Pdf("a.pdf", null, (612, 792));
        int completed = 0;
        convert.CreatePageFilesCompleted += (sender, e) => completed++;
        convert.CreatePageBitmapsCompleted += (sender, e) => completed++;

        // With no parameter object both conversions return Error. Each still raises its completion
        // event once, so completed reaches 2.
        Assert.Equal(Result.Error, convert.CreatePageFiles(pdf, new List<int> { 1 }, dir, "P", null));
        Assert.Equal(Result.Error, convert.CreatePageBitmaps(pdf, new List<int> { 1 }, null));
        Assert.Equal(2, completed);
    }

    /// <summary>A PDF of blank pages; page 1's MediaBox is inherited from the page tree. With a
    /// user password it is encrypted by the Standard security handler, revision 2 (owner "owner").</summary>
    private string Pdf(string name, string userPassword, params (double W, double H)[] pages)
    {
        List<string> objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>" };
        string kids = string.Join(" ", pages.Select((p, i) => (i + 3) + " 0 R"));
        // Only the page tree carries the first page's MediaBox. Page 1 inherits it, and later
        // pages set their own.
        objects.Add($"<< /Type /Pages /Kids [{kids}] /Count {pages.Length} /MediaBox [0 0 {pages[0].W} {pages[0].H}] >>");
        objects.AddRange(pages.Select((p, i) => "<< /Type /Page /Parent 2 0 R" + (i == 0 ? "" : $" /MediaBox [0 0 {p.W} {p.H}]") + " >>"));
        string trailer = "";
        if (userPassword != null)
        {
            // P is -4 as four little-endian bytes. The random 16-byte ID goes into the U key and
            // is written twice in the trailer.
            byte[] id = RandomNumberGenerator.GetBytes(16), p = BitConverter.GetBytes(-4);
            // Revision 2 uses a 5-byte key. O is the padded user password, RC4-encrypted with the
            // first 5 MD5 bytes of the padded owner password.
            byte[] o = Rc4(MD5.HashData(Padded("owner"))[..5], Padded(userPassword));
            // U's key hashes the padded user password, O, P and the ID. U is the bare padding
            // encrypted with that key, which a reader compares against to accept the user
            // password.
            byte[] u = Rc4(MD5.HashData(Padded(userPassword).Concat(o).Concat(p).Concat(id).ToArray())[..5], Padded(""));
            objects.Add($"<< /Filter /Standard /V 1 /R 2 /O <{Convert.ToHexString(o)}> /U <{Convert.ToHexString(u)}> /P -4 >>");
            // objects.Count is now the 1-based object number of the encryption dictionary just
            // added.
            trailer = $" /Encrypt {objects.Count} 0 R /ID [<{Convert.ToHexString(id)}> <{Convert.ToHexString(id)}>]";
        }
        StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
        StringBuilder xref = new StringBuilder();
        for (int i = 0; i < objects.Count; i++)
        {
            // Each xref entry is exactly 20 bytes, starting with its object's byte offset as 10
            // digits. pdf.Length equals that offset because all text is ASCII and is saved as
            // Latin1, one byte per char.
            xref.Append($"{pdf.Length:D10} 00000 n \n");
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        // The xref holds objects.Count + 1 entries, counting the free entry for object 0.
        // startxref takes pdf.Length before this Append runs, which is where "xref" starts.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n{xref}trailer\n<< /Size {objects.Count + 1} /Root 1 0 R{trailer} >>\nstartxref\n{pdf.Length}\n%%EOF\n");
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, pdf.ToString(), Encoding.Latin1);
        return path;
    }

    private static byte[] Padded(string password)
    {
        byte[] pad = Convert.FromHexString("28BF4E5E4E758A4164004E56FFFA01082E2E00B6D0683E802F0CA9FE6453697A");
        // The password bytes are followed by the fixed pad and cut to 32 bytes, so a longer
        // password is truncated.
        return Encoding.Latin1.GetBytes(password).Concat(pad).Take(32).ToArray();
    }

    private static byte[] Rc4(byte[] key, byte[] data)
    {
        // s starts as the identity permutation. The first loop mixes it with the key, and the
        // second XORs one keystream byte into each data byte, so the same call also decrypts.
        byte[] s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), output = new byte[data.Length];
        for (int i = 0, j = 0; i < 256; i++)
        {
            j = (j + s[i] + key[i % key.Length]) & 255;
            (s[i], s[j]) = (s[j], s[i]);
        }
        for (int k = 0, i = 0, j = 0; k < data.Length; k++)
        {
            i = (i + 1) & 255;
            j = (j + s[i]) & 255;
            (s[i], s[j]) = (s[j], s[i]);
            output[k] = (byte)(data[k] ^ s[(s[i] + s[j]) & 255]);
        }
        return output;
    }

    /// <summary>A white 24-bit BMP.</summary>
    private string Bmp(string name, int width, int height)
    {
        // A row takes 3 bytes per pixel, rounded up to a multiple of 4. Width 5 needs 15 bytes and
        // is stored as 16. Width 200 gives 600 and width 40 gives 120.
        int stride = (width * 3 + 3) & ~3;
        byte[] bmp = new byte[54 + stride * height];
        Encoding.ASCII.GetBytes("BM").CopyTo(bmp, 0);
        // Seven little-endian ints are written from offset 2: file size, reserved, pixel offset
        // 54, info header size 40, width, height, then planes 1 and 24 bits per pixel as two
        // 16-bit halves. The rest of the header stays zero.
        new[] { bmp.Length, 0, 54, 40, width, height, 1 | 24 << 16 }.SelectMany(BitConverter.GetBytes).ToArray().CopyTo(bmp, 2);
        Array.Fill(bmp, (byte)255, 54, bmp.Length - 54);
        string path = Path.Combine(dir, name);
        File.WriteAllBytes(path, bmp);
        return path;
    }

    private string Zip(string name, params (string Name, string Text)[] parts)
    {
        string path = Path.Combine(dir, name);
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach ((string partName, string text) in parts)
            {
                // Each entry's stream is disposed before the next CreateEntry. The archive is
                // completed when zip is disposed.
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry(partName).Open()))
                {
                    writer.Write(text);
                }
            }
        }
        return path;
    }
}
