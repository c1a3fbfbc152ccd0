/*
 * Checks RSA-signed release descriptions and installs the packages they describe into per-version
 * directories. Release.Read checks a two-line envelope (base64 payload and signature) against a
 * 3072-bit public modulus, then parses the payload into a version, an expiry, the package size and
 * digest, and a list of members with sizes and SHA-256 digests. Extract hashes the whole package
 * before opening it as a zip, then writes each entry while checking it against its member line.
 * VerifyInstalled hashes an installed directory again and rejects extra entries. Store keeps a
 * versions folder and a small state file of active, previous and pending slots. Stage, Queue,
 * CommitTrial and Cleanup move releases through those slots, using Paths for reparse-point checks,
 * bounded reads and replace-by-rename writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

sealed class Release {
    internal const string Game = "Rissalto.Game.exe";
    internal const int EnvelopeLimit = 16 * 1024;
    const long PackageLimit = 1024L * 1024 * 1024;
    const long ExpandedLimit = 2048L * 1024 * 1024;
    /// <summary>
    /// Three dot-separated decimal parts with no leading zeros and at most five digits each, so
    /// "1.20.3" matches and "1.020.3" does not; ParseVersion then caps each part at 65535, because
    /// five digits allow up to 99999.
    /// </summary>
    static readonly Regex VersionPattern = new Regex(@"\A(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\z");
    static readonly Regex DigestPattern = new Regex(@"\A[0-9a-f]{64}\z");
    /// <summary>
    /// Member must sit under "Lottatori/", have a base name of 1 to 48 characters starting with a
    /// letter or digit, and end in ".rfl", all case-insensitive. The lookahead rejects device names
    /// followed by a dot, so "Lottatori/con.rfl" fails while "Lottatori/NGA.rfl" passes.
    /// </summary>
    static readonly Regex FighterPattern = new Regex(@"\ALottatori/(?!CON\.|PRN\.|AUX\.|NUL\.|COM[1-9]\.|LPT[1-9]\.)[A-Za-z0-9][A-Za-z0-9_-]{0,47}\.rfl\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    internal Version Version;
    internal DateTime ExpiresUtc;
    internal long Length;
    internal string Digest;
    internal byte[] Envelope;
    internal readonly Dictionary<string, ReleaseFile> Files = new Dictionary<string, ReleaseFile>(StringComparer.Ordinal);
    /// <summary>
    /// Directory name for an installed release. Versions contain no hyphen, so IsSlot and
    /// SlotVersion can split at the first hyphen to recover the version, leaving the 64-hex digest
    /// after it.
    /// </summary>
    internal string Slot { get { return Version + "-" + Digest; } }
    internal string PackageName { get { return "RISSALTO-" + Version + "-windows-x64.zip"; } }
    internal static Version ParseVersion(string value) {
        Version version;
        if (!VersionPattern.IsMatch(value) || !Version.TryParse(value, out version) || version.Major > 65535 || version.Minor > 65535 || version.Build > 65535) throw new InvalidDataException("Invalid release version.");
        return version;
    }
    internal static bool IsSlot(string slot) {
        if (string.IsNullOrEmpty(slot)) return false;
        int separator = slot.IndexOf('-');
        if (separator < 0 || !DigestPattern.IsMatch(slot.Substring(separator + 1))) return false;
        try { ParseVersion(slot.Substring(0, separator)); return true; } catch (InvalidDataException) { return false; }
    }
    /// <summary>
    /// Callers pass only slots already accepted by IsSlot or ReadSlot, so the hyphen is present.
    /// </summary>
    internal static Version SlotVersion(string slot) { return ParseVersion(slot.Substring(0, slot.IndexOf('-'))); }
    internal static Release Read(byte[] envelope, byte[] modulus) {
        string[] outer = Lines(envelope, EnvelopeLimit);
        // Lines removes the final newline, so a valid envelope is exactly "payload\nsignature\n".
        // A 384-byte modulus with its top bit set is a full 3072-bit key.
        if (outer.Length != 2 || modulus.Length != 384 || (modulus[0] & 0x80) == 0) throw new InvalidDataException("Invalid signed release envelope or public key.");
        byte[] payload = Convert.FromBase64String(outer[0]);
        byte[] signature = Convert.FromBase64String(outer[1]);
        // The public key is imported into a temporary provider and, with persistence off, is not
        // kept in a key container after disposal.
        using (var authority = new RSACryptoServiceProvider(new CspParameters(24))) {
            authority.PersistKeyInCsp = false;
            authority.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = new byte[] { 1, 0, 1 } });
            // The signature must be exactly modulus-sized. VerifyData hashes the payload with
            // SHA-256 and checks a PKCS#1 v1.5 signature.
            if (signature.Length != modulus.Length || !authority.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("Invalid release signature.");
        }
        // The payload is parsed only after its signature checks out. Its lines are schema,
        // version, expiry, package length, package digest, then one line per member, so 8 to 69
        // lines allows 3 to 64 members.
        outer = Lines(payload, EnvelopeLimit);
        if (outer.Length < 8 || outer.Length > 69 || outer[0] != "rissalto-windows-x64/1") throw new InvalidDataException("Invalid release schema.");
        DateTime expires;
        if (!DateTime.TryParseExact(outer[2], "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires)) throw new InvalidDataException("Invalid release expiry.");
        // The raw envelope is kept so Stage can write it as the receipt, and ReadInstalled can
        // verify it again later.
        var release = new Release { Version = ParseVersion(outer[1]), ExpiresUtc = expires, Length = Size(outer[3], PackageLimit), Digest = HashText(outer[4]), Envelope = envelope };
        // This set compares case-insensitively, so two members that differ only in case are
        // rejected even though Files itself is ordinal.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        for (int offset = 5; offset < outer.Length; offset++) {
            string[] parts = outer[offset].Split(' ');
            // A member line is "name size digest" with single spaces; a doubled space yields an
            // empty part and fails the count of three.
            if (parts.Length != 3 || (parts[0] != Game && parts[0] != "GODOT-NOTICES.txt" && !FighterPattern.IsMatch(parts[0])) || !names.Add(parts[0])) throw new InvalidDataException("Invalid or duplicate release member.");
            var member = new ReleaseFile { Name = parts[0], Length = Size(parts[1], ExpandedLimit), Digest = HashText(parts[2]) };
            // Each member is capped at 2 GiB by Size, and the running sum is capped too: two 1.5
            // GiB members fail on the second.
            expanded += member.Length;
            if (expanded > ExpandedLimit) throw new InvalidDataException("Release exceeds expanded size limit.");
            release.Files.Add(member.Name, member);
        }
        if (!release.Files.ContainsKey(Game) || !release.Files.ContainsKey("Lottatori/NGA.rfl") || !release.Files.ContainsKey("Lottatori/SCINI.rfl")) throw new InvalidDataException("Missing required release members.");
        return release;
    }
    /// <summary>
    /// The package bytes are hashed against the signed digest before ZipArchive parses them, and
    /// Position is reset because that check reads to the end.
    /// </summary>
    internal void Extract(string package, string destination) {
        Paths.Regular(package, false);
        using (FileStream input = File.OpenRead(package)) {
            Verify(input, Stream.Null, Length, Digest);
            input.Position = 0;
            using (var archive = new ZipArchive(input, ZipArchiveMode.Read)) {
                // An equal count, the ordinal lookup and the seen set together make each listed
                // member appear exactly once under its exact name.
                if (archive.Entries.Count != Files.Count) throw new InvalidDataException("Invalid archive entry count.");
                Directory.CreateDirectory(Path.Combine(destination, "Lottatori"));
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    ReleaseFile expected;
                    // entry.Length is the size declared in the archive; Verify still counts the
                    // bytes actually read.
                    if (!Files.TryGetValue(entry.FullName, out expected) || !seen.Add(entry.FullName) || entry.Length != expected.Length) throw new InvalidDataException("Unexpected archive member.");
                    string target = Path.Combine(destination, expected.Name.Replace('/', Path.DirectorySeparatorChar));
                    // CreateNew refuses an existing file. Flush(true) pushes data to disk before
                    // Stage moves the directory into place.
                    using (Stream source = entry.Open()) using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { Verify(source, output, expected.Length, expected.Digest); output.Flush(true); }
                }
            }
        }
    }
    internal void VerifyInstalled(string directory) {
        Paths.Regular(directory, true);
        Paths.Regular(Path.Combine(directory, "Lottatori"), true);
        // The top-level check compares bare file names, so only slash-free keys (the game
        // executable and the notices file) can match there. Fighter keys match only inside
        // Lottatori.
        var allowed = new HashSet<string>(Files.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (string entry in Directory.GetFileSystemEntries(directory)) {
            string name = Path.GetFileName(entry);
            // The receipt written by Stage is the one extra file allowed at the top level.
            if (name != "Lottatori" && name != Store.Receipt && !allowed.Contains(name)) throw new InvalidDataException("Unexpected installed member.");
        }
        string lottatori = Path.Combine(directory, "Lottatori");
        foreach (string entry in Directory.GetFileSystemEntries(lottatori)) if (!allowed.Contains("Lottatori/" + Path.GetFileName(entry))) throw new InvalidDataException("Unexpected installed fighter.");
        foreach (ReleaseFile expected in Files.Values) {
            string path = Path.Combine(directory, expected.Name.Replace('/', Path.DirectorySeparatorChar));
            Paths.Regular(path, false);
            // Regular above rejects a member that is a reparse point before it is opened and
            // hashed.
            using (FileStream stream = File.OpenRead(path)) Verify(stream, Stream.Null, expected.Length, expected.Digest);
        }
    }
    /// <summary>
    /// Copies input to output while hashing it, and stops as soon as more than size bytes arrive.
    /// Stream.Null as output makes it a hash-only check. The digest is rendered as lowercase hex to
    /// match DigestPattern exactly.
    /// </summary>
    static void Verify(Stream input, Stream output, long size, string digest) {
        var buffer = new byte[128 * 1024];
        using (SHA256 sha = SHA256.Create()) using (var layer = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write)) {
            long total = 0; int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { total += read; if (total > size) throw new InvalidDataException("Oversized file."); layer.Write(buffer, 0, read); output.Write(buffer, 0, read); }
            if (total != size) throw new InvalidDataException("Incomplete file.");
            // FlushFinalBlock finishes the hash, so sha.Hash is only valid after this call.
            layer.FlushFinalBlock();
            string actual = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            if (actual != digest) throw new CryptographicException("Release member digest mismatch.");
        }
    }
    /// <summary>
    /// Input must be non-empty, within maximum, end in LF, and contain only printable ASCII plus
    /// LF, which rejects CR and tabs. "a\nb\n" yields ["a", "b"].
    /// </summary>
    static string[] Lines(byte[] bytes, int maximum) {
        if (bytes.Length == 0 || bytes.Length > maximum || bytes[bytes.Length - 1] != 10) throw new InvalidDataException("Invalid release text length.");
        foreach (byte value in bytes) if ((value < 32 && value != 10) || value > 126) throw new InvalidDataException("Invalid release text.");
        return Encoding.ASCII.GetString(bytes, 0, bytes.Length - 1).Split('\n');
    }
    static long Size(string raw, long maximum) {
        // NumberStyles.None allows digits only. The round-trip check rejects leading zeros: "007"
        // parses to 7, but "7" != "007".
        long value; if (!long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out value) || value < 1 || value > maximum || raw != value.ToString(CultureInfo.InvariantCulture)) throw new InvalidDataException("Invalid release member size.");
        return value;
    }
    static string HashText(string raw) { if (!DigestPattern.IsMatch(raw)) throw new InvalidDataException("Invalid SHA-256 digest."); return raw; }
}
static class Paths {
    /// <summary>
    /// Throws when the path is a reparse point (symlink or junction) or is not of the expected
    /// kind. File.GetAttributes throws when the path is missing.
    /// </summary>
    internal static void Regular(string path, bool directory) {
        FileAttributes attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0 || ((attributes & FileAttributes.Directory) != 0) != directory) throw new InvalidDataException("Unexpected filesystem entry.");
    }
    internal static byte[] ReadBounded(string path, int maximum) {
        Regular(path, false);
        using (FileStream stream = File.OpenRead(path)) {
            // The length is checked before allocating. The loop handles short reads, and a zero
            // read before the buffer is full throws.
            if (stream.Length > maximum) throw new InvalidDataException("Oversized local file.");
            var bytes = new byte[(int)stream.Length];
            int offset = 0;
            while (offset < bytes.Length) { int read = stream.Read(bytes, offset, bytes.Length - offset); if (read == 0) throw new EndOfStreamException(); offset += read; }
            return bytes;
        }
    }
    internal static void WriteAtomic(string path, string value) { WriteAtomic(path, Encoding.ASCII.GetBytes(value)); }
    internal static void WriteAtomic(string path, byte[] bytes) {
        // The temporary file sits next to the target, so the final rename stays on the same
        // volume. It is flushed to disk before it replaces or becomes the target. On success the
        // rename consumes it; on failure the finally block deletes it.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
            if (File.Exists(path)) { Regular(path, false); File.Replace(temporary, path, null); } else File.Move(temporary, path);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
/// <summary>
/// Defaults used when no state file exists: no slots, no trial, and version floor 0.0.0.
/// </summary>
sealed class InstallState { internal bool Trial; internal string Active = "", Previous = "", Pending = ""; internal Version Highest = new Version(0,0,0); }
sealed class Store {
    internal const string Receipt = "release.rissalto";
    internal readonly string Root;
    internal readonly string Versions;
    internal readonly InstallState State;
    readonly byte[] modulus;
    readonly string statePath;
    internal Store(string root, byte[] modulus) {
        Root = root; this.modulus = modulus; Versions = Path.Combine(root, "versions"); Directory.CreateDirectory(Versions); Paths.Regular(Versions, true);
        statePath = Path.Combine(root, "state"); State = new InstallState();
        if (!File.Exists(statePath)) return;
        // The state file has six LF-terminated fields, so splitting yields seven with an empty
        // last one, e.g. "1\nACTIVE\n\n\n1.2.3\n0\n".
        string[] fields = Encoding.ASCII.GetString(Paths.ReadBounded(statePath, 1024)).Split('\n');
        if (fields.Length != 7 || fields[0] != "1" || fields[6] != "" || (fields[5] != "0" && fields[5] != "1")) throw new InvalidDataException("Invalid installation state.");
        State.Active = ReadSlot(fields[1]); State.Previous = ReadSlot(fields[2]); State.Pending = ReadSlot(fields[3]); State.Highest = Release.ParseVersion(fields[4]); State.Trial = fields[5] == "1";
        // Highest must be at least every referenced slot's version, because IsNew compares
        // incoming releases against it.
        foreach (string slot in new[] { State.Active, State.Previous, State.Pending }) if (slot != "" && Release.SlotVersion(slot).CompareTo(State.Highest) > 0) throw new InvalidDataException("Invalid installation version floor.");
        // A trial must refer to a pending slot.
        if (State.Trial && State.Pending == "") throw new InvalidDataException("Missing pending trial.");
    }
    static string ReadSlot(string slot) { if (slot != "" && !Release.IsSlot(slot)) throw new InvalidDataException("Invalid installed release reference."); return slot; }
    /// <summary>
    /// Writes the same layout the constructor reads; the trailing "" produces the final newline.
    /// </summary>
    internal void Save() { Paths.WriteAtomic(statePath, string.Join("\n", "1", State.Active, State.Previous, State.Pending, State.Highest.ToString(), State.Trial ? "1" : "0", "")); }
    internal string DirectoryFor(string slot) { if (!Release.IsSlot(slot)) throw new InvalidDataException("Invalid version directory."); return Path.Combine(Versions, slot); }
    internal Release ReadInstalled(string slot) {
        string dir = DirectoryFor(slot);
        Paths.Regular(dir, true);
        Release release = ReadReceipt(Path.Combine(dir, Receipt));
        // The receipt's version and digest must equal the directory name before its contents are
        // hashed.
        if (release.Slot != slot) throw new InvalidDataException("Installed version does not match receipt.");
        release.VerifyInstalled(dir);
        return release;
    }
    internal Release ReadReceipt(string path) { return ReadEnvelope(Paths.ReadBounded(path, Release.EnvelopeLimit)); }
    internal Release ReadEnvelope(byte[] envelope) { return Release.Read(envelope, modulus); }
    internal void Stage(Release release, string package) {
        string dir = DirectoryFor(release.Slot);
        // An existing slot directory is verified again instead of being extracted a second time;
        // any mismatch throws.
        if (Directory.Exists(dir)) { ReadInstalled(release.Slot); return; }
        string stage = Path.Combine(Versions, ".staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage); Paths.Regular(stage, true);
        // The receipt is written last and the directory is renamed only after every member
        // verified, so a slot name never holds a partial extraction. After a successful move, the
        // finally block finds nothing to remove.
        try { release.Extract(package, stage); Paths.WriteAtomic(Path.Combine(stage, Receipt), release.Envelope); Directory.Move(stage, dir); }
        finally { if (Directory.Exists(stage)) BestEffortRemove(stage); }
    }
    internal bool IsNew(Release release) { return release.Version.CompareTo(State.Highest) > 0; }
    /// <summary>
    /// Updates Pending and Highest, then restores both if saving fails, so memory and disk agree.
    /// </summary>
    internal void Queue(Release release) { string oldPending = State.Pending; Version oldHighest = State.Highest; State.Pending = release.Slot; State.Highest = release.Version; try { Save(); } catch { State.Pending = oldPending; State.Highest = oldHighest; throw; } }
    /// <summary>
    /// Pending becomes Active and Active becomes Previous; the old Previous is dropped from the
    /// state and becomes eligible for Cleanup.
    /// </summary>
    internal void CommitTrial() { State.Previous = State.Active; State.Active = State.Pending; ClearTrial(); }
    internal void ClearTrial() { State.Pending = ""; State.Trial = false; Save(); }
    internal void Cleanup() {
        foreach (string entry in Directory.GetDirectories(Versions)) {
            string name = Path.GetFileName(entry);
            if (name == State.Active || name == State.Previous || name == State.Pending) continue;
            // Only slot-shaped names and staging leftovers are removed; any other directory under
            // versions is left alone.
            if (Release.IsSlot(name) || name.StartsWith(".staging-", StringComparison.Ordinal)) BestEffortRemove(entry);
        }
    }
    internal static void BestEffortRemove(string directory) {
        // Deletes depth-first. At the first reparse point it stops the whole removal without
        // following it. IO and access errors are swallowed, so it may leave a partial tree.
        try { Paths.Regular(directory, true); foreach (string entry in Directory.GetFileSystemEntries(directory)) { FileAttributes attributes = File.GetAttributes(entry); if ((attributes & FileAttributes.ReparsePoint) != 0) return; if ((attributes & FileAttributes.Directory) != 0) BestEffortRemove(entry); else File.Delete(entry); } Directory.Delete(directory); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
