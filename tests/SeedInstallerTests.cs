/*
 * Drives SeedInstaller.Install against a seed directory built in a unique temporary root, passing
 * a stub tool delegate that checks the arguments it receives and returns a chosen receipt. Each
 * test writes a manifest and keeps its hash in digest, so the installer is handed the digest of
 * exactly the bytes on disk. A clock one below the manifest expiry exercises the offline seed
 * install, while a clock equal to it exercises the fetch-then-install path from the refresh
 * directory. Messages sent to the notes sink and exception texts are compared exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

public class SeedInstallerTests : IDisposable {
    /// <summary>
    /// Expiry written into the default manifest; tests pass Deadline - 1 or Deadline as the current
    /// time to choose the offline or the refresh path.
    /// </summary>
    private const long Deadline = 1900000000;
    private readonly string root = Path.Combine(Path.GetTempPath(), "dalrorel-" + Guid.NewGuid().ToString("N"));
    private readonly string seed, refresh;
    /// <summary>
    /// Not readonly because SeedNeedsExactlyOneExpiry rewrites the manifest and must update the
    /// expected hash to match.
    /// </summary>
    private string digest;
    /// <summary>
    /// Manifest hash carried by the refresh receipts and embedded in the fetched release directory
    /// name after "18189-".
    /// </summary>
    private readonly string newer = new string('b', 64);
    private readonly List<string> notes = new List<string>();

    public SeedInstallerTests() {
        seed = Path.Combine(root, "seed");
        refresh = Path.Combine(root, "signed-refresh");
        digest = WriteManifest("version\t18188\nexpires\t" + Deadline + "\n");
    }

    public void Dispose() {
        Directory.Delete(root, true);
    }

    private string WriteManifest(string text) {
        Directory.CreateDirectory(Path.Combine(seed, "signed"));
        File.WriteAllText(Path.Combine(seed, "signed", "release.manifest"), text);
        // Hashes the same UTF-8 bytes that were written to disk, so any later change to the file
        // leaves the stored digest stale.
        return SeedInstaller.Hash(Encoding.UTF8.GetBytes(text));
    }

    private string Install(long now, Func<string, string[], string> tool) {
        return SeedInstaller.Install(root, seed, 18188, digest, refresh, now, tool, notes.Add);
    }

    private string Offline(string receipt) {
        // The stub expects only the label install with the seed manifest, signature and payload
        // paths; any other call fails its assertions.
        return Install(Deadline - 1, delegate(string label, string[] args) {
            Assert.Equal("install", label);
            Assert.Equal(new string[] { "install", root, Path.Combine(seed, "signed", "release.manifest"), Path.Combine(seed, "signed", "release.signature"), Path.Combine(seed, "payload") }, args);
            return receipt;
        });
    }

    [Fact]
    public void SeedIsInstalledOfflineBeforeExpiry() {
        Assert.Equal("OK release=18188 manifest=" + digest, Offline("OK release=18188 manifest=" + digest));
        Assert.Equal(new string[] { "Installing Dalrorel..." }, notes);
        // A receipt whose release differs from 18188 is refused even though the tool reported OK.
        Assert.Equal("Installation was not verified.", Assert.Throws<IOException>(delegate { Offline("OK release=18189 manifest=" + digest); }).Message);
        // Appending a newline changes the file bytes but not digest, so the two no longer match
        // and the install is refused as damaged.
        File.AppendAllText(Path.Combine(seed, "signed", "release.manifest"), "\n");
        Assert.Equal("Damaged package manifest.", Assert.Throws<IOException>(delegate { Offline(""); }).Message);
    }

    [Theory]
    [InlineData("version\t18188\n")]
    [InlineData("expires\t1\nexpires\t2\n")]
    public void SeedNeedsExactlyOneExpiry(string text) {
        // Both a missing expires line and a repeated one are rejected; the digest is recomputed so
        // the failure comes from the expiry rule and not from a hash mismatch.
        digest = WriteManifest(text);
        Assert.Equal("Invalid package expiry.", Assert.Throws<IOException>(delegate { Offline(""); }).Message);
    }

    private string Refresh(string fetched, string installed) {
        // Lays out a fetched release named by its number and manifest hash, with top-level and
        // nested manifest files plus one data file.
        string source = Path.Combine(refresh, "releases", "18189-" + newer);
        Directory.CreateDirectory(Path.Combine(source, "data"));
        foreach (string name in new string[] { ".release.manifest", ".release.signature", "data/.release.manifest", "data/file" })
            File.WriteAllText(Path.Combine(source, name), name);
        // Captured from the tool call so the finally block can check that the staging directory
        // was removed.
        string payload = null;
        try {
            return Install(Deadline, delegate(string label, string[] args) {
                if (label == "refresh") {
                    Assert.Equal(new string[] { "fetch", refresh }, args);
                    return fetched;
                }
                Assert.Equal("install-refreshed", label);
                // The fifth argument is the staging payload directory the installer built from the
                // fetched release.
                payload = args[4];
                Assert.Equal(new string[] { "install", root, Path.Combine(source, ".release.manifest"), Path.Combine(source, ".release.signature"), payload }, args);
                Assert.Matches(@"^payload-[0-9a-f]{32}$", Path.GetFileName(payload));
                // The top-level manifest and signature are left out; the nested ones are payload.
                Assert.Equal(new string[] { Path.Combine(payload, "data") }, Directory.GetFileSystemEntries(payload));
                Assert.Equal(2, Directory.GetFiles(Path.Combine(payload, "data")).Length);
                return installed;
            });
        } finally {
            // Runs whether Install returned or threw, so every refresh case checks that the
            // temporary payload copy was deleted.
            if (payload != null) Assert.False(Directory.Exists(payload));
        }
    }

    [Fact]
    public void NewerReleaseIsFetchedAtExpiry() {
        string receipt = "OK release=18189 manifest=" + newer;
        Assert.Equal(receipt, Refresh(receipt, receipt));
        Assert.Equal(new string[] { "Downloading the current signed Dalrorel client...", "Installing the verified Dalrorel client..." }, notes);
        // An install receipt naming 18190 instead of the fetched 18189 is refused.
        Assert.Equal("Refreshed installation was not verified.", Assert.Throws<IOException>(delegate { Refresh(receipt, "OK release=18190 manifest=" + newer); }).Message);
        // A fetched release of 18187 is below the seed's 18188 and is refused with an older-client
        // message.
        Assert.Contains("older client", Assert.Throws<IOException>(delegate { Refresh("OK release=18187 manifest=" + newer, null); }).Message);
    }

    [Theory]
    [InlineData("OK release=1 manifest=aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa\n")]
    [InlineData("OK release=0 manifest=aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")]
    [InlineData("OK release=9223372036854775808 manifest=aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")]
    public void ParseRefusesMalformedReceipts(string text) {
        // The rejected cases are a trailing newline, release 0, and release 9223372036854775808,
        // which is one above long.MaxValue.
        Assert.Equal("Invalid signed updater response.", Assert.Throws<IOException>(delegate { SeedInstaller.Parse(text); }).Message);
    }
}
