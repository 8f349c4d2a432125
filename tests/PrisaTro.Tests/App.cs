// Test-side stand-in for the program's WPF App: only what the linked non-WPF classes use.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using PrisaTro.Tests;

namespace PrisaTro
{
    public static class App
    {
        /// <summary>
        /// A fresh folder for each test run, ending with a separator as the program's does.
        /// </summary>
        public static readonly string ProgramPath = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "PrisaTro.Tests-" + Guid.NewGuid().ToString("N"))).FullName + Path.DirectorySeparatorChar;
        public static ReaderWriterLockSlim TrustListLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        public static ReaderWriterLockSlim FileCacheLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        public static ReaderWriterLockSlim TemporaryTrustListLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Reads Languages/en_US.xaml; a missing key throws, as in the program.
        /// </summary>
        public static string GetString(string key)
        {
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            return XDocument.Load(Path.Combine(LanguageFileTests.Src, "Languages", "en_US.xaml"))
                .Root.Elements().Single(i => (string)i.Attribute(x + "Key") == key).Value;
        }
    }
}
