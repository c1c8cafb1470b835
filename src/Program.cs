using Serilog;
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using TiAgent.Watcher;

namespace TiAgent
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TiAgent.log"))
                .CreateLogger();
            Log.Information("[PROGRAMA] Iniciando o TiAgent");

            StartTray();

            // The server can aim a command at an equipment_user_id only after it has handed it out.
            Thread upsertThread = new Thread(new ThreadStart(user.User.Upsert));
            upsertThread.IsBackground = true;
            upsertThread.Start();

            Application.Run();
        }

        /// <summary>
        /// Shows the tray icon and starts listening on the pipe for the commands it obeys.
        /// </summary>
        internal static NotifyIcon StartTray()
        {
            NotifyIcon trayIcon = new NotifyIcon();
            trayIcon.Icon = Properties.Resources.TrayIcon;
            trayIcon.Text = "TiAgent";
            trayIcon.Visible = true;
            new ActionWatcher(trayIcon, new ActionDoer());
            return trayIcon;
        }
    }
}
