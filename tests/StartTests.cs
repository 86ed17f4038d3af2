/*
 * Boots the plugin in a test host and checks its startup log line, its single registered menu
 * section and its config file, then toggles aim assist through the menu and confirms the value
 * survives a restart.
 */
using System.IO;
using Aerolt.API;
using Xunit;

namespace AeroLTPlus.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartRegistersTheSectionLogsAndKeepsSettingsAcrossARestart()
        {
            using var host = new Host();
            Assert.Contains("[Info   : AeroltPlus] AeroltPlus 1.0.4 | Aerolt Extension API | Camera hook ready", host.Log.ToString());
            Assert.Equal("AeroltPlus", Assert.Single(AeroltAPI.sections).Title);
            Assert.True(File.Exists(Path.Combine(host.Folder, "aeroltplus.ror2.cfg")));

            AeroltAPI.OpenMenu();
            host.World.Toggle(host.World.Find("Enable Aim Assist"));
            host.Restart();
            Assert.True(host.Plugin.Settings.EnableAim.Value);
        }
    }
}
