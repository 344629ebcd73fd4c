/*
 * Checks that SetupState survives a Write then Read through a key=value file, and how Read treats
 * a missing file, unparsable flags and absent keys.
 */
using System;
using System.IO;
using Xunit;

namespace SQLPlannerSetup.Tests
{
    public class SetupStateTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID-named temp folder per test-class instance keeps tests from sharing files;
        /// Dispose deletes it.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "state" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

        [Fact]
        public void WriteThenRead_GivesTheSameValuesBack()
        {
            string path = Path.Combine(dir, "setup.state");
            SetupState.Write(path, new SetupState
            {
                SiteName = "Site", RootAppPoolName = "Root", AppPoolName = "a=b", CertThumbprint = "AB12",
                UseHttps = false, CertWasGeneratedBySetup = true
            });

            SetupState s = SetupState.Read(path);

            Assert.Equal(new object[] { "Site", "Root", "a=b", "AB12", false, true },
                         new object[] { s.SiteName, s.RootAppPoolName, s.AppPoolName, s.CertThumbprint, s.UseHttps, s.CertWasGeneratedBySetup });
        }

        [Fact]
        public void Read_MissingFileIsNullAndUnreadableFlagsKeepTheirDefaults()
        {
            Assert.Null(SetupState.Read(Path.Combine(dir, "none.state")));

            string path = Path.Combine(dir, "flags.state");
            // File.WriteAllLines does not create folders, so the folder must exist first.
            Directory.CreateDirectory(dir);
            File.WriteAllLines(path, new[] { "UseHttps=maybe", "CertWasGeneratedBySetup=maybe" });
            SetupState s = SetupState.Read(path);
            // "maybe" parses as neither boolean, so each flag keeps its default: UseHttps true,
            // CertWasGeneratedBySetup false.
            Assert.True(s.UseHttps);
            Assert.False(s.CertWasGeneratedBySetup);

            // With the UseHttps key absent, Read still yields true.
            File.WriteAllLines(path, new[] { "SiteName=Site" });
            Assert.True(SetupState.Read(path).UseHttps);
        }
    }
}
