using Xunit;

namespace ChromeWrapper.Tests;

public class ProgramTests
{
    const string GetVersion = "{\"getVersion\":true}";

    static string Applet(string url) => "{\"appletURL\":\"" + url + "\",\"command\":\"sign\"}";

    [Fact]
    public void GetVersion_RepliesVersion22()
    {
        using var host = new Host();
        var (length, json) = host.Run(GetVersion);
        Assert.Equal("{\"version\":\"22\"}", json);
        Assert.Equal(16, length);
    }

    [Fact]
    public void TraceLog_TracesEachStep_AndStartsAfreshAfterAWeek()
    {
        using var host = new Host();
        var log = host.PathOf("wrapper.log");
        host.Run(GetVersion);
        Assert.Contains("autoUpdate: ini", File.ReadAllText(log));
        Assert.Contains("Main: getVersion", File.ReadAllText(log));

        File.AppendAllText(log, "recent line\r\n");
        host.Run(GetVersion);
        Assert.Contains("recent line", File.ReadAllText(log));

        File.SetLastWriteTime(log, DateTime.Now.AddDays(-8));
        host.Run(GetVersion);
        Assert.DoesNotContain("recent line", File.ReadAllText(log));
        Assert.Contains("Main: getVersion", File.ReadAllText(log));
    }

    [Fact]
    public void AppletCommand_RepliesWithTheWrappersJson_AndLeavesTheApplet()
    {
        using var host = new Host();
        var (_, json) = host.Run(Applet(host.AppletUrl));
        Assert.Equal("{\"message\":\"ok\",\"input\":\"{appletURL:" + host.AppletUrl + ",command:sign}\"}", json);
        Assert.True(File.Exists(host.PathOf("rapplet.jnlp")));
        Assert.True(File.Exists(host.PathOf("rapplet.jar")));
        Assert.True(File.Exists(host.PathOf("lib/wrapper-lib.jar")));
    }

    [Fact]
    public void AppletJars_AreDownloadedAgainOnlyWhenTheJnlpChanges()
    {
        using var host = new Host();
        var libJar = host.PathOf("lib/wrapper-lib.jar");
        host.Run(Applet(host.AppletUrl));
        File.Delete(libJar);

        var (_, json) = host.Run(Applet(host.AppletUrl));
        Assert.StartsWith("{\"message\":\"ok\"", json);
        Assert.False(File.Exists(libJar));

        File.AppendAllText(Path.Combine(host.Www, "rapplet/rapplet.jnlp"), "<!-- changed -->\n");
        host.Run(Applet(host.AppletUrl));
        Assert.True(File.Exists(libJar));
    }

    [Fact]
    public void NoJava_RepliesJavaNotFound()
    {
        using var host = new Host();
        host.ProgramFiles = host.Www;
        var (_, json) = host.Run(Applet(host.AppletUrl));
        Assert.Equal("{\"error\":{\"error\":\"java_not_found\"}, \"message\":\"error\"}", json);
    }

    [Fact]
    public void NoJnlpServed_RepliesInvalidResponse()
    {
        using var host = new Host();
        var (_, json) = host.Run(Applet($"http://127.0.0.1:{host.Port}/missing/"));
        Assert.Equal("{\"error\":{\"error\":\"invalid_response\"}, \"message\":\"error\"}", json);
        Assert.False(File.Exists(host.PathOf("rapplet.jnlp")));
    }

    [Theory]
    [InlineData("23", true)]
    [InlineData("22", false)]
    public void AutoUpdate_InstallsOnlyANewerVersion(string served, bool installs)
    {
        using var host = new Host();
        File.WriteAllText(Path.Combine(host.Www, "instalador/HostVersion.txt"), served + "\r\n");
        var (_, json) = host.Run(GetVersion);
        Assert.Equal("{\"version\":\"22\"}", json);
        Assert.Equal(installs, File.Exists(host.PathOf("HostInstallerSilent.exe")));
        if (installs)
        {
            for (var waited = 0; !File.Exists(host.PathOf("installed.txt")) && waited < 300; waited++)
                Thread.Sleep(100);
            Assert.True(File.Exists(host.PathOf("installed.txt")), "the installer did not run");
        }
    }
}
