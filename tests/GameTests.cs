/*
 * Tests RunGame against stub client files copied into the test base directory, which is where
 * Program reads its inputs and writes its log. The constructor lays down those stubs and deletes
 * any old log, and Dispose removes them, so each test starts from the same files.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class GameTests : IDisposable
{
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string[] Laid = { "game_.exe", "connect.ini", "connects.ini", "server.txt" };

    static void Lay(string name) { File.Copy(Path.Combine(PatchTests.Stubs, "client", name), Path.Combine(Dir, name), true); }

    public GameTests() { foreach (string name in Laid) Lay(name); File.Delete(Path.Combine(Dir, "patcher.log")); }

    public void Dispose() { foreach (string name in Laid) File.Delete(Path.Combine(Dir, name)); }

    [Fact]
    public void PlayRunsTheGameThroughBothRelays()
    {
        using (var servers = PatchTests.Python(Path.Combine(PatchTests.Stubs, "gameserver.py")))
        {
            try
            {
                // Blocks until the stub writes its first line or exits, so the relays start only
                // after the stub has begun.
                servers.StandardOutput.ReadLine();
                Program.RunGame();
            }
            finally { servers.Kill(); }
        }
        Assert.Contains("Game exited with code 0", File.ReadAllText(Path.Combine(Dir, "patcher.log")));
    }

    [Fact]
    public void PlayRefusesAMissingGameAnotherServerAndATakenRelayPort()
    {
        File.Delete(Path.Combine(Dir, "game_.exe"));
        // The missing executable is reported before any ini file is read.
        Assert.Equal("Place this launcher beside game_.exe.", Assert.Throws<FileNotFoundException>(() => Program.RunGame()).Message);
        Lay("game_.exe");

        File.WriteAllText(Path.Combine(Dir, "connect.ini"), "127.0.0.2,6543");
        Assert.Equal("connect.ini must point to 127.0.0.1:6543.", Assert.Throws<IOException>(() => Program.RunGame()).Message);
        Lay("connect.ini");

        // Holding local port 5712 makes the first bridge constructor fail.
        var taken = new TcpListener(IPAddress.Loopback, 5712); taken.Start();
        try { Assert.StartsWith("Local relay port 5712 unavailable.", Assert.Throws<IOException>(() => Program.RunGame()).Message); }
        finally { taken.Stop(); }
    }
}
