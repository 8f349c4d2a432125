/*
 * Holds one static, mutable list of file paths shared process-wide.
 */
using System.Collections.Generic;

namespace PrisaTro
{
    public static class TemporaryTrustList
    {
        public static List<string> FilePath = new List<string>();
    }
}
