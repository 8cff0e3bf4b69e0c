/*
 * Tests PatchFileInfo.Patch, the Updater program and BrimeViaProgressBar against a local HTTP
 * server. The constructor starts an HttpListener on a free loopback port that serves entries of
 * files gzip-compressed. It lays out an installation with bin/app.txt holding Old, and publishes
 * both New and a delta from Old to New made by CoderTests.Encode. Tests change files before
 * calling Patch, and results are read back under installation/update. Dispose closes the listener
 * and deletes the whole temp tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using SolmeNex;
using Updater;
using Xunit;

public class UpdaterTests : IDisposable
{
    // Serves files by name, gzip'd, to HEAD and GET on 127.0.0.1, at a port free at run time.
    readonly HttpListener server = new HttpListener();
    /// <summary>
    /// The server thread reads these entries, and tests write them before they make any request.
    /// </summary>
    readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
    readonly string url;
    /// <summary>
    /// A random name under the temp folder gives each test instance its own tree.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string installation;
    /// <summary>
    /// Each is 200 repeats of a 30-character phrase, 6000 bytes, and they differ only in the
    /// version digit.
    /// </summary>
    static readonly byte[] Old = System.Text.Encoding.ASCII.GetBytes(string.Concat(System.Linq.Enumerable.Repeat("an installed file, version 1. ", 200)));
    static readonly byte[] New = System.Text.Encoding.ASCII.GetBytes(string.Concat(System.Linq.Enumerable.Repeat("an installed file, version 2. ", 200)));

    public UpdaterTests()
    {
        // Port 0 makes the system pick a free port. The probe then releases it so HttpListener can
        // bind it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        server.Prefixes.Add(url);
        server.Start();
        // Closing the server in Dispose makes GetContext throw, which ends this task.
        Task.Run(() =>
        {
            while (true)
            {
                HttpListenerContext context = server.GetContext();
                byte[] body;
                // The path minus its leading slash is the key. Unknown names get 404 and no body.
                context.Response.StatusCode = files.TryGetValue(context.Request.Url.AbsolutePath.Substring(1), out body) ? 200 : 404;
                // HEAD gets only the status. Disposing the GZipStream writes the gzip trailer
                // before the response closes.
                if (body != null && context.Request.HttpMethod == "GET")
                    using (GZipStream gzip = new GZipStream(context.Response.OutputStream, CompressionMode.Compress))
                        gzip.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        installation = Path.Combine(root, "installation");
        Directory.CreateDirectory(Path.Combine(installation, "bin"));
        File.WriteAllBytes(Path.Combine(installation, "bin", "app.txt"), Old);
        // Keys end in .gz because bodies are served compressed. The patch entry is a VCDIFF delta
        // that uses Old as its dictionary.
        files["app.txt.gz"] = New;
        files["app.txt.patch.gz"] = CoderTests.Encode(Old, New);
    }

    public void Dispose()
    {
        server.Close();
        Directory.Delete(root, true);
    }

    PatchFileInfo Info(string name, string localPath = "bin", string checkSum = null)
    {
        // Size is the length of the uncompressed entry, not the gzip bytes on the wire.
        return new PatchFileInfo { Name = name, LocalPath = localPath, InstallationPath = installation, Location = url + name, Size = files[name].Length, ResultCheckSum = checkSum };
    }

    [Theory]
    [InlineData("app.txt.gz")]
    [InlineData("app.txt.patch.gz")]
    public void PatchWritesTheNewFileIntoTheUpdateFolder(string name)
    {
        // BitConverter gives uppercase pairs joined by dashes; removing the dashes leaves 40 hex
        // digits.
        string sha1 = BitConverter.ToString(new SHA1Managed().ComputeHash(New)).Replace("-", "");
        Info(name, checkSum: sha1).Patch();
        // Both the full file and the patch must produce update/bin/app.txt, because LocalPath is
        // bin.
        Assert.Equal(New, File.ReadAllBytes(Path.Combine(installation, "update", "bin", "app.txt")));
    }

    [Fact]
    public void WrongChecksumThrows()
    {
        Exception error = Assert.Throws<Exception>(() => Info("app.txt.gz", checkSum: "0000").Patch());
        Assert.Equal("Checksum verification failed.", error.Message);
    }

    [Fact]
    public void ACutPatchThrowsAndWritesNoFile()
    {
        byte[] patch = files["app.txt.patch.gz"];
        // The delta is cut before the server gzips it, so the download stays valid but decoding
        // fails.
        Array.Resize(ref patch, patch.Length / 2);
        files["app.txt.patch.gz"] = patch;
        Exception error = Assert.Throws<Exception>(() => Info("app.txt.patch.gz").Patch());
        Assert.Equal("Patch failed.", error.Message);
        Assert.False(File.Exists(Path.Combine(installation, "update", "bin", "app.txt")));
    }

    [Theory]
    [InlineData("../../outside", "app.txt.gz")]
    [InlineData("", "../../app.txt.gz")]
    public void PathsLeavingTheInstallationAreRefused(string localPath, string name)
    {
        // The name is registered so that the path, not a 404, is the only reason to refuse.
        files[name] = files["app.txt.gz"];
        Assert.Throws<InvalidOperationException>(() => Info(name, localPath).Patch());
        // From installation/update, ../../outside resolves to root/outside, so root holding only
        // the installation shows nothing was written outside it.
        Assert.Equal(new[] { installation }, Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public void UpdaterPatchesEachUrlInTurn()
    {
        // Updater passes an empty LocalPath, so app.txt moves to the installation root.
        Directory.Delete(Path.Combine(installation, "bin"), true);
        File.WriteAllBytes(Path.Combine(installation, "app.txt"), Old);
        files["other.txt.gz"] = Old;
        // The arguments follow the layout Main reads: the folder, then the URLs in patch order.
        Process updater = Process.Start(new ProcessStartInfo("mono", string.Join(" ", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe"), installation, url + "other.txt.gz", url + "app.txt.patch.gz")) { UseShellExecute = false });
        // The window opens and closes on its own, so waiting for exit is the only sign the run is
        // done.
        Assert.True(updater.WaitForExit(60000));
        Assert.Equal(Old, File.ReadAllBytes(Path.Combine(installation, "update", "other.txt")));
        Assert.Equal(New, File.ReadAllBytes(Path.Combine(installation, "update", "app.txt")));
    }

    [Fact]
    public void ProgressBarClampsItsRangeAndIgnoresValuesOutsideIt()
    {
        // Minimum -5 is raised to 0 and Maximum 40000 is lowered to 30000.
        BrimeViaProgressBar bar = new BrimeViaProgressBar { Minimum = -5, Maximum = 40000, Value = 20 };
        Assert.Equal(0, bar.Minimum);
        Assert.Equal(30000, bar.Maximum);
        bar.Minimum = 10;
        // With Minimum at 10, 5 is below the range and 30001 is above it, so Value keeps 20.
        bar.Value = 5;
        bar.Value = 30001;
        Assert.Equal(20, bar.Value);
    }

    [Fact]
    public void ProgressBarFillsInProportionToValue()
    {
        BrimeViaProgressBar bar = new BrimeViaProgressBar { Maximum = 300, Value = 150 };
        // These are the fill and background colours the bar paints.
        Color orange = Color.FromArgb(217, 118, 26), white = Color.FromArgb(255, 255, 255);
        Bitmap half = Draw(bar);
        Assert.Equal(orange, half.GetPixel(160, 5));  // the fill ends at 6 + 175 - 12 = 169
        Assert.Equal(white, half.GetPixel(180, 5));
        Assert.Equal(white, half.GetPixel(346, 5));   // the right cap
        bar.Value = 300;
        Bitmap full = Draw(bar);
        // At full value the fill reaches into the right cap as well.
        Assert.Equal(orange, full.GetPixel(340, 5));
        Assert.Equal(orange, full.GetPixel(346, 5));
    }

    static Bitmap Draw(BrimeViaProgressBar bar)
    {
        // DrawToBitmap paints the control into a 350 by 20 bitmap without showing it on screen.
        Bitmap bitmap = new Bitmap(350, 20);
        bar.DrawToBitmap(bitmap, new Rectangle(0, 0, 350, 20));
        return bitmap;
    }
}
