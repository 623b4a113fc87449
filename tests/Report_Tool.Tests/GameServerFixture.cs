using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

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
        /// what it printed. Fails when it has not ended within the time limit.
        /// </summary>
        public static string RunProgram(string folder, string input)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Report_Tool.exe") + "\"")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(info))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new TimeoutException("Report_Tool did not end: " + output.Result);
                }
                Xunit.Assert.Equal(0, process.ExitCode);
                return output.Result;
            }
        }
    }
}
