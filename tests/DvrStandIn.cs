/*
 * Runs the dvr-standin executable from the test output directory on a free loopback port and keeps
 * each line it prints, apart from its ready line, as a received command. The constructor blocks
 * until that ready line arrives or 5 s pass, so tests can Open on Port at once. Dispose kills the
 * process and waits for it to end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PelnoVo.Tests
{
    // Starts the DVR stand-in (stubs/dvr.c) on a free port of 127.0.0.1, keeps the commands it
    // received, and ends it.
    public class DvrStandIn : IDisposable
    {
        readonly Process m_process;
        readonly List<string> m_commands = new List<string>();
        readonly ManualResetEvent m_listening = new ManualResetEvent(false);

        public int Port { get; private set; }

        public DvrStandIn(string a_mediaType)
        {
            Port = FreePort();
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dvr-standin"),
                Port + " " + a_mediaType);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            m_process = Process.Start(info);
            m_process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data == null) return;
                // The ready line releases the constructor's wait and is not kept; output arrives
                // on another thread, hence the lock.
                if (e.Data.StartsWith("dvr-standin listening", StringComparison.Ordinal)) m_listening.Set();
                else lock (m_commands) m_commands.Add(e.Data);
            };
            m_process.BeginOutputReadLine();
            if (!m_listening.WaitOne(5000))
                throw new InvalidOperationException("the DVR stand-in did not start");
        }

        // the commands received so far
        public string[] Commands
        {
            get
            {
                // The short pause gives lines just printed by the process time to arrive before
                // the copy is taken.
                Thread.Sleep(100);
                lock (m_commands) return m_commands.ToArray();
            }
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused port, which is read back and then
            // released when the client is disposed.
            using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        public void Dispose()
        {
            m_process.Kill();
            m_process.WaitForExit();
            m_process.Dispose();
        }
    }
}
