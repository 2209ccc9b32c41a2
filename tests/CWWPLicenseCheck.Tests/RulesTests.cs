/*
 * Calls the exe's static helpers directly, with no host, server or child process. It covers the
 * file-age checks, reading useNewLicencing, picking unassigned licences, detecting a lock code and
 * looking up allocation by licence key. The file-age tests work in a fresh temporary folder for
 * each test.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CWWPLicenseCheck.Tests
{
    /// <summary>
    /// The rules the jobs rest on. Licence data here grants nothing: every licence is unallocated.
    /// </summary>
    public class RulesTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "cwwp-" + Guid.NewGuid().ToString("N"));

        public RulesTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FileAgeChecksAllowFiveDaysAndRefuseAClockSetBack(bool temp)
        {
            // Both age checks take the same licence-file and time-file paths and must keep the
            // same rules, so one theory runs each of them.
            Func<string, string, bool> check = temp ? Program.CheckLicenseFileAgeTemp : (Func<string, string, bool>)Program.CheckLicenseFileAge;
            string file = Path.Combine(dir, "licence.dat");
            string time = Path.Combine(dir, "time.dat");

            // A licence file that does not exist fails the check.
            Assert.False(check(file, time));

            File.WriteAllText(file, "");
            File.SetLastWriteTime(file, DateTime.Now.AddDays(-4));
            // A file four days old passes, and the check records the time it ran in the time file,
            // which must not lie in the future.
            Assert.True(check(file, time));
            Assert.True(DateTime.Parse(File.ReadAllText(time)) <= DateTime.Now);

            File.SetLastWriteTime(file, DateTime.Now.AddDays(-6));
            // At six days old the file fails, so the limit lies between four and six days.
            Assert.False(check(file, time));

            File.SetLastWriteTime(file, DateTime.Now);
            File.WriteAllText(time, DateTime.Now.AddDays(1).ToString("o"));
            // A fresh file still fails when the recorded time is a day ahead of now, because the
            // clock then looks as if it was set back.
            Assert.False(check(file, time));
        }

        [Theory]
        [InlineData("{\"data\":[{\"authorisationCode\":\"abcd1234\",\"useNewLicencing\":true}]}", true, true)]
        [InlineData("{\"data\":[{\"authorisationCode\":\"ABCD1234\",\"useNewLicencing\":\"True\"}]}", true, true)]
        [InlineData("{\"data\":[{\"authorisationCode\":\"ABCD1234\",\"useNewLicencing\":false}]}", true, false)]
        [InlineData("{\"data\":[{\"authorisationCode\":\"OTHER\",\"useNewLicencing\":true}]}", false, false)]
        [InlineData("{\"data\":[]}", false, false)]
        public void UseNewLicencingComesFromTheLicenceOfThisAuthorisationCode(string json, bool found, bool useNew)
        {
            // The authorisation code matches regardless of case, and useNewLicencing may be a
            // boolean or the string "True". Another code, or an empty data array, gives not found
            // with false.
            Assert.Equal(found, Program.TryGetUseNewLicencing(json, out bool useNewLicencing, "ABCD1234", false));
            Assert.Equal(useNew, useNewLicencing);
        }

        [Fact]
        public void UnassignedLicencesAreThisLockCodesWithSeatsLeft()
        {
            string json = "{\"data\":[" +
                "{\"tagName\":\"T2\",\"authorisationCode\":\"ABCD1234\",\"lockingCode\":\"LOCK42\",\"quantity\":2,\"sfLicenceId\":\"SF-2\",\"isAllocated\":false}," +
                "{\"tagName\":\"T0\",\"authorisationCode\":\"ABCD1234\",\"lockingCode\":\"LOCK42\",\"quantity\":0,\"sfLicenceId\":\"SF-0\",\"isAllocated\":false}," +
                "{\"tagName\":\"T5\",\"authorisationCode\":\"ABCD1234\",\"lockingCode\":\"LOCK77\",\"quantity\":5,\"sfLicenceId\":\"SF-5\",\"isAllocated\":false}," +
                "{\"tagName\":\"T9\",\"authorisationCode\":\"OTHER\",\"lockingCode\":\"LOCK42\",\"quantity\":5,\"sfLicenceId\":\"SF-9\",\"isAllocated\":false}]}";
            // Of the four records only T2 qualifies: T0 has no seats left, T5 has another lock
            // code and T9 another authorisation code.
            var unassigned = Program.GetUnassignedLicences(json, json, "LOCK42", "ABCD1234");
            Assert.Equal(new[] { "LOCK42/SF-2" }, unassigned.Select(l => l.lockCode + "/" + l.sfLicenceId));
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("<html>502 Bad Gateway</html>", false)]
        [InlineData("{\"data\":[]}", false)]
        [InlineData("{\"data\":[{\"lockingCode\":\"LOCK42\"}]}", true)]
        public void LockCodeExistsOnlyInAnAutoAllocationRecord(string response, bool exists)
        {
            // A null response, an HTML error page or an empty data array all give false without
            // throwing; only a record carrying a lockingCode gives true.
            Assert.Equal(exists, Program.IsLockCodeExists(response));
        }

        [Theory]
        [InlineData("ABCD1234", "8HBRET", true)]
        [InlineData("OTHER", "8HBRET", false)]
        [InlineData("ABCD1234", "TR34CP", false)]
        public void IsAllocatedLooksUpTheLicenceKeyOfThisAuthorisationCode(string authCode, string licenceKey, bool found)
        {
            string json = "{\"data\":[{\"tagName\":\"GRAP\",\"licenceKey\":\"8HBRET\",\"authorisationCode\":\"ABCD1234\",\"isAllocated\":false}]}";
            // A match needs both the authorisation code and the licence key, and isAllocated stays
            // false whether or not a match is found.
            Assert.Equal(found, Program.TryGetIsAllocated(json, licenceKey, authCode, out _, out bool isAllocated));
            Assert.False(isAllocated);
        }
    }
}
