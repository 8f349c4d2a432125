using Microsoft.EntityFrameworkCore;

namespace PrisaTro.Models
{
    public class FileTrustTable
    {
        public int Id { get; set; }
        public string FilePath { get; set; }
        public string FileSHA1 { get; set; }
    }

    public class TrustListDbContext : DbContext
    {
        private readonly string _connectionString;

        /// <summary>
        /// The program's own trust list, at TrustList.TrustListPath.
        /// </summary>
        public TrustListDbContext()
        {
        }

        /// <summary>
        /// Another trust list database, such as a file being imported.
        /// </summary>
        public TrustListDbContext(string connectionString)
        {
            _connectionString = connectionString;
        }

        public DbSet<FileTrustTable> FileTrustTables { get; set; }

        /// <summary>
        /// The path is read here, not in the constructor: TrustList creates its context before
        /// TrustListPath is set. Without pooling each query and save closes the file, so saved
        /// rows leave the write-ahead log for TrustList.db, which export copies alone, and an
        /// imported file is released once read.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite((_connectionString ?? "Data Source=" + TrustList.TrustListPath) + ";Pooling=False");
        }
    }
}
