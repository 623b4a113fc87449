using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Report_Tool.Tests
{
    /// <summary>
    /// The game-server stand-in on a free port of 127.0.0.1, with the account Aldric / secret and
    /// the stand-in's own reports.json; and a way to start Report_Tool.exe as its users do.
    /// </summary>
    public sealed class GameServerFixture : IDisposable
    {
        public GameServer.Server Server { get; }

        public GameServerFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new GameServer.Server(port, "Aldric", "secret", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reports.json"));
            Server.Start();
        }

        public void Dispose()
        {
            Server.Stop();
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "report_tool_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Runs Report_Tool.exe under mono in folder with input as its typed answers, and returns
        /// what it printed. Fails when it has not ended with exitCode within the time limit.
        /// </summary>
        public static string RunProgram(string folder, string input, int exitCode = 0)
        {
            using (Process process = Start(folder, false))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new TimeoutException("Report_Tool did not end: " + output.Result);
                }
                Xunit.Assert.Equal(exitCode, process.ExitCode);
                return output.Result;
            }
        }

        /// <summary>
        /// Runs Report_Tool.exe on a terminal (through script), where keys such as Escape reach it
        /// while it fetches. Each answer's keys are typed once the output shows its text after
        /// the previous answer's. Returns what it printed.
        /// </summary>
        public static string RunInTerminal(string folder, params (string after, string keys)[] answers)
        {
            using (Process process = Start(folder, true))
            {
                var output = new StringBuilder();
                Task reader = Task.Run(() =>
                {
                    int c;
                    while ((c = process.StandardOutput.Read()) >= 0)
                    {
                        lock (output) output.Append((char)c);
                    }
                });
                int seen = 0;
                foreach ((string after, string keys) in answers)
                {
                    var waited = Stopwatch.StartNew();
                    int found;
                    while ((found = Read(output).IndexOf(after, seen)) < 0)
                    {
                        if (waited.Elapsed.TotalSeconds > 60)
                        {
                            process.Kill();
                            throw new TimeoutException("Report_Tool did not print " + after + ": " + Read(output));
                        }
                        Thread.Sleep(50);
                    }
                    seen = found + after.Length;
                    process.StandardInput.Write(keys);
                    process.StandardInput.Flush();
                }
                Xunit.Assert.True(process.WaitForExit(60000), "Report_Tool did not end: " + Read(output));
                reader.Wait();
                return Read(output);
            }
        }

        private static Process Start(string folder, bool onTerminal)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Report_Tool.exe");
            var info = onTerminal ? new ProcessStartInfo("script", "-qefc \"mono '" + exe + "'\" /dev/null") : new ProcessStartInfo("mono", "\"" + exe + "\"");
            info.WorkingDirectory = folder;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["TERM"] = "xterm";
            return Process.Start(info);
        }

        private static string Read(StringBuilder output)
        {
            lock (output) return output.ToString();
        }
    }
}
