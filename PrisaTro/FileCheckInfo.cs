/*
 * Plain holder for a file's hash, folder, name and URL as public fields, with no logic.
 */
namespace PrisaTro
{
    public class FileCheckInfo
    {
        public string Hash;
        public string FileDir;
        public string FileName;
        public string Url;
    }
}
