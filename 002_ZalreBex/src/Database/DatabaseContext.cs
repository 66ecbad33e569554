/*
 * Builds the EF Core SQLite context for users, projects, image files, project-file links and AI
 * models, and prepares the database at startup. Create reads the connection string from
 * configuration and needs no dependency injection. Initialize applies migrations, runs
 * ProjectJobLogHelper.MigrateDatabaseMessagesToFiles, and seeds two accounts when Users is empty.
 * It then rewrites any Guid keys still stored as text into the blob form that the Guid-to-bytes
 * convention reads and writes. DBExists is a static flag that Initialize sets and every instance
 * shares.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using ZalreBex.Database.Models;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ZalreBex.Helpers;

namespace ZalreBex.Database
{
    public class DatabaseContext : DbContext
    {
        /// <summary>
        /// Set to true by Initialize only when database.db existed before migrations ran, and never
        /// reset to false.
        /// </summary>
        public static bool DBExists = false;

        /// <summary>
        /// Environment variables are added after the required appsettings.json, so a
        /// ConnectionStrings__DefaultConnection variable overrides the file's value.
        /// </summary>
        public static DatabaseContext Create()
        {
            var configurationBuilder = new ConfigurationBuilder();
            configurationBuilder.SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: false)
                .AddEnvironmentVariables();
            var config = configurationBuilder.Build();
            var connStr = config.GetConnectionString("DefaultConnection");
            var optionsBuilder = new DbContextOptionsBuilder<DatabaseContext>();
            optionsBuilder.UseSqlite(connStr);

            return new DatabaseContext(optionsBuilder.Options);
        }
        public DatabaseContext(DbContextOptions<DatabaseContext> options) : base(options)
        {
        }

        /// <summary>
        /// Guid keys are stored as blobs in Guid.ToByteArray order, the form
        /// ConvertTextGuidsToBlobs leaves them in. The migration has no model snapshot.
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // Applies to every Guid property of every entity, including the Ids and the foreign
            // keys EF derives for the Owner, Project and File navigations, so Guid parameters are
            // sent as 16-byte blobs.
            configurationBuilder.Properties<Guid>().HaveConversion<Microsoft.EntityFrameworkCore.Storage.ValueConversion.GuidToBytesConverter>();
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The warning EF raises when the model differs from the applied migrations is ignored,
            // so the Migrate call in Initialize goes ahead regardless.
            optionsBuilder.ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning));
        }

        public DbSet<User> Users { get; set; }
        public DbSet<Project> Projects { get; set; }
        public DbSet<ImageFile> Files { get; set; }
        public DbSet<ProjectFile> ProjectFiles { get; set; }
        public DbSet<AIModel> AIModels { get; set; }

        /// <summary>
        /// Converts Guid keys stored as text into blobs so SQLite comparisons and joins match.
        /// </summary>
        private static void ConvertTextGuidsToBlobs(DatabaseContext context)
        {
            // Each pair is a table and then a column. A Guid column left out of this list keeps
            // its text values, and they no longer match blob parameters.
            var guidColumns = new[]
            {
                new[] { "Users", "Id" },
                new[] { "Projects", "Id" },
                new[] { "Projects", "OwnerId" },
                new[] { "Files", "Id" },
                new[] { "ProjectFiles", "Id" },
                new[] { "ProjectFiles", "FileId" },
                new[] { "ProjectFiles", "ProjectId" },
                new[] { "AIModels", "Id" }
            };

            var connection = context.Database.GetDbConnection();
            // Records whether this method opened the connection, so the finally block closes it
            // only in that case and leaves a connection EF already holds open as it was.
            var openedByUs = connection.State != ConnectionState.Open;
            if (openedByUs)
                connection.Open();

            try
            {
                // One transaction covers all columns and is committed only after the last one. An
                // exception midway disposes it uncommitted, so every column stays as it was.
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var col in guidColumns)
                    {
                        var table = col[0];
                        var column = col[1];
                        var qTable = QuoteSqliteIdentifier(table);
                        var qColumn = QuoteSqliteIdentifier(column);
                        var textRows = new List<KeyValuePair<long, Guid>>();

                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            // The GLOB pattern is 8-4-4-4-12 single-character wildcards, so only a
                            // 36-character text value with hyphens at positions 9, 14, 19 and 24
                            // matches. Blobs and other text are left alone.
                            cmd.CommandText =
                                $"SELECT rowid, {qColumn} FROM {qTable} " +
                                $"WHERE typeof({qColumn}) = 'text' AND {qColumn} GLOB " +
                                "'????????-????-????-????-????????????'";

                            try
                            {
                                using (var reader = cmd.ExecuteReader())
                                {
                                    // A matching value with non-hex characters makes Guid.Parse
                                    // throw FormatException, which is not caught here and ends the
                                    // whole conversion.
                                    while (reader.Read())
                                        textRows.Add(new KeyValuePair<long, Guid>(
                                            reader.GetInt64(0),
                                            Guid.Parse(reader.GetString(1))));
                                }
                            }
                            catch (DbException)
                            {
                                // A SELECT that fails, for example because the table or column
                                // does not exist, skips only this pair. The command is disposed
                                // and the loop moves on.
                                continue;
                            }
                        }

                        // The updates run only after the reader has closed, so the table is not
                        // changed while it is still being read.
                        foreach (var row in textRows)
                        {
                            using (var update = connection.CreateCommand())
                            {
                                update.Transaction = transaction;
                                // Rows are addressed by SQLite's rowid, so the update works for
                                // foreign-key columns as well as primary keys.
                                update.CommandText = $"UPDATE {qTable} SET {qColumn} = @blob WHERE rowid = @rowid";
                                var pBlob = update.CreateParameter();
                                pBlob.ParameterName = "@blob";
                                pBlob.Value = row.Value.ToByteArray();
                                update.Parameters.Add(pBlob);
                                var pRow = update.CreateParameter();
                                pRow.ParameterName = "@rowid";
                                pRow.Value = row.Key;
                                update.Parameters.Add(pRow);
                                update.ExecuteNonQuery();
                            }
                        }
                    }

                    transaction.Commit();
                }
            }
            finally
            {
                if (openedByUs)
                    connection.Close();
            }
        }

        private static string QuoteSqliteIdentifier(string name)
        {
            // Wraps the name in double quotes and doubles any quote inside it, so Users becomes
            // "Users" and a"b becomes "a""b".
            return "\"" + name.Replace("\"", "\"\"") + "\"";

        }

        public static void Initialize(DatabaseContext context)
        {
            // This check runs before Migrate, which creates a missing database, so the flag shows
            // whether the file predates this run. The relative name resolves against the current
            // directory.
            if (File.Exists("database.db"))
                DBExists = true;

            // Migrations run first so that the tables queried below exist.
            context.Database.Migrate();
            ProjectJobLogHelper.MigrateDatabaseMessagesToFiles(context);

            // Seeding happens only when Users is empty, so an existing database keeps its
            // accounts.
            if (context.Users.Any() == false)
            {
                // seed initial data
                var passwordHasher = new PasswordHasher<string>();
                // Each password is hashed with that user's email as the PasswordHasher user
                // argument. One account gets the Admin role and the other the User role.
                var users = new List<User>()
                {
                    new User { Id = Guid.NewGuid(), FullName = "Admin Istrator", Email = "admin@imaging-lab.example", Password = passwordHasher.HashPassword("admin@imaging-lab.example", "admin"), Role = Role.Admin },
                    new User { Id = Guid.NewGuid(), FullName = "Standard User", Email = "user@imaging-lab.example", Password = passwordHasher.HashPassword("user@imaging-lab.example", "user"), Role = Role.User },
                };
                foreach (var user in users)
                    context.Users.Add(user);
                context.SaveChanges();
            }

            // Runs after seeding. Seeded rows already pass through the byte converter, so only
            // text values left in the tables are rewritten.
            ConvertTextGuidsToBlobs(context);
        }
    }
}
