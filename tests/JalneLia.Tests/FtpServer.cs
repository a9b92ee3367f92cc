/*
 * Runs pyftpdlib as a child process on a loopback port and describes it to the code under test as
 * a DefaultRemoteServer with fixed credentials. The constructor returns only once the port accepts
 * a TCP connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using JalneLia.Models;

namespace JalneLia.Tests
{
    /// <summary>
    /// A real FTP server for one test: Debian's pyftpdlib (package python3-pyftpdlib, run by /usr/bin/python3) on a free
    /// 127.0.0.1 port, serving a fresh temp folder with write access for one user. Killed on Dispose.
    /// </summary>
    internal sealed class FtpServer : IDisposable
    {
        private readonly Process _process;

        public string Root { get; } = Path.Combine(TestEnvironment.Root, "ftp-" + Guid.NewGuid().ToString("N"));
        public DefaultRemoteServer Server { get; }

        public FtpServer()
        {
            Directory.CreateDirectory(Root);
            var port = HttpServiceTests.FreePort();
            var python = File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3";
            _process = Process.Start(new ProcessStartInfo(python, $"-m pyftpdlib -i 127.0.0.1 -p {port} -w -d \"{Root}\" -u ftp-user -P ftp-pass")
            {
                RedirectStandardError = true, RedirectStandardOutput = true,
            });
            // The redirected output is read asynchronously so the pipes keep draining and the
            // child cannot block on a full buffer.
            _process.BeginErrorReadLine();
            _process.BeginOutputReadLine();
            Server = new DefaultRemoteServer { Server = $"ftp://127.0.0.1:{port}", Port = port, Username = "ftp-user", Password = "ftp-pass" };
            // Polls the port every 100 ms. From attempt 101 on, or once the process has exited,
            // the filter no longer matches and the SocketException escapes the constructor.
            for (var i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) { return; }
                }
                catch (SocketException) when (i < 100 && !_process.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Kills the whole process tree.
            _process.Kill(true);
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
