using System.Drawing;
using System.Windows.Forms;

namespace JalrenorUI.NotificationForms
{
    /// <summary>
    /// The dialog both copy boxes are: a fixed, topmost box with the message, its buttons added
    /// by each box at the bottom right.
    /// </summary>
    public class NotificationBox : Form
    {
        protected NotificationBox(string title, string message)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(360, 120);
            Controls.Add(new Label { Text = message, Location = new Point(12, 12), Size = new Size(336, 60) });
        }
    }
}
