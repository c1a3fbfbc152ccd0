/*
 * Checks the parsing and safety rules with small hand-made inputs and with full releases from
 * Fixture. Valid is a pipe-separated payload template that Expand turns into the signed newline
 * format, with {h} replaced by Fixture.Hash; its sizes and digests match no real file, so it is
 * only parsed, never installed. The other tests cover package contents, the state file, expiry and
 * short downloads on the feed, and which version folders cleanup keeps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>The rules and error paths the jobs rest on.</summary>
public class RuleTests {
    /// <summary>
    /// Fields in order: format tag, version, expiry, zip length, zip digest, then one member per
    /// entry as name, size and digest.
    /// </summary>
    const string Valid = "rissalto-windows-x64/1|1.0.0|2030-01-01T00:00:00Z|10|{h}|Rissalto.Game.exe 1 {h}|Lottatori/NGA.rfl 1 {h}|Lottatori/SCINI.rfl 1 {h}";

    [Fact]
    public void EnvelopeNeedsTheKeyShapeAndASignature() {
        byte[] envelope = Fixture.Sign(Expand(Valid));
        // The untouched payload must parse without throwing.
        Release.Read(envelope, Fixture.Modulus);
        // 383 bytes, one short of a 3072-bit modulus.
        var shortKey = new byte[383];
        Array.Copy(Fixture.Modulus, shortKey, 383);
        Assert.Throws<InvalidDataException>(() => Release.Read(envelope, shortKey));
        var lowKey = (byte[])Fixture.Modulus.Clone();
        // Clearing the top bit keeps 384 bytes but makes the modulus shorter than 3072 bits, which
        // is also refused.
        lowKey[0] &= 0x7f;
        Assert.Throws<InvalidDataException>(() => Release.Read(envelope, lowKey));
        string[] lines = Encoding.ASCII.GetString(envelope).Split('\n');
        // A payload with zip length 11 paired with the signature of the original: the shape is
        // valid, so the failure is the signature check's CryptographicException.
        byte[] other = Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.ASCII.GetBytes(Expand(Valid.Replace("|10|", "|11|")))) + "\n" + lines[1] + "\n");
        Assert.Throws<CryptographicException>(() => Release.Read(other, Fixture.Modulus));
    }

    /// <summary>
    /// Each case changes one piece of a validly signed payload: format version 2, an extra member
    /// Game.dll, a second NGA member differing only in case, an unknown member name, a zip length
    /// with a leading zero, a size with a plus sign, and a size of zero.
    /// </summary>
    [Theory]
    [InlineData("x64/1", "x64/2")]
    [InlineData("SCINI.rfl 1 {h}", "SCINI.rfl 1 {h}|Game.dll 1 {h}")]
    [InlineData("SCINI.rfl 1 {h}", "SCINI.rfl 1 {h}|lottatori/nga.RFL 1 {h}")]
    [InlineData("SCINI", "OTHER")]
    [InlineData("|10|", "|010|")]
    [InlineData("exe 1", "exe +1")]
    [InlineData("exe 1", "exe 0")]
    public void EnvelopeRefusesABadPayload(string valid, string bad) {
        Assert.Throws<InvalidDataException>(() => Release.Read(Fixture.Sign(Expand(Valid.Replace(valid, bad))), Fixture.Modulus));
    }

    [Fact]
    public void PackageMustHoldExactlyTheSignedMembers() {
        var store = Fixture.NewStore();
        var members = Fixture.GameFiles();
        var missing = new Dictionary<string, byte[]>(members);
        missing.Remove("Lottatori/SCINI.rfl");
        var renamed = new Dictionary<string, byte[]>(missing) { ["Lottatori/OTHER.rfl"] = members["Lottatori/SCINI.rfl"] };
        // Same name and length as the real file but all zero bytes, so only the digest differs.
        var altered = new Dictionary<string, byte[]>(members) { ["Lottatori/NGA.rfl"] = new byte[members["Lottatori/NGA.rfl"].Length] };
        foreach (var zipped in new[] { missing, renamed, altered }) {
            var release = Fixture.Make("1.0.0", members, null, zipped);
            Exception failure = Record.Exception(() => Fixture.Stage(store, release));
            // Either exception type is accepted; the message shows the actual failure if neither
            // is thrown.
            Assert.True(failure is InvalidDataException || failure is CryptographicException, failure?.ToString());
        }
        // Failed staging leaves no version folder behind.
        Assert.Empty(Directory.GetDirectories(store.Versions));
        var good = Fixture.Make("1.0.0");
        Fixture.Stage(store, good);
        // A file added to an installed slot after staging makes ReadInstalled reject it.
        File.WriteAllText(Path.Combine(store.DirectoryFor(good.Slot), "extra.dll"), "x");
        Assert.Throws<InvalidDataException>(() => store.ReadInstalled(good.Slot));
    }

    [Theory]
    [InlineData("1\n\n\n\n1.0.0\n0")]
    [InlineData("1\n1.1.0-{h}\n\n\n1.0.0\n0\n")]
    [InlineData("1\n1.0.0-{h}\n\n\n1.0.0\n1\n")]
    public void StateFileMustBeWellFormed(string state) {
        string root = Fixture.Folder();
        File.WriteAllText(Path.Combine(root, "state"), state.Replace("{h}", Fixture.Hash));
        Assert.Throws<InvalidDataException>(() => new Store(root, Fixture.Modulus));
    }

    [Fact]
    public void FeedRefusesExpiredFarDatedAndShortReleases() {
        var store = Fixture.NewStore();
        var server = new FakeFeed();
        using (UpdateFeed feed = server.Feed()) {
            // Expired one minute ago.
            server.Publish("1.0.0", Fixture.Make("1.0.0", null, DateTime.UtcNow.AddMinutes(-1)));
            Assert.Equal("invalid", feed.Check(store, CancellationToken.None));
            // Dated 46 days ahead, further than the 30 days Make uses by default, and refused as
            // well.
            server.Publish("1.0.0", Fixture.Make("1.0.0", null, DateTime.UtcNow.AddDays(46)));
            Assert.Equal("invalid", feed.Check(store, CancellationToken.None));
            var release = Fixture.Make("1.0.0");
            server.Publish("1.0.0", release);
            // The package is 100 bytes short while the envelope signs the full length; with no
            // length sent, the shortfall shows only after reading, and the check reports
            // unavailable and leaves nothing behind.
            server.Put("RISSALTO-1.0.0-windows-x64.zip", release.Zip.Take(release.Zip.Length - 100).ToArray());
            server.WithoutLength = true;
            Assert.Equal("unavailable", feed.Check(store, CancellationToken.None));
            Assert.Equal("", store.State.Pending);
            Assert.Empty(Directory.GetFiles(store.Root, "download-*"));
            Assert.Empty(Directory.GetDirectories(store.Versions));
        }
    }

    [Fact]
    public void CleanupKeepsReferencedSlots() {
        var store = Fixture.NewStore();
        // notes is not a slot name and must survive cleanup; the 0.9.0 slot, which no state field
        // references, and the .staging-1 folder must not.
        string[] kept = { "1.0.0-" + Fixture.Hash, "1.1.0-" + Fixture.Hash, "1.2.0-" + Fixture.Hash, "notes" };
        foreach (string name in kept) Directory.CreateDirectory(Path.Combine(store.Versions, name));
        Directory.CreateDirectory(Path.Combine(store.Versions, "0.9.0-" + Fixture.Hash));
        Directory.CreateDirectory(Path.Combine(store.Versions, ".staging-1"));
        store.State.Active = kept[1];
        store.State.Previous = kept[0];
        store.State.Pending = kept[2];
        store.Cleanup();
        // Both lists are sorted ordinally because GetDirectories gives no fixed order.
        Array.Sort(kept, StringComparer.Ordinal);
        string[] left = Array.ConvertAll(Directory.GetDirectories(store.Versions), Path.GetFileName);
        Array.Sort(left, StringComparer.Ordinal);
        Assert.Equal(kept, left);
    }

    /// <summary>
    /// Turns "a|b" into "a\nb\n": fields become lines and the payload ends with a newline.
    /// </summary>
    static string Expand(string payload) { return payload.Replace("|", "\n").Replace("{h}", Fixture.Hash) + "\n"; }
}
