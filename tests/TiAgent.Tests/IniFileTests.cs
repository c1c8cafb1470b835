using System.IO;
using TiAgent.Util;
using Util.Misc;
using Xunit;

namespace TiAgent.Tests
{
    [Collection("Agent")]
    public class IniFileTests
    {
        [Fact]
        public void MiscReadsTheShippedSettings()
        {
            // The shipped TiAgent.ini must point at the test server's default address.
            Assert.Equal("http://127.0.0.1:8080", Misc.GetUrl());
            Assert.Equal("&token=" + AgentFixture.Ini.IniReadValue("server", "token"), Misc.GetAuthString());
        }

        [Fact]
        public void WritesAreReadBackAndNullsRemove()
        {
            string path = Path.GetTempFileName();
            IniFile ini = new IniFile(path);
            ini.IniWriteValue("a", "chave", "um");
            ini.IniWriteValue("b", "outra", new string('x', 300));
            ini.IniWriteValue("a", "chave", "dois");
            // Section and key lookups ignore case.
            Assert.Equal("dois", ini.IniReadValue("A", "CHAVE"));
            // A 300-character value reads back as 254, so long values are cut.
            Assert.Equal(254, ini.IniReadValue("b", "outra").Length);
            Assert.Equal("", ini.IniReadValue("a", "falta"));

            ini.IniWriteValue("a", "chave", null);
            // A null key removes the whole section; a null value removes only the key.
            ini.IniWriteValue("b", null, null);
            Assert.Equal("[a]\n", File.ReadAllText(path));
            File.Delete(path);
        }
    }
}
