using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CWWPLicenseCheck.exe");
        private readonly string dir = Path.Combine(Path.GetTempPath(), "cwwp-" + Guid.NewGuid().ToString("N"));
        private readonly string client;
        private readonly string licenceFile;
        private string apiUrl = "http://127.0.0.1:" + FreePort();

        public JobsTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            client = Path.Combine(dir, "client.txt");
            licenceFile = Path.Combine(dir, "config", "app_license.dat");
            File.WriteAllText(client, "CWCustomProperty.Product=GRAP\n");
            Run("csharp", $"\"{Path.Combine(Repo, "stubs", "register.csx")}\" -- MAX1 abcd1234 LOCK42 20270107");
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Job2_OfflineCheckGoesFromFirstTimeToGraceToLimit()
        {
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
            var (output, _) = Check(null);
            Assert.StartsWith("{\"USENEWLICENCING\":\"TRUE\",\"ENTITYALLOCATED_MCS\":\"NOTFOUND\",", output);
        }

        [Fact]
        public void Job4_StoresTheDataEncryptedAndSurvivesBadBase64()
        {
            SaveForOffline();
            string saved = File.ReadAllText(licenceFile);
            Assert.DoesNotContain("licenceKey", saved);
            Assert.DoesNotContain("licenceKey", Encoding.UTF8.GetString(Convert.FromBase64String(saved)));

            var (output, _) = Check(client + "~DATAFOROFFLINE~not base64!");
            Assert.Equal("", output);
            Assert.Contains("Failed to decode Base64", File.ReadAllText(Path.Combine(Path.GetDirectoryName(Exe), "debug", "debug.log")));
        }

        [Fact]
        public void Job5_OfflineValidationGivesBackTheSavedData()
        {
            SaveForOffline();
            var (output, dialogs) = Check(client + "~OFFLINEVALIDATION");
            Assert.Equal(File.ReadAllText(Path.Combine(Repo, "stubs", "licences.json")), Newtonsoft.Json.JsonConvert.DeserializeObject<string>(output));
            Assert.Contains("Days offline: 0", dialogs);
        }

        private void SaveForOffline()
        {
            string data = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Repo, "stubs", "licences.json")));
            Assert.Equal("", Check(client + "~DATAFOROFFLINE~" + data).Output);
        }

        private (string Output, string Errors) Check(string argument)
        {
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
            start.EnvironmentVariables["HOME"] = dir;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(dir, "config");
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            start.EnvironmentVariables["CW_ACTIVE_CLIENT"] = client;
            start.EnvironmentVariables["CWWP_PING_HOST"] = "127.0.0.1";
            start.EnvironmentVariables["CWWP_WEB_HOST"] = "127.0.0.1";
            start.EnvironmentVariables["CWWP_API_URL"] = apiUrl;
            using var process = Process.Start(start);
            var errors = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, file + " failed: " + errors.Result);
            return (output.Trim(), errors.Result);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRepo(string from)
        {
            return Directory.Exists(Path.Combine(from, "stubs")) ? from : FindRepo(Path.GetDirectoryName(from.TrimEnd('/')));
        }
    }
}
