/*
 * Runs the built exe under mono end to end and checks what it prints to stdout and stderr. Each
 * test gets its own temporary folder holding the exe's home, config, Mono registry and client
 * file. The constructor writes a client file and registers the product through a C# script, so
 * every test starts registered but with no saved licence data; SaveForOffline seeds that data
 * through the exe's own DATAFOROFFLINE job. StartServer launches a Python licensing server on a
 * free port, and tests that never call it leave the licensing address with nothing listening.
 * Parallel runs are turned off for the whole assembly, and all runs write to one debug log beside
 * the exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CWWPLicenseCheck.Tests
{
    /// <summary>
    /// Runs the built exe as the host does, with its own home, registry, registration and client file, and
    /// nothing listening at the licensing address unless a test starts the server's stand-in there.
    /// </summary>
    public class JobsTests : IDisposable
    {
        private static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// The exe is expected to sit beside the test assembly, in its output folder.
        /// </summary>
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CWWPLicenseCheck.exe");
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder and a port
        /// of its own.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "cwwp-" + Guid.NewGuid().ToString("N"));
        private readonly string client;
        private readonly string licenceFile;
        private readonly int port = FreePort();
        private Process server;

        public JobsTests()
        {
            // The config folder has to exist up front, because XDG_CONFIG_HOME points at it and
            // the licence files are expected inside it.
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            client = Path.Combine(dir, "client.txt");
            licenceFile = Path.Combine(dir, "config", "app_license.dat");
            File.WriteAllText(client, "CWCustomProperty.Product=GRAP\n");
            // The authorisation code is registered in lower case, yet Job1 expects it upper-cased
            // in the upload URL.
            Run("csharp", $"\"{Path.Combine(Repo, "stubs", "register.csx")}\" -- MAX1 abcd1234 LOCK42 20270107");
        }

        public void Dispose()
        {
            // Only the tests that call StartServer have a server, and Job1 has already killed its
            // own.
            if (server != null && !server.HasExited)
            {
                server.Kill();
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Job1_OnlineCheckIsRefusedAllocationSavesTheAnswerAndReportsUsage()
        {
            // The product decides which allocation key comes back: SME gives
            // ENTITYALLOCATED_COMPANY, GRAP gives ENTITYALLOCATED_PUBENT in Job2, and MCS gives
            // ENTITYALLOCATED_MCS in Job3.
            File.WriteAllText(client, "CWCustomProperty.Product=SME\n");
            StartServer();
            var (output, errors) = Check(client);
            // The server is killed before its stderr is read, because ReadToEnd only returns once
            // the stream closes, and that happens when the process ends.
            server.Kill();
            string served = server.StandardError.ReadToEnd();
            Assert.StartsWith("{\"USENEWLICENCING\":\"TRUE\",\"ENTITYALLOCATED_COMPANY\":\"NOTFOUND\"", output);
            Assert.Contains("\"PROBESMEALLOCATED\":\"NOTFOUND\"", output);
            Assert.Contains("UpdateUI", errors);
            // The server log must show the upsert for lock code, licence id and upper-cased
            // authorisation code refused with 403, carrying the registered expiry date
            // reformatted.
            Assert.Contains("POST /api/cwi/upsertCwaAllocatedUserlicences/LOCK42/SF-1001/ABCD1234 HTTP/1.1\" 403", served);
            Assert.Contains("\"expiryDate\": \"7-1-2027\"", served);
            Assert.True(File.Exists(licenceFile));
        }

        [Fact]
        public void Job6_MyLicencesPrintsTheLicencesOfThisLockCode()
        {
            StartServer();
            var (output, _) = Check(client + "~MYLICENCES");
            // The job prints a JSON string literal whose content is itself JSON, so the output is
            // decoded to a string first and then parsed.
            var licences = JObject.Parse(JsonConvert.DeserializeObject<string>(output))["data"];
            Assert.Equal(new[] { "SF-1001", "SF-1002" }, licences.Select(l => (string)l["sfLicenceId"]));
            Assert.All(licences, l => Assert.False((bool)l["isAllocated"]));
        }

        [Fact]
        public void Job2_OfflineCheckGoesFromFirstTimeToGraceToLimit()
        {
            // With no server and no saved data, the first check reports FALSE, shows the
            // connection dialog and leaves a temporary licence file.
            var (first, firstDialogs) = Check(client);
            Assert.Equal("{\"USENEWLICENCING\":\"FALSE\"}", first);
            Assert.Contains("Licensing Server Connection Issue", firstDialogs);
            Assert.True(File.Exists(Path.Combine(dir, "config", "app_license_temp.dat")));

            SaveForOffline();
            var (grace, graceDialogs) = Check(client);
            Assert.StartsWith("{\"USENEWLICENCING\":\"TRUE\",\"ENTITYALLOCATED_PUBENT\":\"NOTFOUND\"", grace);
            Assert.Contains("\"PROBESMEALLOCATED\":\"NOTFOUND\"", grace);
            Assert.Contains("Days offline: 0", graceDialogs);
            Assert.Contains("UpdateUI", graceDialogs);

            // Backdating the licence file by six days passes the five-day offline allowance that
            // RulesTests pins between four and six days.
            File.SetLastWriteTime(licenceFile, DateTime.Now.AddDays(-6));
            var (limit, limitDialogs) = Check(client);
            Assert.Contains("\"ENTITYALLOCATED_MUNI\":\"NOTFOUND\"", limit);
            Assert.Contains("Offline limit has being reached", limitDialogs);
        }

        [Fact]
        public void Job3_NoArgumentChecksTheHostsActiveClient()
        {
            SaveForOffline();
            File.WriteAllText(client, "CWCustomProperty.Product=MCS\n");
            // With no argument the exe falls back to the host's active client, which this harness
            // supplies through CW_ACTIVE_CLIENT.
            var (output, _) = Check(null);
            Assert.StartsWith("{\"USENEWLICENCING\":\"TRUE\",\"ENTITYALLOCATED_MCS\":\"NOTFOUND\",", output);
        }

        [Fact]
        public void Job4_StoresTheDataEncryptedAndSurvivesBadBase64()
        {
            SaveForOffline();
            string saved = File.ReadAllText(licenceFile);
            Assert.DoesNotContain("licenceKey", saved);
            // The saved file must itself be valid Base64, or FromBase64String throws, and neither
            // it nor its decoded bytes may show the licence key in plain text.
            Assert.DoesNotContain("licenceKey", Encoding.UTF8.GetString(Convert.FromBase64String(saved)));

            // Bad Base64 must not crash the exe: Run still demands exit code 0, stdout is empty,
            // and the error goes to the debug log.
            var (output, _) = Check(client + "~DATAFOROFFLINE~not base64!");
            Assert.Equal("", output);
            Assert.Contains("Failed to decode Base64", File.ReadAllText(Path.Combine(Path.GetDirectoryName(Exe), "debug", "debug.log")));
        }

        [Fact]
        public void Job5_OfflineValidationGivesBackTheSavedData()
        {
            SaveForOffline();
            var (output, dialogs) = Check(client + "~OFFLINEVALIDATION");
            // The job gives back exactly the JSON text saved earlier, wrapped as a JSON string.
            Assert.Equal(File.ReadAllText(Path.Combine(Repo, "stubs", "licences.json")), JsonConvert.DeserializeObject<string>(output));
            Assert.Contains("Days offline: 0", dialogs);
        }

        private void SaveForOffline()
        {
            string data = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Repo, "stubs", "licences.json")));
            // A successful save prints nothing on stdout.
            Assert.Equal("", Check(client + "~DATAFOROFFLINE~" + data).Output);
        }

        private void StartServer()
        {
            // Stderr is redirected so that Job1 can read the server's request log from it.
            server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Repo, "stubs", "licensing_server.py")}\" {port} \"{Path.Combine(Repo, "stubs", "licences.json")}\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // The server is probed up to 101 times, 100 ms apart. Once tries reaches 100, the
            // filter stops catching, so the SocketException escapes and fails the test.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using var probe = new TcpClient("127.0.0.1", port);
                    return;
                }
                catch (SocketException) when (tries < 100)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        private (string Output, string Errors) Check(string argument)
        {
            // Quoting keeps a ~-joined job argument together as one command-line argument.
            return Run("mono", argument == null ? $"\"{Exe}\"" : $"\"{Exe}\" \"{argument}\"");
        }

        private (string Output, string Errors) Run(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // HOME, XDG_CONFIG_HOME and MONO_REGISTRY_PATH keep every file and registry key the
            // exe writes inside the test folder, and Dispose deletes them.
            start.EnvironmentVariables["HOME"] = dir;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(dir, "config");
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            start.EnvironmentVariables["CW_ACTIVE_CLIENT"] = client;
            // These point the exe's ping, web and API addresses at loopback, and the API URL
            // carries the port that StartServer listens on.
            start.EnvironmentVariables["CWWP_PING_HOST"] = "127.0.0.1";
            start.EnvironmentVariables["CWWP_WEB_HOST"] = "127.0.0.1";
            start.EnvironmentVariables["CWWP_API_URL"] = "http://127.0.0.1:" + port;
            using var process = Process.Start(start);
            // Stderr is drained asynchronously while stdout is read, so neither pipe can fill up
            // and stall the child.
            var errors = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A failing run reports the child's stderr in the assertion message.
            Assert.True(process.ExitCode == 0, file + " failed: " + errors.Result);
            return (output.Trim(), errors.Result);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and then released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Climbs from the test output folder through its parents until one contains a stubs
        /// folder.
        /// </summary>
        private static string FindRepo(string from)
        {
            return Directory.Exists(Path.Combine(from, "stubs")) ? from : FindRepo(Path.GetDirectoryName(from.TrimEnd('/')));
        }
    }
}
