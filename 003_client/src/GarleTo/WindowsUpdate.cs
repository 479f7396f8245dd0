/*
 * Checks a remote manifest for a newer build, asks the user, downloads the package into a uniquely
 * named staging folder beside the app, verifies it, then starts a copy of the running executable
 * from that folder with this process id and exits. The copy runs Apply, which re-verifies and
 * extracts the archive, waits for the old process to end, swaps each listed file while keeping a
 * backup, rolls back on failure and relaunches the app with a --clean-update argument. When the
 * staging folder cannot be created without admin rights, the app relaunches itself elevated with
 * an --approved-update argument carrying the version. The fields offered, approved and busy carry
 * state between checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace GarleTo;

internal sealed class WindowsUpdate
{
    /// <summary>
    /// This file is both the main program that gets replaced and the source copied into the stage
    /// as the worker.
    /// </summary>
    private const string Executable = "R VPN.exe";
    private const string Manifest = "windows.json";
    /// <summary>
    /// Must stay in step with the pattern in ValidStage, or Apply and Clean reject every stage
    /// folder.
    /// </summary>
    private const string StagePrefix = ".garleto-update-";
    /// <summary>
    /// 100 MiB (104,857,600 bytes); it caps the declared Content-Length, the streamed byte count
    /// and the summed uncompressed entry sizes in Extract.
    /// </summary>
    private const long PackageLimit = 100L * 1024 * 1024;
    /// <summary>
    /// Extract requires the archive to hold exactly these names, and Apply replaces them in this
    /// order, with the executable last.
    /// </summary>
    private static readonly string[] Files =
    [
        "R VPN.exe.config",
        "README.md",
        "core/GARLETO.EngineHost.exe",
        "core/sing-box.exe",
        "core/sing-box-LICENSE.txt",
        "core/wintun.dll",
        "core/wintun-LICENSE.txt",
        "fonts/BebasNeue-OFL.txt",
        "fonts/BebasNeue-Regular.ttf",
        "fonts/Comfortaa-Bold.ttf",
        "fonts/Comfortaa-OFL.txt",
        "fonts/Comfortaa-Regular.ttf",
        "fonts/Comfortaa-SemiBold.ttf",
        Executable,
    ];

    private readonly Window owner;
    private readonly Uri service;
    private readonly string directory;
    private readonly Action exitApplication;
    /// <summary>
    /// The timer runs only when the constructor gets automatic set to true.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromHours(2) };
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Last version reported, so timer checks without feedback don't prompt again for the same
    /// version.
    /// </summary>
    private Version? offered;
    /// <summary>
    /// A version already accepted before an elevated relaunch; it is consumed by the first check
    /// that reaches the comparison.
    /// </summary>
    private Version? approved;
    /// <summary>
    /// Guards against overlapping checks from the timer, the load handler and manual calls, which
    /// all run on the dispatcher thread.
    /// </summary>
    private bool busy;

    internal WindowsUpdate(
        Window owner,
        Uri service,
        string directory,
        Action exitApplication,
        Version? approved = null,
        bool automatic = false)
    {
        this.owner = owner;
        this.service = service;
        this.directory = directory;
        this.exitApplication = exitApplication;
        this.approved = approved;
        timer.Tick += async (_, _) => await Check();
        owner.Loaded += async (_, _) =>
        {
            // With neither flag set, loading the window starts nothing, and checks happen only
            // through explicit Check calls.
            if (!(automatic || this.approved != null)) return;
            if (automatic) timer.Start();
            await Task.Delay(2400);
            // The window may have closed during the 2.4 second delay.
            if (!lifetime.IsCancellationRequested) await Check();
        };
        owner.Closed += (_, _) =>
        {
            timer.Stop();
            // Cancelling aborts any request in flight and makes later Check calls return at once.
            lifetime.Cancel();
        };
    }

    internal async Task Check(Action<string>? feedback = null)
    {
        if (lifetime.IsCancellationRequested) return;
        if (busy)
        {
            feedback?.Invoke("Проверка уже выполняется.");
            return;
        }
        busy = true;
        string? stage = null;
        Window? progress = null;
        feedback?.Invoke("Проверяем обновления…");
        try
        {
            // With redirects off, a 3xx reply fails EnsureSuccessStatusCode instead of being
            // followed to another host.
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(3) };
            // This 16 KiB cap binds the buffered manifest read; Download streams with
            // ResponseHeadersRead and relies on PackageLimit instead.
            client.MaxResponseContentBufferSize = 16 * 1024;
            ReleaseManifest? release;
            using (var request = CancellationTokenSource.CreateLinkedTokenSource(
                lifetime.Token))
            {
                // The manifest request gets 15 seconds and is also cancelled when the window
                // closes.
                request.CancelAfter(TimeSpan.FromSeconds(15));
                using var response = await client.GetAsync(
                    new Uri(service, "updates/" + Manifest),
                    request.Token);
                response.EnsureSuccessStatusCode();
                var text = await response.Content.ReadAsStringAsync();
                release = DataJson.Read<ReleaseManifest>(text);
            }
            if (release == null) throw new InvalidDataException("Пустой манифест обновления.");
            var version = release.Validate();
            var current = Assembly.GetExecutingAssembly().GetName().Version!;
            if (version <= current)
            {
                feedback?.Invoke("Установлена актуальная версия.");
                return;
            }
            // A silent check skips a version already offered, for example after the user chose
            // Later; a manual check with feedback always prompts again.
            if (feedback == null && version == offered) return;
            feedback?.Invoke("Доступна версия " + release.version + ".");
            offered = version;
            // approved is cleared either way, so it can skip the prompt only once.
            var preapproved = version == approved;
            approved = null;
            if (!preapproved && !Confirm(release.version)) return;

            // The "N" format gives 32 lowercase hex digits, which is the shape ValidStage accepts.
            stage = Path.Combine(
                directory,
                StagePrefix + Guid.NewGuid().ToString("N"));
            try { Directory.CreateDirectory(stage); }
            catch (UnauthorizedAccessException)
            {
                // A standard-user install may live in Program Files. Preserve the already
                // verified version and retry only the directory-local placement with UAC.
                if (Desktop.IsAdministrator()) throw;
                // Nulling stage keeps the finally block from cleaning a folder that was never
                // created.
                stage = null;
                using var elevated = Process.Start(new ProcessStartInfo(
                    Path.Combine(directory, Executable),
                    "--approved-update " + version)
                {
                    WorkingDirectory = directory,
                    UseShellExecute = true,
                    Verb = "runas",
                }) ?? throw new IOException("Не удалось запустить обновление.");
                // The elevated instance takes over, so this one exits.
                exitApplication();
                return;
            }
            progress = ProgressWindow();
            progress.Show();
            using (var request = CancellationTokenSource.CreateLinkedTokenSource(
                lifetime.Token))
            {
                // The download gets three minutes, matching the client timeout, and stops when the
                // window closes.
                request.CancelAfter(TimeSpan.FromMinutes(3));
                await Download(client, release, stage, request.Token);
            }
            release.VerifyArchive(Path.Combine(stage, release.packageName));
            // The manifest is saved into the stage so Apply can re-read and re-verify the same
            // values.
            File.WriteAllText(Path.Combine(stage, Manifest), DataJson.Write(release));
            // The worker is a copy named Apply.exe in the stage, so the executable in the app
            // folder is not running and can be replaced; its config is copied alongside it.
            var worker = Path.Combine(stage, "Apply.exe");
            File.Copy(Path.Combine(directory, Executable), worker);
            File.Copy(
                Path.Combine(directory, Executable + ".config"),
                worker + ".config");
            var startInfo = new ProcessStartInfo
            {
                FileName = worker,
                Arguments = "--apply-update " + Process.GetCurrentProcess().Id,
                UseShellExecute = false,
                WorkingDirectory = stage,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var process = Process.Start(startInfo) ??
                throw new IOException("Не удалось запустить обновление.");
            // From here the stage belongs to the worker, so the finally block must not delete it.
            stage = null;
            exitApplication();
        }
        catch (Exception)
        {
            // A null stage means the failure came before staging (network, manifest, elevation);
            // otherwise it came during download, verification or launch. Nothing is reported after
            // the window closes.
            if (feedback != null && !lifetime.IsCancellationRequested)
                feedback(stage == null
                    ? "Не удалось проверить обновления. Попробуйте позже."
                    : "Не удалось установить обновление.");
            // Once installation has started, even a silent check shows a dialog on failure.
            if (stage != null && !lifetime.IsCancellationRequested)
                BrandDialog.Notify(
                    owner,
                    "Обновление R PROXY",
                    "Обновление не установилось. Попробуйте позже.");
        }
        finally
        {
            if (progress != null && progress.IsVisible) progress.Close();
            // Removes a partly downloaded or unused stage.
            if (stage != null) Clean(directory, stage);
            busy = false;
        }
    }

    private bool Confirm(string version)
        => BrandDialog.Confirm(
            owner,
            "Обновление R PROXY",
            "Вышла версия " + version + ". Приложение скачает обновление и перезапустится.",
            "Обновить",
            "Позже");

    private Window ProgressWindow()
        => BrandDialog.Progress(
            owner,
            "Обновление R PROXY",
            "Скачиваем новую версию…");

    /// <summary>
    /// Streams the package into a new file in the stage. The running total is checked as well as
    /// Content-Length, since the header may be missing or wrong. A partial file is left for Check
    /// to clean.
    /// </summary>
    private async Task Download(
        HttpClient client,
        ReleaseManifest release,
        string stage,
        CancellationToken cancel)
    {
        using var response = await client.GetAsync(
            new Uri(service, "build/" + release.packageName),
            HttpCompletionOption.ResponseHeadersRead,
            cancel);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > PackageLimit)
            throw new InvalidDataException();
        using var source = await response.Content.ReadAsStreamAsync();
        using var target = new FileStream(
            Path.Combine(stage, release.packageName),
            FileMode.CreateNew,
            FileAccess.Write);
        var buffer = new byte[65_536];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancel)) != 0)
        {
            total += read;
            if (total > PackageLimit) throw new InvalidDataException();
            await target.WriteAsync(buffer, 0, read, cancel);
        }
    }

    /// <summary>
    /// Runs in the worker copy; returns 0 after a full install, or 1 when it rejects the stage,
    /// rolls back or cannot relaunch. The app folder is taken as the stage's parent.
    /// </summary>
    internal static int Apply(string stage, int parentId)
    {
        var directory = Directory.GetParent(
            stage.TrimEnd(Path.DirectorySeparatorChar))!.FullName;
        if (!ValidStage(directory, stage) ||
            !File.Exists(Path.Combine(directory, Executable))) return 1;
        var applied = new List<string>();
        var backup = Path.Combine(stage, "backup");
        var success = false;
        try
        {
            var release = DataJson.Read<ReleaseManifest>(
                File.ReadAllText(Path.Combine(stage, Manifest)));
            var version = release.Validate();
            // The worker is a copy of the installed executable, so its own version is the
            // installed version.
            if (version <= Assembly.GetExecutingAssembly().GetName().Version!)
                throw new InvalidDataException();
            var archive = Path.Combine(stage, release.packageName);
            release.VerifyArchive(archive);
            var payload = Path.Combine(stage, "payload");
            Extract(archive, payload);
            if (!Version.TryParse(
                    FileVersionInfo.GetVersionInfo(Path.Combine(payload, Executable)).FileVersion,
                    out var actualVersion) || actualVersion != version)
                throw new InvalidDataException(
                    "Версия программы в архиве отличается от заявленной.");
            // Throws if the old process is still running after 30 seconds; applied is still empty,
            // so nothing is rolled back.
            WaitForParent(parentId);
            foreach (var name in Files)
            {
                var target = Path.Combine(directory, name);
                var source = Path.Combine(payload, name);
                var old = Path.Combine(backup, name);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                Directory.CreateDirectory(Path.GetDirectoryName(old)!);
                // Moves the new file over the old one and keeps the old one under backup; a name
                // that was missing before is simply moved in.
                if (File.Exists(target)) File.Replace(source, target, old, true);
                else File.Move(source, target);
                // Only completed names are recorded, so rollback touches nothing else.
                applied.Add(name);
            }
            success = true;
        }
        catch (Exception)
        {
            try
            {
                // Undoes the swaps in reverse: a file with a backup is restored, and a file that
                // did not exist before is deleted.
                foreach (var name in applied.AsEnumerable().Reverse())
                {
                    var target = Path.Combine(directory, name);
                    var old = Path.Combine(backup, name);
                    if (File.Exists(old)) File.Replace(old, target, null, true);
                    else File.Delete(target);
                }
            }
            catch (Exception)
            {
                BrandDialog.Notify(
                    null,
                    "Обновление R PROXY",
                    "Не удалось восстановить файлы. Скачайте новую версию R PROXY.");
                // If rollback fails, the app is not relaunched.
                return 1;
            }
        }
        try
        {
            // Starts whichever version is now installed and passes only the stage folder name.
            var startInfo = new ProcessStartInfo(
                Path.Combine(directory, Executable),
                "--clean-update " + Path.GetFileName(
                    stage.TrimEnd(Path.DirectorySeparatorChar)))
            {
                UseShellExecute = false,
                WorkingDirectory = directory,
            };
            if (!success)
                BrandDialog.Notify(
                    null,
                    "Обновление R PROXY",
                    "Обновление не установилось. Открываю предыдущую версию.");
            using var process = Process.Start(startInfo);
        }
        catch (Exception)
        {
            BrandDialog.Notify(
                null,
                "Обновление R PROXY",
                "Запустите R PROXY из папки приложения.");
            return 1;
        }
        return success ? 0 : 1;
    }

    private static void WaitForParent(int parentId)
    {
        try
        {
            // ArgumentException means no process with that id exists, taken here as already
            // exited.
            using var process = Process.GetProcessById(parentId);
            if (!process.WaitForExit(30_000)) throw new IOException(
                "Программа не закрылась.");
        }
        catch (ArgumentException)
        {
        }
    }

    /// <summary>
    /// Every entry must sit under "R VPN/" and name a listed file at most once (case-insensitive).
    /// Folder entries and the settings file are skipped. The sum of uncompressed sizes must stay
    /// within PackageLimit, and all listed files must be present.
    /// </summary>
    internal static void Extract(string archive, string payload)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(archive);
        long total = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            var name = entry.FullName.Replace('\\', '/');
            if (name.EndsWith("/", StringComparison.Ordinal) ||
                name == "R VPN/GARLETO.Settings.json") continue;
            if (!name.StartsWith("R VPN/", StringComparison.Ordinal))
                throw new InvalidDataException();
            var relative = name.Substring("R VPN/".Length);
            total += entry.Length;
            if (total > PackageLimit || !Files.Contains(relative) || !seen.Add(relative))
                throw new InvalidDataException();
            var output = Path.Combine(payload, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // The payload folder starts empty, so each file is written once.
            entry.ExtractToFile(output);
        }
        if (seen.Count != Files.Length) throw new InvalidDataException();
    }

    /// <summary>
    /// Makes up to 12 attempts, 400 ms apart, since files in the stage may still be locked for a
    /// moment.
    /// </summary>
    internal static void Clean(string directory, string stage)
    {
        if (!ValidStage(directory, stage)) return;
        for (var i = 0; i < 12; i++)
        {
            try
            {
                var folder = new DirectoryInfo(stage);
                // If any folder in the tree is a reparse point, the delete is skipped.
                if (folder.Exists && SafeTree(folder)) folder.Delete(true);
            }
            catch (IOException)
            {
                Thread.Sleep(400);
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                Thread.Sleep(400);
                continue;
            }
            break;
        }
    }

    private static bool SafeTree(DirectoryInfo folder)
        => (folder.Attributes & FileAttributes.ReparsePoint) == 0 &&
            folder.EnumerateDirectories().All(SafeTree);

    /// <summary>
    /// Accepts only a direct child of directory (compared case-insensitively) named with the prefix
    /// and 32 hex digits; for example, a match placed in a subfolder of directory fails.
    /// </summary>
    private static bool ValidStage(string directory, string stage)
    {
        var full = Path.GetFullPath(stage).TrimEnd(Path.DirectorySeparatorChar);
        var parent = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        return string.Equals(Path.GetDirectoryName(full), parent,
                StringComparison.OrdinalIgnoreCase) &&
            Regex.IsMatch(
                Path.GetFileName(full),
                "^\\.garleto-update-[0-9a-f]{32}$");
    }
}
