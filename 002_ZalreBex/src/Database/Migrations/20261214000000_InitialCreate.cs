/*
 * Creates the initial SQLite schema. Users, Files and AIModels stand alone. Projects points at its
 * owning user, and ProjectFiles is a link table joining projects to image file rows. Up builds
 * each referenced table before any table whose foreign key points at it, then indexes every
 * foreign-key column. Down removes the tables in the reverse dependency order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalreBex.Database.Migrations
{
    /// <summary>The five tables of DatabaseContext; Guid columns are stored as 16-byte blobs.</summary>
    [DbContext(typeof(DatabaseContext))]
    [Migration("20261214000000_InitialCreate")]
    public class InitialCreate : Migration
    {
        /// <summary>
        /// Table order matters here: Users must exist before Projects references it, and both Files
        /// and Projects must exist before ProjectFiles references them. AIModels has no relations
        /// and can come last.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable("Users", table => new
            {
                Id = table.Column<byte[]>(type: "BLOB", nullable: false),
                FullName = table.Column<string>(type: "TEXT", nullable: true),
                Email = table.Column<string>(type: "TEXT", nullable: true),
                Password = table.Column<string>(type: "TEXT", nullable: true),
                Role = table.Column<string>(type: "TEXT", nullable: true),
                Token = table.Column<string>(type: "TEXT", nullable: true)
            }, constraints: table => table.PrimaryKey("PK_Users", x => x.Id));

            // Scene is a required integer and nothing here makes SourcePath unique, so one image
            // with several scenes is stored as several rows that share a SourcePath and differ
            // only in Scene.
            migrationBuilder.CreateTable("Files", table => new
            {
                Id = table.Column<byte[]>(type: "BLOB", nullable: false),
                FileName = table.Column<string>(type: "TEXT", nullable: true),
                SourcePath = table.Column<string>(type: "TEXT", nullable: true),
                Scene = table.Column<int>(type: "INTEGER", nullable: false),
                SceneName = table.Column<string>(type: "TEXT", nullable: true),
                State = table.Column<string>(type: "TEXT", nullable: true)
            }, constraints: table => table.PrimaryKey("PK_Files", x => x.Id));

            // DateTime and bool values use SQLite's TEXT and INTEGER storage, and Progress uses
            // REAL. OwnerId is nullable, so at the schema level a project row can exist without an
            // owner.
            migrationBuilder.CreateTable("Projects", table => new
            {
                Id = table.Column<byte[]>(type: "BLOB", nullable: false),
                ReadableId = table.Column<int>(type: "INTEGER", nullable: false),
                Name = table.Column<string>(type: "TEXT", nullable: true),
                Comment = table.Column<string>(type: "TEXT", nullable: true),
                Type = table.Column<string>(type: "TEXT", nullable: true),
                OwnerId = table.Column<byte[]>(type: "BLOB", nullable: true),
                CreationDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                ChangeDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                EvaluationOnly = table.Column<bool>(type: "INTEGER", nullable: false),
                MetaData = table.Column<string>(type: "TEXT", nullable: true),
                State = table.Column<string>(type: "TEXT", nullable: true),
                Message = table.Column<string>(type: "TEXT", nullable: true),
                Progress = table.Column<float>(type: "REAL", nullable: false)
            }, constraints: table =>
            {
                table.PrimaryKey("PK_Projects", x => x.Id);
                // Ties OwnerId to Users.Id. The matching index IX_Projects_OwnerId is created
                // separately, after all tables exist.
                table.ForeignKey("FK_Projects_Users_OwnerId", x => x.OwnerId, "Users", "Id");
            });

            // Join table: each row binds one project to one file-and-scene row, so a single Files
            // row can be shared by many projects and a project can hold many files.
            migrationBuilder.CreateTable("ProjectFiles", table => new
            {
                Id = table.Column<byte[]>(type: "BLOB", nullable: false),
                ProjectId = table.Column<byte[]>(type: "BLOB", nullable: true),
                FileId = table.Column<byte[]>(type: "BLOB", nullable: true)
            }, constraints: table =>
            {
                table.PrimaryKey("PK_ProjectFiles", x => x.Id);
                table.ForeignKey("FK_ProjectFiles_Files_FileId", x => x.FileId, "Files", "Id");
                table.ForeignKey("FK_ProjectFiles_Projects_ProjectId", x => x.ProjectId, "Projects", "Id");
            });

            // AIModels has no foreign keys. Its Datetime, TrainingHistory and Files values are
            // plain TEXT columns, not typed or related data.
            migrationBuilder.CreateTable("AIModels", table => new
            {
                Id = table.Column<byte[]>(type: "BLOB", nullable: false),
                Model = table.Column<string>(type: "TEXT", nullable: true),
                WeightsName = table.Column<string>(type: "TEXT", nullable: true),
                Structure = table.Column<string>(type: "TEXT", nullable: true),
                SourcePath = table.Column<string>(type: "TEXT", nullable: true),
                TrainingObjectsCount = table.Column<int>(type: "INTEGER", nullable: false),
                ValidationObjectsCount = table.Column<int>(type: "INTEGER", nullable: false),
                ValidationLoss = table.Column<double>(type: "REAL", nullable: false),
                ValidationMeanIoU = table.Column<double>(type: "REAL", nullable: false),
                Epochs = table.Column<int>(type: "INTEGER", nullable: false),
                CustomerName = table.Column<string>(type: "TEXT", nullable: true),
                Staining = table.Column<string>(type: "TEXT", nullable: true),
                TrainingHistory = table.Column<string>(type: "TEXT", nullable: true),
                BaseWeights = table.Column<string>(type: "TEXT", nullable: true),
                Files = table.Column<string>(type: "TEXT", nullable: true),
                Datetime = table.Column<string>(type: "TEXT", nullable: true)
            }, constraints: table => table.PrimaryKey("PK_AIModels", x => x.Id));

            // Every foreign-key column gets its own index, covering lookups of projects by owner
            // and of link rows by file or by project.
            migrationBuilder.CreateIndex("IX_Projects_OwnerId", "Projects", "OwnerId");
            migrationBuilder.CreateIndex("IX_ProjectFiles_FileId", "ProjectFiles", "FileId");
            migrationBuilder.CreateIndex("IX_ProjectFiles_ProjectId", "ProjectFiles", "ProjectId");
        }

        /// <summary>
        /// Dependents are dropped first: ProjectFiles before the Files and Projects tables it
        /// references, and Projects before Users, so no remaining foreign key ever points at a
        /// dropped table.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("AIModels");
            migrationBuilder.DropTable("ProjectFiles");
            migrationBuilder.DropTable("Projects");
            migrationBuilder.DropTable("Files");
            migrationBuilder.DropTable("Users");
        }
    }
}
