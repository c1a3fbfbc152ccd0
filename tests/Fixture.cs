/*
 * Builds signed releases and the folders and objects that tests run them through. Make zips the
 * members and writes a newline-separated payload (format tag, version, expiry, zip length and
 * digest, then one line per member), and Sign turns it into the envelope under a key made afresh
 * in each test process. Seed, Stage and NewStore place releases into new temporary folders and
 * Store instances that trust that key's modulus. FakeFeed answers an UpdateFeed's HTTP requests in
 * memory from the envelope and zip the test published. Status and Stop read and end a
 * GameSession's run folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Makes releases signed with a key of the tests' own, from the stand-in game's build output.
/// </summary>
static class Fixture {
    /// <summary>
    /// A 3072-bit key; provider type 24 is the RSA and AES provider, which can sign with SHA-256,
    /// and PersistKeyInCsp false keeps the key out of the machine's key store. Envelopes signed in
    /// one test process do not verify in another.
    /// </summary>
    static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(3072, new CspParameters(24)) { PersistKeyInCsp = false };
    /// <summary>
    /// Only the public modulus is handed to the code under test; for 3072 bits it is 384 bytes,
    /// which RuleTests cuts to 383.
    /// </summary>
    internal static readonly byte[] Modulus = Key.ExportParameters(false).Modulus;
    /// <summary>
    /// Sixty-four characters, the length of a lowercase hex SHA-256 digest, so it fits slot names
    /// and payload lines without being the digest of any content.
    /// </summary>
    internal static readonly string Hash = new string('a', 64);

    /// <summary>
    /// Slot is parsed back from the envelope, so tests compare against the name the launcher's own
    /// parser derives.
    /// </summary>
    internal sealed class Built { internal byte[] Envelope, Zip; internal string Slot; }

    /// <summary>
    /// Throws if the build did not copy these three files beside the test assembly.
    /// </summary>
    internal static Dictionary<string, byte[]> GameFiles() {
        string output = AppDomain.CurrentDomain.BaseDirectory;
        return new[] { "Rissalto.Game.exe", "Lottatori/NGA.rfl", "Lottatori/SCINI.rfl" }.ToDictionary(name => name, name => File.ReadAllBytes(Path.Combine(output, name)));
    }

    /// <summary>Signs members and expiry as given; zipped, when set, replaces the package's content.</summary>
    internal static Built Make(string version, Dictionary<string, byte[]> members = null, DateTime? expires = null, Dictionary<string, byte[]> zipped = null) {
        // With zipped given, the signed member lines describe members while the package holds
        // other content, so the zip's own length and digest still match and only the member checks
        // can fail.
        members = members ?? GameFiles();
        byte[] zip = Zip(zipped ?? members);
        // Expiry defaults to 30 days ahead and is written as UTC with a literal Z, for example
        // 2030-01-01T00:00:00Z.
        var lines = new List<string> { "rissalto-windows-x64/1", version, (expires ?? DateTime.UtcNow.AddDays(30)).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), zip.Length.ToString(), Digest(zip) };
        // One line per member, for example "Lottatori/NGA.rfl 1234 " followed by 64 hex digits.
        lines.AddRange(members.Select(member => member.Key + " " + member.Value.Length + " " + Digest(member.Value)));
        byte[] envelope = Sign(string.Join("\n", lines) + "\n");
        return new Built { Envelope = envelope, Zip = zip, Slot = Release.Read(envelope, Modulus).Slot };
    }

    internal static byte[] Sign(string payload) {
        byte[] bytes = Encoding.ASCII.GetBytes(payload);
        // The envelope is two ASCII lines: the payload in base64, then a PKCS#1 v1.5 SHA-256
        // signature over the payload bytes in base64.
        return Encoding.ASCII.GetBytes(Convert.ToBase64String(bytes) + "\n" + Convert.ToBase64String(Key.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"))) + "\n");
    }

    static byte[] Zip(Dictionary<string, byte[]> files) {
        using (var memory = new MemoryStream()) {
            // leaveOpen is true, and the archive is disposed before ToArray because disposing
            // writes the central directory; reading earlier would give an incomplete zip.
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                foreach (var file in files) using (Stream entry = archive.CreateEntry(file.Key).Open()) entry.Write(file.Value, 0, file.Value.Length);
            return memory.ToArray();
        }
    }

    /// <summary>
    /// Lowercase hex with BitConverter's dashes removed, matching the digests in the payload.
    /// </summary>
    static string Digest(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// Each call makes a new uniquely named folder under the temp path; nothing here deletes it.
    /// </summary>
    internal static string Folder() { string path = Path.Combine(Path.GetTempPath(), "rissalto-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }

    internal static Store NewStore() { return new Store(Folder(), Modulus); }

    /// <summary>A folder holding the release as it is bundled beside the launcher.</summary>
    internal static string Seed(Built release) {
        string folder = Folder();
        File.WriteAllBytes(Path.Combine(folder, "release.rissalto"), release.Envelope);
        File.WriteAllBytes(Path.Combine(folder, "payload.zip"), release.Zip);
        return folder;
    }

    internal static Release Stage(Store store, Built release) {
        Release read = store.ReadEnvelope(release.Envelope);
        // Stages from a fresh seed folder's payload.zip, so each call works on its own copy of the
        // package.
        store.Stage(read, Path.Combine(Seed(release), "payload.zip"));
        return read;
    }

    internal static string Status(GameSession session) { return File.ReadAllText(Path.Combine(session.DirectoryPath, "status")); }

    /// <summary>
    /// The process is killed and waited for before the session is disposed, so it has exited before
    /// the session is cleaned up.
    /// </summary>
    internal static void Stop(GameSession session) { session.Game.Kill(); session.Game.WaitForExit(); session.Dispose(); }
}

/// <summary>Answers the feed's requests from releases the test published; anything else is 404.</summary>
sealed class FakeFeed : HttpMessageHandler {
    /// <summary>
    /// Keyed by the last segment of the request path, so latest.rissalto and package names are
    /// looked up wherever they sit in the URL.
    /// </summary>
    readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
    /// <summary>
    /// When set, bodies come from a stream that cannot seek, so StreamContent reports no length and
    /// the client learns the size only by reading.
    /// </summary>
    internal bool WithoutLength;

    /// <summary>
    /// Replaces latest.rissalto and adds the package under a name built from the version, e.g.
    /// 1.1.0 gives RISSALTO-1.1.0-windows-x64.zip; packages published earlier stay available.
    /// </summary>
    internal void Publish(string version, Fixture.Built release) { files["latest.rissalto"] = release.Envelope; files["RISSALTO-" + version + "-windows-x64.zip"] = release.Zip; }

    internal void Put(string name, byte[] bytes) { files[name] = bytes; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) {
        byte[] body;
        if (!files.TryGetValue(request.RequestUri.Segments.Last(), out body)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        HttpContent content = WithoutLength ? new StreamContent(new Unseekable(body)) : (HttpContent)new ByteArrayContent(body);
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
    }

    /// <summary>
    /// The localhost address is never dialled: every request goes to SendAsync above.
    /// </summary>
    internal UpdateFeed Feed() { return new UpdateFeed(new Uri("https://localhost:8443/latest.rissalto"), this); }

    sealed class Unseekable : MemoryStream { internal Unseekable(byte[] bytes) : base(bytes) { } public override bool CanSeek { get { return false; } } }
}
