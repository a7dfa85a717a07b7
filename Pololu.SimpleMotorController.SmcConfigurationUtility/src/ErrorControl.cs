using System.Drawing;
using System.Windows.Forms;

namespace Pololu.SimpleMotorController.SmcConfigurationUtility
{
    /// <summary>
    /// One row of the error table: the error's name, highlighted while it stops the motor, and how
    /// many times it occurred.
    /// </summary>
    public class ErrorControl : UserControl
    {
        Label nameLabel = new Label { AutoSize = true, Location = new Point(0, 2), Padding = new Padding(2, 0, 2, 0) };
        Label countLabel = new Label { Location = new Point(180, 2), Size = new Size(60, 13), Text = "0", TextAlign = ContentAlignment.MiddleRight };
        bool stopping;
        int count;

        public ErrorControl()
        {
            Margin = new Padding(0);
            Size = new Size(250, 20);
            Controls.Add(nameLabel);
            Controls.Add(countLabel);
        }

        public override string Text
        {
            get { return nameLabel.Text; }
            set { nameLabel.Text = value; }
        }

        public SmcError Error { get; set; }

        public SmcSerialError SerialError { get; set; }

        public bool Stopping
        {
            get { return stopping; }
            set
            {
                stopping = value;
                if (value)
                    MainWindow.highlightStoppingMotor(nameLabel);
                else
                    MainWindow.hightlightOff(nameLabel);
            }
        }

        public int Count
        {
            get { return count; }
            set
            {
                count = value;
                countLabel.Text = value.ToString();
            }
        }
    }
}
