/*
 * Dispatches on command-line switches before starting the desktop client. Update apply and clean
 * switches are handled first, then the QA and preview modes, which return early. Otherwise Main
 * loads settings and picks a demo or normal storage folder. A per-user mutex and event make sure
 * only one window runs per user, and a second launch only asks the running instance to show
 * itself. Failures during startup end in a message box and exit code 1.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace GarleTo {
    static class Program {
        [STAThread]
        public static int Main(string[] args) {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            int parentId;
            // Applying an update returns before any WPF objects exist, and the process exit code
            // is whatever Apply reports.
            if(args.Length == 2 && args[0] == "--apply-update" && int.TryParse(args[1], out parentId))
                return WindowsUpdate.Apply(directory,parentId);
            // Cleanup runs on a background task so it does not delay startup. The folder argument
            // is resolved against the program directory.
            if(args.Length==2 && args[0]=="--clean-update")
                Task.Run(()=>WindowsUpdate.Clean(directory,Path.Combine(directory,args[1])));
            Version approvedVersion=null;
            // The empty body is intended: the only effect is the out assignment. approvedVersion
            // stays null unless the switch is present, the process is elevated and the version
            // parses.
            if(args.Length==2 && args[0]=="--approved-update" && Desktop.IsAdministrator() && Version.TryParse(args[1],out approvedVersion)) {}
            WindowsShell.SetApplicationIdentity();
            // With explicit shutdown, closing the window does not end Run. The process keeps going
            // until Shutdown is called, which lets a hidden startup instance stay alive.
            var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            try {
                if(args.Length == 2 && args[0] == "--qa")
                    return DesktopQa.Run(application, directory, Path.GetFullPath(args[1]));
                if(args.Length == 2 && args[0] == "--preview-review") {
                    var output=Path.GetFullPath(args[1]);
                    try { return DesktopQa.RunPreview(application, directory, output); }
                    catch(Exception error) { Directory.CreateDirectory(output); File.WriteAllText(Path.Combine(output,"preview-startup-error.txt"),error.ToString()); return 1; }
                }

                var settings = ClientSettings.Load(directory);
                if(Array.Exists(args,item=>item=="--preview")) {
                    return application.Run(new Desktop(directory,DesktopQa.PreviewStore(directory),settings,true).Window);
                }

                var demo = settings.Demo || Array.Exists(args, item => item == "--demo");
                // Demo mode gets its own folder under local application data, so demo data never
                // mixes with the normal client store.
                var storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"R VPN",demo ? "Preview" : "Client");
                string user;
                using(var identity = WindowsIdentity.GetCurrent()) user = identity.User.Value;
                bool startupLaunch=Array.Exists(args,item=>item=="--startup");
                // Both kernel object names include the user SID, and the Local prefix scopes them
                // to the session. Each user therefore gets an independent instance and show
                // signal.
                using(var showRequest=new EventWaitHandle(false,EventResetMode.AutoReset,"Local\\GARLETO.ShowWindow." + user)) {
                using(var singleInstance = new Mutex(false,"Local\\GARLETO.Desktop." + user)) {
                    bool first;
                    // A normal launch does not wait, so it defers at once to a running instance. A
                    // launch with --connect or an approved version waits up to 10 seconds for the
                    // current owner to release the mutex.
                    try { first = singleInstance.WaitOne(Array.Exists(args, item => item == "--connect") || approvedVersion != null ? 10000 : 0); }
                    catch(AbandonedMutexException) { first = true; }
                    if(!first) {
                        // A launch at Windows startup exits quietly, while any other launch wakes
                        // the running window.
                        if(!startupLaunch) showRequest.Set();
                        return 0;
                    }

                    try {
                        var controller = new Desktop(directory, new ClientStore(storage), settings, demo, approvedVersion);
                        if(Array.Exists(args, item => item == "--connect") && !demo)
                            controller.Window.Loaded += async (sender, eventArgs) => await controller.ToggleConnection();
                        // The wait callback runs on a pool thread, so ShowWindow is marshalled to
                        // the window's dispatcher. Passing false and -1 keeps the registration
                        // active for every signal, with no timeout.
                        var registration=ThreadPool.RegisterWaitForSingleObject(showRequest,(state,timedOut)=>controller.Window.Dispatcher.BeginInvoke(new Action(controller.ShowWindow)),null,-1,false);
                        try {
                            // At startup, MainWindow is set but Run gets no window to show, so the
                            // client starts hidden until a show request arrives.
                            if(startupLaunch) { application.MainWindow=controller.Window; return application.Run(); }
                            return application.Run(controller.Window);
                        } finally { registration.Unregister(null); }
                    }
                    finally { singleInstance.ReleaseMutex(); }
                }
                }
            } catch (UserFault fault) {
                // A UserFault carries a message meant for the user, so it is shown unchanged.
                MessageBox.Show(fault.Message, "R PROXY", MessageBoxButton.OK, MessageBoxImage.Hand);
                return 1;
            } catch (Exception) {
                // Any other exception is replaced with a fixed Russian message asking the user to
                // unpack the whole archive and retry.
                MessageBox.Show("Не удалось открыть R PROXY. Распакуйте весь архив и повторите запуск.",
                    "R PROXY", MessageBoxButton.OK, MessageBoxImage.Hand);
                return 1;
            }
        }
    }
}
