using System;
using System.IO;

/*
 * Stand-in for the silent installer of the host (a Windows installer, not rebuilt here).
 * It only records that it ran, in installed.txt beside itself; it writes nothing to stdout,
 * which it shares with the host's reply to Chrome.
 */
namespace HostInstallerSilent
{
    class Program
    {
        static void Main(string[] args)
        {
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "installed.txt", DateTime.Now.ToString("o") + "\r\n");
        }
    }
}
