using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace CalvoriaOrderflow.Tests
{
    /// <summary>
    /// The feed stand-in, started once for the whole run with the keys the tests use, and the
    /// negotiation setting pointed at it. Also records what indicators Print.
    /// </summary>
    internal static class Feed
    {
        // Fields, not constants, so that naming a key starts the feed and sets the negotiation URL
        // before any indicator negotiates.
        public static readonly string Key = "live-key";
        public static readonly string InvalidKey = "invalid-key";
        public static readonly string NoAccessKey = "no-access-key";

        private static readonly List<string> lines = new List<string>();
        private static readonly StringWriter printed = new StringWriter();
        private static readonly Process process = Start();

        private static Process Start()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string dll = typeof(Feed).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "OrderflowFeed").Value;
            Process feed = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port + " " + Key + " " + NoAccessKey)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            feed.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            feed.BeginOutputReadLine();
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => { try { feed.Kill(); } catch (Exception) { } };

            Environment.SetEnvironmentVariable("CALVORIA_NEGOTIATE_URL", "http://127.0.0.1:" + port + "/v2/negotiate");
            Console.SetOut(TextWriter.Synchronized(printed));
            WaitFor(() => Count("listening") == 1);
            return feed;
        }

        /// <summary>
        /// Lines the feed printed that contain the text.
        /// </summary>
        public static int Count(string text)
        {
            lock (lines) return lines.Count(l => l.Contains(text));
        }

        public static string Printed
        {
            get { return printed.ToString(); }
        }

        public static void Send(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
