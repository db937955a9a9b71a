/*
 * Installs the bundled seed release through an external updater tool, or, once the seed manifest's
 * expiry time has passed, downloads a newer signed release and installs that instead. Install
 * first checks the seed manifest hash and its single expires line. It then calls the supplied tool
 * delegate and uses Parse to check each printed receipt against the expected version and digest.
 * On the download path, the fetched release is copied without its manifest and signature into a
 * uniquely named payload folder. RemovePayload deletes that folder afterward, whether or not
 * installation succeeds.
 */
using System;
using System.Text.RegularExpressions;
using System.Text;
using System.IO;
using System.Security.Cryptography;

static class SeedInstaller {
    internal sealed class Receipt { internal long Version; internal string Digest; }

    internal static Receipt Parse(string text) {
        // The \A and \z anchors match the whole string, so a trailing newline is refused, which a
        // $ anchor would allow. A release of 0 is also refused.
        Match m = Regex.Match(text, @"\AOK release=([0-9]+) manifest=([0-9a-f]{64})\z");
        long version;
        if (!m.Success || !long.TryParse(m.Groups[1].Value, out version) || version <= 0) throw new IOException("Invalid signed updater response.");
        return new Receipt { Version = version, Digest = m.Groups[2].Value };
    }

    /// <summary>
    /// Same lower-case hex form as StartWindow.Hash, so digests compare as plain strings.
    /// </summary>
    internal static string Hash(byte[] bytes) {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Recursively copies source into target and refuses any reparse point in the source tree or at
    /// a created target. With top set, the first-level manifest and signature are skipped because
    /// Install hands those to the tool straight from the source folder. File.Copy without overwrite
    /// fails on existing names.
    /// </summary>
    private static void CopyPayload(string source, string target, bool top) {
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked download directory is not allowed.");
        Directory.CreateDirectory(target);
        if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked installation directory is not allowed.");
        foreach (string path in Directory.GetFileSystemEntries(source)) {
            string name = Path.GetFileName(path);
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked downloaded file is not allowed.");
            if (top && (name == ".release.manifest" || name == ".release.signature")) continue;
            string destination = Path.Combine(target, name);
            if ((attributes & FileAttributes.Directory) != 0) CopyPayload(path, destination, false); else File.Copy(path, destination, false);
        }
    }

    /// <summary>
    /// Throws if the path or anything beneath it is a reparse point, so the recursive delete that
    /// follows does not pass through a link.
    /// </summary>
    private static void CheckTree(string path) {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked staging path.");
        if (!Directory.Exists(path)) return;
        foreach (string child in Directory.GetFileSystemEntries(path)) CheckTree(child);
    }

    private static void RemovePayload(string root, string payload) {
        try {
            string canonicalRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(payload);

            // Deletes only a direct child of root named payload- followed by 32 hex digits, the
            // form Install creates with Guid N format. Anything else is left alone.
            if (!string.Equals(Path.GetDirectoryName(full), canonicalRoot, StringComparison.OrdinalIgnoreCase) ||
                !Regex.IsMatch(Path.GetFileName(full), @"\Apayload-[0-9a-f]{32}\z")) return;
            if (!Directory.Exists(full)) return;

            // A linked root or ancestor makes the method return without deleting.
            for (DirectoryInfo d = new DirectoryInfo(canonicalRoot); d != null; d = d.Parent)
                if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) return;

            CheckTree(full);
            Directory.Delete(full, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal static string Install(string root, string seed, long minimumVersion, string expectedDigest, string refreshRoot, long now, Func<string, string[], string> tool, Action<string> note) {
        string manifest = Path.Combine(seed, "signed", "release.manifest");
        byte[] manifestBytes = File.ReadAllBytes(manifest);
        if (Hash(manifestBytes) != expectedDigest) throw new IOException("Damaged package manifest.");
        // The (?m) flag with \r?$ accepts an expires line ending in either line-ending style.
        // Exactly one such line is required.
        MatchCollection expiry = Regex.Matches(Encoding.UTF8.GetString(manifestBytes), @"(?m)^expires\t([0-9]+)\r?$");
        long deadline;
        if (now <= 0 || expiry.Count != 1 || !long.TryParse(expiry[0].Groups[1].Value, out deadline) || deadline <= 0) throw new IOException("Invalid package expiry.");

        // Example: with a deadline of 1000 and now at 999, the seed is installed; at 1000 or
        // later, the download path runs.
        if (now < deadline) {
            note("Installing Dalrorel...");
            string installed = tool("install", new string[] { "install", root, manifest, Path.Combine(seed, "signed", "release.signature"), Path.Combine(seed, "payload") });
            Receipt receipt = Parse(installed);
            // The receipt must name exactly the seed version and digest, not merely a newer one.
            if (receipt.Version != minimumVersion || receipt.Digest != expectedDigest) throw new IOException("Installation was not verified.");
            return installed;
        }

        note("Downloading the current signed Dalrorel client...");
        Receipt refreshed = Parse(tool("refresh", new string[] { "fetch", refreshRoot }));
        // A newer release is accepted; only one older than the minimum is refused.
        if (refreshed.Version < minimumVersion) throw new IOException("The download service has an older client. Please try again later or download the latest Dalrorel package.");
        // The source folder is built from the receipt in the same version-digest form StartWindow
        // uses for active releases.
        string refreshedSource = Path.Combine(refreshRoot, "releases", refreshed.Version + "-" + refreshed.Digest);
        string payload = Path.Combine(refreshRoot, "payload-" + Guid.NewGuid().ToString("N"));
        try {
            CopyPayload(refreshedSource, payload, true);
            note("Installing the verified Dalrorel client...");
            string installed = tool("install-refreshed", new string[] { "install", root, Path.Combine(refreshedSource, ".release.manifest"), Path.Combine(refreshedSource, ".release.signature"), payload });
            Receipt receipt = Parse(installed);
            // The install receipt must repeat the fetched version and digest exactly.
            if (receipt.Version != refreshed.Version || receipt.Digest != refreshed.Digest) throw new IOException("Refreshed installation was not verified.");
            return installed;
        } finally {
            RemovePayload(refreshRoot, payload);
        }
    }
}
