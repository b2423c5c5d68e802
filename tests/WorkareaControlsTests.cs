/*
 * Tests of WorkareaControls' jobs that run without WPF: a layout's LayoutInfo list written and
 * read back, and the per-page status levels saved, loaded and read from a missing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Sharp.TouchAndTray.WorkareaControls;
using Sharp.TouchAndTray.WorkareaControls.Sheets;
using Xunit;

/// <summary>
/// Each test works in its own temp folder, which is deleted with its contents afterwards.
/// </summary>
public class WorkareaControlsTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "WorkareaControlsTests_" + Guid.NewGuid().ToString("N"));

    public WorkareaControlsTests()
    {
        Directory.CreateDirectory(root);
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Serializes items to layout.xml and lets edit rewrite the saved text to mimic another format.
    /// It then deserializes that file.
    /// </summary>
    private List<LayoutInfo> SaveAndLoad(List<LayoutInfo> items, Func<string, string> edit = null)
    {
        string path = Path.Combine(root, "layout.xml");
        using (FileStream stream = File.Create(path))
        {
            LayoutInfo.Serialize(stream, items);
        }
        if (edit != null)
        {
            File.WriteAllText(path, edit(File.ReadAllText(path)));
        }
        using (FileStream stream = File.OpenRead(path))
        {
            return LayoutInfo.Deserialize(stream);
        }
    }

    /// <summary>
    /// Fixed size, centre and orientation, with Type inside Xml, let each read-back value be
    /// checked against a known one.
    /// </summary>
    private static LayoutInfo Item(string type, int zindex, StackLayoutInfo stack = null)
    {
        return new LayoutInfo
        {
            Type = type,
            Status = new ItemStatus { CanMove = true, CurCanMove = false },
            ItemLayout = new ItemLayoutInfo { Size = new Size(800, 600), Center = new Point(400.5, 300), Orientation = 90 },
            StackLayout = stack,
            Xml = "<SaveInfo><Path>" + type + "</Path></SaveInfo>",
            Zindex = zindex,
        };
    }

    [Fact]
    public void Layout_SheetAndStackedItemReadBackAsSaved()
    {
        var stack = new StackLayoutInfo { Title = "b.png", Xml = "<b/>", Index = 1 };
        // Document has Zindex 2 and ImageFile has 1, yet they are expected back in list order, not
        // Zindex order.
        List<LayoutInfo> read = SaveAndLoad(new List<LayoutInfo> { Item("Document", 2), Item("ImageFile", 1, stack) });

        Assert.Equal(2, read.Count);
        Assert.Equal("Document", read[0].Type);
        Assert.Equal(2, read[0].Zindex);
        // An item saved without a StackLayout reads back with null.
        Assert.Null(read[0].StackLayout);
        Assert.Equal("<SaveInfo><Path>Document</Path></SaveInfo>", read[0].Xml);
        Assert.Equal(new Size(800, 600), read[0].ItemLayout.Size);
        Assert.Equal(new Point(400.5, 300), read[0].ItemLayout.Center);
        Assert.Equal(90, read[0].ItemLayout.Orientation);
        Assert.True(read[0].Status.CanMove);
        Assert.False(read[0].Status.CurCanMove);
        // Saving writes version "1.1" both on the item and, under the name Verion, on its layout.
        Assert.Equal("1.1", read[0].Version);
        Assert.Equal("1.1", read[0].ItemLayout.Verion);
        Assert.Equal("ImageFile", read[1].Type);
        Assert.Equal("b.png", read[1].StackLayout.Title);
        Assert.Equal("<b/>", read[1].StackLayout.Xml);
        Assert.Equal(1, read[1].StackLayout.Index);
    }

    [Fact]
    public void Layout_FileWithoutVersionIsReadAsTheOldFormat()
    {
        // With both version elements removed, reading gives "1.0".
        List<LayoutInfo> read = SaveAndLoad(new List<LayoutInfo> { Item("Document", 0) },
            text => text.Replace("<Version>1.1</Version>", "").Replace("<Verion>1.1</Verion>", ""));

        Assert.Equal("1.0", read[0].Version);
        Assert.Equal("1.0", read[0].ItemLayout.Verion);
    }

    [Fact]
    public void Status_LevelsSavedPerPageAreLoadedBack()
    {
        string path = Path.Combine(root, "status.xml");
        var writer = new Status { FilePath = path };
        writer.Save(1, 2);
        writer.Save(3, 1);
        // A second Status on the same file sets page 1 to 5 and keeps page 3, so Save must merge
        // into what is already saved.
        new Status { FilePath = path }.Save(1, 5);

        var reader = new Status { FilePath = path };
        reader.Load();
        Assert.Equal(5, reader.GetLevel(1));
        Assert.Equal(1, reader.GetLevel(3));
        // A page never saved and a negative page number both read as level 0.
        Assert.Equal(0, reader.GetLevel(2));
        Assert.Equal(0, reader.GetLevel(-1));
    }

    [Fact]
    public void Status_MissingFileReadsEveryPageAsLevelZero()
    {
        var status = new Status { FilePath = Path.Combine(root, "missing.xml") };
        status.Load();
        Assert.Equal(0, status.GetLevel(1));
        // Loading a missing file leaves every level at 0 and does not create the file.
        Assert.False(File.Exists(status.FilePath));
    }
}
