using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

public class HelloTests
{
    static Helper Verify(string availability, string result, params string[] args)
    {
        Dictionary<string, string> env = new Dictionary<string, string>
        {
            { "STUB_HELLO_AVAILABILITY", availability },
            { "STUB_HELLO_RESULT", result }
        };
        List<string> all = new List<string> { "verify" };
        all.AddRange(args);
        return Helper.Run(new byte[0], env, all.ToArray());
    }

    static string Base64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

    [Fact]
    public void AvailableNamesTheDeviceState()
    {
        Assert.Equal("{\"ok\":true,\"hello\":\"available\"}",
            Helper.Run(new byte[0], new Dictionary<string, string> { { "STUB_HELLO_AVAILABILITY", "0" } }, "available").Json);
        Assert.Equal("{\"ok\":true,\"hello\":\"disabled_by_policy\"}",
            Helper.Run(new byte[0], new Dictionary<string, string> { { "STUB_HELLO_AVAILABILITY", "3" } }, "available").Json);
    }

    [Fact]
    public void VerifiedByHelloWithTheMessageShown()
    {
        Helper run = Verify("0", "0", "0", Base64("Öffne die Notizen"));
        Assert.Equal(0, run.ExitCode);
        Assert.Equal("{\"ok\":true,\"method\":\"hello\"}", run.Json);
        Assert.Contains("Öffne die Notizen", run.Stderr);
    }

    [Fact]
    public void OwnerWindowGoesThroughTheInteropFactory()
    {
        Helper run = Verify("0", "0", "4242", Base64("Unlock"));
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("owner window 4242", run.Stderr);
    }

    [Fact]
    public void CancelledAtHelloExits4()
    {
        Helper run = Verify("0", "6", "0", Base64("Unlock"));
        Assert.Equal(4, run.ExitCode);
        Assert.Equal("{\"ok\":false,\"code\":\"cancelled\"}", run.Json);
    }

    [Fact]
    public void MessageThatIsNotBase64ShowsTheDefault()
    {
        Helper run = Verify("0", "0", "0", "not base64!");
        Assert.Contains("Unlock your encrypted notes", run.Stderr);
    }
}
