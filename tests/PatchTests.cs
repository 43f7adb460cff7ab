/*
 * Tests PatchEngine.Apply against releases built by a Python stub, read either from a directory
 * (local true) or over HTTPS. Helpers create temporary directories and sample trees, publish a
 * tree at a version, and snapshot a client as sorted path=content lines. Comparing snapshots
 * proves that a refused apply leaves the client unchanged. steps collects progress messages, and
 * the last one states the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class PatchTests
{
    /// <summary>
    /// Resolved four directory levels above the test base directory.
    /// </summary>
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    readonly List<string> steps = new List<string>();

    static string Temp() { string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

    static void Write(string dir, string rel, string text)
    {
        string path = Path.Combine(dir, rel); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text);
    }

    internal static Process Python(params string[] args)
    {
        // Each argument is wrapped in double quotes so a path with spaces stays one argument.
        // Standard output is redirected so callers can read the stub's first line.
        var start = new ProcessStartInfo("python3", string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
        return Process.Start(start);
    }

    static string Publish(string files, int version)
    {
        string release = Temp();
        // A nonzero exit from the publish step fails the test immediately.
        using (var p = Python(Path.Combine(Stubs, "patchhost.py"), "publish", files, version.ToString(), "Release " + version, release)) { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
        return release;
    }

    static string Sample(string welcome)
    {
        string files = Temp();
        Write(files, "UI/welcome.txt", welcome); Write(files, "data/db/c_items.ini", "[items]\nstarter=1\n");
        return files;
    }

    static string Snapshot(string client)
    {
        // Substring drops the client directory and its separator, and sorting makes the result
        // independent of enumeration order.
        return string.Join("\n", Directory.GetFiles(client, "*", SearchOption.AllDirectories).Select(f => f.Substring(client.Length + 1)).OrderBy(rel => rel)
            .Select(rel => rel + "=" + File.ReadAllText(Path.Combine(client, rel))));
    }

    /// <summary>
    /// Only the progress message is kept; the callback's second value is ignored.
    /// </summary>
    PatchEngine.Release Apply(string client, string endpoint, bool local) { return PatchEngine.Apply(client, endpoint, local, (s, p) => steps.Add(s)); }

    [Fact]
    public void PatchTestInstallsRepairsAndThenFindsNothingToDo()
    {
        string client = Temp(), release = Publish(Sample("hello"), 3);
        Assert.Equal(3, Apply(client, release, true).Version);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(client, "UI", "welcome.txt")));
        Assert.Equal("[items]\nstarter=1\n", File.ReadAllText(Path.Combine(client, "data", "db", "c_items.ini")));
        Assert.Equal("3", File.ReadAllText(Path.Combine(client, ".ehpatch", "version.txt")));
        // A corrupted file must be restored by reapplying the same version, and a third apply must
        // find nothing to do.
        File.WriteAllText(Path.Combine(client, "UI", "welcome.txt"), "broken");
        Apply(client, release, true);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(client, "UI", "welcome.txt")));
        Assert.Equal("1 file(s) updated.", steps.Last());
        Apply(client, release, true);
        Assert.Equal("Client up to date.", steps.Last());
    }

    [Fact]
    public void WindowUpdateFetchesTheServedReleaseOverHttps()
    {
        string client = Temp(), release = Publish(Sample("served"), 1);
        // Binding port 0 and then stopping frees a usable port for the stub to take.
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        using (var host = Python(Path.Combine(Stubs, "patchhost.py"), "serve", release, port.ToString()))
        {
            try
            {
                Assert.StartsWith("serving", host.StandardOutput.ReadLine());
                Assert.Equal("Release 1", Apply(client, "https://localhost:" + port + "/", false).Notes);
                Assert.Equal("served", File.ReadAllText(Path.Combine(client, "UI", "welcome.txt")));
            }
            finally { host.Kill(); }
        }
    }

    [Fact]
    public void RefusesATamperedManifestAnOlderReleaseAndAPathOutsideTheClientFiles()
    {
        string client = Temp();
        Apply(client, Publish(Sample("two"), 2), true);
        string before = Snapshot(client);

        string tampered = Publish(Sample("three"), 3), manifest = Path.Combine(tampered, "manifest.tsv");
        // Edits the manifest after publishing without re-signing it, so the signature check must
        // reject it.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\t3\t", "\t4\t"));
        Assert.Equal("Patch signature is invalid.", Assert.Throws<IOException>(() => Apply(client, tampered, true)).Message);

        // Version 1 is below the installed version 2.
        Assert.StartsWith("Older release refused.", Assert.Throws<IOException>(() => Apply(client, Publish(Sample("one"), 1), true)).Message);

        // A file under logs/ is expected to be rejected as a manifest entry.
        string files = Sample("three"); Write(files, "logs/launcher.txt", "x");
        Assert.Equal("Invalid manifest entry.", Assert.Throws<IOException>(() => Apply(client, Publish(files, 3), true)).Message);
        // None of the three refusals may have changed the client.
        Assert.Equal(before, Snapshot(client));
    }

    [Theory]
    [InlineData("threE", "Hash mismatch: UI/welcome.txt")]
    [InlineData("three!", "Oversized download.")]
    public void RefusesADownloadThatDoesNotMatchItsEntry(string served, string error)
    {
        string client = Temp();
        Apply(client, Publish(Sample("two"), 2), true);
        string before = Snapshot(client), release = Publish(Sample("three"), 3);
        // Replaces the one stored file holding "three": "threE" keeps the same length but breaks
        // the hash, and "three!" is one byte longer than its entry.
        File.WriteAllText(Directory.GetFiles(Path.Combine(release, "files")).Single(f => File.ReadAllText(f) == "three"), served);
        Assert.Equal(error, Assert.Throws<IOException>(() => Apply(client, release, true)).Message);
        Assert.Equal(before, Snapshot(client));
    }

    [Fact]
    public void RefusesAPlainHttpEndpoint()
    {
        // Rejected by scheme before any connection is attempted.
        Assert.Equal("HTTPS required.", Assert.Throws<IOException>(() => Apply(Temp(), "http://127.0.0.1:9/", false)).Message);
    }
}
