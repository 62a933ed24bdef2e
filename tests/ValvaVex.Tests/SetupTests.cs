/*
 * Exercises the setup program's install, update, uninstall and self-delete steps against temporary
 * folders instead of real install locations. Sandbox builds a root holding a payload folder and a
 * setup exe, then points the static hooks Places.Sandbox, Places.SelfOverride and
 * Payload.DirOverride at it. Each test using it calls Reset in a finally block, so the hooks are
 * cleared and the folder removed before the next test. The remaining tests check parsing of the
 * after link, the order of payload checks, the folder-path helpers, the file helpers and the
 * command line used for self-deletion, each in its own temporary folder.
 */
using System.IO.Pipes;
using ValvaVexSetup;
using Xunit;

namespace ValvaVexSetup.Tests;

/// <summary>The setup's jobs, as far as their steps run without a window or a registry.</summary>
public class SetupTests
{
    /// <summary>A throwaway folder with a fake payload beside a fake setup exe, and every hook on it.</summary>
    static string Sandbox()
    {
        // CreateTempSubdirectory gives each call a fresh, uniquely named folder, so leftovers from
        // an aborted run never collide with a new one.
        var root = Directory.CreateTempSubdirectory("vvx-setup-").FullName;
        var files = Path.Combine(root, "ValvaVex_files");
        Directory.CreateDirectory(files);
        // Each payload file gets «new » plus its name as content, so later assertions can tell
        // copied payload apart from older contents already in the target.
        foreach (var name in Payload.Names) File.WriteAllText(Path.Combine(files, name), "new " + name);
        File.WriteAllText(Path.Combine(root, "ValvaVex_Setup.exe"), "setup");
        // These statics redirect the setup's lookups of its own exe and its payload, and they stay
        // set across tests until Reset clears them.
        Places.Sandbox = root;
        Places.SelfOverride = Path.Combine(root, "ValvaVex_Setup.exe");
        Payload.DirOverride = files;
        return root;
    }

    static void Reset(string root)
    {
        // The hooks are cleared before the folder is deleted; left set, a later test would resolve
        // paths into a folder that no longer exists.
        Places.Sandbox = null; Places.SelfOverride = null; Payload.DirOverride = null;
        Directory.Delete(root, true);
    }

    [Fact]
    public void Install_copies_program_and_uninstaller_then_verify_stops_at_the_files()
    {
        var root = Sandbox();
        try
        {
            var target = Places.DefaultDir;
            Directory.CreateDirectory(target);
            // An existing exe with the content «old» lets the loop below show that CopyProgram
            // overwrites files already in the target.
            File.WriteAllText(Install.ExeIn(target), "old");

            // CopyProgram puts every payload file and the setup exe, as the uninstaller copy, into
            // target; the string argument is a button label, like the one Verify takes.
            Install.CopyProgram(target, "Установить");
            foreach (var name in Payload.Names) Assert.Equal("new " + name, File.ReadAllText(Path.Combine(target, name)));
            Assert.Equal("setup", File.ReadAllText(Install.CopyIn(target)));
            // CopyFilesIn lists the files that make up the uninstaller copy, and each of them must
            // exist after the copy.
            Assert.All(Install.CopyFilesIn(target), f => Assert.True(File.Exists(f), f));

            // The uninstaller copy updating its own folder keeps itself.
            Places.SelfOverride = Install.CopyIn(target);
            // The self path is now the copy inside target, and the check that follows shows its
            // content unchanged after updating that folder.
            Install.CopyProgram(target, "Обновить");
            Assert.Equal("setup", File.ReadAllText(Install.CopyIn(target)));

            // Fake files don't match the built-in sums: the first check fails and names the button.
            var e = Assert.Throws<PlayerFacingException>(() => Install.Verify(target, true, "Обновить"));
            // The title carries the failure text, while Action quotes the label passed to Verify
            // in guillemets.
            Assert.Contains("скопировалась", e.Title);
            Assert.Contains("«Обновить»", e.Action);
        }
        finally { Reset(root); }
    }

    [Fact]
    public async Task Uninstall_asks_the_app_to_quit_and_removes_only_our_files()
    {
        var root = Sandbox();
        try
        {
            var target = Places.DefaultDir;
            Directory.CreateDirectory(target);
            // Every payload file and every copy file is created, so removal faces a complete
            // install.
            foreach (var f in Payload.FilesIn(target).Concat(Install.CopyFilesIn(target))) File.WriteAllText(f, "x");

            // The app runs: it holds the mutex and reads «quit» from its pipe.
            using (var mutex = new Mutex(false, Places.MutexName))
            using (var pipe = new NamedPipeServerStream(Places.PipeName, PipeDirection.In))
            {
                // The reader runs on another task because WaitForConnection blocks until Close
                // connects; the test awaits the line only after Close has returned.
                var line = Task.Run(() => { pipe.WaitForConnection(); return new StreamReader(pipe).ReadLine(); });
                Running.Close(Install.ExeIn(target), false, "Удалить ValvaVex");
                // The 5-second limit keeps a Close that never writes from hanging the suite.
                Assert.Equal("quit", await line.WaitAsync(TimeSpan.FromSeconds(5)));
            }
            // With nothing but the setup's own files present, removal deletes the folder itself.
            Removal.ProgramAndShortcuts(target);
            Assert.False(Directory.Exists(target));

            // Run as the copy: it reads its own folder, and removal leaves the copy for SelfDelete.
            Directory.CreateDirectory(target);
            foreach (var f in Payload.FilesIn(target).Concat(Install.CopyFilesIn(target))) File.WriteAllText(f, "x");
            // notes.txt is not one of the setup's files, so it must survive removal and keeps the
            // folder in place.
            File.WriteAllText(Path.Combine(target, "notes.txt"), "mine");
            Places.SelfOverride = Install.CopyIn(target);
            // SelfIsCopy is true here because SelfOverride now points at the copy inside target.
            Assert.True(Installed.SelfIsCopy);
            Assert.Equal(target, Installed.OfCopy().Dir);
            Assert.Equal("", Installed.OfCopy().Version);
            Removal.ProgramAndShortcuts(target);
            // After removal the folder holds just notes.txt and the three copy files left for
            // SelfDelete; both lists are ordered so listing order doesn't matter.
            Assert.Equal(new[] { "notes.txt", Brand.UninstallerName, Brand.SetupDll, Brand.SetupConfig }.Order(),
                Directory.GetFiles(target).Select(Path.GetFileName).Order());
        }
        finally { Reset(root); }
    }

    [Fact]
    public void Bridge_and_silent_update_find_nothing_registered_here()
    {
        // Builds Downloads/my-game/1.2 with a ready marker and a files folder holding the setup
        // exe, and the test treats that as one downloaded version.
        var root = Directory.CreateTempSubdirectory("vvx-bridge-").FullName;
        var version = Path.Combine(root, "Downloads", "my-game", "1.2");
        var exe = Path.Combine(version, "files", "ValvaVex_Setup.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(Path.Combine(version, "ready"), "");
        Places.SelfOverride = exe;
        try
        {
            // The registry can't be read here, which means nothing is installed: silent update
            // returns 2 on this, and a bridge has nothing to update.
            Assert.Null(Installed.Read());
            // With Installed.Read returning null, DetectWorkBridge finds no bridge for this exe.
            Assert.Null(Program.DetectWorkBridge(exe, false, false));
            // ClearBridgeReady removes the ready marker from the version folder, and the next
            // assertion checks that it is gone.
            Program.ClearBridgeReady(version);
            Assert.False(File.Exists(Path.Combine(version, "ready")));
        }
        finally { Places.SelfOverride = null; Directory.Delete(root, true); }
    }

    /// <summary>
    /// Each row gives the expected result first, then the arguments: a link after /after or behind
    /// an upper-case --AFTER: prefix is taken, while another scheme, a space, a bare scheme, a
    /// missing value and a look-alike switch such as /afterwards all give null.
    /// </summary>
    [Theory]
    [InlineData("valvavex://install/my-game", "/after", "valvavex://install/my-game")]
    [InlineData("valvavex://open/x_1.2", "--AFTER:valvavex://open/x_1.2")]
    [InlineData(null, "/after", "https://example.com")]
    [InlineData(null, "/after", "valvavex://a b")]
    [InlineData(null, "/after", "valvavex://")]
    [InlineData(null, "/after")]
    [InlineData(null, "/afterwards", "valvavex://open/x")]
    public void After_link_is_taken_only_when_safe(string? expected, params string[] args) =>
        Assert.Equal(expected, Program.ParseAfterArg(args));

    [Fact]
    public void After_link_longer_than_160_is_refused() =>
        Assert.Null(Program.ParseAfterArg(["/after", "valvavex://" + new string('a', 150)]));

    [Fact]
    public void Payload_verify_reports_missing_files_before_damaged_ones()
    {
        var dir = Directory.CreateTempSubdirectory("vvx-payload-").FullName;
        Payload.DirOverride = dir;
        try
        {
            // A folder with no payload files at all throws the no-files title.
            Assert.Equal(Texts.NoFilesTitle, Assert.Throws<PlayerFacingException>(Payload.Verify).Title);
            File.WriteAllText(Path.Combine(dir, Payload.Names[0]), "x");
            File.WriteAllText(Path.Combine(dir, Payload.Names[1]), "x");
            // Two names present still counts as missing files, so the missing check comes before
            // any content check.
            Assert.Equal(Texts.NoFilesTitle, Assert.Throws<PlayerFacingException>(Payload.Verify).Title);
            File.WriteAllText(Path.Combine(dir, Payload.Names[2]), "x");
            // With Names[2] written as well, the test expects the content check to fail on these
            // files, giving the damaged title and action.
            var e = Assert.Throws<PlayerFacingException>(Payload.Verify);
            Assert.Equal((Texts.DamagedTitle, Texts.DamagedAction), (e.Title, e.Action));
        }
        finally { Payload.DirOverride = null; Directory.Delete(dir, true); }
    }

    [Fact]
    public void Picked_folder_paths()
    {
        var tmp = Directory.CreateTempSubdirectory("vvx-path-").FullName;
        try
        {
            // ForPick appends a ValvaVex folder to a picked parent, but it keeps a path that
            // already ends in a valvavex folder, even in lower case, and trims its trailing slash.
            Assert.Equal(Path.Combine(tmp, "ValvaVex"), PathUtil.ForPick(tmp));
            Assert.Equal(Path.Combine(tmp, "valvavex"), PathUtil.ForPick(Path.Combine(tmp, "valvavex") + "/"));
            Assert.Null(PathUtil.ForPick(""));
            // Same ignores case and a trailing separator.
            Assert.True(PathUtil.Same(tmp + "/A/", tmp.ToUpperInvariant() + "/a"));
            Assert.False(PathUtil.Same("", ""));
            Assert.False(PathUtil.Same(tmp + "/a", tmp + "/b"));
            // Existing walks up to the nearest folder that exists, here tmp, two levels above.
            Assert.Equal(tmp, PathUtil.Existing(Path.Combine(tmp, "no", "such")));
        }
        finally { Directory.Delete(tmp, true); }
    }

    [Fact]
    public void Files_replace_delete_and_probe()
    {
        var tmp = Directory.CreateTempSubdirectory("vvx-files-").FullName;
        try
        {
            string src = Path.Combine(tmp, "src"), dst = Path.Combine(tmp, "dst");
            File.WriteAllText(src, "new");
            File.WriteAllText(dst, "old and longer");
            // WriteFresh must leave only the source's text, with no tail of the longer old
            // content.
            Files.WriteFresh(src, dst);
            Assert.Equal("new", File.ReadAllText(dst));

            Files.Delete(dst);
            // A second Delete of a file that is already gone must not throw.
            Files.Delete(dst);
            Assert.False(File.Exists(dst));

            // A folder not made yet is probed through its parent, and the probe leaves nothing.
            Assert.True(Files.Writable(Path.Combine(tmp, "new", "ValvaVex")));
            // Only src remains in tmp, so Writable's probe left no file behind.
            Assert.Equal(new[] { src }, Directory.GetFiles(tmp));

            // tmp still holds src, so DeleteDirIfEmpty leaves it, while DeleteDir removes it with
            // its contents and returns true.
            Files.DeleteDirIfEmpty(tmp);
            Assert.True(Directory.Exists(tmp));
            Assert.True(Files.DeleteDir(tmp));
            Assert.False(Directory.Exists(tmp));
        }
        finally { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); }
    }

    [Fact]
    public void Self_delete_removes_the_copy_files_then_the_folder()
    {
        // A folder name with a space checks that every path in the command is quoted.
        var dir = Path.Combine(Path.GetTempPath(), "Val Vex");
        // cmd runs the line with /d /c, pinging the loopback address as a short wait so the
        // calling exe can exit, then del /f /q removes the three copy files and rmdir removes the
        // emptied folder.
        Assert.Equal("/d /c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + Path.Combine(dir, "ValvaVex_Uninstall.exe") + "\" \""
                     + Path.Combine(dir, "ValvaVexSetup.dll") + "\" \"" + Path.Combine(dir, "ValvaVexSetup.runtimeconfig.json")
                     + "\" & rmdir \"" + dir + "\"", SelfDelete.Arguments(dir));
    }
}
