/*
 * Tests of ContentsControl's jobs that run without WPF: the cache record's life in the SQLite DB,
 * backup and restoration, the DB importer, layout restore, ink-file bookkeeping, multi-image
 * sheets, page numbers of cache files and the creators' priority queue. The DB connection is
 * static, so these tests share one class and run one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Sharp.TouchAndTray.ContentsControl;
using Xunit;

/// <summary>
/// Each test gets its own temp folder, with the cache root beneath it: the constructor opens
/// ContentsManager there, and Dispose closes it and deletes the whole folder.
/// </summary>
public class ContentsControlTests : IDisposable
{
    // The ink paths are built with '\', so off Windows they land as flat files beside the root.
    private readonly string work = Path.Combine(Path.GetTempPath(), "ContentsControlTests_" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The cache root, work\cache; documents, backup and layout folders are written beside it under
    /// work.
    /// </summary>
    private readonly string root;

    public ContentsControlTests()
    {
        root = Path.Combine(work, "cache");
        // Open must succeed, and it makes cache.db under root (the first test checks this), so
        // each test starts in a new folder with an open DB.
        Assert.True(ContentsManager.Open(root));
    }

    public void Dispose()
    {
        // Close comes before the folder is deleted; Close also writes a backup*.db into root,
        // which the delete then removes.
        ContentsManager.Close();
        Directory.Delete(work, true);
    }

    /// <summary>
    /// Creates any missing folders under work, writes the text and returns the full path.
    /// </summary>
    private string Write(string relativePath, string text = "x")
    {
        string path = Path.Combine(work, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Registers a record through the importer with a new GUID as folder name, an 800 x 600 page, 3
    /// pages and the Printable attribute; later tests read these values back.
    /// </summary>
    private ContentsManager.CacheInfo Regist(string doc, bool createdImage = true)
    {
        var info = new ContentsManager.CacheInfo
        {
            DocumentPath = doc, FolderName = Guid.NewGuid().ToString(), TimeStamp = DateTime.Now, CreatedImage = createdImage,
            PageSize = new Size(800, 600), PageCount = 3, Attribute = ContentsManager.DocAttribute.Printable, TitleColor = "",
        };
        new ContentsDbImporter(root).RegistDb(info);
        return info;
    }

    [Fact]
    public void CacheRecord_CreatedOnFirstInkPath_KeepsAttributes_IsDeleted()
    {
        Assert.True(File.Exists(Path.Combine(root, "cache.db")));
        string doc = Write("a.pdf");
        // Asking for the ink path of page 2 is what makes the record: GetCacheInfo below is not
        // null although nothing was registered. Page 2 gives the name P00002.isf.
        Assert.EndsWith("P00002.isf", IsfContentsHelper.GetSaveIsfFilepath(doc, 2));

        Assert.NotNull(ContentsManager.GetCacheInfo(doc));
        // A record made this way has no thumbnail, a page count of 0 and an empty list of pages
        // still to make.
        Assert.False(ContentsManager.IsCreated(doc, ContentsManager.ContentsType.Thumbnail));
        Assert.Equal(0, ContentsManager.GetAllPageCount(doc));
        Assert.Empty(ContentsManager.GetRestOfPages(doc));

        // Setting the same key twice keeps only the last value.
        ContentsManager.SetCustomAttribute(doc, "frame", "red");
        ContentsManager.SetCustomAttribute(doc, "frame", "blue");
        Assert.Equal("blue", ContentsManager.GetCustomAttributes(doc)["frame"]);

        // After DeleteContents with All, GetRestOfPages gives null rather than an empty list, and
        // the custom attributes go with the record.
        ContentsManager.DeleteContents(doc, ContentsManager.DeleteParam.All, false);
        Assert.Null(ContentsManager.GetCacheInfo(doc));
        Assert.Null(ContentsManager.GetRestOfPages(doc));
        Assert.Empty(ContentsManager.GetCustomAttributes(doc));
    }

    [Fact]
    public void Close_BacksUp_AndOpenRestoresADamagedDb()
    {
        string doc = Write("a.pdf");
        // Makes the record, so that the DB restored below has something to find.
        IsfContentsHelper.GetSaveIsfFilepath(doc, 1);
        ContentsManager.Close();
        Assert.Single(Directory.GetFiles(root, "backup*.db"));

        // Overwrites the DB with text, so Open must fall back to the backup written by Close; the
        // record made before Close is found again.
        File.WriteAllText(Path.Combine(root, "cache.db"), "not a database");
        Assert.True(ContentsManager.Open(root));
        Assert.NotNull(ContentsManager.GetCacheInfo(doc));
    }

    [Fact]
    public void Open_DamagedDbWithoutBackup_Fails_AndInkCallsAreRefused()
    {
        // Close comes first, so the backup it writes exists and can be deleted; once cache.db is
        // overwritten, neither copy is usable.
        ContentsManager.Close();
        File.Delete(Directory.GetFiles(root, "backup*.db")[0]);
        File.WriteAllText(Path.Combine(root, "cache.db"), "not a database");

        Assert.False(ContentsManager.Open(root));
        // With no open DB, asking for an ink path throws InvalidOperationException instead of
        // making a record.
        Assert.Throws<InvalidOperationException>(() => IsfContentsHelper.GetSaveIsfFilepath(Write("a.pdf"), 1));

        // A failed open leaves nothing behind, so the next open makes a new DB.
        Assert.False(new CacheDBAccess().Open(root));
        File.Delete(Path.Combine(root, "cache.db"));
        Assert.True(ContentsManager.Open(root));
    }

    [Fact]
    public void Importer_RegistersRestoresAndDeletes_AndPagesAreReadFromTheFolder()
    {
        string doc = Write("a.pdf");
        var info = Regist(doc);
        // Only page 2 has an image and a thumbnail, in the image and thumb subfolders, named with
        // the P and T prefixes.
        Write("backup/image/P00002.png");
        Write("backup/thumb/T00002.png");
        var importer = new ContentsDbImporter(root);
        // Puts the backup's files under the record whose folder is that GUID, so page 2's image
        // counts as made.
        importer.RestoreFiles(Path.Combine(work, "backup"), null, Guid.Parse(info.FolderName));

        var read = ContentsManager.GetCacheInfo(doc);
        // The record read back keeps the folder name, CreatedImage and page count given to Regist.
        Assert.Equal((info.FolderName, true, 3), (read.FolderName, read.CreatedImage, read.PageCount));
        Assert.Equal(new Size(800, 600), ContentsManager.GetPageSize(doc));
        Assert.True(ContentsManager.GetAttribute(doc, ContentsManager.DocAttribute.Printable));
        Assert.False(ContentsManager.GetAttribute(doc, ContentsManager.DocAttribute.EditProtected));
        Assert.True(ContentsManager.IsCreated(doc, ContentsManager.ContentsType.PageImage));
        Assert.Equal(new[] { "P00002.png" }, ContentsManager.GetImageFileList(doc, true).ConvertAll(Path.GetFileName));
        // Pages 1 and 3 have no image file, so they are the ones still to make; the list comes
        // from the files in the folder.
        Assert.Equal(new List<int> { 1, 3 }, ContentsManager.GetRestOfPages(doc));
        // The thumbnail list can be filtered by page: page 2 has the one thumbnail, page 1 has
        // none.
        Assert.Single(ContentsManager.GetThumnailList(doc));
        Assert.Single(ContentsManager.GetThumnailList(doc, 2));
        Assert.Empty(ContentsManager.GetThumnailList(doc, 1));

        // Delete removes both the record and its folder under root.
        importer.Delete(doc);
        Assert.Null(ContentsManager.GetCacheInfo(doc));
        Assert.False(Directory.Exists(Path.Combine(root, info.FolderName)));
    }

    [Fact]
    public void LayoutRestore_CopiesTree_DeletesOnlyInk_FindsRecordByGuid_AndAccessorSavesInkFlat()
    {
        string doc = Write("a.pdf");
        string guid = Regist(doc).FolderName;
        Write("layout/" + guid + "/isf/P00001.isf");
        Write("layout/" + guid + "/isf/hwcanvas.xml");
        var restore = new LayoutContentsRestore(root, "isf");

        // Copies the layout tree into root; DeleteRestoreTargetIsf then removes only the .isf
        // files of the listed GUID folders and leaves hwcanvas.xml.
        restore.RestoreFiles(Path.Combine(work, "layout"));
        restore.DeleteRestoreTargetIsf(new List<string> { guid });
        Assert.Equal(new[] { "hwcanvas.xml" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(root, guid, "isf")), Path.GetFileName));
        // The restore finds the record by its folder GUID.
        Assert.Equal(doc, restore.getCacheInfo(Guid.Parse(guid)).DocumentPath);

        var accessor = new LayoutContensAccessor();
        // Copies the .isf files out of the layout tree into saved with no subfolders, and leaves
        // hwcanvas.xml out; a null info is accepted here.
        accessor.SaveHandWriteData(Path.Combine(work, "layout"), Path.Combine(work, "saved"), null);
        Assert.Equal(new[] { "P00001.isf" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(work, "saved")), Path.GetFileName));
        // The accessor finds the same record by document path.
        Assert.Equal(guid, accessor.getCacheInfo(doc).FolderName);
    }

    [Fact]
    public void LayoutInk_SavedBesideTheLayout_ReplacesTheCachedInkOfItsRecord()
    {
        // As MainWindow saves a layout's ink (SaveInk) and brings it back before loading it (RestoreInk).
        string doc = Write("a.pdf");
        string guid = Regist(doc).FolderName;
        string layout = Path.Combine(work, "layout");
        Write("cache/" + guid + "/isf/P00001.isf", "saved");
        var accessor = new LayoutContensAccessor();
        ContentsManager.CacheInfo info = accessor.getCacheInfo(doc);
        // Saves the record's current ink, page 1 with the text saved, into layout/<guid>/isf.
        accessor.SaveHandWriteData(Path.Combine(root, info.FolderName, "isf"), Path.Combine(layout, info.FolderName, "isf"), info);

        // Ink drawn after the save: page 1 changed and a new page 2.
        Write("cache/" + guid + "/isf/P00001.isf", "drawn later");
        Write("cache/" + guid + "/isf/P00002.isf", "drawn later");
        var restore = new LayoutContentsRestore(root, "isf");
        // The order matters: the delete clears every .isf of the layout's records, so page 2 drawn
        // later is gone, and the restore after it copies back only the saved page 1.
        restore.DeleteRestoreTargetIsf(new List<string>(Array.ConvertAll(Directory.GetDirectories(layout), Path.GetFileName)));
        restore.RestoreFiles(layout);

        string isf = Path.Combine(root, ContentsManager.GetCacheInfo(doc).FolderName, "isf");
        Assert.Equal(new[] { "P00001.isf" }, Array.ConvertAll(Directory.GetFiles(isf, "*.isf"), Path.GetFileName));
        // The restored page 1 holds the text saved before, not the later one.
        Assert.Equal("saved", File.ReadAllText(Path.Combine(isf, "P00001.isf")));
    }

    [Fact]
    public void InkFiles_CanvasSizeKeptOnce_CopyPageCarriesPageInkAndFlags()
    {
        string src = Write("src.pdf");
        string dst = Write("dst.pdf");
        Regist(src);
        File.WriteAllText(IsfContentsHelper.GetSaveIsfFilepath(src, 3), "ink");
        IsfContentsHelper.SaveIsfCanvasSize(src, new Size(800, 600));
        // A second canvas size is ignored: the first one saved stays.
        IsfContentsHelper.SaveIsfCanvasSize(src, new Size(1, 1));
        Assert.Equal(new Size(800, 600), IsfContentsHelper.GetIsfCanvasSize(src));

        // CopyPage copies page 3 of src to page 1 of dst, together with the canvas size, and marks
        // dst's record as having images.
        Assert.True(IsfContentsHelper.CopyPage(src, dst, 3));
        Assert.Equal("ink", File.ReadAllText(IsfContentsHelper.GetSaveIsfFilepath(dst, 1)));
        Assert.Equal(new Size(800, 600), IsfContentsHelper.GetIsfCanvasSize(dst));
        Assert.True(ContentsManager.GetCacheInfo(dst).CreatedImage);
        // A relative document path throws ArgumentException.
        Assert.Throws<ArgumentException>(() => IsfContentsHelper.CopyPage("src.pdf", dst, 1));
    }

    [Fact]
    public void MultiImageSheet_WritesHeader_RefusesOtherExtensions()
    {
        string path = Path.Combine(work, "sheets.TIS");
        MultiImageSheetHelper.CreateTatImageSheetsFile(path);
        // The new .TIS file holds only the header text; a .txt name throws.
        Assert.Equal("Multi-image file", File.ReadAllText(path));
        Assert.Throws<ArgumentException>(() => MultiImageSheetHelper.CreateTatImageSheetsFile(Path.Combine(work, "sheets.txt")));
    }

    [Theory]
    [InlineData("P00012.isf", 12)]
    [InlineData("T00003.png", 3)]
    [InlineData("hwcanvas.xml", 0)]
    [InlineData("P.isf", 0)]
    public void GetPageNumFromFileName_ReadsTheNumberAfterThePrefix(string fileName, int expected)
    {
        // Reads the digits after the one-letter prefix, so P00012.isf gives 12; a name without
        // such digits, such as hwcanvas.xml or P.isf, gives 0.
        Assert.Equal(expected, ContentsManager.GetPageNumFromFileName(fileName));
    }

    [Fact]
    public void ErrorPaths_MalformedFolderName_MissingSourceFolders()
    {
        string doc = Write("a.pdf");
        var info = new ContentsManager.CacheInfo { DocumentPath = doc, FolderName = "not-a-guid" };
        // A folder name that is not a GUID makes RegistDb throw FormatException, and no record is
        // left for the document.
        Assert.Throws<FormatException>(() => new ContentsDbImporter(root).RegistDb(info));
        Assert.Null(ContentsManager.GetCacheInfo(doc));

        Guid guid = Guid.NewGuid();
        // Restoring from folders that do not exist throws nothing and makes no folder for the
        // GUID.
        new ContentsDbImporter(root).RestoreFiles(Path.Combine(work, "missing"), null, guid);
        new LayoutContentsRestore(root).RestoreFiles(Path.Combine(work, "missing"));
        Assert.False(Directory.Exists(Path.Combine(root, guid.ToString())));
        // Deleting the ink of a GUID whose folder does not exist does throw.
        Assert.ThrowsAny<Exception>(() => new LayoutContentsRestore(root).DeleteRestoreTargetIsf(new List<string> { guid.ToString() }));
    }

    [Fact]
    public void PriorityQueue_PollsInPriorityOrderAfterRemovals()
    {
        var queue = new PriorityQueue<int>();
        foreach (int item in new[] { 1, 5, 2, 6, 7, 3, 9, 4, 8 })
        {
            queue.Offer(item);
        }
        // Removing 1, the smallest, makes 2 the head.
        queue.Remove(1);
        Assert.Equal(2, queue.Poll());
        // With true, Find and FindAll take the match out of the queue: 6 and 9 are missing from
        // the final order, as is 7 after FindRemove.
        Assert.Equal(6, queue.Find(item => item == 6, true));
        Assert.Equal(new List<int> { 9 }, queue.FindAll(item => item == 9, true));
        queue.FindRemove(item => item == 7);

        var order = new List<int>();
        while (queue.Count > 0)
        {
            order.Add(queue.Poll());
            // The loop removes each polled item itself; the order still begins with 2, so the Poll
            // above left 2 in the queue.
            queue.Remove(order[order.Count - 1]);
        }
        Assert.Equal(new List<int> { 2, 3, 4, 5, 8 }, order);
    }
}
