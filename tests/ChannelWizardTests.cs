/*
 * Drives the channel-learning wizard through its sampling steps and checks the scaling it derives
 * from the readings. The constructor points SMC_STANDIN_FILE at an empty temp file and opens one
 * controller. Each test then sets a reading by overwriting that file before clicking Next. Between
 * clicks, status polls are fed to the wizard's private updateStatus by hand. Private controls and
 * fields are reached through reflection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Pololu.SimpleMotorController;
using Pololu.SimpleMotorController.SmcConfigurationUtility;
using Pololu.UsbWrapper;
using Xunit;

namespace Tests
{
    public class ChannelWizardTests
    {
        const string serial = "33FF-6A06-4D4B-0001";
        /// <summary>
        /// Temp file whose path goes into SMC_STANDIN_FILE; the readings the tests set are written
        /// here.
        /// </summary>
        readonly string file = Path.GetTempFileName();
        /// <summary>
        /// Handle whose getSmcVariables feeds step's polls, and whose settings the last test reads
        /// back after Apply.
        /// </summary>
        Smc smc;

        public ChannelWizardTests()
        {
            StandInBus.powerUp();
            Environment.SetEnvironmentVariable("SMC_STANDIN_FILE", file);
            File.WriteAllText(file, "");
            // Find returns null if no listed device has this serial, so the file must be set
            // before this line.
            smc = new Smc(Smc.getConnectedDevices().Find(i => i.serialNumber == serial));
        }

        static T get<T>(object o, string name)
        {
            // Looks only at private instance fields declared on the runtime type; a wrong name
            // makes GetField return null and the cast line throw.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        void setReading(string key, int value)
        {
            // Overwrites the file with one line, so any earlier reading for any key is dropped.
            File.WriteAllText(file, serial + " " + key + " " + value + "\n");
        }

        // Sets the reading, clicks Next and feeds status polls until sampling is over.
        void step(ChannelWizard w, string key, int value)
        {
            // The reading must be in place before the click, because sampling starts on Next.
            setReading(key, value);
            Button next = get<Button>(w, "nextButton");
            next.PerformClick();
            MethodInfo update = typeof(ChannelWizard).GetMethod("updateStatus", BindingFlags.NonPublic | BindingFlags.Instance);
            // Next stays disabled while sampling runs; at most 200 polls are fed, so a step that
            // never finishes returns instead of hanging.
            for (int i = 0; i < 200 && !next.Enabled; i++)
                update.Invoke(w, new object[] { smc.getSmcVariables() });
        }

        static string instruction(ChannelWizard w)
        {
            // Returns the first nine characters of the first direct child whose text starts with
            // "Step", e.g. "Step 2 of"; null if there is none.
            foreach (Control c in get<ScreenLearn>(w, "screenLearn").Controls)
                if (c.Text.StartsWith("Step")) return c.Text.Substring(0, 9);
            return null;
        }

        static ChannelWizard open(SmcChannel channel, SmcChannelSettings settings)
        {
            // The input and mixing modes are fixed here for every wizard the tests open.
            ChannelWizard w = new ChannelWizard(channel, SmcInputMode.rcPwm, SmcMixingMode.independent, settings);
            w.Show();
            // This first Next leaves the welcome panel, so the wizard comes back on step 1.
            get<Button>(w, "nextButton").PerformClick();
            return w;
        }

        [Fact]
        public void wizardLearnsScalingFromReadings()
        {
            SmcChannelSettings initial = SmcChannelSettings.defaults(SmcChannelType.Rc);
            initial.scalingDegree = 2;
            using (ChannelWizard w = open(SmcChannel.Rc1, initial))
            {
                // The RC readings 4400, 7600 and 6040 are expected to give inputMin 4400 and
                // inputMax 7600. The neutral band is 6040±100 (5940–6140) and the error bounds are
                // 2000 outside the inputs (2400, 9600). Invert is 1 here because the first reading
                // is below the second.
                step(w, "rc1", 4400);
                step(w, "rc1", 7600);
                step(w, "rc1", 6040);
                Assert.True(get<ScreenFinish>(w, "screenFinish").Visible);
                SmcChannelSettings s = w.newChannelSettings;
                Assert.Equal(new int[] { 1, 2, 2400, 4400, 5940, 6140, 7600, 9600 }, new int[] { s.invert ? 1 : 0,
                    s.scalingDegree, s.errorMin, s.inputMin, s.inputNeutralMin, s.inputNeutralMax, s.inputMax, s.errorMax });
            }

            SmcChannelSettings analog = SmcChannelSettings.defaults(SmcChannelType.Analog);
            analog.alternateUse = SmcChannelAlternateUse.KillSwitch;
            using (ChannelWizard w = open(SmcChannel.Analog2, analog))
            {
                // Analog 4080, 20, 4070: the neutral band starts 32 below the centre (4038) and
                // its top is held at inputMax 4080. The error bounds come out as 0 and 4095.
                step(w, "analog2", 4080);
                step(w, "analog2", 20);
                step(w, "analog2", 4070);
                SmcChannelSettings s = w.newChannelSettings;
                Assert.Equal(new int[] { 0, 3, 0, 20, 4038, 4080, 4080, 4095 }, new int[] { s.invert ? 1 : 0,
                    (int)s.alternateUse, s.errorMin, s.inputMin, s.inputNeutralMin, s.inputNeutralMax, s.inputMax, s.errorMax });
            }
        }

        [Fact]
        public void disconnectedReadingIsRefusedAndBackWalksToWelcome()
        {
            using (Dialogs d = new Dialogs())
            using (ChannelWizard w = open(SmcChannel.Rc2, SmcChannelSettings.defaults(SmcChannelType.Rc)))
            {
                step(w, "rc2", 8000);
                // 65535 must be refused: one box naming "RC 2" appears, the wizard stays on step
                // 2, and Next is enabled again.
                step(w, "rc2", 65535);
                Assert.True(Dialogs.waitFor(() => d.texts.Count == 1));
                Assert.Contains("RC 2", d.texts[0]);
                Assert.Equal("Step 2 of", instruction(w));
                Assert.True(get<Button>(w, "nextButton").Enabled);

                Button back = get<Button>(w, "backButton");
                back.PerformClick();
                Assert.Equal("Step 1 of", instruction(w));
                // Back from step 1 returns to the welcome panel, where the Back button is hidden.
                back.PerformClick();
                Assert.True(get<Panel>(w, "panel1").Visible);
                Assert.False(back.Visible);
            }
        }

        [Fact]
        public void learnThenFinishWithApplyWritesScalingToDevice()
        {
            using (Dialogs d = new Dialogs())
            using (MainWindow window = new MainWindow())
            {
                window.Show();
                ComboBox list = get<ComboBox>(window, "deviceList");
                Assert.True(Dialogs.waitFor(() => list.Items.Count == 3));
                // Item 0 is the "Not connected" entry, so device indexes are offset by one.
                list.SelectedIndex = 1 + Smc.getConnectedDevices().FindIndex(i => i.serialNumber == serial);
                get<TabControl>(window, "tabControl").SelectedTab = get<TabPage>(window, "inputTab");

                // Stage counts Next clicks. Stage 0 leaves the welcome page, stages 1–3 set these
                // readings before sampling, and stage 4 ticks Apply on the finish screen.
                int[] readings = { 7800, 4200, 6000 };
                int stage = 0;
                DateTime end = DateTime.Now.AddSeconds(20);
                Timer timer = new Timer { Interval = 50 };
                timer.Tick += delegate
                {
                    ChannelWizard w = get<ChannelWizard>(window, "channelWizardForm");
                    if (w == null || !w.Visible) return;
                    // Guard: after 20 seconds the wizard is closed so the test cannot hang.
                    if (DateTime.Now > end) w.Close();
                    Button next = get<Button>(w, "nextButton");
                    // Ticks while sampling is running do nothing.
                    if (!next.Enabled) return;
                    if (stage >= 1 && stage <= 3) setReading("rc1", readings[stage - 1]);
                    if (stage == 4) get<CheckBox>(get<ScreenFinish>(w, "screenFinish"), "applyCheckBox").Checked = true;
                    next.PerformClick();
                    stage++;
                };
                timer.Start();
                // The timer drives the wizard while this click is in progress. Stage 5 afterwards
                // means all five Nexts happened.
                get<Button>(get<ChannelSettingsControl>(window, "rc1Settings"), "learnButton").PerformClick();
                timer.Dispose();

                Assert.Equal(5, stage);
                SmcChannelSettings s = smc.getSmcSettings().rc1;
                // 7800, 4200, 6000 give a non-inverted channel: inputs 4200–7800, neutral
                // 5900–6100, error bounds 2200 and 9800.
                Assert.Equal(new int[] { 0, 2200, 4200, 5900, 6100, 7800, 9800 }, new int[] { s.invert ? 1 : 0,
                    s.errorMin, s.inputMin, s.inputNeutralMin, s.inputNeutralMax, s.inputMax, s.errorMax });
                window.Close();
                // Pumps messages for 300 ms so the closing window's queued work runs before
                // disposal.
                Dialogs.waitFor(() => false, 300);
            }
        }
    }
}
