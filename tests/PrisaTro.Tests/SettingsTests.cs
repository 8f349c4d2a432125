/*
 * Checks that Settings reads back the values it stores in settings.json and falls back to defaults
 * when a stored value is out of range. Read edits the JSON, replaces Settings.XSecSettings and
 * loads it again.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrisaTro.Tests
{
    [Collection("Program")]
    public class SettingsTests
    {
        private static readonly string SettingsPath = App.ProgramPath + "settings.json";

        /// <summary>
        /// Each read starts from a fresh Settings, as a new start of the program does.
        /// </summary>
        private static Settings Read(Action<JObject> edit = null)
        {
            var json = JObject.Parse(File.ReadAllText(SettingsPath));
            edit?.Invoke(json);
            File.WriteAllText(SettingsPath, json.ToString());
            // A fresh instance before loading keeps values from an earlier read from standing in
            // for a value that falls back.
            Settings.XSecSettings = new Settings();
            Settings.GetProgramSettings();
            return Settings.XSecSettings;
        }

        [Fact]
        public void SetValuesAreReadBackAndValuesOutOfRangeFallBack()
        {
            try
            {
                Settings.Set("Common", "Language", "de_DE");
                Settings.Set("Update", "Period", TimeSpan.FromHours(3));
                var read = Read();
                Assert.Equal(("de_DE", TimeSpan.FromHours(3)), (read.Common.Language, read.Update.Period));

                read = Read(json =>
                {
                    json["Common"]["Language"] = "xx_XX";
                    json["Update"]["Period"] = "00:30:00";
                });
                // An unknown language falls back to en_US and a 30-minute period falls back to 2
                // hours.
                Assert.Equal(("en_US", TimeSpan.FromHours(2)), (read.Common.Language, read.Update.Period));

                // A zero period is kept as it is rather than falling back.
                Assert.Equal(TimeSpan.Zero, Read(json => json["Update"]["Period"] = "00:00:00").Update.Period);
            }
            finally
            {
                // The defaults are restored with the period at 2 hours, so the other tests in the
                // collection see the fixture's settings.
                Settings.XSecSettings = new Settings();
                Settings.Set("Update", "Period", TimeSpan.FromHours(2));
            }
        }
    }
}
