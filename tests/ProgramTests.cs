/*
 * Checks the wrapper end to end, one fresh Host per test. Each test sends getVersion or an applet
 * request, then checks the JSON reply, its length prefix and the files the wrapper leaves in its
 * folder. Between runs the tests change the served site, ProgramFiles or the log, to steer which
 * path the wrapper takes.
 */
using Xunit;

namespace ChromeWrapper.Tests;

public class ProgramTests
{
    const string GetVersion = "{\"getVersion\":true}";

    /// <summary>
    /// The URL is not escaped, so it must hold no quotes; the accented command makes the reply's
    /// UTF-8 byte count differ from its character count.
    /// </summary>
    static string Applet(string url) => "{\"appletURL\":\"" + url + "\", \"command\":\"firmá\"}";

    [Fact]
    public void GetVersion_RepliesVersion22()
    {
        using var host = new Host();
        var (length, json) = host.Run(GetVersion);
        Assert.Equal("{\"version\":\"22\"}", json);
        // 16 is the UTF-8 byte length of {"version":"22"}: 1 + 9 + 1 + 4 + 1.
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

        // A line added between runs must survive a run on a fresh log.
        File.AppendAllText(log, "recent line\r\n");
        host.Run(GetVersion);
        Assert.Contains("recent line", File.ReadAllText(log));

        // Dating the log 8 days back makes the next run start a new log without that line.
        File.SetLastWriteTime(log, DateTime.Now.AddDays(-8));
        host.Run(GetVersion);
        Assert.DoesNotContain("recent line", File.ReadAllText(log));
        Assert.Contains("Main: getVersion", File.ReadAllText(log));
    }

    [Fact]
    public void AppletCommand_RepliesWithTheWrappersJson_AndLeavesTheApplet()
    {
        using var host = new Host();
        var (length, json) = host.Run(Applet(host.AppletUrl));
        // The reply embeds the whole request, with each quote escaped.
        Assert.Equal("{\"message\":\"ok\",\"input\":\"" + Applet(host.AppletUrl).Replace("\"", "\\\"") + "\"}", json);
        // Bytes and not characters, since á takes two bytes in UTF-8.
        Assert.Equal(System.Text.Encoding.UTF8.GetByteCount(json), length);
        Assert.True(File.Exists(host.PathOf("rapplet.jnlp")));
        Assert.True(File.Exists(host.PathOf("rapplet.jar")));
        Assert.True(File.Exists(host.PathOf("lib/wrapper-lib.jar")));
    }

    [Fact]
    public void AppletJars_AreDownloadedAgainOnlyWhenTheJnlpChangesOrTheirDownloadFailed()
    {
        using var host = new Host();
        var libJar = host.PathOf("lib/wrapper-lib.jar");
        var jnlp = Path.Combine(host.Www, "rapplet/rapplet.jnlp");
        // the site's main jar has a name of its own, and isn't served at the first start
        File.WriteAllText(jnlp, File.ReadAllText(jnlp).Replace("\"rapplet.jar\"", "\"applet.jar\""));
        // The JNLP names applet.jar, which is not served yet, so this first run fails.
        Assert.Contains("invalid_response", host.Run(Applet(host.AppletUrl)).Json);
        File.Move(Path.Combine(host.Www, "rapplet/rapplet.jar"), Path.Combine(host.Www, "rapplet/applet.jar"));
        host.Run(Applet(host.AppletUrl));
        // With the JNLP unchanged, the next run must not fetch the deleted lib jar again and must
        // still reply ok.
        File.Delete(libJar);

        var (_, json) = host.Run(Applet(host.AppletUrl));
        Assert.StartsWith("{\"message\":\"ok\"", json);
        Assert.False(File.Exists(libJar));

        // Any change to the served JNLP makes the next run download the jars again.
        File.AppendAllText(jnlp, "<!-- changed -->\n");
        host.Run(Applet(host.AppletUrl));
        Assert.True(File.Exists(libJar));
    }

    [Fact]
    public void NoJava_RepliesJavaNotFound_AndAnEmptyJavaFolderLeadsOnToCorretto()
    {
        using var host = new Host();
        var java = Path.Combine(host.ProgramFiles, "Java/bin/java.exe");
        // ProgramFiles now points at the copied site, whose Java folder is empty.
        host.ProgramFiles = Directory.CreateDirectory(Path.Combine(host.Www, "Java")).Parent!.FullName;
        var (_, json) = host.Run(Applet(host.AppletUrl));
        Assert.Equal("{\"error\":{\"error\":\"java_not_found\"}, \"message\":\"error\"}", json);

        // Putting the stub java.exe under Amazon Corretto/bin is enough for the next run to
        // succeed.
        File.Copy(java, Path.Combine(Directory.CreateDirectory(Path.Combine(host.Www, "Amazon Corretto/bin")).FullName, "java.exe"));
        Assert.StartsWith("{\"message\":\"ok\"", host.Run(Applet(host.AppletUrl)).Json);
    }

    [Fact]
    public void NoJnlpServed_RepliesInvalidResponse()
    {
        using var host = new Host();
        // Nothing is served under /missing/, so no JNLP can be fetched.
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
        // The served version decides the case: 23 is newer than the host's 22, and 22 is not.
        File.WriteAllText(Path.Combine(host.Www, "instalador/HostVersion.txt"), served + "\r\n");
        var (_, json) = host.Run(GetVersion);
        Assert.Equal("{\"version\":\"22\"}", json);
        Assert.Equal(installs, File.Exists(host.PathOf("HostInstallerSilent.exe")));
        if (installs)
        {
            // The installer stub writes installed.txt in its own folder and may finish after the
            // reply, so this polls up to 300 times at 100 ms, about 30 s.
            for (var waited = 0; !File.Exists(host.PathOf("installed.txt")) && waited < 300; waited++)
                Thread.Sleep(100);
            Assert.True(File.Exists(host.PathOf("installed.txt")), "the installer did not run");
        }
    }
}
