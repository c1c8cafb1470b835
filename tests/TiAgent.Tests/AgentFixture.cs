using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using TiAgent.Stubs;
using TiAgent.Util;
using Xunit;

namespace TiAgent.Tests
{
    /// <summary>
    /// The tray program as Program starts it, and the stub server at the url and token of the
    /// shipped TiAgent.ini, shared by every test in the "Agent" collection.
    /// </summary>
    public class AgentFixture : IDisposable
    {
        public static readonly IniFile Ini = new IniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TiAgent.ini"));
        public readonly Server Server = new Server(Ini.IniReadValue("server", "url"), Ini.IniReadValue("server", "token"));
        public readonly NotifyIcon TrayIcon;

        public AgentFixture()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\TiAgent", false);
            Server.Start();
            TrayIcon = Program.StartTray();
        }

        public void Dispose()
        {
            Server.Stop();
            TrayIcon.Dispose();
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 15000, "timed out");
                Thread.Sleep(50);
            }
        }
    }

    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }
}
