using System.Drawing;
using System.Windows.Forms;

namespace JalrenorUI.NotificationForms
{
    /// <summary>
    /// Asks the user whether the copy may go on: OK lets it pass, Cancel blocks it.
    /// </summary>
    public class ConfirmationBox : NotificationBox
    {
        public ConfirmationBox(string message) : base("Confirm copy", message)
        {
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 82) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(273, 82) };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
