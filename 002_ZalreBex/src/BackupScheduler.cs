/*
 * Copies the SQLite database named by the DefaultConnection connection string into
 * TempPath/db_backups. The newest copy is kept as database_backup.db and the one before it as
 * database_backup.prev.db. BackupDatabase reads settings, opens a connection and writes a snapshot
 * to a uniquely named temp file. It uses VACUUM INTO when SupportsVacuumInto reports SQLite 3.27.0
 * or later, and otherwise a WAL checkpoint followed by a plain file copy. Either path ends in
 * ReplaceRollingBackup, which rotates the temp file into place, and every failure is logged rather
 * than thrown.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using ZalreBex.Helpers;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using NLog;

namespace ZalreBex
{
    public class BackupScheduler
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void BackupDatabase()
        {
            try
            {
                // appsettings.json must exist in the current directory. Environment variables are
                // added after it, so one such as AppSettings__TempPath overrides the file value.
                var builder = new ConfigurationBuilder()
                    .SetBasePath(Environment.CurrentDirectory)
                    .AddJsonFile("appsettings.json", optional: false)
                    .AddEnvironmentVariables();
                var config = builder.Build();

                var appSettingsSection = config.GetSection("AppSettings");
                var appSettings = appSettingsSection.Get<AppSettings>();
                // A missing AppSettings section binds to null, and the null-conditional turns that
                // into the skip below rather than an exception.
                var tempPath = appSettings?.TempPath;
                if (string.IsNullOrWhiteSpace(tempPath))
                {
                    Logger.Warn("Database backup skipped: AppSettings:TempPath is not configured");
                    return;
                }

                var connectionString = config.GetConnectionString("DefaultConnection");
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    Logger.Warn("Database backup skipped: missing ConnectionStrings:DefaultConnection");
                    return;
                }

                // The connection string is parsed only to take the file path from its Data Source
                // part. A malformed string throws here and lands in the outer catch.
                var connectionStringBuilder = new SqliteConnectionStringBuilder(connectionString);
                var sqliteDataSource = connectionStringBuilder.DataSource;
                if (string.IsNullOrWhiteSpace(sqliteDataSource))
                {
                    Logger.Warn("Database backup skipped: could not determine database path from connection string");
                    return;
                }

                // A relative Data Source is resolved against the process's current directory. The
                // absolute path is what File.Copy reads in the fallback and what the log lines
                // report.
                sqliteDataSource = Path.GetFullPath(sqliteDataSource);

                var backupPath = Path.Combine(tempPath, "db_backups");
                Directory.CreateDirectory(backupPath);
                var backupDbPath = Path.Combine(backupPath, "database_backup.db");
                var previousBackupDbPath = Path.Combine(backupPath, "database_backup.prev.db");
                // The GUID gives each run a fresh name, which VACUUM INTO needs because it fails
                // on a target that already exists with content. It also keeps a half-written
                // snapshot off the real backup names.
                var tempBackupDbPath = Path.Combine(backupPath, $"database_backup.tmp_{Guid.NewGuid():N}.db");

                using (var connection = new SqliteConnection(connectionString))
                {
                    connection.Open();

                    using (var busyTimeoutCommand = connection.CreateCommand())
                    {
                        // SQLite waits up to 5000 ms for a lock held by another connection instead
                        // of failing at once with a busy error.
                        busyTimeoutCommand.CommandText = "PRAGMA busy_timeout=5000;";
                        busyTimeoutCommand.ExecuteNonQuery();
                    }

                    if (SupportsVacuumInto(connection, out var sqliteVersion))
                    {
                        try
                        {
                            using (var vacuumIntoCommand = connection.CreateCommand())
                            {
                                vacuumIntoCommand.CommandText = "VACUUM INTO @backupPath;";
                                vacuumIntoCommand.Parameters.AddWithValue("@backupPath", tempBackupDbPath);
                                vacuumIntoCommand.ExecuteNonQuery();
                            }

                            ReplaceRollingBackup(tempBackupDbPath, backupDbPath, previousBackupDbPath);
                            Logger.Info("Database backup updated: '" + backupDbPath + "' from '" + sqliteDataSource + "'");
                            return;
                        }
                        catch (SqliteException vacuumIntoEx)
                        {
                            // Only a SqliteException leads to the fallback. Any other exception,
                            // including one from ReplaceRollingBackup, goes to the outer catch and
                            // ends the run.
                            Logger.Warn(vacuumIntoEx, "VACUUM INTO failed on SQLite " + sqliteVersion + ", falling back to WAL checkpoint + file copy");
                            // Fall through to a best-effort checkpoint + file copy backup.
                        }
                    }
                    else
                    {
                        Logger.Info("SQLite " + (sqliteVersion ?? "unknown") + " does not support VACUUM INTO; using WAL checkpoint + file copy backup");
                    }

                    // Best-effort: ask WAL to checkpoint to the main DB before copying it.
                    try
                    {
                        using (var checkpointCommand = connection.CreateCommand())
                        {
                            checkpointCommand.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                            checkpointCommand.ExecuteNonQuery();
                        }
                    }
                    catch (Exception checkpointEx)
                    {
                        Logger.Warn(checkpointEx, "WAL checkpoint failed during backup; proceeding with best-effort copy");
                    }
                }

                // The copy runs after the connection is disposed. overwrite: true lets it succeed
                // even when a file already sits at the temp path.
                File.Copy(sqliteDataSource, tempBackupDbPath, overwrite: true);

                ReplaceRollingBackup(tempBackupDbPath, backupDbPath, previousBackupDbPath);
                Logger.Info("Database backup updated (fallback): '" + backupDbPath + "' from '" + sqliteDataSource + "'");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Database backup failed");
            }
        }

        /// <summary>
        /// When a latest backup exists, File.Replace puts the temp file in its place and moves the
        /// old latest to previousBackupPath, replacing any older previous copy. On the first run
        /// there is nothing to rotate, so the temp file is just moved. The finally block removes a
        /// temp file still left behind and ignores errors from that delete, so the original
        /// exception is the one that propagates.
        /// </summary>
        private static void ReplaceRollingBackup(string tempBackupPath, string latestBackupPath, string previousBackupPath)
        {
            if (!File.Exists(tempBackupPath))
                throw new FileNotFoundException("Temporary backup file does not exist", tempBackupPath);

            try
            {
                if (File.Exists(latestBackupPath))
                {
                    File.Replace(tempBackupPath, latestBackupPath, previousBackupPath, ignoreMetadataErrors: true);
                }
                else
                {
                    File.Move(tempBackupPath, latestBackupPath);
                }
            }
            finally
            {
                if (File.Exists(tempBackupPath))
                {
                    try
                    {
                        File.Delete(tempBackupPath);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Reads sqlite_version() and reports whether it is at least 3.27.0. For example "3.46.1"
        /// gives true and "3.26.0" gives false. A value Version.TryParse cannot read, or a failed
        /// query, also gives false, so the caller uses the file copy; sqliteVersion stays null only
        /// when the query itself fails.
        /// </summary>
        private static bool SupportsVacuumInto(SqliteConnection connection, out string sqliteVersion)
        {
            sqliteVersion = null;

            try
            {
                using (var versionCommand = connection.CreateCommand())
                {
                    versionCommand.CommandText = "SELECT sqlite_version();";
                    sqliteVersion = Convert.ToString(versionCommand.ExecuteScalar(), CultureInfo.InvariantCulture);
                }

                if (!Version.TryParse(sqliteVersion, out var parsedVersion))
                {
                    Logger.Warn("Could not parse SQLite version '" + sqliteVersion + "' while checking VACUUM INTO support; using fallback backup");
                    return false;
                }

                return parsedVersion >= new Version(3, 27, 0);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not determine SQLite version while checking VACUUM INTO support; using fallback backup");
                return false;
            }
        }
    }
}
