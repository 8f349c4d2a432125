using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace PrisaTro.Tests
{
    public class UpdateConfigTests
    {
        private class UpdateConfig
        {
            public string UpdProgramFileInfoURL { get; set; }
        }

        /// <summary>
        /// The update looks its file list up under the server that Settings stores: Main or Mirror.
        /// </summary>
        [Fact]
        public void ShippedConfigNamesAFileListForEachServerThatSettingsAccepts()
        {
            var configs = JsonConvert.DeserializeObject<Dictionary<string, UpdateConfig>>(
                File.ReadAllText(Path.Combine(LanguageFileTests.Src, "UpdateConfig.json")));

            Assert.Equal(new[] { "Main", "Mirror" }, configs.Keys.OrderBy(i => i));
            Assert.All(configs.Values, i => Assert.StartsWith("https://", i.UpdProgramFileInfoURL));
        }
    }
}
