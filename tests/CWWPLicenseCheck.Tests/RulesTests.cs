using System;
using System.IO;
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
            Func<string, string, bool> check = temp ? Program.CheckLicenseFileAgeTemp : (Func<string, string, bool>)Program.CheckLicenseFileAge;
            string file = Path.Combine(dir, "licence.dat");
            string time = Path.Combine(dir, "time.dat");

            Assert.False(check(file, time));

            File.WriteAllText(file, "");
            File.SetLastWriteTime(file, DateTime.Now.AddDays(-4));
            Assert.True(check(file, time));
            Assert.True(DateTime.Parse(File.ReadAllText(time)) <= DateTime.Now);

            File.SetLastWriteTime(file, DateTime.Now.AddDays(-6));
            Assert.False(check(file, time));

            File.SetLastWriteTime(file, DateTime.Now);
            File.WriteAllText(time, DateTime.Now.AddDays(1).ToString("o"));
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
            Assert.Equal(found, Program.TryGetUseNewLicencing(json, out bool useNewLicencing, "ABCD1234", false));
            Assert.Equal(useNew, useNewLicencing);
        }

        [Theory]
        [InlineData("ABCD1234", "8HBRET", true)]
        [InlineData("OTHER", "8HBRET", false)]
        [InlineData("ABCD1234", "TR34CP", false)]
        public void IsAllocatedLooksUpTheLicenceKeyOfThisAuthorisationCode(string authCode, string licenceKey, bool found)
        {
            string json = "{\"data\":[{\"tagName\":\"GRAP\",\"licenceKey\":\"8HBRET\",\"authorisationCode\":\"ABCD1234\",\"isAllocated\":false}]}";
            Assert.Equal(found, Program.TryGetIsAllocated(json, licenceKey, authCode, out _, out bool isAllocated));
            Assert.False(isAllocated);
        }
    }
}
