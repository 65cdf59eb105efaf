/*
 * Gives each test its own copy of the wrapper and its site, then runs the wrapper the way Chrome
 * does. The constructor copies the exe and the www tree into a fresh temp folder, picks a port,
 * starts server.py on it and waits until it accepts connections. Run then starts mono with the
 * environment pointing at the stubs, that port and ProgramFiles, writes one length-prefixed
 * message and splits the reply into its length and JSON. Dispose stops the server and deletes the
 * whole temp folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ChromeWrapper.Tests;

/// <summary>
/// Runs the built ChromeWrapper.exe as Chrome does: a copy in a folder of its own, under mono,
/// one framed message on stdin and the framed reply read from stdout. stubs/server.py serves a
/// copy of stubs/www as the applet site and, through http_proxy, as the update site.
/// </summary>
sealed class Host : IDisposable
{
    /// <summary>
    /// Found once, by walking up from the test binaries to the first folder that holds stubs.
    /// </summary>
    static readonly string Repo = FindRepo();
    static readonly string Stubs = Path.Combine(Repo, "stubs");

    readonly string root = Directory.CreateTempSubdirectory("chromewrapper").FullName;
    readonly Process server;
    public readonly string Dir, Www, AppletUrl;
    public readonly int Port;
    public string ProgramFiles = Path.Combine(Stubs, "ProgramFiles");

    public Host()
    {
        Dir = Directory.CreateDirectory(Path.Combine(root, "host")).FullName;
        File.Copy(Path.Combine(Repo, "src/bin/Release/net48/ChromeWrapper.exe"), Path.Combine(Dir, "ChromeWrapper.exe"));
        Www = Path.Combine(root, "www");
        // Relative paths are kept, so tests can edit the served site without touching the
        // checked-in stubs.
        foreach (var file in Directory.GetFiles(Path.Combine(Stubs, "www"), "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(Www, Path.GetRelativePath(Path.Combine(Stubs, "www"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        // Port 0 lets the OS pick a free port, and the listener is stopped at once so server.py
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        AppletUrl = $"http://127.0.0.1:{Port}/rapplet/";
        server = Process.Start("python3", [Path.Combine(Stubs, "server.py"), Port.ToString(), Www]);
        // Tries up to 101 connections 100 ms apart; on the last one the filter is false and the
        // SocketException escapes the constructor.
        for (var tries = 0; ; tries++)
        {
            try { using var client = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
        }
    }

    public string PathOf(string name) => Path.Combine(Dir, name);

    public (int Length, string Json) Run(string message)
    {
        var psi = new ProcessStartInfo("mono", Path.Combine(Dir, "ChromeWrapper.exe"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        psi.Environment["MONO_IOMAP"] = "all";
        // The stubs folder comes first, so programs there are found before any of the same name
        // further along PATH.
        psi.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.Environment["ProgramFiles"] = ProgramFiles;
        psi.Environment["http_proxy"] = $"http://127.0.0.1:{Port}/";
        psi.Environment["LC_ALL"] = "C.UTF-8"; // java writes its JSON line in UTF-8
        using var mono = Process.Start(psi)!;
        var bytes = Encoding.UTF8.GetBytes(message);
        // The 4-byte prefix is in machine byte order, e.g. 19 for {"getVersion":true}, which is 13
        // 00 00 00 on little-endian hardware.
        mono.StandardInput.BaseStream.Write(BitConverter.GetBytes(bytes.Length));
        mono.StandardInput.BaseStream.Write(bytes);
        // Closing stdin ends the input the wrapper reads.
        mono.StandardInput.Close();
        using var reply = new MemoryStream();
        // Stdout is read to its end before waiting, so a full pipe can't stall the child while the
        // test waits for it.
        mono.StandardOutput.BaseStream.CopyTo(reply);
        Assert.True(mono.WaitForExit(60_000), "ChromeWrapper.exe did not end");
        var output = reply.ToArray();
        // The prefix is returned as sent and is not checked against the JSON here; a reply shorter
        // than 4 bytes makes ToInt32 throw.
        return (BitConverter.ToInt32(output, 0), Encoding.UTF8.GetString(output, 4, output.Length - 4));
    }

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
        Directory.Delete(root, true);
    }

    static string FindRepo()
    {
        var dir = AppContext.BaseDirectory;
        // TrimEnd('/') makes GetDirectoryName go up one folder instead of only dropping the
        // trailing slash of BaseDirectory.
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
            dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        return dir;
    }
}
