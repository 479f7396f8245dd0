/*
 * Installs and uninstalls the app from a package embedded in this executable, either through a WPF
 * setup window or through command-line modes that the program passes to new copies of itself.
 * Installation checks the target folder, unpacks and validates the embedded archive into a
 * temporary stage, adds the uninstaller and a marker file, and then commits each file with
 * per-file backups so a failure can be rolled back. Work that needs administrator rights runs in
 * an elevated child started with "--install-files" or "--remove-files", and the parent waits for
 * its exit code. Uninstalling copies the executable to the temp folder and restarts it with
 * "--remove", so the installed uninstaller can be deleted after the window process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;

internal static class Setup {
    internal const string AppFile = "R VPN.exe";
    internal const string UninstallFile = "R VPN Uninstall.exe";
    internal const string Marker = GarleTo.WindowsShell.Marker;
    private const string MarkerValue = GarleTo.WindowsShell.MarkerValue;
    /// <summary>
    /// Whitelist of relative paths the embedded archive must contain, each exactly once; it has 15
    /// entries, which also set the progress scale during unpacking.
    /// </summary>
    private static readonly string[] PackageFiles = new[] {
        AppFile, "R VPN.exe.config", "README.md", "GARLETO.Settings.json",
        "core/GARLETO.EngineHost.exe", "core/sing-box.exe", "core/sing-box-LICENSE.txt", "core/wintun.dll", "core/wintun-LICENSE.txt",
        "fonts/Comfortaa-Regular.ttf", "fonts/Comfortaa-SemiBold.ttf", "fonts/Comfortaa-Bold.ttf", "fonts/Comfortaa-OFL.txt",
        "fonts/BebasNeue-Regular.ttf", "fonts/BebasNeue-OFL.txt"
    };
    /// <summary>
    /// Every file that installation writes and removal deletes, the 15 package files plus the
    /// uninstaller and marker, 17 in all.
    /// </summary>
    private static readonly string[] AllFiles = PackageFiles.Concat(new[] { UninstallFile, Marker }).ToArray();
    private static readonly string ProfileDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "R VPN");
    internal static readonly string DefaultDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "GARLETO");
    [STAThread]
    public static int Main(string[] args) {
        // Two-argument forms are the elevated child modes started by RunElevated; their exit code
        // is what the waiting parent checks.
        if (args.Length == 2) {
            try {
                // An empty Progress is passed because the elevated child has no window to report
                // to.
                if (args[0] == "--install-files") { InstallFiles(args[1], new Progress<int>()); return 0; }
                if (args[0] == "--remove-files") { RemoveFiles(args[1]); return 0; }
            } catch (Exception error) { GarleTo.BrandDialog.Notify(null, "R PROXY", error.Message); return 1; }
        }
        int pid;
        // Four-argument form comes from Uninstall: folder, waiting process id, and "1" to also
        // delete profile files.
        if (args.Length == 4 && args[0] == "--remove" && int.TryParse(args[2], out pid)) return RemoveAndNotify(args[1], pid, args[3] == "1");
        var self = Assembly.GetExecutingAssembly().Location;
        // The same executable acts as uninstaller when it runs under the uninstaller file name,
        // and then the folder it sits in is the one to remove.
        var removing = string.Equals(Path.GetFileName(self), UninstallFile, StringComparison.OrdinalIgnoreCase);
        var window = new SetupWindow(removing, removing ? Path.GetDirectoryName(self) : DefaultDirectory);
        return new Application().Run(window);
    }
    internal static Geometry ReadLogo() {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.svg")) {
            // A null resolver stops the loader from fetching any external resource the SVG refers
            // to.
            var document = new XmlDocument { XmlResolver = null };
            document.Load(stream);
            // Matches by local name, so the SVG namespace does not matter; only the first path
            // child of the root element is used.
            var path = document.DocumentElement.SelectSingleNode("*[local-name()='path']");
            return Geometry.Parse(path.Attributes["d"].Value);
        }
    }
    internal static void StartApp(string folder) { Process.Start(new ProcessStartInfo(Path.Combine(folder, AppFile)) { WorkingDirectory = folder }); }
    internal static void Install(string path, bool desktop, bool startMenu, IProgress<int> progress) {
        path = Path.GetFullPath(path);
        // When elevation is needed, the child does all file work and its progress is not seen
        // here, so the bar jumps from 15 to 90.
        if (NeedsElevation(path)) {
            progress.Report(15);
            RunElevated("--install-files", path);
        } else InstallFiles(path, progress);
        progress.Report(90);
        if (desktop) WriteShortcut(Environment.SpecialFolder.DesktopDirectory, path);
        if (startMenu) WriteShortcut(Environment.SpecialFolder.Programs, path);
        progress.Report(100);
    }
    private static bool NeedsElevation(string path) {
        using (var identity = WindowsIdentity.GetCurrent()) {
            if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return false;
        }
        // A trailing separator is added to both sides so that, for example, "C:\Program Files2\x"
        // does not match the root "C:\Program Files".
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var roots = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }.Select(Environment.GetFolderPath).Where(root => !string.IsNullOrEmpty(root));
        return roots.Any(root => full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }
    private static void RunElevated(string action, string path) {
        try {
            // Trailing separators are trimmed because a backslash just before the closing quote
            // would escape that quote when the child parses its command line.
            var info = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, action + " \"" + path.TrimEnd(Path.DirectorySeparatorChar) + "\"");
            info.UseShellExecute = true;
            // The runas verb only works through shell execute, which is why UseShellExecute is
            // set.
            info.Verb = "runas";
            using (var process = Process.Start(info)) {
                if (process == null) throw new IOException("Не удалось запустить операцию от имени администратора.");
                process.WaitForExit();
                if (process.ExitCode != 0) throw new IOException("Не удалось изменить файлы R PROXY.");
            }
        } catch (System.ComponentModel.Win32Exception error) {
            // Native error 1223 is raised when the elevation prompt is declined, and is turned
            // into a readable message.
            if (error.NativeErrorCode == 1223) throw new IOException("Запрос прав администратора отменён.");
            throw;
        }
    }
    private static void InstallFiles(string path, IProgress<int> progress) {
        path = Path.GetFullPath(path);
        // Rejects a drive root and any path where the folder or one of its ancestors is a reparse
        // point.
        if (Path.GetPathRoot(path) == path || IsLinked(path)) throw new IOException("Выберите обычную папку для R PROXY.");
        // A non-empty folder is accepted only if it is already recognised as an installation, so
        // upgrades work but unrelated folders are not overwritten.
        if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any() && !GarleTo.WindowsShell.IsInstalled(path)) throw new IOException("Выберите пустую папку или существующую папку установки R PROXY.");
        if (Process.GetProcessesByName("R VPN").Any()) throw new IOException("Выберите «Выход» в меню значка R PROXY рядом с часами перед установкой.");
        // Files are first unpacked to a unique temp folder, so a bad archive never touches the
        // target folder.
        var stage = Path.Combine(Path.GetTempPath(), "garleto-setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try {
            using (var package = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip"))
            using (var archive = new ZipArchive(package, ZipArchiveMode.Read)) {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in archive.Entries) {
                    var name = entry.FullName.Replace('\\', '/');
                    if (name.EndsWith("/", StringComparison.Ordinal)) continue;
                    // Entries must sit under the fixed six-character prefix; for example "R
                    // VPN/core/wintun.dll" becomes "core/wintun.dll" after Substring(6).
                    if (!name.StartsWith("R VPN/", StringComparison.Ordinal)) throw new InvalidDataException();
                    name = name.Substring(6);
                    // Unknown names and duplicates are rejected, so nothing outside the whitelist
                    // is written and no file overwrites another.
                    if (!PackageFiles.Contains(name) || !seen.Add(name)) throw new InvalidDataException();
                    var target = Path.Combine(stage, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target);
                    // Unpacking fills 0 to 70 percent: after 3 of 15 files this reports 3 * 70 /
                    // 15 = 14.
                    progress.Report(seen.Count * 70 / PackageFiles.Length);
                }
                // Missing entries fail here, because each accepted name was counted exactly once.
                if (seen.Count != PackageFiles.Length) throw new InvalidDataException();
            }
            using (var uninstaller = Assembly.GetExecutingAssembly().GetManifestResourceStream("uninstall.exe"))
            using (var target = File.Create(Path.Combine(stage, UninstallFile))) uninstaller.CopyTo(target);
            File.WriteAllText(Path.Combine(stage, Marker), MarkerValue);
            Commit(stage, path);
            progress.Report(90);
        } finally { RemoveKnownFiles(stage, AllFiles); }
    }
    private static void Commit(string stage, string path) {
        Directory.CreateDirectory(path);
        var committed = new List<string>();
        try {
            foreach (var name in AllFiles) {
                var target = Path.Combine(path, name);
                // An existing settings file is kept so user settings survive an upgrade; it is
                // also left out of committed, so rollback never touches it.
                if (name == "GARLETO.Settings.json" && File.Exists(target)) continue;
                if (IsLinked(target)) throw new IOException("Папка установки содержит ссылку.");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                var replacement = target + ".garleto-new";
                var backup = target + ".garleto-backup";
                // Leftover .garleto-new or .garleto-backup files mean an earlier run stopped
                // midway, and overwriting them could lose its backup.
                if (File.Exists(replacement) || File.Exists(backup)) throw new IOException("Завершите предыдущую установку.");
                File.Copy(Path.Combine(stage, name), replacement);
                try {
                    // File.Replace swaps in the new file and keeps the old one as backup, which
                    // the rollback below restores.
                    if (File.Exists(target)) File.Replace(replacement, target, backup, true);
                    else File.Move(replacement, target);
                } finally { if (File.Exists(replacement)) File.Delete(replacement); }
                committed.Add(name);
            }
        } catch {
            foreach (var name in committed.AsEnumerable().Reverse()) {
                var target = Path.Combine(path, name);
                var backup = target + ".garleto-backup";
                if (File.Exists(backup)) File.Replace(backup, target, null, true);
                else File.Delete(target);
            }
            throw;
        }
        // Backups are deleted only after every file has been committed.
        foreach (var name in committed) {
            var backup = Path.Combine(path, name) + ".garleto-backup";
            if (File.Exists(backup)) File.Delete(backup);
        }
    }
    private static bool IsLinked(string path) {
        // Walks from the path up to its root, where GetDirectoryName returns null; any existing
        // ancestor with a reparse point counts as linked.
        while (!string.IsNullOrEmpty(path)) {
            if ((Directory.Exists(path) || File.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return true;
            path = Path.GetDirectoryName(path);
        }
        return false;
    }
    private static void WriteShortcut(Environment.SpecialFolder folder, string directory) {
        // Old shortcuts under either name that point at this folder are removed first, so only one
        // remains.
        RemoveShortcut(folder, directory);
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        // Without the WScript.Shell COM class registered, no shortcut is created and no error is
        // raised.
        if (shellType == null) return;
        dynamic shell = Activator.CreateInstance(shellType);
        var shortcutPath = Path.Combine(Environment.GetFolderPath(folder), "R PROXY.lnk");
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = Path.Combine(directory, AppFile);
        shortcut.IconLocation = Path.Combine(directory, AppFile) + ",0";
        shortcut.WorkingDirectory = directory;
        shortcut.Save();
        GarleTo.WindowsShell.UpdateShortcutIdentity(shortcutPath);
    }
    private static void RemoveShortcut(Environment.SpecialFolder folder, string directory) {
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType == null) return;
        dynamic shell = Activator.CreateInstance(shellType);
        foreach (var name in new[] { "R VPN.lnk", "R PROXY.lnk" }) {
            var path = Path.Combine(Environment.GetFolderPath(folder), name);
            if (!File.Exists(path)) continue;
            dynamic shortcut = shell.CreateShortcut(path);
            // Only shortcuts whose target is this folder's executable are deleted, so shortcuts
            // for other install folders stay.
            if (string.Equals((string)shortcut.TargetPath, Path.Combine(directory, AppFile), StringComparison.OrdinalIgnoreCase)) File.Delete(path);
        }
    }
    internal static void Uninstall(string path, bool removeProfile) {
        if (Process.GetProcessesByName("R VPN").Any()) throw new IOException("Выберите «Выход» в меню значка R PROXY рядом с часами перед удалением.");
        // The running uninstaller lives inside the install folder, so a temp copy does the removal
        // after this process exits.
        var copy = Path.Combine(Path.GetTempPath(), "garleto-uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(Assembly.GetExecutingAssembly().Location, copy);
        // Passes the current process id so the copy can wait for this window process to exit
        // before deleting files.
        var info = new ProcessStartInfo(copy, "--remove \"" + path.TrimEnd(Path.DirectorySeparatorChar) + "\" " + Process.GetCurrentProcess().Id + " " + (removeProfile ? "1" : "0"));
        info.UseShellExecute = false;
        info.WorkingDirectory = Path.GetTempPath();
        info.WindowStyle = ProcessWindowStyle.Hidden;
        Process.Start(info);
    }
    private static int RemoveAndNotify(string path, int processId, bool removeProfile) {
        try {
            try {
                // Waits up to ten seconds; if the process is still running, it gives up with exit
                // code 1 and no message.
                using (var process = Process.GetProcessById(processId)) { if (!process.WaitForExit(10000)) return 1; }
            } catch (ArgumentException) { }
            if (NeedsElevation(path)) RunElevated("--remove-files", path);
            else RemoveFiles(path);
            RemoveShortcut(Environment.SpecialFolder.DesktopDirectory, path);
            RemoveShortcut(Environment.SpecialFolder.Programs, path);
            GarleTo.WindowsShell.SetLaunchAtSignIn(Path.Combine(path, AppFile), false);
            // Only these three known profile files are deleted, along with any folders left empty.
            if (removeProfile) RemoveKnownFiles(ProfileDirectory, new[] { "Client/state.dat", "Preview/state.dat", "privacy.json" });
            GarleTo.BrandDialog.Notify(null, "R PROXY", "R PROXY удалён.");
            return 0;
        } catch (Exception) {
            GarleTo.BrandDialog.Notify(null, "R PROXY", "Не удалось завершить удаление. Закройте R PROXY и повторите.");
            return 1;
        }
    }
    private static void RemoveFiles(string path) {
        path = Path.GetFullPath(path);
        // Removal requires a folder that IsInstalled recognises and no reparse point on its path,
        // so an arbitrary folder is not emptied.
        if (IsLinked(path) || !GarleTo.WindowsShell.IsInstalled(path)) throw new IOException("Выберите действительную папку установки R PROXY.");
        if (Process.GetProcessesByName("R VPN").Any()) throw new IOException("Выберите «Выход» в меню значка R PROXY рядом с часами перед удалением.");
        RemoveKnownFiles(path, AllFiles);
    }
    private static void RemoveKnownFiles(string path, IEnumerable<string> names) {
        // If the base path is linked, nothing is deleted; linked targets are skipped one by one
        // below.
        if (IsLinked(path)) return;
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names) {
            var target = Path.Combine(path, name);
            if (IsLinked(target)) continue;
            if (File.Exists(target)) File.Delete(target);
            directories.Add(Path.GetDirectoryName(target));
        }
        // Longest paths go first so nested folders are emptied before their parents; for example
        // "core" is deleted before the install folder itself.
        foreach (var directory in directories.OrderByDescending(item => item.Length)) if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
        if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
    }
}
