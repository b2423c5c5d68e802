/*
 * Tests of TrayControls' jobs that run without WPF: the tray's open history written to its file
 * and read back, and the tray's texts in each language CultureResouorces switches between.
 * (Tray itself is a UserControl, so its IsOpened / Open / Close path can't run here.)
 */
using System;
using System.Globalization;
using System.IO;
using Sharp.TouchAndTray.TrayControls;
using Sharp.TouchAndTray.TrayControls.Properties;
using Xunit;

public class TrayControlsTests : IDisposable
{
    private readonly string path = Path.Combine(Path.GetTempPath(), "TrayControlsTests_" + Guid.NewGuid().ToString("N") + ".txt");

    public void Dispose()
    {
        File.Delete(path);
    }

    /// <summary>
    /// What a tray does on each open: a fresh history loaded from the file, one entry added, saved.
    /// </summary>
    private void Open(string filePath)
    {
        TrayHistory history = new TrayHistory();
        history.FilePath = filePath;
        history.Load();
        history.AddTrayHistory("Open");
        history.Save();
    }

    [Fact]
    public void TwoOpens_AreBothKeptInTheFile()
    {
        Open(path);
        Open(path);

        string[] lines = File.ReadAllLines(path);
        Assert.Equal(2, lines.Length);
        Assert.All(lines, line => Assert.EndsWith("\tOpen", line));
    }

    /// <summary>
    /// A tray saves its history on every open, whether or not a history file was set.
    /// </summary>
    [Fact]
    public void UnsetFile_DoesNotStopAnOpen()
    {
        Assert.Null(Record.Exception(() => Open(null)));
    }

    /// <summary>
    /// The Culture that CultureResouorces.ChangeCulture sets picks the Japanese resx or the en-US
    /// satellite; every drawer has its name (keyed by its class name, as its header binds it) in both.
    /// </summary>
    [Fact]
    public void DrawerNames_FollowTheCulture()
    {
        CultureInfo before = Resources.Culture;
        try
        {
            Resources.Culture = CultureResouorces.Cultures[0];
            Assert.Equal("レイアウト", Resources.LayoutDrawer);
            Resources.Culture = CultureResouorces.Cultures[1];
            Assert.Equal("Layouts", Resources.LayoutDrawer);
        }
        finally
        {
            Resources.Culture = before;
        }
        foreach (string name in new[] { nameof(LayoutDrawer), nameof(TemporaryDrawer), nameof(MonitoredDrawer), nameof(UsbDrawer) })
        {
            string japanese = Resources.ResourceManager.GetString(name, CultureResouorces.Cultures[0]);
            Assert.NotNull(japanese);
            Assert.NotEqual(japanese, Resources.ResourceManager.GetString(name, CultureResouorces.Cultures[1]));
        }
    }
}
