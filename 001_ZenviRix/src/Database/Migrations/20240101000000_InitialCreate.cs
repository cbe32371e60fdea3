/*
 * Creates the SQLite Documents table as an EF Core migration, with an autoincrementing Id key and
 * one column per stored field, and drops it on rollback. Integer fields such as State and both
 * error reasons are stored as INTEGER and the DateTimes as TEXT; of the value-type columns, only
 * CheckedIn and ActivityCount accept null.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZenviRix.Database.Migrations
{
    /// <summary>
    /// The Documents table of CheckedOutDocument as DocumentContext maps it, written by hand.
    /// </summary>
    [DbContext(typeof(DocumentContext))]
    [Migration("20240101000000_InitialCreate")]
    public class InitialCreate : Migration
    {
        /// <summary>
        /// EF Core records the attribute's migration id, not the class name, in its history table;
        /// with a changed id, an existing database runs this again and fails on the table that is
        /// already there.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Documents",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ActivityId = table.Column<long>(type: "INTEGER", nullable: false),
                    ActivityType = table.Column<string>(type: "TEXT", nullable: false),
                    CheckedIn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CheckedOut = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CheckInErrorReason = table.Column<int>(type: "INTEGER", nullable: false),
                    DocumentId = table.Column<string>(type: "TEXT", nullable: true),
                    DocumentType = table.Column<int>(type: "INTEGER", nullable: false),
                    ErrorReason = table.Column<int>(type: "INTEGER", nullable: false),
                    Hash = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Path = table.Column<string>(type: "TEXT", nullable: true),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    VersionId = table.Column<string>(type: "TEXT", nullable: true),
                    ActivityCount = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // Id alone is the key and no index is added, so nothing here keeps DocumentId
                    // unique.
                    table.PrimaryKey("PK_Documents", x => x.Id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "Documents");
        }
    }
}
