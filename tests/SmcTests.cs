/*
 * Runs tests of the Smc class and its settings, status and channel helpers against whatever
 * controller Smc.getConnectedDevices lists first after StandInBus.powerUp. Readings for that
 * controller can be replaced mid-test through a temporary file named by the SMC_STANDIN_FILE
 * environment variable. Settings are compared by their text as written by SettingsFile.save, so
 * two settings count as equal when every saved line matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Pololu.SimpleMotorController;
using Pololu.UsbWrapper;
using Xunit;

namespace Tests
{
    public class SmcTests : IDisposable
    {
        /// <summary>
        /// Opened in the constructor and disposed in Dispose, so each test gets a fresh connection.
        /// </summary>
        readonly Smc smc;

        public SmcTests()
        {
            StandInBus.powerUp();
            // Clears any readings file left by an earlier test, since readings() sets this
            // variable for the whole process.
            Environment.SetEnvironmentVariable("SMC_STANDIN_FILE", null);
            smc = new Smc(Smc.getConnectedDevices()[0]);
        }

        public void Dispose()
        {
            smc.Dispose();
            // Clearing it again keeps a test's readings from reaching the next test.
            Environment.SetEnvironmentVariable("SMC_STANDIN_FILE", null);
        }

        /// <summary>Sets the stand-in's readings for the first controller.</summary>
        internal static void readings(string lines)
        {
            string path = Path.GetTempFileName();
            // Each "@" in the lines becomes this serial number, which the bootloader entry in
            // startBootloaderSwapsTheControllerForItsBootloader also shows.
            File.WriteAllText(path, lines.Replace("@", "33FF-6A06-4D4B-0001"));
            Environment.SetEnvironmentVariable("SMC_STANDIN_FILE", path);
        }

        /// <summary>
        /// Renders settings as settings-file text so tests can compare them with one string
        /// equality.
        /// </summary>
        string text(SmcSettings settings)
        {
            using (StreamWriter w = new StreamWriter(new MemoryStream()))
            {
                SettingsFile.save(settings, w, smc);
                // Flushing before rewinding makes the buffered text reach the MemoryStream;
                // without it ReadToEnd could return less.
                w.Flush();
                w.BaseStream.Position = 0;
                return new StreamReader(w.BaseStream).ReadToEnd();
            }
        }

        /// <summary>
        /// Builds settings that differ from the 0xA1 defaults in several groups (baud, CRC, limits,
        /// analog channel), so a lost field shows up as a text difference.
        /// </summary>
        static SmcSettings changed()
        {
            SmcSettings s = new SmcSettings(0xA1);
            s.useFixedBaudRate = true;
            s.fixedBaudRateBps = 115200;
            s.vinMultiplierOffset = -30;
            s.crcMode = SmcCrcMode.receiveAndSend;
            s.reverseLimits.maxAcceleration = 77;
            s.analog2.alternateUse = SmcChannelAlternateUse.LimitReverse;
            s.analog2.inputNeutralMax = 2100;
            return s;
        }

        [Fact]
        public void settingsWrittenReadBackEqual()
        {
            SmcSettings s = changed();
            smc.setSmcSettings(s);
            Assert.Equal(text(s), text(smc.getSmcSettings()));
            // Confirms changed() really differs from the defaults, so the round-trip check above
            // is not passing on default values.
            Assert.NotEqual(text(new SmcSettings(0xA1)), text(s));
        }

        [Fact]
        public void speedStopAndResume()
        {
            smc.setSpeed(1200);
            SmcVariables v = smc.getSmcVariables();
            // The first speed command after power-up is refused as a safe-start violation: the
            // speed stays 0 and the brake amount reads 32.
            Assert.Equal(SmcError.safeStartViolation, v.errorStatus);
            Assert.Equal(SmcError.safeStartViolation, v.errorOccurred);
            Assert.Equal(0, v.speed);
            Assert.Equal(32, v.brakeAmount);

            smc.resume();
            smc.setSpeed(1200);
            v = smc.getSmcVariables();
            Assert.Equal(SmcError.none, v.errorStatus);
            Assert.Equal(SmcError.none, v.errorOccurred);
            Assert.Equal(1200, v.speed);

            // stop() brings back the same block, so -500 is ignored until another resume().
            smc.stop();
            Assert.Equal(0, smc.getSmcVariables().speed);
            smc.setSpeed(-500);
            Assert.Equal(0, smc.getSmcVariables().speed);
            smc.resume();
            smc.setSpeed(-500);
            Assert.Equal(-500, smc.getSmcVariables().speed);
        }

        [Fact]
        public void firmwareVersion()
        {
            // "1.04" is what the device reports before any readings file is set; after readings()
            // the major number and the string both follow the new "2.07".
            Assert.Equal("1.04", smc.getFirmwareVersionString());
            readings("@ firmware 2.07\n");
            Assert.Equal(2, smc.getFirmwareVersionMajor());
            Assert.Equal("2.07", smc.getFirmwareVersionString());
        }

        [Fact]
        public void startBootloaderSwapsTheControllerForItsBootloader()
        {
            smc.startBootloader();
            List<DeviceListItem> controllers = Smc.getConnectedDevices();
            List<DeviceListItem> bootloaders = Smc.getConnectedBootloaders();
            // Only the controller ending 0001 leaves the device list and reappears as a
            // bootloader; the 24V one ending 0002 stays listed.
            Assert.Equal(new[] { "Simple Motor Controller 24V #33FF-6A06-4D4B-0002" }, controllers.ConvertAll(d => d.text));
            Assert.Equal(new[] { "Simple Motor Controller 18V Bootloader #33FF-6A06-4D4B-0001" }, bootloaders.ConvertAll(d => d.text));
            // The old connection no longer reaches a controller, so reading variables fails with
            // an IOException.
            Assert.ThrowsAny<IOException>(() => smc.getSmcVariables());
        }

        [Fact]
        public void settingsFileSavedAndLoadedEqualsTheSettings()
        {
            SmcSettings s = changed();
            List<string> warnings = new List<string>();
            // Save then load must produce the same text with no warnings.
            SmcSettings loaded = SettingsFile.load(new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text(s)))), warnings, 0xA1);
            Assert.Empty(warnings);
            Assert.Equal(text(s), text(loaded));
        }

        static SmcSettings load(string file, List<string> warnings)
        {
            return SettingsFile.load(new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(file))), warnings, 0xA2);
        }

        [Fact]
        public void badSettingsFileValuesWarnAndKeepTheDefaults()
        {
            List<string> warnings = new List<string>();
            SmcSettings s = load("# Simple Motor Controller settings file\nserialDeviceNumber 300\ninputMode sideways\n" +
                "forwardLimits.maxSpeed 1000\nrc1.speed 5\ncommandTimeout 25\n", warnings);
            Assert.Equal(new[] {
                "Line 2: \"300\" is not a valid value for serialDeviceNumber, so the default was kept.",
                "Line 3: \"sideways\" is not a valid value for inputMode, so the default was kept.",
                "Line 5: the unknown setting \"rc1.speed\" was ignored." }, warnings);
            Assert.Equal(13, s.serialDeviceNumber);
            Assert.Equal(SmcInputMode.serial, s.inputMode);
            Assert.Equal(1000, s.forwardLimits.maxSpeed);
            Assert.Equal(25, s.commandTimeout);
            // This 0xA2 default is unchanged by the file.
            Assert.Equal(40000, s.highVinShutoffMv);

            // A file without the header line, or a setting with no value, throws instead of
            // warning.
            Assert.ThrowsAny<Exception>(() => load("neverSuspend True\n", warnings));
            Assert.ThrowsAny<Exception>(() => load("# Simple Motor Controller settings file\nneverSuspend\n", warnings));
        }

        [Fact]
        public void fixSettingsMendsEachRuleWithOneWarning()
        {
            List<string> warnings = new List<string>();
            // Default settings pass every rule with no warning.
            Smc.fixSettings(new SmcSettings(0xA2), warnings, 0xA2);
            Assert.Empty(warnings);

            SmcSettings s = new SmcSettings(0xA2);
            s.forwardLimits.maxSpeed = 4000;
            s.reverseLimits.startingSpeed = 3201;
            s.reverseLimits.maxAcceleration = 5000;
            s.forwardLimits.maxDeceleration = 3300;
            s.speedUpdatePeriod = 0;
            s.serialDeviceNumber = 200;
            s.speedZeroBrakeAmount = 40;
            s.overTempMin = 900;
            s.minPulsePeriod = 200;
            s.highVinShutoffMv = 45000;
            s.lowVinStartupMv = 5000;
            s.rc2.inputNeutralMin = 7000;
            s.analog1.scalingDegree = 3;
            // Thirteen fields are set out of range, one per rule, and the check uses id 0xA1, so
            // 45000 mV is cut to 30000, below the 40000 that 0xA2 defaults hold.
            Smc.fixSettings(s, warnings, 0xA1);

            Assert.Equal(13, warnings.Count);
            // Each speed, acceleration and deceleration limit is capped at 3200.
            Assert.Equal(new ushort[] { 3200, 3200, 3200, 3200 }, new[] { s.forwardLimits.maxSpeed, s.reverseLimits.startingSpeed,
                s.reverseLimits.maxAcceleration, s.forwardLimits.maxDeceleration });
            Assert.Equal(new int[] { 1, 127, 32, 800, 100, 30000, 5500 }, new int[] { s.speedUpdatePeriod, s.serialDeviceNumber,
                s.speedZeroBrakeAmount, s.overTempMin, s.minPulsePeriod, s.highVinShutoffMv, s.lowVinStartupMv });
            // Out-of-order RC 2 scaling is reset as a group to its defaults, giving 5900 here.
            Assert.Equal(5900, s.rc2.inputNeutralMin);
            Assert.Equal(0, s.analog1.scalingDegree);
            Assert.Contains("The RC 2 scaling values were out of order, so they have been reset to their defaults.", warnings);
        }

        [Fact]
        public void channelUseFollowsTheInputAndMixingModes()
        {
            // In RC mode with independent mixing RC 1 sets the speed and RC 2 takes its alternate
            // use; in serial mode Analog1 also takes its alternate use.
            Assert.Equal(SmcChannelUse.Speed1, SmcChannelUtil.use(SmcChannel.Rc1, SmcInputMode.rcPwm, SmcMixingMode.independent, SmcChannelAlternateUse.KillSwitch));
            Assert.Equal(SmcChannelUse.KillSwitch, SmcChannelUtil.use(SmcChannel.Rc2, SmcInputMode.rcPwm, SmcMixingMode.independent, SmcChannelAlternateUse.KillSwitch));
            Assert.Equal(SmcChannelUse.Speed2, SmcChannelUtil.use(SmcChannel.Analog2, SmcInputMode.analog, SmcMixingMode.mixedRightStick, SmcChannelAlternateUse.LimitForward));
            Assert.Equal(SmcChannelUse.LimitSwitchReverse, SmcChannelUtil.use(SmcChannel.Analog1, SmcInputMode.serial, SmcMixingMode.mixedLeftStick, SmcChannelAlternateUse.LimitReverse));
            // In analog input mode RC 1 has no part in speed.
            Assert.False(SmcChannelUtil.controlsMotorSpeed(SmcChannel.Rc1, SmcInputMode.analog, SmcMixingMode.independent));
        }

        [Fact]
        public void statusValuesAreShownInTheirUnits()
        {
            // Expected mappings: a baud register of 7500 is 9600 bps, and -1600 is half of full
            // reverse, so full scale is 3200.
            Assert.Equal(9600u, Smc.convertBaudRegisterToBps(7500));
            Assert.Equal("-50.00%", Smc.speedToPercentString(-1600));
            Assert.Equal("No limit", Smc.accelDecelToString(0));
            Assert.Equal("N/A", Smc.rcPeriodToString(0));
            // The RC period value is in tenths of a millisecond: 200 reads as 20.0 ms, and 0 means
            // no period, shown as "N/A".
            Assert.Equal("20.0 ms", Smc.rcPeriodToString(200));
            // A raw RC value of 6000 is shown as 1500.00 µs, a quarter of the raw number.
            Assert.Equal("1500.00 \u00b5s", SmcChannelUtil.rawValueToStandardUnitsString(SmcChannel.Rc2, 6000));
        }
    }
}
