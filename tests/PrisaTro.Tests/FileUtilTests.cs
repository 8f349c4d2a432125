/*
 * Checks FileUtil.GetSHA1HashFromFile, which writes a file's SHA-1 as lowercase hex into a
 * StringBuilder passed by ref and returns whether the file could be hashed.
 */
using System.IO;
using System.Text;
using XSecShared.Utilities;
using Xunit;

namespace PrisaTro.Tests
{
    public class FileUtilTests
    {
        private static string NewFile(string content)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void Sha1OfEicarIsTheValueScanComparesWith_AndAReusedBuilderHoldsOnlyTheLastHash()
        {
            var eicar = NewFile(ProgramFixture.Eicar);
            var abc = NewFile("abc");
            // Starting from null shows that the method creates the builder itself. The second call
            // reuses that builder, and its exact "abc" digest shows the earlier hash was replaced,
            // not appended to.
            StringBuilder sb = null;

            Assert.True(FileUtil.GetSHA1HashFromFile(eicar, ref sb));
            Assert.Equal("3395856ce81f2b7382dee72602f798b642f14140", sb.ToString());

            Assert.True(FileUtil.GetSHA1HashFromFile(abc, ref sb));
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", sb.ToString());
            File.Delete(eicar);
            File.Delete(abc);
        }

        [Fact]
        public void PathThatCannotBeReadGivesFalse()
        {
            var sb = new StringBuilder();
            // A path under a folder that does not exist and a path that names a directory both
            // give false rather than an exception.
            Assert.False(FileUtil.GetSHA1HashFromFile(Path.Combine(Path.GetTempPath(), "no-such-dir", "no-such-file"), ref sb));
            Assert.False(FileUtil.GetSHA1HashFromFile(Path.GetTempPath(), ref sb));
        }
    }
}
