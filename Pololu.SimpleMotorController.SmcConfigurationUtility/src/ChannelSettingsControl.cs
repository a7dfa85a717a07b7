using System;
using System.Windows.Forms;

namespace Pololu.SimpleMotorController.SmcConfigurationUtility
{
    /// <summary>
    /// The settings of one channel: its use, scaling and live raw value.
    /// </summary>
    public partial class ChannelSettingsControl : UserControl
    {
        static readonly string[] useNames = { "Not used", "Speed control", "Speed control (mixed)",
            "Kill switch", "Forward limit switch", "Reverse limit switch" };

        SmcInputMode inputMode;
        SmcMixingMode mixingMode;

        public event EventHandler Learn;
        public event EventHandler SettingsChanged;

        public SmcChannel channel { get; set; }

        public ChannelSettingsControl()
        {
            InitializeComponent();
            foreach (Control c in Controls)
            {
                if (c is NumericUpDown) ((NumericUpDown)c).ValueChanged += settingChanged;
            }
            alternateUse.SelectedIndexChanged += settingChanged;
            scalingDegree.SelectedIndexChanged += settingChanged;
            invert.CheckedChanged += settingChanged;
            learnButton.Click += delegate { if (Learn != null) Learn(this, EventArgs.Empty); };
        }

        public ushort unlimitedRawValue
        {
            set { rawValueLabel.Text = "Raw value: " + (value == 65535 ? "N/A" : value.ToString()); }
        }

        public void setChannelSettings(SmcChannelSettings settings, SmcInputMode inputMode, SmcMixingMode mixingMode)
        {
            this.inputMode = inputMode;
            this.mixingMode = mixingMode;
            bool drivesMotor = SmcChannelUtil.controlsMotorSpeed(channel, inputMode, mixingMode);
            alternateUse.Enabled = !drivesMotor;
            alternateUse.SelectedIndex = drivesMotor ? 0 : (int)settings.alternateUse;
            invert.Checked = settings.invert;
            scalingDegree.SelectedIndex = settings.scalingDegree;
            errorMin.Value = settings.errorMin;
            inputMin.Value = settings.inputMin;
            inputNeutralMin.Value = settings.inputNeutralMin;
            inputNeutralMax.Value = settings.inputNeutralMax;
            inputMax.Value = settings.inputMax;
            errorMax.Value = settings.errorMax;
            showUse();
        }

        public SmcChannelSettings getChannelSettings()
        {
            SmcChannelSettings s = new SmcChannelSettings();
            s.alternateUse = (SmcChannelAlternateUse)alternateUse.SelectedIndex;
            s.invert = invert.Checked;
            s.scalingDegree = (byte)scalingDegree.SelectedIndex;
            s.errorMin = (ushort)errorMin.Value;
            s.inputMin = (ushort)inputMin.Value;
            s.inputNeutralMin = (ushort)inputNeutralMin.Value;
            s.inputNeutralMax = (ushort)inputNeutralMax.Value;
            s.inputMax = (ushort)inputMax.Value;
            s.errorMax = (ushort)errorMax.Value;
            return s;
        }

        void showUse()
        {
            useLabel.Text = "Use: " + useNames[(int)SmcChannelUtil.use(channel, inputMode, mixingMode,
                (SmcChannelAlternateUse)alternateUse.SelectedIndex)];
        }

        void settingChanged(object sender, EventArgs e)
        {
            showUse();
            if (SettingsChanged != null) SettingsChanged(this, EventArgs.Empty);
        }
    }
}
