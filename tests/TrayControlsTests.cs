/*
 * Tests of TrayControls' job that runs without WPF: the tray's open history written to its file
 * and read back.
 */
using System;
using System.IO;
using Sharp.TouchAndTray.TrayControls;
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
}
