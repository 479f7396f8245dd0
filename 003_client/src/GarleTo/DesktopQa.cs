/*
 * Drives the real desktop window in capture mode. For each page in the DesktopPage enum, it
 * switches the window to that page and writes a PNG into the output directory. Two entry points
 * are provided. Run starts from an empty store under the output directory, while RunPreview reuses
 * a seeded preview store beside the app. Both pass the loaded settings and true to Desktop, then
 * share Capture.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace GarleTo {
    // --qa DIR and --preview-review DIR: open the window, save one PNG per page into DIR, then quit.
    internal static class DesktopQa {
        internal static int Run(Application application, string directory, string output) {
            string state = Path.Combine(output, "state");
            // The previous run's state is deleted recursively, so each QA run starts from an empty
            // store.
            if (Directory.Exists(state)) Directory.Delete(state, true);
            return Capture(application, new Desktop(directory, new ClientStore(state), ClientSettings.Load(directory), true), output);
        }

        internal static int RunPreview(Application application, string directory, string output) {
            return Capture(application, new Desktop(directory, PreviewStore(directory), ClientSettings.Load(directory), true), output);
        }

        // The state that --preview opens: a pending demo account on the German location.
        internal static ClientStore PreviewStore(string directory) {
            // This store lives in the app directory and persists between preview runs.
            var store = new ClientStore(Path.Combine(directory, "preview-state"));
            var state = store.Load();
            // The demo account is seeded only when no account exists, so later changes to the
            // preview state are kept.
            if (state.account == null) { state.account = new Account { userId = "R-1024", usedBytes = 242988400640L, status = "pending" }; state.nodeSelection = "de-01"; store.Save(state); }
            return store;
        }

        static int Capture(Application application, Desktop desktop, string output) {
            Directory.CreateDirectory(output);
            // Capture waits for the first render, because before that the window has no visible
            // content to draw.
            desktop.Window.ContentRendered += delegate {
                foreach (DesktopPage page in Enum.GetValues(typeof(DesktopPage))) {
                    desktop.ShowPage(page);
                    // UpdateLayout forces the new page to be laid out before the screenshot,
                    // otherwise the previous page could be captured. Each file is named after the
                    // enum value.
                    desktop.Window.UpdateLayout();
                    using (var file = File.Create(Path.Combine(output, page + ".png")))
                        Art.WritePng(Art.WindowScreenshot((Border)desktop.Window.Content), file);
                }
                application.Shutdown();
            };
            // Run blocks until Shutdown is called in the handler. After that this method returns
            // 0.
            application.Run(desktop.Window);
            return 0;
        }
    }
}
