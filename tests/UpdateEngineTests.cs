/*
 * Runs UpdateEngine end to end against a ReleaseServer on loopback. xUnit builds a new instance
 * for each test, so every test gets its own temp folder holding a "published" client tree, an
 * empty "game" install folder and the server's "server" folder. Dispose stops the server and
 * deletes the whole folder. The helpers publish the client tree as a numbered release, run a check
 * followed by an update on a fresh engine, and read installed files back. The tests cover
 * signature and sequence checks, install and update, repair, pause and resume, crash recovery,
 * launcher self-update, folder rules, manifest checks, ranged resume and Program.Quote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalviren;
using Xunit;

public sealed class UpdateEngineTests : IDisposable
{
    /// <summary>
    /// The assembly that holds UpdateEngine is published as the launcher build, so a downloaded
    /// launcher can be compared byte for byte with it.
    /// </summary>
    static readonly string Launcher = typeof(UpdateEngine).Assembly.Location;
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so concurrent test instances never share
    /// a folder.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "mellebex-" + Guid.NewGuid().ToString("N"));
    readonly string client, game;
    readonly ReleaseServer server;

    /// <summary>
    /// Seeds release content shared by all tests; a test changes, adds or deletes files under
    /// client before it calls Publish. Wow.exe must stay, since the Verify test shows a release
    /// without it is refused.
    /// </summary>
    public UpdateEngineTests()
    {
        client = Path.Combine(temp, "published");
        game = Path.Combine(temp, "game");
        server = new ReleaseServer(Path.Combine(temp, "server"));
        Write("Wow.exe", "wow 1");
        Write("DalvirenCore.bin", "core 1");
        Write("DalvirenProtection.dll", "protection 1");
        Write("Data/a.pak", "data a 1");
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(temp, true);
    }

    void Write(string relative, string text)
    {
        var path = Path.Combine(client, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    string Installed(string relative) { return File.ReadAllText(Path.Combine(game, relative)); }

    /// <summary>
    /// Sequence n publishes version "1.n" with the note "Notas n", so Publish(2) yields "1.2",
    /// which the tamper test edits. The launcher version defaults to the engine's own, so no
    /// launcher update is needed unless a test asks for one.
    /// </summary>
    string Publish(long sequence, string launcherVersion = null)
    {
        return server.Publish(client, Launcher, launcherVersion ?? UpdateEngine.LauncherVersion, sequence, "1." + sequence, "Notas " + sequence);
    }

    UpdateEngine Engine() { return new UpdateEngine(game, server.BaseUrl); }

    /// <summary>
    /// Each call builds a new engine, so only what is on disk carries over between runs. CheckAsync
    /// has to run before UpdateAsync. The tests expect true when files were changed and false when
    /// the install already matched.
    /// </summary>
    async Task<bool> Update(bool repair = false, Action<UpdateProgress> progress = null, CancellationToken token = default)
    {
        using (var engine = Engine())
        {
            engine.Progress = progress;
            await engine.CheckAsync(token);
            return await engine.UpdateAsync(repair, token);
        }
    }

    [Fact]
    public async Task CheckTakesASignedReleaseAndRefusesATamperedOrLowerOne()
    {
        var signed = Publish(2);
        using (var engine = Engine())
        {
            // CheckAsync returns the verified release, and SignedEnvelope keeps the exact text
            // that was served.
            Assert.Equal(2, (await engine.CheckAsync(CancellationToken.None)).sequence);
            Assert.Equal(signed, engine.SignedEnvelope);
            await engine.UpdateAsync(false, CancellationToken.None);

            var envelope = UpdateEngine.Json.Deserialize<Envelope>(signed);
            // Changing the version inside the payload while keeping the old signature must make
            // the check fail with InvalidDataException.
            var payload = Encoding.UTF8.GetString(Convert.FromBase64String(envelope.payload)).Replace("\"1.2\"", "\"9.9\"");
            envelope.payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
            File.WriteAllText(Path.Combine(server.Folder, "latest.json"), UpdateEngine.Json.Serialize(envelope));
            await Assert.ThrowsAsync<InvalidDataException>(() => engine.CheckAsync(CancellationToken.None));

            // Release 1 is validly signed, but its sequence is below the 2 already installed, so
            // it is still refused.
            Publish(1);
            await Assert.ThrowsAsync<InvalidDataException>(() => engine.CheckAsync(CancellationToken.None));
        }
    }

    [Fact]
    public async Task InstallsIntoAnEmptyFolderThenUpdatesKeepingTheUsersConfig()
    {
        // Data/b.pak has the same bytes as Data/a.pak, so both map to one chunk object.
        // WTF/Config.wtf is a file the release marks as seed.
        Write("Data/old.pak", "dropped later");
        Write("WTF/Config.wtf", "SET gxWindow 1");
        Write("Data/b.pak", "data a 1");
        Publish(1);
        Assert.True(await Update());
        Assert.Equal("wow 1", Installed("Wow.exe"));
        Assert.Equal("data a 1", Installed("Data/b.pak"));
        Assert.Equal("SET gxWindow 1", Installed("WTF/Config.wtf"));
        Assert.True(File.Exists(Path.Combine(game, ".dalviren", "state.json")));
        Assert.True(File.Exists(Path.Combine(game, ".dalviren", "installed-release.json")));
        // A second run with no new release has nothing to do and returns false.
        Assert.False(await Update());

        // The user's edit must survive release 2 even though release 2 publishes a different
        // Config.wtf. Data/old.pak, no longer published, must be removed from the game folder.
        File.WriteAllText(Path.Combine(game, "WTF", "Config.wtf"), "SET gxWindow 0");
        Write("Data/a.pak", "data a 2");
        Write("WTF/Config.wtf", "SET gxWindow 2");
        File.Delete(Path.Combine(client, "Data", "old.pak"));
        Publish(2);
        Assert.True(await Update());
        Assert.Equal("data a 2", Installed("Data/a.pak"));
        Assert.False(File.Exists(Path.Combine(game, "Data", "old.pak")));
        Assert.Equal("SET gxWindow 0", Installed("WTF/Config.wtf"));
    }

    [Fact]
    public async Task RepairRestoresAFileThatAnUpdatePassesOver()
    {
        Publish(1);
        await Update();
        // A whole-second write time, which every file system keeps exactly, is stamped by an update.
        var wow = Path.Combine(game, "Wow.exe");
        var written = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Once the write time is stamped, a normal update finds nothing to do.
        File.SetLastWriteTimeUtc(wow, written);
        Assert.False(await Update());
        // "wow X" has the same five-byte length as "wow 1", and the old write time is put back.
        // Size and time then match, so a plain update leaves the changed file in place and only
        // repair brings back the published bytes.
        File.WriteAllText(wow, "wow X");
        File.SetLastWriteTimeUtc(wow, written);

        Assert.False(await Update());
        Assert.Equal("wow X", Installed("Wow.exe"));
        Assert.True(await Update(repair: true));
        Assert.Equal("wow 1", Installed("Wow.exe"));
    }

    [Fact]
    public async Task PauseKeepsTheInstalledFilesAndResumeReusesWhatWasStaged()
    {
        Publish(1);
        await Update();
        // With 8192-byte chunks, each 20000-byte file splits into 8192 + 8192 + 3616 bytes. staged
        // holds the object paths of a.pak's three chunks.
        server.ChunkSize = 8192;
        Write("Data/a.pak", new string('a', 20000));
        Write("Wow.exe", new string('w', 20000));
        var staged = UpdateEngine.Verify(Publish(2)).files.Single(f => f.path == "Data/a.pak").chunks.Select(c => "objects/" + c.hash.Substring(0, 2) + "/" + c.hash).ToList();

        using (var pause = new CancellationTokenSource())
        {
            // Cancelling from the progress callback pauses the update partway through. The token
            // makes the call end in OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Update(false, p => { if (p.title == "Preparando 2 de 2") pause.Cancel(); }, pause.Token));
        }
        // The pause must leave the release 1 files in place, after at least a.pak's first chunk
        // was fetched.
        Assert.Equal("data a 1", Installed("Data/a.pak"));
        Assert.Equal("wow 1", Installed("Wow.exe"));
        Assert.Contains(staged[0], server.Requests);

        // On resume, none of a.pak's chunk objects is requested again, so what was staged before
        // the pause is reused.
        server.Requests.Clear();
        Assert.True(await Update());
        Assert.Equal(new string('a', 20000), Installed("Data/a.pak"));
        Assert.Equal(new string('w', 20000), Installed("Wow.exe"));
        Assert.Empty(server.Requests.Intersect(staged));
    }

    [Fact]
    public async Task RecoverRollsBackAnUpdateInterruptedMidwayThroughItsSwaps()
    {
        var previous = Publish(1);
        await Update();
        Write("Data/a.pak", "data a 2");
        Write("Data/b.pak", "data b 2");
        var next = Publish(2);

        // The state a crash leaves after both swaps: the old a.pak in rollback/, the new files in place.
        var work = Path.Combine(game, ".dalviren");
        // The backup name is the hash of the relative path's UTF-8 bytes plus ".bak", kept under
        // rollback/.
        var backup = Path.Combine(work, "rollback", UpdateEngine.Hash(Encoding.UTF8.GetBytes("Data/a.pak")) + ".bak");
        Directory.CreateDirectory(Path.GetDirectoryName(backup));
        File.Move(Path.Combine(game, "Data", "a.pak"), backup);
        File.WriteAllText(Path.Combine(game, "Data", "a.pak"), "data a 2");
        File.WriteAllText(Path.Combine(game, "Data", "b.pak"), "data b 2");
        // old = true means a.pak existed before and was moved to rollback/. old = false means
        // b.pak is new. Recovery restores a.pak and deletes b.pak, then clears the backup and the
        // journal and puts back the previous envelope and sequence 1.
        var journal = new Journal { envelope = next, previous = previous };
        journal.entries.Add(new JournalEntry { path = "Data/a.pak", old = true, started = true });
        journal.entries.Add(new JournalEntry { path = "Data/b.pak", old = false, started = true });
        File.WriteAllText(Path.Combine(work, "transaction.json"), UpdateEngine.Json.Serialize(journal));

        using (var engine = Engine())
        {
            engine.Recover();
            Assert.Equal(1, engine.State().sequence);
        }
        Assert.Equal("data a 1", Installed("Data/a.pak"));
        Assert.False(File.Exists(Path.Combine(game, "Data", "b.pak")));
        Assert.False(File.Exists(backup));
        Assert.False(File.Exists(Path.Combine(work, "transaction.json")));
        Assert.Equal(previous, File.ReadAllText(Path.Combine(work, "installed-release.json")));
    }

    [Fact]
    public async Task SelfUpdateDownloadsTheLauncherAndSwapsItOverTheTarget()
    {
        using (var engine = Engine())
        {
            var signed = Publish(1);
            await engine.CheckAsync(CancellationToken.None);
            // At the same version, the running launcher needs no update, while a file with other
            // content does.
            Assert.False(engine.LauncherUpdateNeeded(Launcher));
            Assert.True(engine.LauncherUpdateNeeded(Path.Combine(client, "Wow.exe")));
            var downloaded = await engine.DownloadLauncher(CancellationToken.None);
            Assert.Equal(File.ReadAllBytes(Launcher), File.ReadAllBytes(downloaded));
            Assert.Equal(signed, File.ReadAllText(Path.Combine(Path.GetDirectoryName(downloaded), "release.json")));

            // A higher published version forces the update, while a lower one (0.1) never does,
            // even for a file whose content differs.
            Publish(2, "999.0");
            await engine.CheckAsync(CancellationToken.None);
            Assert.True(engine.LauncherUpdateNeeded(Launcher));
            Publish(3, "0.1");
            await engine.CheckAsync(CancellationToken.None);
            Assert.False(engine.LauncherUpdateNeeded(Path.Combine(client, "Wow.exe")));

            // ApplySelfUpdate is private and static, so it is reached by reflection. Reflection
            // wraps any exception it throws in TargetInvocationException.
            var apply = typeof(Program).GetMethod("ApplySelfUpdate", BindingFlags.NonPublic | BindingFlags.Static);
            var request = Path.Combine(temp, "request.json");
            Action<string> applyTo = name =>
            {
                File.WriteAllText(request, UpdateEngine.Json.Serialize(new SelfUpdateRequest { parent = int.MaxValue, target = Path.Combine(temp, name), root = game, envelope = signed }));
                apply.Invoke(null, new object[] { request });
            };
            // A target named Other.exe is refused with an IOException and is never written.
            Assert.IsType<IOException>(Assert.Throws<TargetInvocationException>(() => applyTo("Other.exe")).InnerException);
            var target = Path.Combine(temp, "MelleBex (2).exe");
            File.WriteAllText(target, "old launcher");
            applyTo("MelleBex (2).exe");
            Assert.Equal(File.ReadAllBytes(Launcher), File.ReadAllBytes(target));
            // The replaced launcher is kept next to the target with a ".previous" suffix.
            Assert.Equal("old launcher", File.ReadAllText(target + ".previous"));
        }
    }

    [Fact]
    public void ChoosingAFolderRefusesADriveRootAndAFolderBehindALink()
    {
        // A drive root is refused as an install folder.
        Assert.Throws<IOException>(() => new UpdateEngine(Path.GetPathRoot(temp)));
        Directory.CreateDirectory(game);
        var link = Path.Combine(temp, "link");
        // The symlink is created with the ln command, so this test needs ln on the PATH.
        Process.Start("ln", "-s " + game + " " + link).WaitForExit();
        // The same folder reached through the link is refused, while its real path is accepted
        // even though Cliente does not exist yet.
        Assert.Throws<IOException>(() => new UpdateEngine(Path.Combine(link, "Cliente")));
        new UpdateEngine(Path.Combine(game, "Cliente")).Dispose();
    }

    [Fact]
    public void VerifyRefusesUnsafeOrRepeatedPathsAMissingCoreFileAndAWrongTotal()
    {
        var signed = Publish(1);
        // Each fault is applied to a fresh copy of release 1 and then signed with the valid key,
        // so only the content checks can reject it. The faults are parent traversal, a reserved
        // device name, a duplicate that differs only in case, a missing Wow.exe with the total
        // fixed to match, and a total that is one byte off.
        var faults = new Action<Release>[]
        {
            r => r.files[0].path = "../x",
            r => r.files[0].path = "Data/CON.pak",
            r => r.files[0].path = r.files[1].path.ToUpperInvariant(),
            r => { r.totalBytes -= r.files.Single(f => f.path == "Wow.exe").size; r.files.RemoveAll(f => f.path == "Wow.exe"); },
            r => r.totalBytes++,
        };
        foreach (var fault in faults)
        {
            var release = UpdateEngine.Verify(signed);
            fault(release);
            Assert.Throws<InvalidDataException>(() => UpdateEngine.Verify(server.Sign(release)));
        }
    }

    [Fact]
    public async Task DownloadResumesAPartFileWithARangeRequest()
    {
        // 1000 bytes is below the default chunk size, so Wow.exe is one chunk. Its 300-byte .part
        // file must be resumed with bytes=300-999 and deleted once the download is complete.
        Write("Wow.exe", new string('w', 1000));
        var chunk = UpdateEngine.Verify(Publish(1)).files.Single(f => f.path == "Wow.exe").chunks.Single();
        var part = Path.Combine(game, ".dalviren", "downloads", chunk.hash + ".part");
        Directory.CreateDirectory(Path.GetDirectoryName(part));
        File.WriteAllText(part, new string('w', 300));

        Assert.True(await Update());
        Assert.Contains("objects/" + chunk.hash.Substring(0, 2) + "/" + chunk.hash + " bytes=300-999", server.Requests);
        Assert.Equal(new string('w', 1000), Installed("Wow.exe"));
        Assert.False(File.Exists(part));
    }

    [Fact]
    public void QuoteWrapsAPathWithoutItsTrailingBackslashAndRefusesAQuote()
    {
        // The trailing backslash is dropped because a backslash right before the closing quote
        // would escape that quote in a Windows command line. A path that contains a quote cannot
        // be quoted and is refused.
        Assert.Equal("\"C:\\Juegos\\Dalviren\"", Program.Quote("C:\\Juegos\\Dalviren\\"));
        Assert.Throws<ArgumentException>(() => Program.Quote("C:\\a\"b"));
    }
}
