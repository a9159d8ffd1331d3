/*
 * Runs the built Host program under dotnet as a separate process, feeds it a command script on
 * standard input, and keeps everything it prints so a test can inspect it afterwards. Each run
 * gets a data folder, either fresh or one from an earlier run, so a later run can pick up the
 * saves an earlier one left. The slicing helpers find the host's echoed "> command" lines and
 * return the text that one command produced. Server starts the CloudServer build on a loopback
 * port and waits until its health check answers. Its Url goes to Start, which hands it to the host
 * through SAVEANYWHERE_SERVER, and disposing the Server kills it. Both classes find their builds
 * from the solution folder and pick Release or Debug from the test's own output path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace SaveAnywhere.Tests
{
    /// <summary>Runs the host as a child process with a command script, as a player would.</summary>
    internal class HostRun
    {
        /// <summary>
        /// Holds all of standard output followed by all of standard error, so lines from the two
        /// streams are not interleaved in time.
        /// </summary>
        public string Output;
        /// <summary>
        /// The folder passed to the host as --data. File resolves names against its parent folder,
        /// not against this folder.
        /// </summary>
        public string Data;

        /// <summary>
        /// Climbs parent folders from the test binary's folder until one holds SaveAnywhere.sln. If
        /// none does, GetDirectoryName eventually returns null and Path.Combine throws.
        /// </summary>
        public static string Root
        {
            get
            {
                string d = AppContext.BaseDirectory;
                while (!System.IO.File.Exists(Path.Combine(d, "SaveAnywhere.sln"))) d = Path.GetDirectoryName(d);
                return d;
            }
        }

        static string Built(string project, string dll)
        {
            // Any base directory whose path does not contain "/Release/" is treated as a Debug
            // build.
            string cfg = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            return Path.Combine(Root, project, "bin", cfg, "net10.0", dll);
        }

        public static string NewData()
        {
            // Each call gives a new path such as <temp>/sa-test-<first 8 hex digits of a
            // GUID>/data. Nothing is created on disk here; the host creates the folder itself.
            return Path.Combine(Path.GetTempPath(), "sa-test-" + Guid.NewGuid().ToString("N").Substring(0, 8), "data");
        }

        /// <summary>The files the plugin writes land beside the data folder, named "data\...".</summary>
        public string File(string name)
        {
            // "data\" + name is joined as a single path segment. On a Unix file system the result
            // is a file beside the data folder whose name contains a backslash, for example
            // "data\saveanywhere.sav".
            return Path.Combine(Path.GetDirectoryName(Data), "data\\" + name);
        }

        /// <summary>
        /// Blocks until the host exits. When data is null a fresh folder is used; pass an earlier
        /// run's Data to continue from its saves.
        /// </summary>
        public static HostRun Start(string script, string data = null, string server = null, string args = "")
        {
            var run = new HostRun { Data = data ?? NewData() };
            var psi = new ProcessStartInfo("dotnet", "\"" + Built("stubs/Host", "Host.dll") + "\" --data \"" + run.Data + "\" " + args)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // Puts the repository's stubs folder first on PATH, so programs the host looks up by
            // name are found there first. The ":" separator is the Unix one.
            psi.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            // The variable is removed when no server is given, so a value inherited from the test
            // runner's environment cannot reach the host.
            if (server != null) psi.Environment["SAVEANYWHERE_SERVER"] = server;
            else psi.Environment.Remove("SAVEANYWHERE_SERVER");
            using (Process p = Process.Start(psi))
            {
                // Standard error is drained asynchronously while standard output is read
                // synchronously. Reading both synchronously could hang once the unread pipe's
                // buffer fills.
                var err = p.StandardError.ReadToEndAsync();
                // Carriage returns are stripped, and "quit" is appended so the host ends even if
                // the script never quits.
                p.StandardInput.Write(script.Replace("\r", "") + "\nquit\n");
                p.StandardInput.Close();
                // ReadToEnd returns only when the host closes its output, normally at exit. The
                // 240-second wait that follows mostly guards a host that closed its output but has
                // not yet exited.
                string output = p.StandardOutput.ReadToEnd();
                // If the host is still running after four minutes, its whole process tree is
                // killed.
                if (!p.WaitForExit(240000)) p.Kill(true);
                run.Output = output + err.Result;
            }
            return run;
        }

        public static HostRun StartArgs(string script, string args)
        {
            return Start(script, null, null, args);
        }

        /// <summary>The text printed after the last "> command" line that starts with this command.</summary>
        public string After(string command)
        {
            // The search is an ordinal prefix match. The result runs from that echo to the very
            // end of the output, not just to the next command, and is empty when the command was
            // never echoed.
            int i = Output.LastIndexOf("> " + command, StringComparison.Ordinal);
            return i < 0 ? "" : Output.Substring(i);
        }

        /// <summary>What the host printed between the n-th "> command" line (1-based) and the next command.</summary>
        public string Between(string command, int n = 1)
        {
            int i = -1;
            for (int k = 0; k < n; k++)
            {
                // Each pass starts one character past the previous hit, so n = 2 finds the second
                // echo. Because this is a prefix match, "wait 2" would also count a "> wait 20"
                // line.
                i = Output.IndexOf("> " + command, i + 1, StringComparison.Ordinal);
                if (i < 0) return "";
            }
            // The slice ends where the next echoed command line begins, or at the end of the
            // output if no command follows.
            int j = Output.IndexOf("\n> ", i + 1, StringComparison.Ordinal);
            return j < 0 ? Output.Substring(i) : Output.Substring(i, j - i);
        }

        /// <summary>What the n-th "screen" printed, without the drawn textures.</summary>
        public string Screen(int n = 1) { return Regex.Replace(Between("screen", n), "texture: .*\n", ""); }

        public static string BuiltLobbyMod { get { return Built("tests/LobbyMod", "LobbyMod.dll"); } }
    }

    /// <summary>The cloud-save and update server stand-in, on a free loopback port, for one test.</summary>
    internal sealed class Server : IDisposable
    {
        Process process;
        public string Url;
        /// <summary>
        /// Created once per instance and passed as --data. StartWith keeps this folder, so stored
        /// data survives a restart with new flags.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "sa-cloud-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public Server(string flags = "")
        {
            StartWith(flags);
        }

        /// <summary>
        /// Kills any previous server first. Calling this again restarts the server on a new port
        /// with new flags but the same Dir.
        /// </summary>
        public void StartWith(string flags)
        {
            Dispose();
            // Binding port 0 lets the OS choose a free port. The listener is stopped before the
            // server starts, so the port is free but not held for the server.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Url = "http://127.0.0.1:" + port;
            string cfg = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            string dll = Path.Combine(HostRun.Root, "stubs/CloudServer/bin", cfg, "net10.0/CloudServer.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls " + Url + " --data \"" + Dir + "\" " + flags)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            // Empty handlers with asynchronous reads keep draining both pipes, so the server never
            // blocks on a full output buffer.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Polls the health endpoint up to 100 times at 100 ms intervals, about ten seconds
            // plus request time. Connection errors while the server is not yet listening are
            // swallowed.
            using (var http = new System.Net.Http.HttpClient())
                for (int i = 0; i < 100; i++)
                {
                    try { if (http.GetAsync(Url + "/v1/health").Result.IsSuccessStatusCode) return; }
                    catch (Exception) { }
                    Thread.Sleep(100);
                }
            throw new Exception("the cloud server didn't start");
        }

        public void Dispose()
        {
            // Does nothing when there is no process or it has already exited, which is why
            // StartWith can call it unconditionally.
            if (process != null && !process.HasExited) { process.Kill(true); process.WaitForExit(); }
            process = null;
        }
    }
}
