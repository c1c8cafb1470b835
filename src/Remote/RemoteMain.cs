/*
 * Asks the local user, in a borderless topmost dialog, whether to allow a remote access request,
 * and relays the answer. FormConfirm records the choice as 0 (no answer, including when the
 * 30-second timer closes it), 1 (yes) or 2 (no), which GetAllowRemoteAccess reports after the form
 * closes. RemoteMain sends the allow or deny message through Misc.PublishRemoteConfirm.
 */
using Newtonsoft.Json;
using System;
using System.Drawing.Imaging;
using System.Threading;
using Util.Misc;
using System.Drawing;
using Serilog;
using System.Windows.Forms;

namespace TiAgent.Remote 
{
    public class FormConfirm : Form
    {
        /// <summary>
        /// Points to the most recently constructed dialog; each new FormConfirm overwrites it.
        /// </summary>
        public static FormConfirm formConfirm;
        /// <summary>
        /// Stays 0 until a button is pressed, so a timeout or any other close leaves it at 0.
        /// </summary>
        private int AllowRemoteAccess;
        private System.Timers.Timer timer;
        private Button btnYes;
        private Button btnNo;
        private Label lblQuestion;
        private System.ComponentModel.IContainer components = null;

        private void OnTick(object source, System.Timers.ElapsedEventArgs e)
        {
            try { 
                Close();
            } catch { }
        }

        public FormConfirm(string question = "")
        {
            InitializeComponent();
            AllowRemoteAccess = 0;
            lblQuestion.Text = question;
            // After 30000 ms (30 s) Elapsed runs on the form's thread, so Close may be called there.
            // Any error from Close is swallowed. The timer ends when the form closes.
            timer = new System.Timers.Timer(30000);
            timer.SynchronizingObject = this;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTick);
            FormClosed += (sender, e) => timer.Dispose();
            timer.Start();

            formConfirm = this;
        }

        private void btnYes_Click(object sender, EventArgs e)
        {
            AllowRemoteAccess = 1;
            // Stopping the timer keeps OnTick from calling Close again on a form that is already
            // closing.
            timer.Stop();
            Close();
        }

        private void btnNo_Click(object sender, EventArgs e)
        {
            AllowRemoteAccess = 2;
            // Same order as the Yes handler: record the answer, stop the timer, then close.
            timer.Stop();
            Close();
        }

        private void FormConfirm_Load(object sender, EventArgs e)
        {
                    
        }

        /// <summary>
        /// Only meaningful once the form has closed; while it is still open this returns 0.
        /// </summary>
        public int GetAllowRemoteAccess()
        {
            return AllowRemoteAccess;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormConfirm));
            this.btnYes = new Button();
            this.btnNo = new Button();
            this.lblQuestion = new Label();
            this.SuspendLayout();
            // 
            // btnYes
            // 
            resources.ApplyResources(this.btnYes, "btnYes");
            this.btnYes.BackColor = Color.DeepSkyBlue;
            this.btnYes.FlatAppearance.BorderColor = Color.FromArgb(64, 64, 64);
            this.btnYes.ForeColor = Color.Transparent;
            this.btnYes.Name = "btnYes";
            this.btnYes.UseVisualStyleBackColor = false;
            this.btnYes.Click += new EventHandler(this.btnYes_Click);
            // 
            // btnNo
            // 
            resources.ApplyResources(this.btnNo, "btnNo");
            this.btnNo.BackColor = Color.WhiteSmoke;
            this.btnNo.FlatAppearance.BorderColor = Color.FromArgb(64, 64, 64);
            this.btnNo.ForeColor = Color.FromArgb(118, 118, 118);
            this.btnNo.Name = "btnNo";
            this.btnNo.UseVisualStyleBackColor = false;
            this.btnNo.Click += new EventHandler(this.btnNo_Click);
            // 
            // lblQuestion
            // 
            resources.ApplyResources(this.lblQuestion, "lblQuestion");
            this.lblQuestion.AutoEllipsis = true;
            this.lblQuestion.ForeColor = Color.Black;
            this.lblQuestion.Name = "lblQuestion";
            this.lblQuestion.UseMnemonic = false;
            // 
            // FormConfirm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.ActiveBorder;
            this.Controls.Add(this.lblQuestion);
            this.Controls.Add(this.btnNo);
            this.Controls.Add(this.btnYes);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "FormConfirm";
            this.TopMost = true;
            this.Load += new EventHandler(this.FormConfirm_Load);
            this.ResumeLayout(false);
        }
    }

    internal class RemoteMain
    {
        public static void AllowRemoteAccess(string session, string host)
        {
            Misc.PublishRemoteConfirm("remote_access=allow");
        }

        public static void DenyRemoteAccess()
        {
            Misc.PublishRemoteConfirm("remote_access=deny");
        }
    }
}
