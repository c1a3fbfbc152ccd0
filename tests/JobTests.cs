/*
 * Each test builds a Store in a new temporary folder, gives it releases made by Fixture and drives
 * Launcher, UpdateFeed or GameSession as they are used together. Saved state is checked by opening
 * a second Store on the same root, which shows what reached disk rather than what is held in
 * memory. Tests that start a game must end it with Fixture.Stop in a finally block, and every wait
 * is bounded by Health.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>One test for each job of the launcher, through its own classes as Launcher.Main joins them.</summary>
public class JobTests {
    /// <summary>
    /// Upper bound for health checks and spin waits; a wait that exceeds it fails the test.
    /// </summary>
    static readonly TimeSpan Health = TimeSpan.FromSeconds(30);

    [Fact]
    public void BundledReleaseIsInstalledAndAnOlderOneIsNotUsed() {
        var store = Fixture.NewStore();
        var launcher = new Launcher(store, null);
        var newer = Fixture.Make("1.1.0");
        launcher.UseSeed(Fixture.Seed(newer));
        // A second Store reads the state file, proving the seed install was persisted.
        var saved = new Store(store.Root, Fixture.Modulus).State;
        Assert.Equal(newer.Slot, saved.Active);
        Assert.Equal(new Version(1, 1, 0), saved.Highest);
        // Throws if the slot folder does not hold exactly its release's files, as RuleTests shows
        // for an extra file.
        store.ReadInstalled(newer.Slot);
        // 1.0.0 lies below the recorded highest version 1.1.0, so this seed is neither installed
        // nor queued and only one version folder exists afterwards.
        launcher.UseSeed(Fixture.Seed(Fixture.Make("1.0.0")));
        Assert.Equal(newer.Slot, store.State.Active);
        Assert.Equal("", store.State.Pending);
        Assert.Single(Directory.GetDirectories(store.Versions));
    }

    [Fact]
    public void FeedCheckAnswersEachStatus() {
        var store = Fixture.NewStore();
        var server = new FakeFeed();
        using (UpdateFeed feed = server.Feed()) {
            // Nothing is published yet, so the feed answers 404.
            Assert.Equal("unavailable", feed.Check(store, CancellationToken.None));
            var release = Fixture.Make("1.0.0");
            server.Publish("1.0.0", release);
            bool preparing = false;
            // The callback runs during a check that goes on to stage the release.
            Assert.Equal("staged", feed.Check(store, CancellationToken.None, () => preparing = true));
            Assert.True(preparing);
            Assert.Equal(release.Slot, store.State.Pending);
            store.ReadInstalled(release.Slot);
            store.CommitTrial();
            // Once the staged slot is read and committed, the same release counts as current.
            Assert.Equal("current", feed.Check(store, CancellationToken.None));
            server.Publish("0.9.0", Fixture.Make("0.9.0"));
            // 0.9.0 is below the highest version seen, so it is held back rather than staged.
            Assert.Equal("held", feed.Check(store, CancellationToken.None));
            byte[] tampered = (byte[])release.Envelope.Clone();
            // Flips one bit ten bytes from the end, inside the base64 signature line, so the
            // signature no longer matches.
            tampered[tampered.Length - 10] ^= 1;
            server.Put("latest.rissalto", tampered);
            Assert.Equal("invalid", feed.Check(store, CancellationToken.None));
            // Checks also leave no download-* temporary files in the store root.
            Assert.Empty(Directory.GetFiles(store.Root, "download-*"));
        }
    }

    [Fact]
    public void InstalledSlotStartsAndIsJudgedHealthy() {
        var store = Fixture.NewStore();
        var launcher = new Launcher(store, null);
        launcher.UseSeed(Fixture.Seed(Fixture.Make("1.0.0")));
        string status = "current";
        // status is passed by reference because StartGame can change it, as the rollback test
        // shows.
        GameSession session = launcher.StartGame(ref status, Health);
        try {
            Assert.False(session.Game.HasExited);
            // The game writes its version to ready, proving it ran from the installed slot.
            Assert.Equal("1.0.0\n", File.ReadAllText(Path.Combine(session.DirectoryPath, "ready")));
            Assert.Equal("current\n", Fixture.Status(session));
        } finally { Fixture.Stop(session); }
        // A game that writes ready and exits with 0 before the first poll is healthy too.
        var files = Fixture.GameFiles();
        // A game compiled here writes ready and returns from Main at once, exiting with code 0.
        string game = "static class Quits { static void Main() { System.IO.File.WriteAllText(System.Environment.GetEnvironmentVariable(\"RISSALTO_UPDATE_SESSION\") + \"/ready\", \"1.0.0\\n\"); } }";
        using (var compiler = new Microsoft.CSharp.CSharpCodeProvider())
            files["Rissalto.Game.exe"] = File.ReadAllBytes(compiler.CompileAssemblyFromSource(new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(Fixture.Folder(), "Quits.exe") }, game).PathToAssembly);
        using (var quits = new GameSession(store, Fixture.Stage(store, Fixture.Make("1.0.0", files)).Slot, "current")) {
            // Waiting for exit first makes the health check judge a process that has already
            // ended.
            quits.Game.WaitForExit();
            Assert.True(quits.WaitForHealthy(Health));
        }
    }

    [Fact]
    public void PendingSlotThatStartsIsCommittedAsUpdated() {
        var store = Fixture.NewStore();
        var launcher = new Launcher(store, null);
        var old = Fixture.Make("1.0.0");
        launcher.UseSeed(Fixture.Seed(old));
        store.Queue(Fixture.Stage(store, Fixture.Make("1.1.0")));
        // The pending slot name is taken before starting, since starting promotes it to active.
        string pending = store.State.Pending, status = "staged";
        GameSession session = launcher.StartGame(ref status, Health);
        try {
            Assert.Equal("updated\n", Fixture.Status(session));
            var saved = new Store(store.Root, Fixture.Modulus).State;
            Assert.Equal(pending, saved.Active);
            Assert.Equal(old.Slot, saved.Previous);
            Assert.Equal("", saved.Pending);
            // The trial flag on disk is cleared once the started update is judged healthy.
            Assert.False(saved.Trial);
        } finally { Fixture.Stop(session); }
    }

    [Fact]
    public void SlotsThatCannotStartFallBackToRollbackOrFail() {
        var files = Fixture.GameFiles();
        // These bytes are no executable, so a slot holding them cannot start.
        files["Rissalto.Game.exe"] = Encoding.ASCII.GetBytes("not a game\n");
        var store = Fixture.NewStore();
        var launcher = new Launcher(store, null);
        var good = Fixture.Make("1.0.0");
        launcher.UseSeed(Fixture.Seed(good));
        var broken = Fixture.Make("1.1.0", files);
        store.Queue(Fixture.Stage(store, broken));
        string status = "staged";
        // Starting the broken pending slot falls back to the good active one and switches status
        // to rollback through the reference.
        GameSession session = launcher.StartGame(ref status, Health);
        try {
            Assert.Equal("rollback", status);
            Assert.Equal("rollback\n", Fixture.Status(session));
            Assert.Equal(good.Slot, store.State.Active);
            Assert.Equal("", store.State.Pending);
            Assert.False(new Store(store.Root, Fixture.Modulus).State.Trial);
        } finally { Fixture.Stop(session); }
        // A failing active slot hands over to the previous one, which becomes active.
        Fixture.Stage(store, broken);
        store.State.Previous = good.Slot;
        store.State.Active = broken.Slot;
        status = "current";
        session = launcher.StartGame(ref status, Health);
        try {
            Assert.Equal("rollback\n", Fixture.Status(session));
            Assert.Equal(good.Slot, store.State.Active);
            // After taking over, the previous slot is cleared, so a second failure has nowhere to
            // fall back.
            Assert.Equal("", store.State.Previous);
        } finally { Fixture.Stop(session); }
        store.State.Active = broken.Slot;
        Fixture.Stage(store, broken);
        // With the broken slot active and no previous slot, starting throws IOException instead of
        // returning a session.
        Assert.Throws<IOException>(() => launcher.StartGame(ref status, Health));
    }

    [Fact]
    public void ReleaseStagedWhileTheGameRunsIsRequestedAndStarted() {
        var store = Fixture.NewStore();
        var server = new FakeFeed();
        using (UpdateFeed feed = server.Feed()) {
            var launcher = new Launcher(store, feed);
            var old = Fixture.Make("1.0.0");
            launcher.UseSeed(Fixture.Seed(old));
            // Run loops on a background task so the test can act while the game is up.
            Task run = Task.Run(() => launcher.Run("current"));
            // One run-* folder means a game session exists before the update is published.
            Assert.True(SpinWait.SpinUntil(() => Directory.GetDirectories(store.Root, "run-*").Length == 1, Health));
            var update = Fixture.Make("1.1.0");
            server.Publish("1.1.0", update);
            Assert.Equal("staged", feed.Check(store, CancellationToken.None));
            // The running game sees the request, exits with 73, and the launcher starts the update.
            Assert.True(SpinWait.SpinUntil(() => store.State.Active == update.Slot, Health));
            Assert.Equal(old.Slot, store.State.Previous);
            string folder = Directory.GetDirectories(store.Root, "run-*").Single();
            Assert.Equal("updated\n", File.ReadAllText(Path.Combine(folder, "status")));
            // An exit the launcher did not ask for ends the loop.
            File.WriteAllText(Path.Combine(folder, "request"), "9.9.9\n");
            Assert.True(run.Wait(Health));
            Assert.Empty(Directory.GetDirectories(store.Root, "run-*"));
        }
    }

    [Fact]
    public void SecondLeaseOnTheLockIsRefused() {
        string root = Fixture.Folder();
        using (FileStream lease = Launcher.TryLease(root)) {
            Assert.NotNull(lease);
            // While the first lease is open a second one on the same root gives null rather than
            // throwing.
            Assert.Null(Launcher.TryLease(root));
        }
        // Disposing the first lease frees the lock for a new one.
        using (FileStream again = Launcher.TryLease(root)) Assert.NotNull(again);
    }

    [Fact]
    public void LauncherIsCopiedIntoTheStoreUnlessTheCopyIsAsNew() {
        var store = Fixture.NewStore();
        var launcher = new Launcher(store, null);
        // InstallLauncher is private, so it is reached by reflection.
        MethodInfo install = typeof(Launcher).GetMethod("InstallLauncher", BindingFlags.Instance | BindingFlags.NonPublic);
        string destination = Path.Combine(store.Root, "RISSALTO.exe");
        // A file that is not an assembly at the destination is overwritten with the launcher's own
        // assembly.
        File.WriteAllText(destination, "not an assembly");
        install.Invoke(launcher, null);
        Assert.Equal(File.ReadAllBytes(typeof(Launcher).Assembly.Location), File.ReadAllBytes(destination));
        // A copy of the same version stays as it is.
        byte[] sameVersion = File.ReadAllBytes(typeof(JobTests).Assembly.Location);
        File.WriteAllBytes(destination, sameVersion);
        install.Invoke(launcher, null);
        Assert.Equal(sameVersion, File.ReadAllBytes(destination));
    }
}
