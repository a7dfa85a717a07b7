using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Pololu.SimpleMotorController;
using Pololu.SimpleMotorController.SmcConfigurationUtility;
using Pololu.UsbBootloader;
using Pololu.UsbWrapper;
using Xunit;

namespace Tests
{
    public class MainWindowTests : IDisposable
    {
        const string serial1 = "33FF-6A06-4D4B-0001", serial2 = "33FF-6A06-4D4B-0002";
        /// <summary>
        /// Lets the reflection helpers reach public and private, instance and static members alike.
        /// </summary>
        const BindingFlags any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        readonly string file = Path.GetTempFileName();
        readonly Dialogs dialogs = new Dialogs();
        readonly MainWindow w;

        public MainWindowTests()
        {
            StandInBus.powerUp();
            Environment.SetEnvironmentVariable("SMC_STANDIN_FILE", file);
            File.WriteAllText(file, "");
            w = new MainWindow();
            w.Show();
            // Three entries: the "Not connected" placeholder plus the two controllers.
            Assert.True(Dialogs.waitFor(() => get<ComboBox>("deviceList").Items.Count == 3));
        }

        public void Dispose()
        {
            // A test may leave No as the answer; Yes lets the unapplied-edits prompt on close go
            // through.
            dialogs.answer = DialogResult.Yes;
            if (!w.IsDisposed) w.Close();
            // Pumps for 150 ms so the close finishes and any box it raises is answered before the
            // Dialogs timer stops.
            Dialogs.waitFor(() => false, 150);
            dialogs.Dispose();
            File.Delete(file);
        }

        T get<T>(string name) { return (T)typeof(MainWindow).GetField(name, any).GetValue(w); }
        void set(string name, object value) { typeof(MainWindow).GetField(name, any).SetValue(w, value); }
        /// <summary>
        /// GetMethod by name alone, so the named method must not be overloaded.
        /// </summary>
        object call(string name, params object[] args) { return typeof(MainWindow).GetMethod(name, any).Invoke(w, args); }
        string text(string name) { return get<Control>(name).Text; }
        void click(string name) { get<ToolStripMenuItem>(name).PerformClick(); }
        NumericUpDown number(string name) { return get<NumericUpDown>(name); }
        /// <summary>
        /// Opens a separate handle to the named controller, used to change or read the device
        /// outside the window.
        /// </summary>
        Smc smc(string serial = serial1) { return new Smc(Smc.getConnectedDevices().Find(i => i.serialNumber == serial)); }
        /// <summary>
        /// Index 0 disconnects; index n connects the nth controller in list order.
        /// </summary>
        void connect(int index) { get<ComboBox>("deviceList").SelectedIndex = index; }

        static Color color(string highlight)
        {
            Label l = new Label();
            // Applies the named static highlight method to a throwaway label, so tests compare
            // colours without knowing their values.
            typeof(MainWindow).GetMethod(highlight, any).Invoke(null, new object[] { l });
            return l.BackColor;
        }

        static IEnumerable<Control> all(Control c)
        {
            // Depth-first, each control before its descendants.
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (Control d in all(child)) yield return d;
            }
        }

        // Calls the action with the first open form of the type named once it satisfies ready, then
        // stops; the action runs outside the timer so a modal box it opens gets answered.
        static Timer whenOpen(string typeName, Func<Form, bool> ready, Action<Form> action)
        {
            Timer t = new Timer { Interval = 50 };
            t.Tick += delegate
            {
                // A form is chosen only once ready accepts it, so the action can wait for contents
                // such as a filled list.
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == typeName && ready(x));
                if (f == null) return;
                // Stops before dispatching, so the action runs at most once.
                t.Stop();
                // BeginInvoke runs the action after this tick returns. A modal box it opens then
                // pumps the loop, and the Dialogs timer can answer it.
                f.BeginInvoke((MethodInvoker)delegate { action(f); });
            };
            t.Start();
            return t;
        }

        void chooseFile(string dialog, string menuItem, string path)
        {
            // The path is set before the menu click, so the dialog opens on it and only its Save
            // or Open button needs pressing.
            get<FileDialog>(dialog).FileName = path;
            using (whenOpen("DialogForm", f => true, f => ((Button)all(f).First(c => c is Button && (c.Text == "Save" || c.Text == "Open"))).PerformClick()))
                click(menuItem);
        }

        [Fact]
        public void startListsControllersAndConnectingShowsTheirSettings()
        {
            ComboBox list = get<ComboBox>("deviceList");
            Assert.Equal("Not connected", list.Items[0]);
            Assert.Equal(new[] { serial1, serial2 }, list.Items.Cast<object>().Skip(1).Select(i => ((DeviceListItem)i).serialNumber));
            Assert.Contains("#" + serial2, list.GetItemText(list.Items[2]));
            Smc device = smc(serial2);
            SmcSettings s = device.getSmcSettings();
            // Changed through a separate handle before connecting, so the values seen after
            // connect(2) come from the device.
            s.serialDeviceNumber = 42;
            s.inputMode = SmcInputMode.rcPwm;
            device.setSmcSettings(s);

            connect(2);
            Assert.Equal(42, number("serialDeviceNumber").Value);
            Assert.True(get<RadioButton>("inputModeRc").Checked);
            Assert.Equal(40, number("highVinShutoffV").Value);
            // Loading a device's settings leaves nothing to apply.
            Assert.False(get<Button>("ApplyButton").Enabled);
            Assert.Equal("Simple Motor Controller Configuration Utility", w.Text);

            connect(0);
            Assert.Null(get<Smc>("device"));
        }

        [Fact]
        public void aControllerThatLeavesIsDisconnected()
        {
            connect(1);
            // The controller leaves the list in bootloader mode; the window must drop its
            // connection and fall back to the placeholder.
            smc().startBootloader();
            Assert.True(Dialogs.waitFor(() => get<ComboBox>("deviceList").Items.Count == 2));
            Assert.Null(get<Smc>("device"));
            Assert.Equal(0, get<ComboBox>("deviceList").SelectedIndex);
        }

        [Fact]
        public void firmwareAboveTheSupportedMajorIsRefused()
        {
            // This line, written before connecting, makes serial1 report firmware 2.00.
            File.WriteAllText(file, serial1 + " firmware 2.00\n");
            connect(1);
            Assert.Equal(new[] { "Error connecting to device.  Device firmware version is too high (2.00).  Please upgrade your " +
                "Simple Motor Controller Configuration Utility to the latest version available at www.Pololu.com." }, dialogs.texts);
            Assert.Null(get<Smc>("device"));
            Assert.Equal(0, get<ComboBox>("deviceList").SelectedIndex);
            Assert.True(get<Label>("connectionErrorLabel").Visible);
        }

        [Fact]
        public void statusPollShowsConditionsErrorsAndCounts()
        {
            // vin 15000 is expected to show as "15.0 V" and temperature 850 as "85.0 °C".
            File.WriteAllText(file, serial1 + " vin 15000\n" + serial1 + " temperature 850\n");
            connect(1);
            Assert.True(Dialogs.waitFor(() => text("vinStatus") == "15.0 V"));
            Assert.Equal("85.0 \u00b0C", text("tempLabel"));
            Assert.Equal(color("highlightStoppingMotor"), get<Label>("tempLabel").BackColor);
            Assert.Equal("0", text("speed"));
            Assert.Equal("Braking (32/32)", text("status"));
            Assert.Equal("N/A", text("baudRate"));
            Assert.Equal("Motor stopped because temperature is too high.", text("motorStoppedLabel"));
            List<ErrorControl> errors = get<List<ErrorControl>>("errorControls");
            ErrorControl overheat = errors.Find(e => e.Error == SmcError.overheat);
            Assert.True(overheat.Stopping);
            // The overheat count must keep rising across polls, while lowVin stays at zero.
            Assert.True(Dialogs.waitFor(() => overheat.Count > 1));
            Assert.Equal(0, errors.Find(e => e.Error == SmcError.lowVin).Count);

            get<Button>("resetErrorCountsButton").PerformClick();
            Assert.All(errors, e => Assert.Equal(0, e.Count));
            get<CheckBox>("standardUnitsCheckBox").Checked = true;
            // Standard units reformat the limit labels, here as a percentage.
            Assert.True(Dialogs.waitFor(() => text("currentMaxSpeedForward") == "100.00%"));
        }

        [Fact]
        public void resumeManualSpeedAndStopDriveTheMotor()
        {
            connect(1);
            Button resume = get<Button>("resumeButton");
            Assert.True(Dialogs.waitFor(() => resume.Enabled));
            Assert.Equal("Motor stopped.  Press Resume to start.", text("motorStoppedLabel"));
            resume.PerformClick();
            Assert.True(Dialogs.waitFor(() => get<GroupBox>("manualSpeedGroupBox").Enabled));

            // Setting the bar's value is enough; the test then waits for the polled speed to show
            // it.
            get<TrackBar>("manualSpeedBar").Value = 1600;
            Assert.True(Dialogs.waitFor(() => text("speed") == "1600"));
            Assert.Equal("Driving", text("status"));
            get<Button>("stopMotorButton").PerformClick();
            // Stop zeroes both the motor speed and the bar, and Resume is offered again.
            Assert.True(Dialogs.waitFor(() => text("speed") == "0" && resume.Enabled));
            Assert.Equal(0, get<TrackBar>("manualSpeedBar").Value);
        }

        [Fact]
        public void applyFixesAndWritesTheEditedSettings()
        {
            connect(1);
            number("maxSpeedForward").Value = 2000;
            // Forward and reverse maximum speeds are linked in the form, so one edit sets both.
            Assert.Equal(2000, number("maxSpeedReverse").Value);
            Assert.True(get<Button>("ApplyButton").Enabled);
            number("overTempMin").Value = 90;
            get<Button>("ApplyButton").PerformClick();

            // Apply corrects an over-temperature minimum above the maximum and reports it once.
            // The device gets 800 and the field shows 80.
            Assert.Contains("over-temperature minimum was above the maximum", Assert.Single(dialogs.texts));
            SmcSettings s = smc().getSmcSettings();
            Assert.Equal(2000, s.forwardLimits.maxSpeed);
            Assert.Equal(2000, s.reverseLimits.maxSpeed);
            Assert.Equal(800, s.overTempMin);
            Assert.Equal(80, number("overTempMin").Value);
            Assert.False(get<Button>("ApplyButton").Enabled);
        }

        [Fact]
        public void exitAsksOnceAboutUnappliedEdits()
        {
            connect(1);
            number("maxSpeedForward").Value = 100;
            // The first exit is answered No, so the window must stay; the second, answered Yes,
            // must ask again and close.
            dialogs.answer = DialogResult.No;
            click("exitToolStripMenuItem");
            Assert.StartsWith("The settings you changed have not been applied", Assert.Single(dialogs.texts));
            Assert.True(w.Visible);
            dialogs.answer = DialogResult.Yes;
            click("exitToolStripMenuItem");
            Assert.Equal(2, dialogs.texts.Count);
            Assert.True(w.IsDisposed || !w.Visible);
        }

        [Fact]
        public void settingsFileSavedAndOpenedRestoresTheFormAndEnablesApply()
        {
            string path = Path.GetTempFileName();
            // Deleted so the path names a file that does not yet exist.
            File.Delete(path);
            connect(1);
            number("maxSpeedForward").Value = 1234;
            get<TrackBar>("speedZeroBrakeAmountBar").Value = 1600;
            get<ComboBox>("pwmFrequency").SelectedIndex = 2;
            chooseFile("saveSettingsFileDialog", "saveSettingsToolStripMenuItem", path);
            Assert.Contains("forwardLimits.maxSpeed 1234", File.ReadAllLines(path));
            // An unparsable line makes the later load report problems while still restoring the
            // valid settings.
            File.AppendAllText(path, "rcTimeout abc\n");

            get<Button>("ApplyButton").PerformClick();
            number("maxSpeedForward").Value = 100;
            get<ComboBox>("pwmFrequency").SelectedIndex = 0;
            // The changed values are applied, so the device differs from the file and loading it
            // leaves Apply enabled.
            get<Button>("ApplyButton").PerformClick();
            chooseFile("openSettingsFileDialog", "loadSettingsToolStripMenuItem", path);

            Assert.StartsWith("There were problems with the settings file:", Assert.Single(dialogs.texts));
            // Restored through the forward/reverse link, since only the forward value was edited
            // before saving.
            Assert.Equal(1234, number("maxSpeedReverse").Value);
            Assert.Equal(1600, get<TrackBar>("speedZeroBrakeAmountBar").Value);
            Assert.Equal((byte)2, get<ComboBox>("pwmFrequency").SelectedValue);
            Assert.True(get<Button>("ApplyButton").Enabled);
            File.Delete(path);
        }

        [Fact]
        public void upgradeFirmwareRestartsTheControllerInBootloaderModeAndProgramsAnFmi()
        {
            connect(1);
            string fmi = Path.GetTempFileName();
            // One-image archive holding a single 64-byte block of 7s; product ID and block address
            // are passed through as given.
            FirmwareImage image = new FirmwareImage { productId = 0xA9 };
            image.blocks.Add(new Block(0x8002000, Enumerable.Repeat((byte)7, 64).ToArray()));
            new FirmwareArchive("test", new List<FirmwareImage> { image }).save(fmi);
            List<string> listed = null;
            StandInBootloader bootloader = null;
            Func<Form, ComboBox> deviceBox = f => (ComboBox)typeof(FirmwareUpgradeForm).GetField("deviceBox", any).GetValue(f);
            using (whenOpen("FirmwareUpgradeForm", f => deviceBox(f).Items.Count > 0, f =>
            {
                listed = deviceBox(f).Items.Cast<string>().ToList();
                bootloader = (StandInBootloader)StandInBus.find(serial1, 0xA9);
                ((FirmwareUpgradeForm)f).fileName = fmi;
                ((Button)typeof(FirmwareUpgradeForm).GetField("programButton", any).GetValue(f)).PerformClick();
            }))
                click("upgradeFirmwareToolStripMenuItem");

            Assert.StartsWith("This action will restart the device in bootloader mode", dialogs.texts[0]);
            Assert.StartsWith("This will completely erase your device's existing firmware", dialogs.texts[1]);
            Assert.Equal(new[] { "Simple Motor Controller 18V Bootloader #" + serial1 }, listed);
            Assert.Null(get<Smc>("device"));
            // Index 63 is the last of the 64 bytes written.
            Assert.Equal(7, bootloader.flash[63]);
            // After programming, the controller is listed as a normal device again.
            Assert.Contains(Smc.getConnectedDevices(), i => i.serialNumber == serial1);
        }

        [Fact]
        public void editMenuCutsCopiesAndPastes()
        {
            connect(1);
            // Selects the tab that holds the limit fields, so focus can move to them.
            get<TabControl>("tabControl").SelectedIndex = 2;
            TextBoxBase from = number("maxSpeedForward").Controls.OfType<TextBoxBase>().First();
            TextBoxBase to = number("brakeDurationForward").Controls.OfType<TextBoxBase>().First();
            from.Focus();
            from.SelectAll();
            click("copyToolStripMenuItem");
            to.Focus();
            to.SelectAll();
            click("pasteToolStripMenuItem");
            // The pasted text is maxSpeedForward's value, expected to be 3200.
            Assert.True(Dialogs.waitFor(() => number("brakeDurationForward").Value == 3200));
            Assert.True(get<Button>("ApplyButton").Enabled);
            to.SelectAll();
            click("cutToolStripMenuItem");
            Assert.Equal("", to.Text);
        }

        [Fact]
        public void motorStoppedMessagesNameTheCause()
        {
            // Cached settings stand in for a connection; the lambdas below change this same object
            // between calls.
            SmcSettings cached = new SmcSettings(0x00A1);
            set("cachedParameters", cached);
            Button resume = get<Button>("resumeButton");
            Label label = get<Label>("motorStoppedLabel");
            Func<SmcError, string> message = errors =>
            {
                // VIN is 500 only for lowVin and 5000 otherwise, so the VIN-disconnected message
                // depends on the reading as well as the flag.
                call("updateErrorStatus", new SmcVariables { errorStatus = errors, vinMv = (ushort)(errors == SmcError.lowVin ? 500 : 5000) });
                return label.Visible ? label.Text : null;
            };
            resume.Enabled = true;
            Assert.Equal("Motor stopped.  Press Resume to start.", message(SmcError.lowVin));
            resume.Enabled = false;
            // With Resume disabled and serial input, a safe-start violation gets no cause in the
            // message.
            Assert.Equal("Motor stopped.", message(SmcError.safeStartViolation));
            cached.inputMode = SmcInputMode.rcPwm;
            Assert.Equal("Motor stopped because of Safe Start Violation. Center the input.", message(SmcError.safeStartViolation));
            cached.mixingMode = SmcMixingMode.mixedLeftStick;
            Assert.Equal("Motor stopped because of Safe Start Violation. Center the inputs.", message(SmcError.safeStartViolation));
            // A limit/kill switch outranks the safe-start violation it appears with.
            Assert.Equal("Motor stopped because limit/kill switch is active.", message(SmcError.limitSwitch | SmcError.safeStartViolation));
            Assert.Equal("Motor stopped because VIN is disconnected.", message(SmcError.lowVin));
            Assert.Equal("Motor stopped because VIN is too high.", message(SmcError.highVin));
            // More than one stopping cause gives the generic message.
            Assert.Equal("Motor stopped because of errors.", message(SmcError.lowVin | SmcError.highVin));
            Assert.Null(message(SmcError.none));
        }

        [Fact]
        public void activeLimitsAreHighlightedByDirectionAndPhase()
        {
            string[] names = { "MaxSpeed", "StartingSpeed", "MaxAcceleration", "MaxDeceleration", "BrakeDuration" };
            // Returns the names of the highlighted limit labels, in the array's order with Forward
            // before Reverse, joined by spaces.
            Func<SmcLimitStatus, short, short, string> highlighted = (status, speed, target) =>
            {
                call("updateMotorLimitStatus", new SmcVariables { limitStatus = status, speed = speed, targetSpeed = target });
                return string.Join(" ", names.SelectMany(n => new[] { n + "Forward", n + "Reverse" })
                    .Where(n => get<Label>("current" + n).BackColor == color("highlightLimit")));
            };
            SmcLimitStatus accel = SmcLimitStatus.accelDecelBrakeLimited;
            // For accelDecelBrakeLimited, speed and target pick the label. From 0 toward -100
            // highlights forward braking; 100 to 200 is forward acceleration, 100 to -100 forward
            // deceleration.
            Assert.Equal("BrakeDurationForward", highlighted(accel, 0, -100));
            Assert.Equal("BrakeDurationReverse", highlighted(accel, 0, 100));
            Assert.Equal("MaxAccelerationForward", highlighted(accel, 100, 200));
            Assert.Equal("MaxDecelerationForward", highlighted(accel, 100, -100));
            Assert.Equal("MaxAccelerationReverse", highlighted(accel, -100, -200));
            Assert.Equal("MaxDecelerationReverse", highlighted(accel, -100, 0));
            Assert.Equal("MaxSpeedForward StartingSpeedForward", highlighted(SmcLimitStatus.maxSpeedLimited | SmcLimitStatus.startingSpeedLimited, 100, 100));
            // With speed and target both 0, a max-speed limit is shown on the reverse side.
            Assert.Equal("MaxSpeedReverse", highlighted(SmcLimitStatus.maxSpeedLimited, 0, 0));
            Assert.Equal("", highlighted(SmcLimitStatus.none, 100, 200));
        }

        [Fact]
        public void resumeIsOfferedOnlyWhenResumingCanStartTheMotor()
        {
            SmcSettings cached = new SmcSettings(0x00A1);
            // RC2 as a kill switch: its active limit flag blocks Resume, while RC1's does not.
            cached.rc2.alternateUse = SmcChannelAlternateUse.KillSwitch;
            set("cachedParameters", cached);
            Func<SmcError, SmcLimitStatus, bool> resume = (errors, limits) =>
            {
                call("updateButtonsAndSpeedBox", new SmcVariables { errorStatus = errors, limitStatus = limits });
                return get<Button>("resumeButton").Enabled;
            };
            Assert.True(resume(SmcError.safeStartViolation | SmcError.serialError, SmcLimitStatus.rc1));
            Assert.False(resume(SmcError.safeStartViolation, SmcLimitStatus.rc2));
            // Low VIN alongside a safe-start violation blocks Resume.
            Assert.False(resume(SmcError.safeStartViolation | SmcError.lowVin, SmcLimitStatus.none));
            Assert.False(resume(SmcError.none, SmcLimitStatus.none));
            // With no errors, Resume is off but manual speed stays available in this input mode.
            Assert.True(get<GroupBox>("manualSpeedGroupBox").Enabled);
            cached.inputMode = SmcInputMode.rcPwm;
            // In RC mode, Resume needs the neutralStart flag, and manual speed is disabled.
            Assert.True(resume(SmcError.safeStartViolation, SmcLimitStatus.neutralStart));
            Assert.False(resume(SmcError.safeStartViolation, SmcLimitStatus.none));
            Assert.False(get<GroupBox>("manualSpeedGroupBox").Enabled);
        }

        [Fact]
        public void temperatureHighlightFollowsTheLimitMode()
        {
            SmcSettings cached = new SmcSettings(0x00A1);
            set("cachedParameters", cached);
            Func<ushort, SmcError, SmcLimitStatus, Color> shown = (temperature, errors, limits) =>
            {
                call("updateConditions", new SmcVariables { temperature = temperature, errorStatus = errors, limitStatus = limits, baudRateRegister = 7500 });
                return get<Label>("tempLabel").BackColor;
            };
            // At 800 the label shows the stopping colour even without an error; at 750 it takes
            // the overheat error.
            Assert.Equal(color("highlightStoppingMotor"), shown(800, SmcError.none, SmcLimitStatus.none));
            Assert.Equal(color("highlightStoppingMotor"), shown(750, SmcError.overheat, SmcLimitStatus.none));
            Assert.Equal(color("highlightMinor"), shown(750, SmcError.none, SmcLimitStatus.overTemperatureNow));
            // At 699 the label is unhighlighted even with the overheat error set.
            Assert.Equal(color("hightlightOff"), shown(699, SmcError.overheat, SmcLimitStatus.none));
            cached.tempLimitGradual = true;
            // With gradual temperature limiting, the over-temperature limit shows the limit colour
            // instead of the minor one.
            Assert.Equal(color("highlightLimit"), shown(750, SmcError.none, SmcLimitStatus.overTemperatureNow));
            // A baudRateRegister of 7500 is expected to display as 9600.
            Assert.Equal("9600", text("baudRate"));
        }
    }
}
