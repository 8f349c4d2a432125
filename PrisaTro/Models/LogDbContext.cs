using System;
using Microsoft.EntityFrameworkCore;

namespace PrisaTro.Models
{
    /// <summary>
    /// One scan or update; Type is a LogEventSetType.
    /// </summary>
    public class LogsSummary
    {
        public int Id { get; set; }
        public string Guid { get; set; }
        public DateTime Time { get; set; }
        public int Type { get; set; }
        public string Summary { get; set; }
    }

    /// <summary>
    /// One event of the summary with the same Guid; Type is a LogType.
    /// </summary>
    public class LogsDetail
    {
        public int Id { get; set; }
        public string Guid { get; set; }
        public DateTime Time { get; set; }
        public int Type { get; set; }
        public string Content { get; set; }
    }

    public class LogDbContext : DbContext
    {
        public DbSet<LogsSummary> LogsSummaries { get; set; }
        public DbSet<LogsDetail> LogsDetails { get; set; }

        /// <summary>
        /// The path is read here, not in the constructor: LogsHelper creates its context before
        /// LogsPath is set.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite("Data Source=" + LogsHelper.LogsPath);
        }
    }
}
