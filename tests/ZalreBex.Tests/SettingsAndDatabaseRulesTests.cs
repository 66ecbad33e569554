/*
 * Checks how settings resolve paths and defaults, how database initialization handles Guid ids
 * stored as text, and where the database backup is written. Through the shared server collection,
 * the current directory is the fixture's folder, so relative paths and appsettings.json resolve
 * there.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;
using ZalreBex.Database;
using ZalreBex.Helpers;

namespace ZalreBex.Tests
{
    [Collection("server")]
    public class SettingsAndDatabaseRulesTests
    {
        /// <summary>
        /// The fixture is requested only so it exists, which sets the current directory and starts
        /// the server before these tests run.
        /// </summary>
        public SettingsAndDatabaseRulesTests(ServerFixture server)
        {
        }

        [Fact]
        public void SettingsResolvePathsAndFallBackOnZeroPorts()
        {
            var settings = new AppSettings { TempPath = "temp/", LlmPort = 0, MaskDinoPort = 0, SamPort = 9000, LlmPythonPath = "missing/python" };
            // A relative TempPath resolves against the current directory and keeps its trailing
            // slash.
            Assert.Equal(Path.GetFullPath("temp") + "/", settings.TempPath);
            Assert.Equal(8052, settings.LlmPort);
            Assert.Equal(8053, settings.MaskDinoPort);
            Assert.Equal(9000, settings.SamPort);
            // A configured LLM interpreter wins even when it is missing; SAM falls back to Mask DINO's.
            Assert.Equal(Path.GetFullPath("missing/python"), settings.LlmPythonPath);
            settings.MaskDinoPythonPath = "/bin/sh";
            settings.SamPythonPath = "/no/such/python";
            // The configured SAM interpreter does not exist, so the Mask DINO one is returned.
            Assert.Equal("/bin/sh", settings.SamPythonPath);

            Environment.SetEnvironmentVariable("BELTADOR_IIS_PORT", "8200");
            try
            {
                Assert.Equal(8200, AppSettings.Load("appsettings.json").IISPort);
            }
            finally
            {
                // The variable is cleared even if the assertion fails, so later tests read the
                // port from the file.
                Environment.SetEnvironmentVariable("BELTADOR_IIS_PORT", null);
            }
        }

        [Fact]
        public void TextGuidsLeftByOlderVersionsAreFoundAfterInitialize()
        {
            var file = Path.GetFullPath($"guid-{Guid.NewGuid():N}.db");
            var options = new DbContextOptionsBuilder<DatabaseContext>().UseSqlite("Data Source=" + file).Options;
            var id = Guid.NewGuid();
            using (var db = new DatabaseContext(options))
            {
                db.Database.Migrate();
                // The id goes in as text through raw SQL, and the lookup by Guid misses it until
                // Initialize has run.
                db.Database.ExecuteSqlRaw("INSERT INTO Users (Id, Email, Role) VALUES ({0}, 'old@imaging-lab.example', 'User')", id.ToString());
                Assert.Null(db.Users.FirstOrDefault(u => u.Id == id));
            }

            using (var db = new DatabaseContext(options))
            {
                DatabaseContext.Initialize(db);
                Assert.Equal("old@imaging-lab.example", db.Users.Single(u => u.Id == id).Email);
                // Seeding happens only into an empty table.
                Assert.Single(db.Users);
            }
            // Releases the pooled connections that still hold the database file open.
            SqliteConnection.ClearAllPools();
        }

        [Fact]
        public void BackupSchedulerWritesTheDatabaseCopyUnderTempPath()
        {
            var backup = Path.Combine(AppSettings.Load().TempPath, "db_backups", "database_backup.db");
            // Any earlier backup is removed first, so only a file written by this call passes.
            File.Delete(backup);
            BackupScheduler.BackupDatabase();
            Assert.True(new FileInfo(backup).Length > 0);
        }
    }
}
