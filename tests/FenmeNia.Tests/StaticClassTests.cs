/*
 * Runs IniConfig and CRegistry against real resources: the Config.ini in the folder of the
 * assembly holding IniConfig, and the machine's HKEY_LOCAL_MACHINE key. The test therefore needs
 * that file with a P13 section, plus write access to the registry.
 */
using Microsoft.Win32;
using StaticClass;
using Xunit;

namespace FenmeNia.Tests
{
    public class StaticClassTests
    {
        [Fact]
        public void IniConfig_ReadsTheShippedModel_AndNothingForAMissingSection()
        {
            Assert.Equal("P13", IniConfig.GetDeviceModelName("P13"));
            Assert.Equal("", IniConfig.GetDeviceModelName("E15"));
        }

        [Fact]
        public void CRegistry_KeepsWhatTheCheckWrites_AndNothingOfAnEarlierRun()
        {
            // Seeds one value and one subkey, as an earlier run would leave them, so DeleteAllKey
            // has both kinds to remove.
            Assert.True(CRegistry.SetKeyValue("", "Earlier", "1", RegistryValueKind.String));
            Assert.True(CRegistry.SetKeyValue("Earlier Key", "Value", "1", RegistryValueKind.String));
            Assert.True(CRegistry.IsKeyExist(""));

            // An empty KeyPath is the base key itself; DeleteAllKey empties it but keeps it, which
            // the later IsKeyExist check confirms.
            CRegistry.DeleteAllKey("");
            Assert.True(CRegistry.SetKeyValue("", "Updatable", "1", RegistryValueKind.String));
            Assert.True(CRegistry.SetKeyValue("", "Current_Version_P13", "P13_v10", RegistryValueKind.String));

            Assert.True(CRegistry.IsKeyExist(""));
            Assert.False(CRegistry.IsKeyExist("Earlier Key"));
            // GetKeyValue returns "" for a value that has been removed, not null.
            Assert.Equal("", CRegistry.GetKeyValue("", "Earlier"));
            Assert.Equal("1", CRegistry.GetKeyValue("", "Updatable"));
            Assert.Equal("P13_v10", CRegistry.GetKeyValue("", "Current_Version_P13"));
        }
    }
}
