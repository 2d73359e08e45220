/*
 * Tests drive UpdaterService against an in-memory HTTP handler that serves a signed manifest and
 * file bodies. Each test instance installs into its own temporary folder, created with System and
 * Multiplayer subfolders and deleted on dispose. Publish must run before RunAsync, because
 * RunAsync fetches whatever Publish stored in MemoryServer.Files, keyed by absolute URI. Reports
 * keeps every progress report in order, so tests can check them by index. SettingsStoreTests
 * checks that settings round-trip and that unreadable JSON loads as defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace KhorinisOnlineUpdater.Tests;

public sealed class UpdaterServiceTests : IDisposable
{
    /// <summary>
    /// Relative paths such as "files/System/KO.dll" resolve against this URI with its last segment,
    /// manifest.json, replaced, so file bodies sit beside the manifest.
    /// </summary>
    private static readonly Uri ManifestUri = new("http://127.0.0.1/client/manifest.json");
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own random folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly MemoryServer _server = new();

    public UpdaterServiceTests()
    {
        // ValidateGothicRoot needs both subfolders: removing Multiplayer makes it throw.
        Directory.CreateDirectory(Path.Combine(_root, "System"));
        Directory.CreateDirectory(Path.Combine(_root, "Multiplayer"));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task InstallsEveryFileThenFindsThemCurrentAndReinstallsAChangedOne()
    {
        Publish(7, "1.0.0", ("Data/KhorinisOnline.vdf", "vdf"), ("System/KO.dll", "dll"));
        var reports = new Reports();

        // With 0 accepted, release 7 is taken, and both files are missing, giving 2 installed, 0
        // current and release 7.
        var first = await RunAsync(0, reports);
        Assert.Equal((2, 0, 7L), (first.InstalledFiles, first.CurrentFiles, first.Manifest.ReleaseVersion));
        Assert.Equal("vdf", File.ReadAllText(Path.Combine(_root, "Data", "KhorinisOnline.vdf")));
        Assert.Empty(Directory.GetFiles(_root, "*.tmp", SearchOption.AllDirectories));
        Assert.Equal((2, 2, "System/KO.dll installiert."), (reports[1].Completed, reports[1].Total, reports[1].Message));

        // Passing 7 accepts the same release again; both files match their hashes, so nothing is
        // reinstalled.
        var second = await RunAsync(7, reports);
        Assert.Equal((0, 2), (second.InstalledFiles, second.CurrentFiles));

        // Changing the content changes the hash, so only this file is reinstalled, giving 1
        // installed and 1 current.
        File.WriteAllText(Path.Combine(_root, "System", "KO.dll"), "old");
        var third = await RunAsync(7, reports);
        Assert.Equal((1, 1), (third.InstalledFiles, third.CurrentFiles));
        Assert.Equal("dll", File.ReadAllText(Path.Combine(_root, "System", "KO.dll")));
    }

    [Theory]
    [InlineData("signature", "Signatur")]
    [InlineData("rollback", "Release 6")]
    [InlineData("updater", "9.0.0")]
    [InlineData("hash", "SHA-256")]
    public async Task RefusesAndLeavesTheFolderUnchanged(string refusal, string expectedMessage)
    {
        // Each case changes one input: release 6 sits below the accepted 7, and "updater" raises
        // the minimum updater version to 9.0.0.
        Publish(refusal == "rollback" ? 6 : 7, refusal == "updater" ? "9.0.0" : "1.0.0", ("System/KO.dll", "dll"));
        if (refusal == "signature")
            _server.Files[ManifestUri.AbsoluteUri] = _server.Files[ManifestUri.AbsoluteUri].Concat(new byte[] { 32 }).ToArray();
        if (refusal == "hash")
            _server.Files[new Uri(ManifestUri, "files/System/KO.dll").AbsoluteUri] = Encoding.UTF8.GetBytes("DLL");
        // This existing file lets the test show that a refusal neither overwrites it nor leaves
        // another entry beside it.
        File.WriteAllText(Path.Combine(_root, "System", "KO.dll"), "old");

        // ThrowsAnyAsync accepts any derived exception, because only the message is checked.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => RunAsync(7, new Reports()));

        Assert.Contains(expectedMessage, error.Message);
        Assert.Equal("old", File.ReadAllText(Path.Combine(_root, "System", "KO.dll")));
        Assert.Single(Directory.GetFileSystemEntries(Path.Combine(_root, "System")));
    }

    [Fact]
    public void ValidateGothicRootNormalisesAGoodFolderAndRefusesOthers()
    {
        // The trailing separator is removed from the returned path.
        Assert.Equal(_root, UpdaterService.ValidateGothicRoot(_root + Path.DirectorySeparatorChar));

        Directory.Delete(Path.Combine(_root, "Multiplayer"));
        Assert.Contains(_root, Assert.Throws<DirectoryNotFoundException>(() => UpdaterService.ValidateGothicRoot(_root)).Message);
        Assert.Throws<DirectoryNotFoundException>(() => UpdaterService.ValidateGothicRoot(" "));
    }

    [Fact]
    public void LaunchGameStartsTheGameWithTheConnectText()
    {
        var gothicRoot = Path.Combine(AppContext.BaseDirectory, "stubs", "gothic-ii");
        var launchFile = Path.Combine(gothicRoot, "System", "last-launch.txt");
        // Deleting first stops a file left by an earlier run from passing the test.
        File.Delete(launchFile);

        UpdaterService.LaunchGame(gothicRoot, "--connect 127.0.0.1:28970");

        // The game runs as a separate process, and the file can exist before its text is written,
        // so this polls up to 100 times at 50 ms, about 5 seconds.
        for (int attempt = 0; attempt < 100 && !(File.Exists(launchFile) && new FileInfo(launchFile).Length > 0); attempt++)
            Thread.Sleep(50);
        Assert.Equal("--connect 127.0.0.1:28970", File.ReadAllText(launchFile).Trim());
    }

    private async Task<UpdateResult> RunAsync(long highestAcceptedRelease, Reports reports)
    {
        // Each run gets a new service that is disposed afterwards, but every run shares the same
        // MemoryServer handler.
        using var service = new UpdaterService(ManifestUri, _server);
        return await service.VerifyAndInstallAsync(_root, highestAcceptedRelease, reports, CancellationToken.None);
    }

    /// <summary>
    /// Serves the files below files/ and a manifest of them, signed with the stand-in key, as
    /// stubs/publish.cs does.
    /// </summary>
    private void Publish(long release, string minimumUpdaterVersion, params (string Path, string Content)[] files)
    {
        // Sha256 is uppercase hex with the dashes removed. Size is the string length, which equals
        // the UTF-8 byte count only for ASCII content.
        var manifest = new DistributionManifest
        {
            SchemaVersion = 1,
            ReleaseVersion = release,
            MinimumUpdaterVersion = minimumUpdaterVersion,
            Connect = "--connect 127.0.0.1:28970",
            Files = files.Select(file => new DistributionFile
            {
                RelativePath = file.Path,
                DownloadPath = "files/" + file.Path,
                Sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(file.Content))).Replace("-", ""),
                Size = file.Content.Length
            }).ToList()
        };
        foreach (var file in files)
            _server.Files[new Uri(ManifestUri, "files/" + file.Path).AbsoluteUri] = Encoding.UTF8.GetBytes(file.Content);

        // The signature covers exactly these camelCase-serialized bytes, so any change to them
        // after signing breaks verification.
        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest,
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        using var rsa = RSA.Create();
        rsa.FromXmlString(XElement.Load(Path.Combine(AppContext.BaseDirectory, "stubs", "signing-key.xml")).ToString());
        _server.Files[ManifestUri.AbsoluteUri] = manifestBytes;
        // The signature is stored at the manifest URI plus ".sig" as ASCII Base64 of an RSA PKCS#1
        // signature over SHA-256.
        _server.Files[ManifestUri.AbsoluteUri + ".sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(
            rsa.SignData(manifestBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
    }

    /// <summary>
    /// A list that is also an IProgress stores each report in arrival order.
    /// </summary>
    private sealed class Reports : List<UpdateProgress>, IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => Add(value);
    }

    private sealed class MemoryServer : HttpMessageHandler
    {
        public Dictionary<string, byte[]> Files { get; } = new();

        /// <summary>
        /// Only an exact absolute-URI match is served; any other request gets 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(Files.TryGetValue(request.RequestUri!.AbsoluteUri, out var content)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(content) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}

public sealed class SettingsStoreTests
{
    [Fact]
    public void SavesAndLoadsTheFolderAndReleaseAndLoadsADamagedFileAsDefaults()
    {
        // Mono puts LocalApplicationData under XDG_DATA_HOME, so the user's own settings stay untouched.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        // Load must return what Save wrote, including the release as a long.
        SettingsStore.Save(new UpdaterSettings { GothicRoot = "/games/Gothic II", HighestAcceptedRelease = 7 });

        var loaded = SettingsStore.Load();
        Assert.Equal(("/games/Gothic II", 7L), (loaded.GothicRoot, loaded.HighestAcceptedRelease));

        // Invalid JSON is written at the settings path, and Load then returns an empty folder and
        // release 0 instead of throwing.
        File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "KhorinisOnline", "updater-settings.json"), "{ kaputt");
        loaded = SettingsStore.Load();
        Assert.Equal((string.Empty, 0L), (loaded.GothicRoot, loaded.HighestAcceptedRelease));
    }
}
