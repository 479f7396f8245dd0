/*
 * Runs as a separate helper process. It takes the client's process id and a session id, reads the
 * whole sing-box config from standard input, and passes it into a sing-box child process through
 * that child's standard input. It then blocks until the session's named stop event is set, the
 * client process ends, or sing-box ends, and kills sing-box if it is still running. Exit code 2
 * means bad arguments, 0 a clean sing-box exit, and 1 anything else.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace GarleTo {
    // core/GARLETO.EngineHost.exe: runs sing-box with the config that EngineSession writes to standard input,
    // and stops it when the client sets Local\GARLETO.Stop.<session>, when the client ends, or when sing-box ends.
    static class EngineHost {
        static int Main(string[] args) {
            int client; Guid session;
            // The session must be 32 hex digits with no dashes ("N" format), because the same text
            // names the stop event.
            if (args.Length != 2 || !int.TryParse(args[0], out client) || !Guid.TryParseExact(args[1], "N", out session)) return 2;
            string core = AppDomain.CurrentDomain.BaseDirectory;
            var config = new MemoryStream();
            // Reads standard input to its end, so the writer has to close the pipe before the host
            // goes on.
            using (Stream input = Console.OpenStandardInput()) input.CopyTo(config);
            // OpenExisting throws if the event does not exist yet, so the client must create it
            // before starting this host.
            using (var stop = EventWaitHandle.OpenExisting("Local\\GARLETO.Stop." + args[1]))
            using (var parent = Process.GetProcessById(client))
            using (var engine = Process.Start(new ProcessStartInfo(Path.Combine(core, "sing-box.exe"), "run -c stdin --disable-color") {
                WorkingDirectory = core, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true })) {
                // Closing sing-box's input signals the end of the config. The finally block then
                // zeroes only the used part of the buffer, which can be longer than Length.
                try { config.WriteTo(engine.StandardInput.BaseStream); engine.StandardInput.Close(); }
                finally { Array.Clear(config.GetBuffer(), 0, (int)config.Length); }
                // Whichever of the three handles signals first ends the wait.
                WaitHandle.WaitAny(new WaitHandle[] { stop, Ended(parent), Ended(engine) });
                // After a kill the exit code is usually nonzero, so a stop request returns 1.
                if (!engine.HasExited) { engine.Kill(); engine.WaitForExit(5000); }
                return engine.ExitCode == 0 ? 0 : 1;
            }
        }

        static WaitHandle Ended(Process process) {
            // Passing false keeps ownership of the handle with the Process object, so disposing
            // the event does not close it.
            return new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(process.Handle, false) };
        }
    }
}
