using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace PrisaTro.Tests
{
    /// <summary>
    /// App.GetString throws on a missing key and a DynamicResource shows nothing; the files are loaded
    /// with no fallback, so every file must hold every key that the program names.
    /// </summary>
    public class LanguageFileTests
    {
        internal static readonly string Src = Path.Combine(FindRoot(), "PrisaTro");

        private static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "PrisaTro.slnx")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        private static string[] Keys(string language)
        {
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            return XDocument.Load(Path.Combine(Src, "Languages", language + ".xaml"))
                .Root.Elements().Select(i => (string)i.Attribute(x + "Key")).ToArray();
        }

        [Fact]
        public void AllSixFilesHoldExactlyTheKeysOfEnUs()
        {
            var english = Keys("en_US").OrderBy(i => i, StringComparer.Ordinal);
            foreach (var language in new[] { "zh_CN", "zh_TW", "fr_FR", "de_DE", "tr_TR" })
            {
                Assert.Equal(english, Keys(language).OrderBy(i => i, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void EveryKeyThatTheCodeAndXamlNameIsInEnUs()
        {
            var english = Keys("en_US");
            var sources = Directory.GetFiles(Src, "*.cs").Concat(Directory.GetFiles(Src, "*.xaml")).Select(File.ReadAllText).ToList();
            var named = sources
                .SelectMany(text => Regex.Matches(text, @"GetString\(""(\w+)""\)|\{DynamicResource (\w+)\}|Key = ""(\w+)"""))
                .Select(m => m.Groups.Cast<Group>().Skip(1).First(g => g.Success).Value)
                // The names of UpdateStage are keys too: UpdateStageInfo looks its text up by them.
                .Concat(sources.Select(text => Regex.Match(text, @"enum UpdateStage\s*\{([^}]*)\}")).Where(m => m.Success)
                    .SelectMany(m => Regex.Matches(m.Groups[1].Value, @"\w+").Select(i => i.Value)))
                .Distinct().ToList();

            Assert.Contains("UpdateStageFailed", named);
            Assert.Empty(named.Except(english));
        }
    }
}
