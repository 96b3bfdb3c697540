using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

public class CopyTests
{
    [Fact]
    public void CopyPutsTheTextAndMarkersOnTheClipboard()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        Helper run = Helper.Run(Encoding.UTF8.GetBytes("Grüße, 世界"),
            new Dictionary<string, string> { { "STUB_CLIPBOARD", folder } }, "copy");

        Assert.Equal(0, run.ExitCode);
        Assert.Equal("{\"ok\":true}", run.Json);
        Assert.Equal(Encoding.Unicode.GetBytes("Grüße, 世界\0"), File.ReadAllBytes(Path.Combine(folder, "13")));
        foreach (string marker in new[] { "ExcludeClipboardContentFromMonitorProcessing", "CanIncludeInClipboardHistory", "CanUploadToCloudClipboard" })
            Assert.Equal(new byte[4], File.ReadAllBytes(Path.Combine(folder, marker)));
    }

    [Fact]
    public void CopyFailsWhenTheClipboardCannotBeOpened()
    {
        string file = Path.GetTempFileName();
        Helper run = Helper.Run(Encoding.UTF8.GetBytes("hi"),
            new Dictionary<string, string> { { "STUB_CLIPBOARD", Path.Combine(file, "clipboard") } }, "copy");

        Assert.Equal(5, run.ExitCode);
        Assert.Equal("{\"ok\":false,\"code\":\"clipboard\"}", run.Json);
    }
}
