/*
 * An Entity Framework Core context over FileCache.db, a SQLite database in the program folder,
 * holding one table of rows that pair a file's SHA-1 with a result string.
 */
using Microsoft.EntityFrameworkCore;

namespace PrisaTro.Models
{
    public class FileCacheTable
    {
        public int Id { get; set; }
        public string FileSHA1 { get; set; }
        public string Result { get; set; }
    }

    public class FileCacheDbContext : DbContext
    {
        public DbSet<FileCacheTable> FileCacheTables { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite("Data Source=" + App.ProgramPath + "FileCache.db");
        }
    }
}
