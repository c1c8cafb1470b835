using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;
using Serilog;
using TiAgent.Remote;

namespace TiAgent.Watcher
{
    class ActionWatcher
    {
        NotifyIcon trayIcon;
        ActionDoer doer;
        public ActionWatcher(NotifyIcon trayIcon, ActionDoer doer)
        {
            try
            {
                this.doer = doer;
                this.trayIcon = trayIcon;

                Thread pipeThread = new Thread(new ThreadStart(() =>
                {
                    while (true)
                    {
                        try
                        {
                            Process proc = Process.GetCurrentProcess();
                            // The name carries the session id, so each signed-in session listens
                            // on its own channel. A new server is built for every command.
                            var pipe = new NamedPipeServerStream("tiagent-" + proc.SessionId, PipeDirection.In);
                            pipe.WaitForConnection();
                            StreamReader sr = new StreamReader(pipe);
                            // Reads until the client closes its end, so one connection carries
                            // exactly one JSON command.
                            var actionToParse = sr.ReadToEnd();
                            // Released before the command runs, so a failing command cannot keep
                            // the pipe busy when it is recreated.
                            pipe.Disconnect();
                            pipe.Dispose();
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            ProcessAction(actionToParse);
                        }
                        catch (Exception ex)
                        {
                            Log.Information("[ACTIONWATCHER] ERRO: " + ex.Message);
                            // Any failure, including malformed JSON from ProcessAction, waits a
                            // minute before the pipe is recreated, so a repeating error cannot
                            // spin the loop.
                            Thread.Sleep(60000);
                        }
                    }
                }));

                // A background thread does not keep the process alive when the tray app exits.
                pipeThread.IsBackground = true;
                pipeThread.Start();
            }
            catch { }
        }

        bool executeActionOnCurrentUser(dynamic args)
        {
            // An empty or absent equipment_user_id targets whichever user is signed in. Otherwise
            // the command runs only if it matches the id read after Upsert.
            string equipUserId = (string)args.equipment_user_id;
            string userId = "";
            if (!String.IsNullOrEmpty(equipUserId))
            {
                user.User.Upsert();
                userId = global::Util.Misc.Misc.GetUserId();
            }
            if (String.IsNullOrEmpty(equipUserId) || equipUserId == userId)
            {
                return true;
            }
            return false;
        }

        void ProcessAction(string actionToParse)
        {
            dynamic actionRequest = JObject.Parse(actionToParse);
            // With an args array, only its first element is the command; without one, the root
            // object is.
            dynamic action = actionRequest.args != null ? actionRequest.args[0] : actionRequest;
            string method = "";
            // A missing action leaves method empty, which matches no case, so the command is
            // ignored.
            try
            {
                method = (string)action.action;
            }
            catch { }
            switch (method)
            {
                case "show_tooltip":
                    try
                    {
                        if (executeActionOnCurrentUser(action)) {
                        ShowTooltip((string)action._text, (string)action._title);
                     }
                    }
                    catch { }
                    break;
                case "show_error":
                    try
                    {
                        if (executeActionOnCurrentUser(action)) { 
                        doer.ShowError((string)action._title, (string)action._text);
                     }
                    }
                    catch { }
                    break;
                case "restart_myself":
                    try
                    {
                        if (executeActionOnCurrentUser(action)) { 
                          Application.Restart();                       
                     }
                    }
                    catch { }
                    break;
                case "remote_access":
                    try
                    {
                        if (executeActionOnCurrentUser(action)) {
                        FormConfirm form = new FormConfirm((string)action._text);
                        form.ShowDialog();
                        if (form.GetAllowRemoteAccess() == 1)
                        {
                            RemoteMain.AllowRemoteAccess((string)action.session, (string)action.host);
                        }
                        else
                        {
                            RemoteMain.DenyRemoteAccess();
                        }
                     }
                    }
                    catch { }
                    break;
            }
        }

        void ShowTooltip(string text = "Tray", string title = "Tray")
        {
            // NotifyIcon.Text must stay under 64 characters or the setter throws. The balloon
            // still gets the full text.
            trayIcon.Text = text != null && text.Length > 63 ? text.Substring(0, 63) : text;
            trayIcon.BalloonTipText = text;
            trayIcon.BalloonTipTitle = title;
            try
            {
                trayIcon.ShowBalloonTip(7000);
            }
            catch { }
        }
    }
}
