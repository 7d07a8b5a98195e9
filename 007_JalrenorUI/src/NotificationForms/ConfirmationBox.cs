using System.Drawing;
using System.Windows.Forms;

namespace JalrenorUI.NotificationForms
{
    /// <summary>
    /// Asks the user whether the copy may go on: OK lets it pass, Cancel blocks it.
    /// </summary>
    public class ConfirmationBox : Form
    {
        public ConfirmationBox(string message)
        {
            Text = "Confirm copy";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(360, 120);

            Label text = new Label { Text = message, Location = new Point(12, 12), Size = new Size(336, 60) };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 82) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(273, 82) };
            Controls.Add(text);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
