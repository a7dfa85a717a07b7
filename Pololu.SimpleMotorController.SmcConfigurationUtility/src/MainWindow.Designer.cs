using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace Pololu.SimpleMotorController.SmcConfigurationUtility
{
    partial class MainWindow
    {
        private System.ComponentModel.IContainer components;
        private MenuStrip menuStrip;
        private ToolStripMenuItem fileToolStripMenuItem, loadSettingsToolStripMenuItem, saveSettingsToolStripMenuItem, exitToolStripMenuItem;
        private ToolStripMenuItem editToolStripMenuItem, cutToolStripMenuItem, copyToolStripMenuItem, pasteToolStripMenuItem;
        private ToolStripMenuItem deviceToolStripMenuItem, upgradeFirmwareToolStripMenuItem;
        private OpenFileDialog openSettingsFileDialog;
        private SaveFileDialog saveSettingsFileDialog;
        private ComboBox deviceList, speedUpdatePeriod, pwmFrequency;
        private Label connectionErrorLabel, targetSpeed, speed, status, baudRate, vinStatus, tempLabel, onTime, rcPeriod, motorStoppedLabel;
        private Label currentMaxSpeedForward, currentMaxSpeedReverse, currentStartingSpeedForward, currentStartingSpeedReverse;
        private Label currentMaxAccelerationForward, currentMaxAccelerationReverse, currentMaxDecelerationForward, currentMaxDecelerationReverse;
        private Label currentBrakeDurationForward, currentBrakeDurationReverse;
        private TabControl tabControl;
        private TabPage statusTab, inputTab, motorTab, advancedTab;
        private Button ApplyButton, resetErrorCountsButton, stopMotorButton, resumeButton;
        private ChannelStatusControl rc1Status, rc2Status, analog1Status, analog2Status;
        private ChannelSettingsControl rc1Settings, rc2Settings, analog1Settings, analog2Settings;
        private CheckBox standardUnitsCheckBox, neverSuspend, uartResponseDelay, disableSafeStart, motorInvert, motorAsymmetric, ignorePotDisconnect, ignoreErrLineHigh;
        private RadioButton inputModeSerialUsb, inputModeAnalog, inputModeRc, mixingModeNone, mixingModeLeft, mixingModeRight;
        private RadioButton autoDetectBaudRate, useFixedBaudRate, serialModeBinary, serialModeAscii, crcModeDisabled, crcModeReceive, crcModeReceiveAndSend;
        private RadioButton tempLimitHysteresis, tempLimitGradual;
        private NumericUpDown fixedBaudRateBps, commandTimeout, serialDeviceNumber, overTempMin, overTempMax;
        private NumericUpDown consecGoodPulses, minPulsePeriod, maxPulsePeriod, rcTimeout;
        private NumericUpDown vinMultiplierOffset, lowVinShutoffTimeout, lowVinShutoffV, lowVinStartupV, highVinShutoffV;
        private NumericUpDown maxSpeedForward, maxSpeedReverse, startingSpeedForward, startingSpeedReverse, maxAccelerationForward, maxAccelerationReverse;
        private NumericUpDown maxDecelerationForward, maxDecelerationReverse, brakeDurationForward, brakeDurationReverse;
        private GroupBox manualSpeedGroupBox;
        private TrackBar manualSpeedBar, speedZeroBrakeAmountBar;
        private Panel channelPanel;
        private FlowLayoutPanel errorsPanel;
        private ListBox channelListBox;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private T add<T>(Control parent, T c, int x, int y, int width = 0, int height = 0) where T : Control
        {
            c.Location = new Point(x, y);
            if (width != 0) c.Size = new Size(width, height == 0 ? c.Height : height);
            parent.Controls.Add(c);
            return c;
        }

        private Label label(Control parent, string text, int x, int y)
        {
            return add(parent, new Label { AutoSize = true, Text = text }, x, y);
        }

        private GroupBox group(Control parent, string text, int x, int y, int width, int height)
        {
            return add(parent, new GroupBox { Text = text }, x, y, width, height);
        }

        private NumericUpDown number(Control parent, int x, int y, decimal max, int decimals = 0, decimal min = 0, System.EventHandler changed = null)
        {
            NumericUpDown n = add(parent, new NumberBox { Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = decimals == 0 ? 1 : 0.1m }, x, y, 75);
            n.ValueChanged += changed ?? EnableApplyButton;
            return n;
        }

        private CheckBox check(Control parent, string text, int x, int y, System.EventHandler changed = null)
        {
            CheckBox c = add(parent, new CheckBox { AutoSize = true, Text = text }, x, y);
            c.CheckedChanged += changed ?? EnableApplyButton;
            return c;
        }

        private RadioButton radio(Control parent, string text, int x, int y, System.EventHandler changed = null)
        {
            RadioButton r = add(parent, new RadioButton { AutoSize = true, Text = text }, x, y);
            r.CheckedChanged += changed ?? EnableApplyButton;
            return r;
        }

        private void error(string text, SmcError error, SmcSerialError serialError)
        {
            ErrorControl c = new ErrorControl { Text = text, Error = error, SerialError = serialError };
            errorControls.Add(c);
            errorsPanel.Controls.Add(c);
        }

        private ChannelSettingsControl channelSettings(SmcChannel channel)
        {
            ChannelSettingsControl c = add(inputTab, new ChannelSettingsControl { channel = channel, Visible = false }, 136, 112);
            c.SettingsChanged += EnableApplyButton;
            c.Learn += channelSettings_Learn;
            return c;
        }

        private ToolStripMenuItem menuItem(ToolStripMenuItem parent, string text, System.EventHandler click, Keys keys = Keys.None)
        {
            ToolStripMenuItem i = new ToolStripMenuItem(text, null, click) { ShortcutKeys = keys };
            parent.DropDownItems.Add(i);
            return i;
        }

        /// <summary>
        /// Mono takes a number box's text only after typing in it; this takes pasted text too.
        /// </summary>
        internal class NumberBox : NumericUpDown
        {
            protected override void OnTextBoxTextChanged(object source, System.EventArgs e)
            {
                UserEdit = true;
                base.OnTextBoxTextChanged(source, e);
            }
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            SuspendLayout();

            // menuStrip
            menuStrip = new MenuStrip();
            fileToolStripMenuItem = new ToolStripMenuItem("&File");
            loadSettingsToolStripMenuItem = menuItem(fileToolStripMenuItem, "&Open settings file...", loadSettingsToolStripMenuItem_Click, Keys.Control | Keys.O);
            saveSettingsToolStripMenuItem = menuItem(fileToolStripMenuItem, "&Save settings file...", saveSettingsToolStripMenuItem_Click, Keys.Control | Keys.S);
            exitToolStripMenuItem = menuItem(fileToolStripMenuItem, "E&xit", exitToolStripMenuItem_Click);
            editToolStripMenuItem = new ToolStripMenuItem("&Edit");
            cutToolStripMenuItem = menuItem(editToolStripMenuItem, "Cu&t", cutToolStripMenuItem_Click, Keys.Control | Keys.X);
            copyToolStripMenuItem = menuItem(editToolStripMenuItem, "&Copy", copyToolStripMenuItem_Click, Keys.Control | Keys.C);
            pasteToolStripMenuItem = menuItem(editToolStripMenuItem, "&Paste", pasteToolStripMenuItem_Click, Keys.Control | Keys.V);
            deviceToolStripMenuItem = new ToolStripMenuItem("&Device");
            upgradeFirmwareToolStripMenuItem = menuItem(deviceToolStripMenuItem, "&Upgrade firmware...", upgradeFirmwareToolStripMenuItem_Click);
            menuStrip.Items.AddRange(new ToolStripItem[] { fileToolStripMenuItem, editToolStripMenuItem, deviceToolStripMenuItem });

            // openSettingsFileDialog, saveSettingsFileDialog
            openSettingsFileDialog = new OpenFileDialog { Filter = "Settings files (*.txt)|*.txt|All files (*.*)|*.*", Title = "Open settings file" };
            saveSettingsFileDialog = new SaveFileDialog { Filter = openSettingsFileDialog.Filter, DefaultExt = "txt", Title = "Save settings file" };

            // deviceList, connectionErrorLabel
            label(this, "Connected to:", 8, 33);
            deviceList = add(this, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "text" }, 90, 30, 300);
            deviceList.SelectedIndexChanged += deviceList_SelectedIndexChanged;
            connectionErrorLabel = label(this, "", 400, 33);
            connectionErrorLabel.ForeColor = Color.Red;
            connectionErrorLabel.Visible = false;

            // tabControl
            tabControl = add(this, new TabControl(), 6, 58, 788, 508);
            statusTab = new TabPage("Status");
            inputTab = new TabPage("Input and channels");
            motorTab = new TabPage("Motor");
            advancedTab = new TabPage("Advanced");
            tabControl.TabPages.AddRange(new TabPage[] { statusTab, inputTab, motorTab, advancedTab });

            // ApplyButton
            ApplyButton = add(this, new Button { Text = "&Apply settings", Enabled = false }, 674, 572, 120, 25);
            ApplyButton.Click += ApplyButton_Click;

            // statusTab: speeds
            label(statusTab, "Target speed:", 6, 8);
            targetSpeed = label(statusTab, "", 90, 8);
            label(statusTab, "Speed:", 160, 8);
            speed = label(statusTab, "", 205, 8);
            standardUnitsCheckBox = check(statusTab, "Standard units", 260, 6, delegate { });

            // rc1Status, rc2Status, analog1Status, analog2Status
            label(statusTab, "Channel", 6, 36);
            label(statusTab, "Raw", 95, 36);
            label(statusTab, "Scaled", 150, 36);
            label(statusTab, "Status", 218, 36);
            rc1Status = add(statusTab, new ChannelStatusControl { channel = SmcChannel.Rc1 }, 6, 54);
            rc2Status = add(statusTab, new ChannelStatusControl { channel = SmcChannel.Rc2 }, 6, 76);
            analog1Status = add(statusTab, new ChannelStatusControl { channel = SmcChannel.Analog1 }, 6, 98);
            analog2Status = add(statusTab, new ChannelStatusControl { channel = SmcChannel.Analog2 }, 6, 120);

            // channelPanel
            channelPanel = add(statusTab, new Panel(), 370, 8, 110, 110);

            // current limits
            GroupBox limits = group(statusTab, "Current motor limits", 6, 148, 300, 130);
            label(limits, "Forward", 130, 16);
            label(limits, "Reverse", 210, 16);
            string[] limitNames = { "Max speed:", "Starting speed:", "Max acceleration:", "Max deceleration:", "Brake duration (ms):" };
            Label[] limitLabels = new Label[10];
            for (int i = 0; i < 5; i++)
            {
                label(limits, limitNames[i], 6, 34 + 18 * i);
                limitLabels[2 * i] = label(limits, "", 130, 34 + 18 * i);
                limitLabels[2 * i + 1] = label(limits, "", 210, 34 + 18 * i);
            }
            currentMaxSpeedForward = limitLabels[0];
            currentMaxSpeedReverse = limitLabels[1];
            currentStartingSpeedForward = limitLabels[2];
            currentStartingSpeedReverse = limitLabels[3];
            currentMaxAccelerationForward = limitLabels[4];
            currentMaxAccelerationReverse = limitLabels[5];
            currentMaxDecelerationForward = limitLabels[6];
            currentMaxDecelerationReverse = limitLabels[7];
            currentBrakeDurationForward = limitLabels[8];
            currentBrakeDurationReverse = limitLabels[9];

            // conditions
            GroupBox conditions = group(statusTab, "Conditions", 312, 148, 170, 130);
            string[] conditionNames = { "Motor:", "Baud rate:", "VIN:", "Temperature:", "Up time:", "RC period:" };
            Label[] conditionLabels = new Label[6];
            for (int i = 0; i < 6; i++)
            {
                label(conditions, conditionNames[i], 6, 18 + 18 * i);
                conditionLabels[i] = label(conditions, "", 80, 18 + 18 * i);
            }
            status = conditionLabels[0];
            baudRate = conditionLabels[1];
            vinStatus = conditionLabels[2];
            tempLabel = conditionLabels[3];
            onTime = conditionLabels[4];
            rcPeriod = conditionLabels[5];

            // motorStoppedLabel, stopMotorButton, resumeButton
            motorStoppedLabel = add(statusTab, new Label { ForeColor = Color.Red, Font = new Font(Font, FontStyle.Bold), Visible = false }, 6, 290, 476, 18);
            stopMotorButton = add(statusTab, new Button { Text = "&Stop motor", Enabled = false }, 6, 314, 90, 25);
            stopMotorButton.Click += stopMotorButton_Click;
            resumeButton = add(statusTab, new Button { Text = "&Resume", Enabled = false }, 104, 314, 90, 25);
            resumeButton.Click += resumeButton_Click;

            // manualSpeedGroupBox
            manualSpeedGroupBox = group(statusTab, "Manual speed control", 6, 350, 476, 70);
            manualSpeedGroupBox.Enabled = false;
            manualSpeedBar = add(manualSpeedGroupBox, new TrackBar { Minimum = -3200, Maximum = 3200, TickFrequency = 400, SmallChange = 32, LargeChange = 320 }, 6, 18, 464, 45);
            manualSpeedBar.ValueChanged += manualSpeedBar_ValueChanged;

            // errorsPanel, resetErrorCountsButton
            GroupBox errors = group(statusTab, "Errors", 490, 4, 280, 390);
            label(errors, "Error", 6, 16);
            label(errors, "Count", 200, 16);
            errorsPanel = add(errors, new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown }, 6, 34, 268, 320);
            errorControls = new List<ErrorControl>();
            error("Safe start violation", SmcError.safeStartViolation, 0);
            error("Required channel invalid", SmcError.invalidChannel, 0);
            error("Serial error", SmcError.serialError, 0);
            error("Command timeout", SmcError.commandTimeout, 0);
            error("Limit/kill switch", SmcError.limitSwitch, 0);
            error("Low VIN", SmcError.lowVin, 0);
            error("High VIN", SmcError.highVin, 0);
            error("Over temperature", SmcError.overheat, 0);
            error("Motor driver error", SmcError.motorDriverFault, 0);
            error("ERR line high", SmcError.errLineHigh, 0);
            error("Serial: frame", 0, SmcSerialError.frame);
            error("Serial: noise", 0, SmcSerialError.noise);
            error("Serial: RX overrun", 0, SmcSerialError.rxOverrun);
            error("Serial: format", 0, SmcSerialError.format);
            error("Serial: CRC", 0, SmcSerialError.crc);
            resetErrorCountsButton = add(errors, new Button { Text = "Reset c&ounts" }, 6, 358, 100, 25);
            resetErrorCountsButton.Click += resetErrorCountsButton_Click;

            // inputTab: input and mixing modes
            GroupBox inputModes = group(inputTab, "Input mode", 6, 6, 180, 94);
            inputModeSerialUsb = radio(inputModes, "Serial/USB", 10, 20, modeChanged);
            inputModeAnalog = radio(inputModes, "Analog voltage", 10, 44, modeChanged);
            inputModeRc = radio(inputModes, "RC", 10, 68, modeChanged);
            GroupBox mixingModes = group(inputTab, "Mixing mode", 192, 6, 180, 94);
            mixingModeNone = radio(mixingModes, "None", 10, 20, modeChanged);
            mixingModeLeft = radio(mixingModes, "Left mix", 10, 44, modeChanged);
            mixingModeRight = radio(mixingModes, "Right mix", 10, 68, modeChanged);

            // channelListBox, rc1Settings, rc2Settings, analog1Settings, analog2Settings
            channelListBox = add(inputTab, new ListBox { IntegralHeight = false }, 6, 112, 120, 190);
            channelListBox.Items.AddRange(new object[] { "RC 1", "RC 2", "Analog 1", "Analog 2" });
            channelListBox.SelectedIndexChanged += channelListBox_SelectedIndexChanged;
            rc1Settings = channelSettings(SmcChannel.Rc1);
            rc2Settings = channelSettings(SmcChannel.Rc2);
            analog1Settings = channelSettings(SmcChannel.Analog1);
            analog2Settings = channelSettings(SmcChannel.Analog2);

            // RC and analog options
            GroupBox rcOptions = group(inputTab, "RC and analog options", 6, 312, 590, 110);
            label(rcOptions, "Consecutive good pulses:", 6, 22);
            consecGoodPulses = number(rcOptions, 190, 20, 255);
            label(rcOptions, "RC timeout (ms):", 6, 48);
            rcTimeout = number(rcOptions, 190, 46, 65535);
            label(rcOptions, "Min pulse period (ms):", 290, 22);
            minPulsePeriod = number(rcOptions, 470, 20, 65535);
            label(rcOptions, "Max pulse period (ms):", 290, 48);
            maxPulsePeriod = number(rcOptions, 470, 46, 65535);
            ignorePotDisconnect = check(rcOptions, "Ignore potentiometer disconnect", 6, 76);

            // motorTab: limits
            label(motorTab, "Forward", 150, 8);
            label(motorTab, "Reverse", 250, 8);
            for (int i = 0; i < 5; i++) label(motorTab, limitNames[i], 6, 32 + 26 * i);
            maxSpeedForward = number(motorTab, 150, 30, 3200, 0, 0, forwardLimitChanged);
            maxSpeedReverse = number(motorTab, 250, 30, 3200);
            startingSpeedForward = number(motorTab, 150, 56, 3200, 0, 0, forwardLimitChanged);
            startingSpeedReverse = number(motorTab, 250, 56, 3200);
            maxAccelerationForward = number(motorTab, 150, 82, 3200, 0, 0, forwardLimitChanged);
            maxAccelerationReverse = number(motorTab, 250, 82, 3200);
            maxDecelerationForward = number(motorTab, 150, 108, 3200, 0, 0, forwardLimitChanged);
            maxDecelerationReverse = number(motorTab, 250, 108, 3200);
            brakeDurationForward = number(motorTab, 150, 134, 65535, 0, 0, forwardLimitChanged);
            brakeDurationReverse = number(motorTab, 250, 134, 65535);
            motorAsymmetric = check(motorTab, "Asymmetric (separate reverse limits)", 6, 164, motorAsymmetric_CheckedChanged);
            motorInvert = check(motorTab, "Motor invert", 6, 190);

            // pwmFrequency
            label(motorTab, "PWM frequency:", 6, 222);
            pwmFrequency = add(motorTab, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Key", ValueMember = "Value" }, 150, 219, 100);
            pwmFrequency.DataSource = new List<KeyValuePair<string, byte>> {
                new KeyValuePair<string, byte>("22.5 kHz", 0), new KeyValuePair<string, byte>("11.3 kHz", 1),
                new KeyValuePair<string, byte>("5.6 kHz", 2), new KeyValuePair<string, byte>("2.8 kHz", 3) };
            pwmFrequency.SelectedIndexChanged += EnableApplyButton;

            // speedUpdatePeriod
            label(motorTab, "Speed update period (ms):", 6, 250);
            speedUpdatePeriod = add(motorTab, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 150, 247, 100);
            for (int i = 1; i <= 10; i++) speedUpdatePeriod.Items.Add(i);
            speedUpdatePeriod.SelectedIndexChanged += EnableApplyButton;

            // speedZeroBrakeAmountBar
            label(motorTab, "Brake amount at speed 0:", 6, 282);
            speedZeroBrakeAmountBar = add(motorTab, new TrackBar { Maximum = 3200, TickFrequency = 400, SmallChange = 100, LargeChange = 400 }, 150, 276, 300, 45);
            speedZeroBrakeAmountBar.ValueChanged += EnableApplyButton;
            label(motorTab, "Coast", 150, 318);
            label(motorTab, "Brake", 415, 318);

            // advancedTab: serial
            GroupBox serial = group(advancedTab, "Serial", 6, 6, 370, 230);
            Panel baudPanel = add(serial, new Panel(), 6, 16, 358, 50);
            autoDetectBaudRate = radio(baudPanel, "Detect baud rate", 0, 2);
            useFixedBaudRate = radio(baudPanel, "Fixed baud rate (bps):", 0, 26);
            fixedBaudRateBps = number(baudPanel, 170, 24, 200000, 0, 1200);
            Panel serialModePanel = add(serial, new Panel(), 6, 70, 358, 24);
            serialModeBinary = radio(serialModePanel, "Binary", 0, 2);
            serialModeAscii = radio(serialModePanel, "ASCII", 110, 2);
            label(serial, "CRC:", 6, 102);
            Panel crcPanel = add(serial, new Panel(), 40, 98, 324, 24);
            crcModeDisabled = radio(crcPanel, "Disabled", 0, 2);
            crcModeReceive = radio(crcPanel, "Receive", 107, 2);
            crcModeReceiveAndSend = radio(crcPanel, "Receive and send", 214, 2);
            label(serial, "Device number:", 6, 132);
            serialDeviceNumber = number(serial, 176, 130, 127);
            label(serial, "Command timeout (s):", 6, 158);
            commandTimeout = number(serial, 176, 156, 655.35m, 2);
            uartResponseDelay = check(serial, "Enable UART response delay", 6, 184);

            // other options
            GroupBox other = group(advancedTab, "Other", 6, 242, 370, 100);
            neverSuspend = check(other, "Never sleep (ignore USB suspend)", 6, 20);
            disableSafeStart = check(other, "Disable safe start", 6, 44);
            ignoreErrLineHigh = check(other, "Ignore ERR line high", 6, 68);

            // temperature
            GroupBox temperature = group(advancedTab, "Temperature", 382, 6, 390, 110);
            label(temperature, "Over-temperature min (\u00b0C):", 6, 22);
            overTempMin = number(temperature, 200, 20, 6553.5m, 1);
            label(temperature, "Over-temperature max (\u00b0C):", 6, 48);
            overTempMax = number(temperature, 200, 46, 6553.5m, 1);
            tempLimitHysteresis = radio(temperature, "Stop, with hysteresis", 6, 76);
            tempLimitGradual = radio(temperature, "Limit speed gradually", 190, 76);

            // VIN
            GroupBox vin = group(advancedTab, "VIN", 382, 122, 390, 160);
            label(vin, "Low VIN shutoff (V):", 6, 22);
            lowVinShutoffV = number(vin, 200, 20, 40, 3);
            label(vin, "Low VIN shutoff timeout (ms):", 6, 48);
            lowVinShutoffTimeout = number(vin, 200, 46, 65535);
            label(vin, "Low VIN startup (V):", 6, 74);
            lowVinStartupV = number(vin, 200, 72, 40, 3);
            label(vin, "High VIN shutoff (V):", 6, 100);
            highVinShutoffV = number(vin, 200, 98, 40, 3);
            label(vin, "VIN multiplier offset:", 6, 126);
            vinMultiplierOffset = number(vin, 200, 124, 32767, 0, -32768);

            // MainWindow
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 605);
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Name = "MainWindow";
            Shown += MainWindow_Shown;
            FormClosing += MainWindow_FormClosing;
            FormClosed += MainWindow_FormClosed;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
