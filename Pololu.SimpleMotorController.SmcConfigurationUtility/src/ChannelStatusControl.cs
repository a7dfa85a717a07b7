/*
 * Shows one input channel's name, its live reading and whether that reading is valid. The owner
 * sets the channel property once, which picks the label text, and then calls setStatus with each
 * new set of device variables and settings. setStatus looks up the channel's variables and
 * settings through SmcChannelUtil and either shows an invalid state with a reason or shows the
 * values, in raw counts or in standard units.
 */
using System.Windows.Forms;

namespace Pololu.SimpleMotorController.SmcConfigurationUtility
{
    public partial class ChannelStatusControl : UserControl
    {
        public ChannelStatusControl()
        {
            InitializeComponent();
        }

        SmcChannel privateChannel;
        public SmcChannel channel
        {
            get { return privateChannel; }
            // Values outside the five listed cases leave the name label as it was but are still
            // stored.
            set
            {
                switch(value)
                {
                    case SmcChannel.None: nameLabel.Text = ""; break;
                    case SmcChannel.Analog1: nameLabel.Text = "Analog 1"; break;
                    case SmcChannel.Analog2: nameLabel.Text = "Analog 2"; break;
                    case SmcChannel.Rc1: nameLabel.Text = "RC 1"; break;
                    case SmcChannel.Rc2: nameLabel.Text = "RC 2"; break;
                }
                privateChannel = value;
            }
        }

        internal void setStatus(SmcVariables variables, SmcSettings settings, bool standardUnits)
        {
            SmcChannelVariables channelVariables = SmcChannelUtil.getChannel(variables, channel);
            SmcChannelSettings channelSettings = SmcChannelUtil.getChannelSettings(settings, channel);

            // The channel counts as affecting the motor if it drives speed in the current input
            // and mixing mode or has any alternate use, such as a switch.
            bool controlsMotor = SmcChannelUtil.controlsMotorSpeed(channel, settings.inputMode, settings.mixingMode)
                || channelSettings.alternateUse != SmcChannelAlternateUse.None;

            // A raw value of 65535 is treated as "no valid reading", so both value boxes show N/A
            // and the rest of the method is skipped.
            if (channelVariables.rawValue == 65535)
            {
                string errorString = null;

                this.rawValueBox.Text = "N/A";
                this.scaledValueBox.Text = "N/A";

                // When the unlimited value is also 65535, the reading is missing rather than out
                // of range, so the reason depends only on the channel type.
                if (channelVariables.unlimitedRawValue == 65535)
                {
                    if (SmcChannelUtil.type(channel) == SmcChannelType.Analog)
                        errorString = "no signal";
                    else
                        errorString = "disconnected";
                }
                else if (SmcChannelUtil.type(channel) == SmcChannelType.Analog)
                {
                    if (channelVariables.unlimitedRawValue > channelSettings.errorMax)
                        errorString = "high signal";
                    else if (channelVariables.unlimitedRawValue < channelSettings.errorMin)
                        errorString = "low signal";
                }
                else
                {
                    // These two checks are separate ifs, so if both hold, "too low" replaces "too
                    // high".
                    if (channelVariables.unlimitedRawValue > channelSettings.errorMax)
                        errorString = "too high";

                    if (channelVariables.unlimitedRawValue < channelSettings.errorMin)
                        errorString = "too low";
                }

                // With no reason found, only "Invalid" is shown. For example, an analog channel
                // whose unlimited value lies inside errorMin..errorMax gets no reason.
                if (errorString == null)
                    statusLabel.Text = "Invalid";
                else if (errorString == "no signal")
                    statusLabel.Text = "Invalid signal";
                else
                    statusLabel.Text = "Invalid (" + errorString + ")";

                // An invalid reading is highlighted as stopping the motor only when the channel
                // affects the motor; otherwise the highlight is cleared.
                if(controlsMotor)
                    MainWindow.highlightStoppingMotor(statusLabel);
                else
                    MainWindow.hightlightOff(statusLabel);

                return;
            }

            // This is reached only with a valid raw value. An active switch is highlighted as a
            // limit, not as an error.
            if (SmcChannelUtil.switchActive(variables, channel))
            {
                statusLabel.Text = "Switch active";
                MainWindow.highlightLimit(statusLabel);
            }
            else
            {
                statusLabel.Text = "Valid";
                MainWindow.hightlightOff(statusLabel);
            }

            if (standardUnits)
            {
                // In standard units, the raw value is converted for the channel and the scaled
                // value is shown as a speed percentage.
                this.rawValueBox.Text = SmcChannelUtil.rawValueToStandardUnitsString(channel, channelVariables.rawValue);
                this.scaledValueBox.Text = Smc.speedToPercentString(channelVariables.scaledValue);            
            }
            else
            {
                this.scaledValueBox.Text = channelVariables.scaledValue.ToString();
                this.rawValueBox.Text = channelVariables.rawValue.ToString();
            }
        }
    }
}
