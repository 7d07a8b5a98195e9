using System.Drawing;
using System.Windows.Forms;

namespace JalrenorUI.NotificationForms
{
    /// <summary>
    /// Tells the user the copy is blocked. Its only button closes it with Cancel, which the
    /// caller counts as blocked.
    /// </summary>
    public class BlockBox : NotificationBox
    {
        public BlockBox(string message) : base("Copy blocked", message)
        {
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.Cancel, Location = new Point(273, 82) };
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = ok;
        }
    }
}
