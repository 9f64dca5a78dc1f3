/*
 * Runs the launcher's jobs end to end against a local update server. UpdateServerFixture builds a
 * folder of zips, picks a free loopback port, starts UpdateServer.dll serving that folder and
 * waits for its first output line before tests use Host; it kills the server once the class is
 * done. Each test starts example.dll with a job name and the check URL in a fresh temp folder,
 * then checks the files, marker files and printed lines left behind. Parallel runs are off because
 * the tests share one server, the process working directory and the static PlayerLoop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The update server replacement over a files folder of zips, for the whole class.
public class UpdateServerFixture : IDisposable
{
    /// <summary>
    /// Ends with a directory separator from NewFolder, so callers can append relative paths by
    /// plain concatenation.
    /// </summary>
    public readonly string Files = JobTests.NewFolder();
    public readonly string Host;
    private readonly Process _server;

    public UpdateServerFixture()
    {
        // The numbered folders match the values the tests later read back from vhd3 (1), vhd1
        // (1002) and vhd2 (2).
        MakeZip("client/1/data1.zip", "a.txt", "sub/b.txt");
        MakeZip("client/1/data2.zip", "c.txt");
        MakeZip("update/1001/patch1001.zip", "p1.txt");
        MakeZip("update/1002/patch1002.zip", "sub/p2.txt");
        MakeZip("connector/2/connupdate.zip", "conn.txt");
        // Binding port 0 lets the OS choose a free port; the listener is stopped at once so the
        // server can bind that port itself.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The files folder is passed both as the server's working directory and as its first
        // argument, followed by the port.
        _server = JobTests.Dotnet("UpdateServer.dll", Files, Files, port.ToString());
        // Reading one line blocks until the server has printed something, so the first test does
        // not connect before it is up.
        _server.StandardOutput.ReadLine();
        Host = "http://127.0.0.1:" + port + "/";
    }

    private void MakeZip(string path, params string[] entries)
    {
        string file = Path.Combine(Files, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
        {
            foreach (string entry in entries)
            {
                // Each entry's content is its own name, e.g. sub/b.txt contains "sub/b.txt", which
                // is what the tests compare after extraction.
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(entry);
            }
        }
    }

    public void Dispose()
    {
        _server.Kill();
    }
}

public class JobTests : IClassFixture<UpdateServerFixture>
{
    private readonly UpdateServerFixture _server;
    private readonly string _url;

    public JobTests(UpdateServerFixture server)
    {
        _server = server;
        // Every job in this class is pointed at the v5 check endpoint on the fixture's server.
        _url = server.Host + "v5/checkversion.php";
    }

    public static string NewFolder()
    {
        // The trailing separator lets callers build paths such as folder +
        // "install/data1_DONE.zip".
        return Directory.CreateTempSubdirectory("launcher").FullName + Path.DirectorySeparatorChar;
    }

    public static Process Dotnet(string program, string folder, params string[] args)
    {
        // Output is redirected so callers can read what the child prints; the working directory is
        // where the tests later look for written files.
        ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
        // The program is resolved from the test output directory, not from the working directory.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info);
    }

    // Runs the start in the launcher's folder; its output holds what any program it started printed.
    private static string Start(string folder, params string[] args)
    {
        using (Process start = Dotnet("example.dll", folder, args))
        {
            // Reading to the end before WaitForExit keeps the child from blocking on a full
            // redirected pipe.
            string output = start.StandardOutput.ReadToEnd();
            start.WaitForExit();
            // The output is the assert message, so a nonzero exit shows everything the job
            // printed.
            Assert.True(start.ExitCode == 0, output);
            return output;
        }
    }

    // Runs the start until it prints the line, then ends it.
    private static string StartUntil(string line, string folder, params string[] args)
    {
        using (Process start = Dotnet("example.dll", folder, args))
        {
            string output = "";
            // The loop starts with an empty read, so output begins with a blank line; it stops at
            // the given line, which is not appended, or at end of stream.
            for (string read = ""; read != null && read != line; read = start.StandardOutput.ReadLine()) output += read + "\n";
            // The process is killed rather than awaited, so the test does not depend on it ending
            // on its own after that line.
            start.Kill();
            start.WaitForExit();
            return output;
        }
    }

    private static string Read(string folder, string file)
    {
        // Trim drops any newline or spacing written around the stored value.
        return File.ReadAllText(folder + file).Trim();
    }

    private static string NewLauncher(string stub, string name)
    {
        string folder = NewFolder();
        // Copies a prebuilt stub from the stubs folder under a chosen name, so one stub can stand
        // in under different file names.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", stub), folder + name);
        return folder;
    }

    [Fact]
    public void ClientInstallsEachFileOnce()
    {
        string folder = NewFolder();
        string output = Start(folder, "client", _url);
        Assert.Equal("a.txt", Read(folder, "a.txt"));
        Assert.Equal("sub/b.txt", Read(folder, "sub/b.txt"));
        Assert.Equal("c.txt", Read(folder, "c.txt"));
        // Installed zips are renamed with a _DONE suffix; Order makes the comparison independent
        // of GetFiles ordering.
        Assert.Equal(new[] { folder + "install/data1_DONE.zip", folder + "install/data2_DONE.zip" }, Directory.GetFiles(folder + "install").Order());
        Assert.Equal("1", Read(folder, "vhd3"));
        // Split yields one more piece than there are matches, so minus one counts the message:
        // two, one per data zip.
        Assert.Equal(2, output.Split("Download Completed, Trigger Verify With Delay").Length - 1);
        Assert.Contains("Detail0: Status: QueueFinished", output);
        Assert.Contains("Detail1: Step Progress 2/2", output);
        Assert.EndsWith("OnVersionMatch", output.Trim());

        // A second run in the same folder must download nothing, which is what proves each file is
        // installed once.
        output = Start(folder, "client", _url);
        Assert.DoesNotContain("Downloading file", output);
        Assert.EndsWith("OnVersionMatch", output.Trim());
    }

    [Fact]
    public void ClientShowsTheErrorWithoutServer()
    {
        // Port 1 on loopback normally has no listener, so the request is refused.
        string output = Start(NewFolder(), "client", "http://127.0.0.1:1/v5/checkversion.php");
        Assert.Contains("OnApiConnectFail", output);
        Assert.Contains("Notice: Connection refused", output);
        Assert.Contains("ErrorWindow shown", output);
    }

    [Fact]
    public void UpdateInstallsNewPatchesAndRunsThePatchTool()
    {
        string folder = NewLauncher("patchtool.exe", "patchtool.exe");
        string output = Start(folder, "update", _url);
        Assert.Equal("p1.txt", Read(folder, "p1.txt"));
        Assert.Equal("sub/p2.txt", Read(folder, "sub/p2.txt"));
        Assert.Contains("patchtool: p1.txt", output);
        // The downloaded patches must be gone from updates once applied.
        Assert.Empty(Directory.GetFiles(folder + "updates"));
        Assert.Equal("1002", Read(folder, "vhd1"));
        Assert.EndsWith("OnUpdateFinish", output.Trim());

        output = Start(folder, "update", _url);
        Assert.DoesNotContain("Downloading file", output);
        Assert.EndsWith("OnVersionMatch", output.Trim());

        File.Delete(folder + "p1.txt");
        // After an installed file is deleted, reset-updates reinstalls from patch 1001 even though
        // vhd1 already holds 1002, and vhd1 ends at 1002 again.
        output = Start(folder, "reset-updates", _url);
        Assert.Contains("Notice: Update Version Reset", output);
        Assert.Contains("update/1001/patch1001.zip", output);
        Assert.Equal("p1.txt", Read(folder, "p1.txt"));
        Assert.Equal("1002", Read(folder, "vhd1"));
        Assert.EndsWith("OnUpdateFinish", output.Trim());

        // A fresh folder has no patchtool stub, so starting the tool fails; vhd1 stays "New" and
        // both downloaded patches remain in updates.
        folder = NewFolder();
        output = StartUntil("ErrorWindow shown", folder, "update", _url);
        Assert.Contains("Notice: An error occurred trying to start process", output);
        Assert.DoesNotContain("OnUpdateFinish", output);
        Assert.Equal("New", Read(folder, "vhd1"));
        Assert.Equal(2, Directory.GetFiles(folder + "updates").Length);
    }

    [Theory]
    [InlineData("UpdateConn.exe")]
    [InlineData("UpdateConn.bat")]
    public void ConnectorDownloadsItsUpdateAndStartsTheSelfUpdater(string updater)
    {
        // The same stub is installed under each file name from the theory data.
        string folder = NewLauncher("UpdateConn.exe", updater);
        string output = Start(folder, "connector", _url);
        // The three lines must appear consecutively in this order, with the self-updater's output
        // last.
        Assert.Contains("OnUpdateFinish\nOnSelfUpdateStart\nUpdateConn: update extracted", output);
        Assert.Equal("conn.txt", Read(folder, "conn.txt"));
        Assert.False(File.Exists(folder + "connupdate.zip"));
        Assert.Equal("2", Read(folder, "vhd2"));

        output = Start(folder, "connector", _url);
        Assert.EndsWith("OnVersionMatch", output.Trim());
    }

    [Fact]
    public void RepairButtonsResetTheirVersions()
    {
        string folder = NewFolder();
        // Only marker files are set up; the repair jobs are started without a URL.
        File.WriteAllText(folder + "vhd2", "2");
        File.WriteAllText(folder + "vhd1", "1002");
        Start(folder, "repair-patch");
        Assert.Equal("New", Read(folder, "vhd1"));

        File.WriteAllText(folder + "vhd1", "1002");
        Directory.CreateDirectory(folder + "install");
        File.WriteAllText(folder + "install/data1_DONE.zip", "DONE");
        Start(folder, "repair-client");
        Assert.Equal("New", Read(folder, "vhd1"));
        Assert.Empty(Directory.GetFiles(folder + "install"));

        // vhd2 must still be untouched by the two earlier repairs before repair-connector resets
        // it.
        Assert.Equal("2", Read(folder, "vhd2"));
        Start(folder, "repair-connector");
        Assert.Equal("New", Read(folder, "vhd2"));
    }

    [Fact]
    public void QueueDownloaderQueuesAFileAgainUntilItsHashMatches()
    {
        // Clearing the shared PlayerLoop keeps components from other tests from ticking here.
        PlayerLoop.Clear();
        Directory.SetCurrentDirectory(NewFolder());
        string url = _server.Host + "update/1001/patch1001.zip";
        // The expected hash is uppercase hex SHA-256 of the zip exactly as the fixture serves it.
        string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(_server.Files + "update/1001/patch1001.zip")));

        QueueDownloader wrong = new GameObject("Wrong").AddComponent<QueueDownloader>();
        QueueDownloader right = new GameObject("Right").AddComponent<QueueDownloader>();
        PlayerLoop.Play(1);
        // "00" never equals a 64-digit SHA-256 hex string, so this downloader queues the file
        // again; _totalFiles reaching 2 shows that.
        wrong.AddLinkToDownload(new[] { new FileDownload(url, "00") });
        FileDownload matching = new FileDownload(url, hash);
        matching.SetFolder("other");
        right.SetDownloadFolder("other");
        right.AddLinkToDownload(new[] { matching });
        // Frames run until both outcomes are seen, capped at 600 so a stuck download fails the
        // asserts instead of hanging.
        for (int frame = 0; frame < 600 && (wrong._totalFiles < 2 || !right.IsQueueFinished()); frame++) PlayerLoop.Play(1);

        Assert.Equal(2, wrong._totalFiles);
        Assert.False(wrong.IsQueueFinished());
        Assert.Equal(1, right._totalFiles);
        Assert.True(right.IsQueueFinished());
    }
}
