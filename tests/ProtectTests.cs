using System;
using Xunit;

public class ProtectTests
{
    static readonly byte[] Secret = { 0x52, 0x00, 0xC3, 0xBC, 0xE4, 0xB8, 0x96, 0xFF, 0x0A };

    [Fact]
    public void ProtectThenUnprotectGivesBackTheBytes()
    {
        Helper sealedRun = Helper.Run(Secret, null, "protect", "note-1");
        Assert.Equal(0, sealedRun.ExitCode);
        Assert.NotEqual(Secret, sealedRun.Stdout);

        Helper opened = Helper.Run(sealedRun.Stdout, null, "unprotect", "note-1");
        Assert.Equal(0, opened.ExitCode);
        Assert.Equal(Secret, opened.Stdout);
    }

    [Fact]
    public void UnprotectForAnotherNoteFails()
    {
        Helper sealedRun = Helper.Run(Secret, null, "protect", "note-1");
        Helper opened = Helper.Run(sealedRun.Stdout, null, "unprotect", "note-2");
        Assert.Equal(3, opened.ExitCode);
        Assert.Empty(opened.Stdout);
    }

    [Fact]
    public void UnknownCommandExits2()
    {
        Helper run = Helper.Run(new byte[0], null, "shred");
        Assert.Equal(2, run.ExitCode);
        Assert.Equal("{\"ok\":false,\"code\":\"bad_command\"}", run.Json);
    }
}
