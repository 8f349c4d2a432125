/*
 * Pairs a file path with its SHA-1 string; the constructor only copies both.
 */
namespace PrisaTro
{
    public class FileTrustInfo
    {
        public FileTrustInfo(string FilePath, string FileSHA1)
        {
            this.FilePath = FilePath;
            this.FileSHA1 = FileSHA1;
        }
        public string FilePath { get; set; }
        public string FileSHA1 { get; set; }
    }
}
