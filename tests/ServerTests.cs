/*
 * ServerFixture starts the SyncServer process under mono for one test class, on a temporary copy
 * of the server state and files from tests/data, and waits for it to listen on port 53540. Each
 * line the process writes to standard output goes into Requests. Standard error is kept to explain
 * an early exit. State rereads the state file on every access. ServerTests sends requests with the
 * REST client, then checks the exceptions it throws and how the server logged the encoded queries.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using SyncRestClient;
using Xunit;

namespace SyncDesk.Tests
{
    /// <summary>
    /// Runs the web services' stand-in on a copy of tests/data/server-state.json for the class.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string Url = "http://localhost:53540";
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "syncserver-" + Guid.NewGuid().ToString("N"));
        private readonly Process _server;
        private readonly StringBuilder _errors = new StringBuilder();

        public ServerFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output folder until it finds the solution file. The loop has no
            // other way out, so the tests must run from inside the solution tree.
            while (!File.Exists(Path.Combine(root, "SyncDesk.sln")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            // Checked before starting, so that a process already on the port isn't taken for this
            // one.
            if (Listening())
            {
                throw new InvalidOperationException("Something already listens on " + Url + "; stop it first.");
            }
            string data = Path.Combine(root, "tests", "data");
            Directory.CreateDirectory(Path.Combine(_dir, "files"));
            foreach (var file in Directory.GetFiles(Path.Combine(data, "files")))
            {
                File.Copy(file, Path.Combine(_dir, "files", Path.GetFileName(file)));
            }
            StatePath = Path.Combine(_dir, "server-state.json");
            File.Copy(Path.Combine(data, "server-state.json"), StatePath);

            string exe = Path.Combine(root, "stubs", "SyncServer", "bin", "Debug", "net48", "SyncServer.exe");
            // Both paths are quoted, so spaces in either stay inside one argument.
            _server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + StatePath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Output lines arrive on another thread, so Requests is locked here and by every
            // reader.
            _server.OutputDataReceived += (s, e) => { lock (Requests) Requests.Add(e.Data); };
            _server.ErrorDataReceived += (s, e) => _errors.AppendLine(e.Data);
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();
            // Polls up to 200 times at 100 ms, about 20 seconds. If the process exits first, its
            // standard error goes into the exception.
            for (int i = 0; i < 200 && !Listening(); i++)
            {
                if (_server.HasExited)
                {
                    throw new InvalidOperationException("The stand-in stopped: " + _errors);
                }
                Thread.Sleep(100);
            }
        }

        public string StatePath { get; private set; }

        /// <summary>
        /// The requests the stand-in has answered, one line each ("POST /V1/Sync/Reset?imei=... -> 200").
        /// </summary>
        public readonly List<string> Requests = new List<string>();

        public JObject State
        {
            // Parsed from disk on each get, so two reads may differ if the server wrote in
            // between.
            get { return JObject.Parse(File.ReadAllText(StatePath)); }
        }

        public JToken Device(long imei)
        {
            // Single throws unless exactly one device has this IMEI.
            return State["Devices"].Single(d => (long)d["Imei"] == imei);
        }

        private static bool Listening()
        {
            try
            {
                // A successful connection counts as listening, and the client is closed at once.
                using (new TcpClient("localhost", 53540))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // WaitForExit after Kill ensures the process has ended before its folder is deleted.
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(_dir, true);
        }
    }

    public class ServerTests : IClassFixture<ServerFixture>
    {
        private const long Se3a = 300434030000010;
        private readonly ServerFixture _server;

        public ServerTests(ServerFixture server)
        {
            _server = server;
        }

        private static SyncRestClient.SyncRestClient Client(string password = "pw1")
        {
            return new SyncRestClient.SyncRestClient(ServerFixture.Url, "walker@example.com", password);
        }

        [Fact]
        public void ErrorsAreTheOnesTheClientMaps()
        {
            // An unknown path is answered with 404, which the client raises as
            // ResourceNotFoundException.
            Assert.Throws<RestHttpClient.ResourceNotFoundException>(() => Client().GetRequest<object, SyncErrorModel>("/V1/Sync/Nothing?imei=" + Se3a));
        }

        [Fact]
        public void PutAndDeleteRequestsAreSent()
        {
            Assert.Throws<RestHttpClient.ResourceNotFoundException>(() => Client().PutRequest<object, SyncErrorModel>("/V1/Sync/Nothing", new { imei = Se3a }));
            Assert.Throws<RestHttpClient.ResourceNotFoundException>(() => Client().DeleteRequest<object, SyncErrorModel>("/V1/Sync/Nothing"));
        }

        [Fact]
        public void EveryQueryValueIsSentWholeAndEncoded()
        {
            Assert.Throws<RestHttpClient.ResourceNotFoundException>(() => Client().GetRequest<object, SyncErrorModel>("/V1/Sync/Nothing?ids=1,2&token=YQ=="));
            Assert.Throws<RestHttpClient.ResourceNotFoundException>(() => Client().GetRequest<object, SyncErrorModel>(new NameValueCollection { { "q", "a&b #c" } }));

            // A log line can arrive after the request returns, so each expected line is waited for
            // up to 5 seconds under the list's lock.
            Func<string, bool> answered = line => SpinWait.SpinUntil(() => { lock (_server.Requests) return _server.Requests.Contains(line); }, 5000);
            // The comma list is sent as repeated ids keys, '=' becomes %3D, and every pair ends
            // with '&'.
            Assert.True(answered("GET /V1/Sync/Nothing?ids=1&ids=2&token=YQ%3D%3D& -> 404"));
            // A bare collection is sent to the root path, with '&', space and '#' percent-encoded.
            Assert.True(answered("GET /?q=a%26b%20%23c& -> 404"));
        }
    }
}
