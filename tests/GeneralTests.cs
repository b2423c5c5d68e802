/*
 * Tests of General's jobs that run without WPF: classifying paths, file work, the network-drive
 * check and the XML settings round trip.
 */
using System;
using System.IO;
using Sharp.TouchAndTray.General;
using Xunit;

public class GeneralTests : IDisposable
{
    private enum Mode { None, Jiggle }

    /// <summary>
    /// Each test instance gets its own uniquely named temp folder, so tests cannot see each other's
    /// files.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "GeneralTests_" + Guid.NewGuid().ToString("N"));

    public GeneralTests()
    {
        Directory.CreateDirectory(root);
    }

    public void Dispose()
    {
        // Cleanup uses FileUtility's own recursive delete, the same method
        // DeleteFolder_RemovesTree checks.
        FileUtility.deleteFolder(root);
    }

    /// <summary>
    /// Writes text to a path under root and returns the full path. Missing parent folders are
    /// created first, so nested paths such as "x/y/page.png" work.
    /// </summary>
    private string Write(string relativePath, string text = "x")
    {
        string path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Only the final extension counts, and its case is ignored. "Report.PDF" is a PDF, while
    /// "backup.pdf.bak" ends in ".bak" and gives None. Empty and null paths give None instead of
    /// throwing.
    /// </summary>
    [Theory]
    [InlineData("a/Report.PDF", FileUtility.DocumentType.PDF)]
    [InlineData("b.xlsx", FileUtility.DocumentType.MSOffice)]
    [InlineData("c.jpe", FileUtility.DocumentType.Image)]
    [InlineData("d.tiff", FileUtility.DocumentType.Tiff)]
    [InlineData("e.mp4", FileUtility.DocumentType.Movie)]
    [InlineData("f.url", FileUtility.DocumentType.WebShortCut)]
    [InlineData("g.memo", FileUtility.DocumentType.Memo)]
    [InlineData("h.note", FileUtility.DocumentType.Note)]
    [InlineData("backup.pdf.bak", FileUtility.DocumentType.None)]
    [InlineData("", FileUtility.DocumentType.None)]
    [InlineData(null, FileUtility.DocumentType.None)]
    public void GetDocumentType_ClassifiesByLastExtension(string path, FileUtility.DocumentType expected)
    {
        Assert.Equal(expected, FileUtility.GetDocumentType(path));
        // IsValidFileType must agree with GetDocumentType: it is true exactly when the type is not
        // None.
        Assert.Equal(expected != FileUtility.DocumentType.None, FileUtility.IsValidFileType(path));
    }

    [Fact]
    public void DeleteFiles_DeletesMatchesIncludingReadOnly()
    {
        Write("a.tmp");
        string readOnly = Write("b.tmp");
        // The read-only attribute makes sure DeleteFiles still removes a matching file that
        // carries it.
        File.SetAttributes(readOnly, FileAttributes.ReadOnly);
        Assert.True(FileUtility.IsReadOnly(readOnly));
        string kept = Write("c.txt");

        Assert.True(FileUtility.DeleteFiles(root, "*.tmp"));
        // Only c.txt, which does not match "*.tmp", is left in root.
        Assert.Equal(new[] { kept }, Directory.GetFiles(root));
        // A folder that does not exist gives false rather than an exception.
        Assert.False(FileUtility.DeleteFiles(Path.Combine(root, "missing"), "*.tmp"));
    }

    [Fact]
    public void CopyDirectory_CopiesTreeAndKeepsExistingFilesWithoutOverwrite()
    {
        Write("src/a.txt", "new");
        Write("src/sub/b.txt", "new");
        Write("dst/a.txt", "old");

        // With overwrite false, dst/a.txt keeps "old". sub/b.txt does not exist in dst, so it is
        // copied there along with its folder.
        FileUtility.CopyDirectory(Path.Combine(root, "src"), Path.Combine(root, "dst"), false);

        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "dst", "a.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "dst", "sub", "b.txt")));
    }

    [Fact]
    public void SearchFiles_FindsNestedMatchesAndGivesEmptyListForMissingFolder()
    {
        string nested = Write("x/y/page.png");
        Write("x/other.txt");

        // The search goes into subfolders, so page.png two levels down is found. With no pattern,
        // both files are counted.
        Assert.Equal(new[] { nested }, FileUtility.SearchFiles(root, "*.png"));
        Assert.Equal(2, FileUtility.SearchFiles(root).Count);
        Assert.Empty(FileUtility.SearchFiles(Path.Combine(root, "missing")));
    }

    [Fact]
    public void ExistFolder_CreatesMissingFolderOnlyWhenAsked()
    {
        string folder = Path.Combine(root, "new");
        // Passing false only tests whether the folder exists. The default argument creates the
        // folder and returns true. An empty path gives false.
        Assert.False(FileUtility.ExistFolder(folder, false));
        Assert.True(FileUtility.ExistFolder(folder));
        Assert.True(Directory.Exists(folder));
        Assert.False(FileUtility.ExistFolder(""));
    }

    [Fact]
    public void DeleteFolder_RemovesTree()
    {
        Write("t/u/v.txt");
        FileUtility.deleteFolder(Path.Combine(root, "t"));
        Assert.False(Directory.Exists(Path.Combine(root, "t")));
    }

    [Fact]
    public void GetUrl_GivesEmptyForMissingFile()
    {
        Assert.Equal("", FileUtility.GetUrl(null));
        Assert.Equal("", FileUtility.GetUrl(Path.Combine(root, "missing.url")));
    }

    /// <summary>
    /// A UNC path counts as a network drive. A relative path has no drive to resolve, so it gives
    /// UnKnown.
    /// </summary>
    [Theory]
    [InlineData(@"\\server\share\doc.pdf", FileUtility.DriveResult.IsNetwork)]
    [InlineData("relative", FileUtility.DriveResult.UnKnown)]
    public void NetworkDriveCheck_ClassifiesSharesAndUnresolvablePaths(string path, FileUtility.DriveResult expected)
    {
        Assert.Equal(expected, FileUtility.NetworkDriveCheck(path));
    }

    [Fact]
    public void XmlSettings_RoundTripWithDefaultsForMissingValues()
    {
        string path = Path.Combine(root, "settings.xml");
        // The name passed here becomes the root element. Load must be given the same name, or it
        // returns null, as the "Other" case shows.
        XMLSerializer serializer = new XMLSerializer("AnimationFrame");
        serializer.SetValue("Animationtype", Mode.Jiggle);
        // SetFeature returns a child group. Values set with it as the last argument are stored
        // under "Jiggle" instead of at the root.
        var feature = serializer.SetFeature("Jiggle");
        serializer.SetValue("JiggleWidth", 2.5, feature);
        serializer.SetValue("Clockwise", true, feature);
        serializer.Save(path);

        XMLDeSerializer reader = XMLDeSerializer.Load(path, "AnimationFrame");
        Assert.Equal(Mode.Jiggle, reader.GetEnumTypeValue("Animationtype", Mode.None));
        var read = reader.GetFeature("Jiggle");
        Assert.Equal(2.5, reader.GetDoubleValue("JiggleWidth", 0, read));
        Assert.True(reader.GetBoolValue("Clockwise", false, read));
        // JiggleHeight was never saved, so the default 7 comes back.
        Assert.Equal(7, reader.GetDoubleValue("JiggleHeight", 7, read));
        Assert.Null(reader.GetFeature("Floating"));
        Assert.Null(XMLDeSerializer.Load(path, "Other"));
        Assert.Null(XMLDeSerializer.Load(Path.Combine(root, "missing.xml"), "AnimationFrame"));
    }
}
