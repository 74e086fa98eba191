/*
 * Tests DbManager, the licence checks and a printing helper against temporary files. Each test
 * instance gets its own database path, which Dispose deletes. The licence test writes the
 * machine-wide licence file and puts back whatever was there before.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using SeldaRo.Printing;
using Xunit;

namespace SeldaRo.Tests
{
    public class RuleTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps the database files of different tests apart.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "seldaro-" + Guid.NewGuid().ToString("N") + ".db");

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void SchemaOnNewFileAndReopenKeepsData()
        {
            // Setting a key twice keeps the last value, and a second DbManager on the same file
            // sees the data the first one wrote.
            var db = new DbManager(path);
            db.SetSetting("k", "v1");
            db.SetSetting("k", "v2");
            long shiftId = db.GetOpenShift().id;

            var reopened = new DbManager(path);
            Assert.Equal("v2", reopened.GetSetting("k"));
            Assert.Null(reopened.GetSetting("missing"));
            Assert.Equal(shiftId, reopened.GetOpenShift().id);
            Assert.Empty(reopened.GetTicketsForPrintingForReceiptId(1));
            using (var conn = new SQLiteConnection($"Data Source={path};Version=3;"))
            {
                conn.Open();
                // ExecuteScalar returns a boxed long, so the expected value is written as 4L; an
                // int 4 would not compare equal.
                Assert.Equal(4L, new SQLiteCommand("SELECT Version FROM DbVersion", conn).ExecuteScalar());
            }
        }

        [Fact]
        public void OpenShiftAfterClosedShiftIsNew()
        {
            var db = new DbManager(path);
            var shift = db.GetOpenShift();
            // GetOpenShift is expected to return the same shift until that shift is closed, and a
            // new open one after that.
            Assert.Equal(shift.id, db.GetOpenShift().id);

            shift.closedOn = DateTime.Now;
            db.ShiftUpdate(shift);
            var next = db.GetOpenShift();

            Assert.NotEqual(shift.id, next.id);
            Assert.Null(next.closedOn);
        }

        [Fact]
        public void TamperedLicenceFileIsRejected()
        {
            var licensePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bellelor", "SeldaRo", "license.dat");
            // A licence state for this machine with a 256-byte signature built here. The test
            // expects it to be rejected, with the expiry coming back as DateTime.MinValue.
            var state = new LicenseState
            {
                MachineId = Licensing.GetOrCreateMachineId(),
                ValidUntilUtc = DateTime.UtcNow.AddYears(1),
                LastCheckedUtc = DateTime.UtcNow,
                SignatureBase64 = Convert.ToBase64String(new byte[256])
            };
            var json = new MemoryStream();
            new DataContractJsonSerializer(typeof(LicenseState)).WriteObject(json, state);
            // The existing licence file is saved here and restored in finally, so the test leaves
            // the machine's licence as it found it.
            byte[] saved = File.Exists(licensePath) ? File.ReadAllBytes(licensePath) : null;
            try
            {
                File.WriteAllBytes(licensePath, ProtectedData.Protect(json.ToArray(), Encoding.UTF8.GetBytes("SeldaRo-LicenseState-v1"), DataProtectionScope.LocalMachine));
                Assert.False(Licensing.IsLicenseValidNow(out DateTime until));
                Assert.Equal(DateTime.MinValue, until);

                // Three bytes that cannot be unprotected must give no stored state at all.
                File.WriteAllBytes(licensePath, new byte[] { 1, 2, 3 });
                Assert.Null(Licensing.GetStoredLicenseState());
            }
            finally
            {
                if (saved != null) File.WriteAllBytes(licensePath, saved);
                else File.Delete(licensePath);
            }
        }

        /// <summary>
        /// The cases pin the edges: text without a space gives -1, "ab cd ef" gives the later space
        /// at 5, and a leading space counts in " abcdefgh" (0) but not in the shorter " abc" (-1).
        /// </summary>
        [Theory]
        [InlineData("", -1)]
        [InlineData("a", -1)]
        [InlineData("ab cd ef", 5)]
        [InlineData("abcdefgh", -1)]
        [InlineData("a bcdefgh", 1)]
        [InlineData(" abcdefgh", 0)]
        [InlineData(" abc", -1)]
        public void FindMiddleSpaceOfTextEdges(string text, int expected)
        {
            Assert.Equal(expected, PrintingManager.FindMiddleSpaceOfText(text));
        }
    }
}
