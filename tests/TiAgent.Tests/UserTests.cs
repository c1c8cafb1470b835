using Microsoft.Win32;
using TiAgent.user;
using Util.Misc;
using Xunit;

namespace TiAgent.Tests
{
    [Collection("Agent")]
    public class UserTests
    {
        readonly AgentFixture agent;

        public UserTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        string LastOutcome()
        {
            return agent.Server.Outcomes[agent.Server.Outcomes.Count - 1];
        }

        [Fact]
        public void UpsertCreatesTheUserThenKeepsItThroughUpdate()
        {
            // With no stored id, Upsert must go to get_or_create; false means no error when the
            // key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\TiAgent", false);
            User.Upsert();
            Assert.StartsWith("/equipment_users/get_or_create.json 200", LastOutcome());
            string id = Misc.GetUserId(), uuid = Misc.GetUserUuid();
            Assert.Contains("\"id\": " + id + ", \"uuid\": \"" + uuid + "\"", LastOutcome());

            // With an id and uuid now stored, this call uses update_info and keeps both.
            User.Upsert();
            Assert.StartsWith("/equipment_users/update_info.json 200", LastOutcome());
            Assert.Equal(id, Misc.GetUserId());
            Assert.Equal(uuid, Misc.GetUserUuid());
        }

        [Fact]
        public void UnknownIdAndUuidFallBackToGetOrCreate()
        {
            User.Upsert();
            string id = Misc.GetUserId();
            // The test server answers 404 for this pair, so Upsert falls back to get_or_create,
            // which finds the same user by name.
            Registry.SetValue(Misc.HKCU, "id", "999");
            Registry.SetValue(Misc.HKCU, "uuid", "desconhecido");
            User.Upsert();
            Assert.StartsWith("/equipment_users/get_or_create.json 200", LastOutcome());
            Assert.Equal(id, Misc.GetUserId());
            Assert.NotEqual("desconhecido", Misc.GetUserUuid());
        }

        [Theory]
        [InlineData("token", "errado")]
        [InlineData("url", "http://127.0.0.1:9")]
        public void AWrongTokenOrADownServerLeavesTheRegistryAsItWas(string key, string value)
        {
            // Known values, so the test can see that a failed Upsert wrote nothing.
            Registry.SetValue(Misc.HKCU, "id", "7");
            Registry.SetValue(Misc.HKCU, "uuid", "uuid-7");
            string kept = AgentFixture.Ini.IniReadValue("server", key);
            AgentFixture.Ini.IniWriteValue("server", key, value);
            try
            {
                User.Upsert();
            }
            finally
            {
                // Restored in finally so later tests read the shipped setting even if Upsert
                // throws.
                AgentFixture.Ini.IniWriteValue("server", key, kept);
            }
            Assert.Equal("7", Misc.GetUserId());
            Assert.Equal("uuid-7", Misc.GetUserUuid());
        }
    }
}
