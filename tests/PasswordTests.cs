using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

public class PasswordTests
{
    static Helper Verify(string typed, string helloAvailability, string helloResult)
    {
        Dictionary<string, string> env = new Dictionary<string, string>
        {
            { "STUB_HELLO_AVAILABILITY", helloAvailability },
            { "STUB_HELLO_RESULT", helloResult },
            { "STUB_PASSWORD", "right one" }
        };
        return Helper.Run(Encoding.UTF8.GetBytes(typed), env, "verify", "0",
            Convert.ToBase64String(Encoding.UTF8.GetBytes("Öffne die Notizen")));
    }

    [Fact]
    public void WrongPasswordFails()
    {
        Helper run = Verify("wrong one\n", "1", "6");
        Assert.Equal(4, run.ExitCode);
        Assert.Equal("{\"ok\":false,\"code\":\"failed\"}", run.Json);
        Assert.Contains("Öffne die Notizen", run.Stderr);
        Assert.Contains("Account: " + Environment.UserName, run.Stderr);
    }

    [Fact]
    public void ClosedPromptIsCancelled()
    {
        Helper run = Verify(String.Empty, "1", "6");
        Assert.Equal(4, run.ExitCode);
        Assert.Equal("{\"ok\":false,\"code\":\"cancelled\"}", run.Json);
    }

    [Fact]
    public void HelloNotConfiguredFallsBackToThePassword()
    {
        Helper run = Verify("wrong one\n", "0", "2");
        Assert.Contains("[Windows Hello]", run.Stderr);
        Assert.Contains("Password:", run.Stderr);
        Assert.Equal("{\"ok\":false,\"code\":\"failed\"}", run.Json);
    }
}
