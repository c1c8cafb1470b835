using System.Windows.Forms;

namespace TiAgent.Watcher
{
    class ActionDoer
    {
        public void ShowError(string title, string text)
        {
            // Blocks the calling thread until the user closes the box.
            MessageBox.Show(text, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
