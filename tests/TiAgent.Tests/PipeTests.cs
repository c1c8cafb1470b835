using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TiAgent.Remote;
using TiAgent.Stubs;
using Xunit;

namespace TiAgent.Tests
{
    [Collection("Agent")]
    public class PipeTests
    {
        readonly AgentFixture agent;

        public PipeTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        void ShowTooltip(string title, string extra = "")
        {
            // Title and extra are put into the JSON unescaped, so they must hold no quotes.
            Server.Send("{\"action\":\"show_tooltip\",\"_title\":\"" + title + "\",\"_text\":\"texto\"" + extra + "}");
        }

        [Fact]
        public void ShowTooltipFillsTheBalloonAndCutsOnlyTheIconText()
        {
            string text = new string('x', 60) + "abcdefghij";
            Server.Send("{\"action\":\"show_tooltip\",\"_title\":\"Aviso\",\"_text\":\"" + text + "\"}");
            AgentFixture.WaitFor(() => agent.TrayIcon.BalloonTipTitle == "Aviso");
            Assert.Equal(text, agent.TrayIcon.BalloonTipText);
            // The icon text keeps only the first 63 characters, while the balloon keeps all 70.
            Assert.Equal(text.Substring(0, 63), agent.TrayIcon.Text);
        }

        [Fact]
        public void AMalformedCommandIsIgnoredAndThePipeIsOpenedAgain()
        {
            Server.Send("nao e json");
            // The watcher waits a minute after a failure before it listens again.
            Thread.Sleep(61000);
            ShowTooltip("depois");
            AgentFixture.WaitFor(() => agent.TrayIcon.BalloonTipTitle == "depois");
        }

        [Fact]
        public void ShowErrorOpensTheErrorBox()
        {
            // show_error comes wrapped in an "args" array, unlike the bare show_tooltip object.
            Server.Send("{\"args\":[{\"action\":\"show_error\",\"_title\":\"Erro de teste\",\"_text\":\"Falhou\"}]}");
            Form box = null;
            // The handle must exist before Invoke can run Close on the form's thread.
            AgentFixture.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Erro de teste")) != null && box.IsHandleCreated);
            box.Invoke(new Action(box.Close));
        }

        [Fact]
        public void OnlyACommandAimedAtTheStoredUserIsObeyed()
        {
            user.User.Upsert();
            string id = global::Util.Misc.Misc.GetUserId();
            ShowTooltip("meu", ",\"equipment_user_id\":\"" + id + "\"");
            AgentFixture.WaitFor(() => agent.TrayIcon.BalloonTipTitle == "meu");

            int requests = agent.Server.Outcomes.Count;
            // Appending "0" gives another id (3 becomes 30), so this command aims at someone else.
            ShowTooltip("outro", ",\"equipment_user_id\":\"" + id + "0\"");
            // An ignored command changes nothing visible, so the test waits for a further server
            // request and 500 ms instead.
            AgentFixture.WaitFor(() => agent.Server.Outcomes.Count > requests);
            Thread.Sleep(500);
            Assert.Equal("meu", agent.TrayIcon.BalloonTipTitle);
        }

        FormConfirm AskRemoteAccess()
        {
            // Kept so the wait sees a new FormConfirm, not one left from an earlier ask.
            FormConfirm previous = FormConfirm.formConfirm;
            // Cleared so the following wait cannot match an answer from before.
            agent.Server.RemoteAccess = null;
            Server.Send("{\"action\":\"remote_access\",\"_text\":\"Permitir acesso?\",\"session\":\"s\",\"host\":\"h\"}");
            AgentFixture.WaitFor(() => FormConfirm.formConfirm != previous && FormConfirm.formConfirm.IsHandleCreated);
            FormConfirm form = FormConfirm.formConfirm;
            Assert.Contains(form.Controls.Cast<Control>(), c => c is Label && c.Text == "Permitir acesso?");
            return form;
        }

        [Fact]
        public void RemoteAccessSendsTheAnswerToTheServer()
        {
            FormConfirm form = AskRemoteAccess();
            Button yes = form.Controls.OfType<Button>().Single(b => b.Text == "Sim");
            form.Invoke(new Action(yes.PerformClick));
            AgentFixture.WaitFor(() => agent.Server.RemoteAccess == "allow");

            form = AskRemoteAccess();
            // Closing the form without a click is expected to send "deny".
            form.Invoke(new Action(form.Close));
            AgentFixture.WaitFor(() => agent.Server.RemoteAccess == "deny");
        }
    }
}
