using System.Drawing;
using System.Windows.Forms;

namespace JalrenorUI.NotificationForms
{
    /// <summary>
    /// Tells the user the copy is blocked. Its only button closes it with Cancel, which the
    /// caller counts as blocked.
    /// </summary>
    public class BlockBox : Form
    {
        public BlockBox(string message)
        {
            Text = "Copy blocked";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(360, 120);

            Label text = new Label { Text = message, Location = new Point(12, 12), Size = new Size(336, 60) };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.Cancel, Location = new Point(273, 82) };
            Controls.Add(text);
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = ok;
        }
    }
}
