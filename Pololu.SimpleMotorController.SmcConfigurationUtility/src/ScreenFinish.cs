/*
 * Builds the wizard's closing page in code: a fixed-size explanation label above a single check
 * box, whose state applyNewSettingsAndResume reports. Nothing is sent to the device here. The
 * property only carries the user's choice out of the screen.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Pololu.SimpleMotorController.SmcConfigurationUtility
{
    /// <summary>
    /// The wizard's last screen: the choice to apply the learned settings and resume the motor.
    /// </summary>
    public class ScreenFinish : UserControl
    {
        private Label textLabel;
        private CheckBox applyCheckBox;

        public ScreenFinish()
        {
            // textLabel
            textLabel = new Label();
            textLabel.Location = new Point(3, 3);
            textLabel.Size = new Size(494, 60);
            textLabel.Text = "The new scaling settings have been computed.  Click Finish to put them into the form;" +
                " they reach the device when you apply the settings, or at once if you check the box below.";

            // applyCheckBox
            applyCheckBox = new CheckBox();
            applyCheckBox.AutoSize = true;
            applyCheckBox.Location = new Point(3, 75);
            applyCheckBox.Text = "Apply the new settings and resume the motor";

            // ScreenFinish
            Controls.Add(textLabel);
            Controls.Add(applyCheckBox);
            Size = new Size(500, 300);
        }

        /// <summary>
        /// Read live from the check box, so it reflects the box when it is asked, not when the
        /// screen was shown.
        /// </summary>
        public bool applyNewSettingsAndResume { get { return applyCheckBox.Checked; } }
    }
}
