/*
 * Entity Framework Core context that keeps checked-out document records in a SQLite file, mapping
 * only their storable columns.
 */
using ZenviRix.Models;
using DaltaNex.Model;
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;

namespace ZenviRix.Database
{
    public class DocumentContext : DbContext
    {
        public DbSet<CheckedOutDocument> Documents { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The database file sits in App.AppDataPath, read each time the context is configured.
            var db = $"Data Source={Path.Combine(App.AppDataPath, "documents.db")}";

            optionsBuilder.UseSqlite(db);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Document, progress and Icon stay unmapped; ActivityType is stored as its enum name,
            // and Enum.Parse throws on names missing from DocumentActivityType.
            modelBuilder.Entity<CheckedOutDocument>().Ignore(c => c.Document)
                                                     .Ignore(c => c.UploadDownloadProgress)
                                                     .Ignore(e => e.Icon)
                                                     .Property(e => e.ActivityType)
                                                     .HasConversion(v => v.ToString(), v => (DocumentActivityType)Enum.Parse(typeof(DocumentActivityType), v));
        }
    }
}
