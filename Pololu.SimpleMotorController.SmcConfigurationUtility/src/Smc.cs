/*
 * The USB protocol between Smc and the controller (vendor control requests; all multi-byte
 * values little-endian).
 *
 *   request  type  data                    meaning
 *   0x81     IN    settings (125 bytes)    get settings
 *   0x82     OUT   settings (125 bytes)    set settings
 *   0x83     IN    variables (69 bytes)    get variables; clears the occurred-error registers
 *   0x84     IN    2 bytes: major, minor   get firmware version
 *   0x90     OUT   wValue = speed (short)  set target speed, -3200 to 3200
 *   0x91     OUT   -                       stop motor: target 0, held until resume
 *   0x92     OUT   -                       resume: releases the hold of stop and of safe start
 *   0xFF     OUT   -                       start bootloader (the device re-enumerates)
 *
 * Settings (u8 unless noted; enums as their values; b = bool as 0 or 1):
 *    0 neverSuspend b        1 uartResponseDelay b   2 useFixedBaudRate b   3 disableSafeStart b
 *    4 fixedBaudRateBps u32  8 speedUpdatePeriod u16 10 commandTimeout u16  12 serialDeviceNumber
 *   13 crcMode              14 overTempMin u16      16 overTempMax u16     18 inputMode
 *   19 pwmMode              20 pwmPeriodFactor      21 mixingMode          22 motorInvert b
 *   23 consecGoodPulses     24 minPulsePeriod u16   26 maxPulsePeriod u16  28 rcTimeout u16
 *   30 ignorePotDisconnect b 31 tempLimitGradual b  32 speedZeroBrakeAmount 33 ignoreErrLineHigh b
 *   34 vinMultiplierOffset s16  36 lowVinShutoffTimeout u16  38 lowVinShutoffMv u16
 *   40 lowVinStartupMv u16  42 highVinShutoffMv u16  44 serialMode
 *   45 forward limits, 55 reverse limits: maxSpeed, startingSpeed, maxAcceleration,
 *      maxDeceleration, brakeDuration (u16 each)
 *   65 rc1, 80 rc2, 95 analog1, 110 analog2: alternateUse, invert b, scalingDegree, then u16
 *      errorMin, inputMin, inputNeutralMin, inputNeutralMax, inputMax, errorMax
 *
 * Variables:
 *    0 errorStatus u16   2 errorOccurred u16   4 serialErrorOccurred u16   6 limitStatus u16
 *    8 rc1, 14 rc2, 20 analog1, 26 analog2: unlimitedRawValue u16, rawValue u16, scaledValue s16
 *   32 targetSpeed s16  34 speed s16  36 brakeAmount u8  37 vinMv u16  39 temperature u16
 *   41 rcPeriod u16  43 baudRateRegister u16 (72 MHz / baud rate; 0 = none)  45 timeMs u32
 *   49 forward limits, 59 reverse limits (as in the settings)
 */
using System;
using System.Collections.Generic;
using System.IO;
using Pololu.UsbWrapper;
using Pololu.UsbBootloader;

namespace Pololu.SimpleMotorController
{
    /// <summary>
    /// Talks to one controller over USB with the vendor requests in the table above. Blocks are
    /// read through readBlock, settings and variables are packed field by field in table order, and
    /// other requests are single commands. The static members work without an open device: listing
    /// controllers and bootloaders, model lookups by product id, value formatting, and fixSettings.
    /// </summary>
    public class Smc : UsbDevice
    {
        /// <summary>
        /// Interface GUID given to UsbDevice.getDeviceList to find attached controllers.
        /// </summary>
        public static Guid deviceInterfaceGuid = new Guid("5b6f0f3a-6c1e-4d55-8a0e-2f8d1c3b7e41");

        /// <summary>The controller models, with their bootloaders at the same index.</summary>
        static readonly ushort[] productIds = { 0x00A1, 0x00A2 };
        /// <summary>
        /// Parallel to productIds: entry i is the bootloader of model i. getConnectedBootloaders
        /// uses this to name a bootloader after its model.
        /// </summary>
        static readonly ushort[] bootloaderProductIds = { 0x00A9, 0x00AA };
        static readonly string[] modelNames = { "Simple Motor Controller 18V", "Simple Motor Controller 24V" };
        /// <summary>
        /// Indexed like productIds, in millivolts: 30000 is 30 V for the first model and 40000 is
        /// 40 V for the second.
        /// </summary>
        static readonly ushort[] modelMaxVinMv = { 30000, 40000 };

        /// <summary>
        /// These must equal the byte counts in the tables. The last settings block, analog2, starts
        /// at 110 and takes 15 bytes, giving 125. The reverse limits in the variables start at 59
        /// and take 10 bytes, giving 69.
        /// </summary>
        const int settingsLength = 125;
        const int variablesLength = 69;

        /// <summary>
        /// Taken from the list item the device was opened from. It selects the model defaults in
        /// SmcSettings and the VIN limit in maxVinMv.
        /// </summary>
        public readonly ushort productId;

        public Smc(DeviceListItem deviceListItem)
            : base(deviceListItem)
        {
            productId = deviceListItem.productId;
        }

        public static List<DeviceListItem> getConnectedDevices()
        {
            List<DeviceListItem> list = UsbDevice.getDeviceList(deviceInterfaceGuid);
            // Each item's display text becomes the model name, " #" and the serial number.
            foreach (DeviceListItem item in list)
                item.text = modelName(item.productId) + " #" + item.serialNumber;
            return list;
        }

        /// <summary>
        /// Has the shape of FirmwareUpgradeForm.DeviceEnumerator.
        /// </summary>
        public static List<DeviceListItem> getConnectedBootloaders()
        {
            List<DeviceListItem> list = Bootloader.getConnectedDevices(bootloaderProductIds);
            foreach (DeviceListItem item in list)
                item.text = modelName(productIds[Array.IndexOf(bootloaderProductIds, item.productId)]) +
                    " Bootloader #" + item.serialNumber;
            return list;
        }

        static string modelName(ushort productId)
        {
            int i = Array.IndexOf(productIds, productId);
            // An unknown product id gets a generic name instead of failing.
            return i < 0 ? "Simple Motor Controller" : modelNames[i];
        }

        /// <summary>
        /// The highest VIN shutoff voltage the model allows, in mV; also its default.
        /// </summary>
        public static ushort maxVinMv(ushort productId)
        {
            int i = Array.IndexOf(productIds, productId);
            // An unknown product id falls back to the first model's 30000 mV.
            return modelMaxVinMv[i < 0 ? 0 : i];
        }

        byte[] readBlock(byte request, int length)
        {
            byte[] data = new byte[length];
            // 0xC0 is the standard USB request type for a vendor read from the device, and 0x40 in
            // the other calls is its host-to-device form. wValue and wIndex are 0 for every read.
            uint transferred = controlTransfer(0xC0, request, 0, 0, data);
            // Any count other than the full length is rejected, so the parsers never work on a
            // partial block.
            if (transferred != length)
                throw new Exception("Expected " + length + " bytes from the device, but got " + transferred + ".");
            return data;
        }

        public byte getFirmwareVersionMajor()
        {
            return readBlock(0x84, 2)[0];
        }

        public string getFirmwareVersionString()
        {
            byte[] version = readBlock(0x84, 2);
            // The minor number is padded to two digits: major 1 and minor 4 give "1.04".
            return version[0] + "." + version[1].ToString("D2");
        }

        public SmcSettings getSmcSettings()
        {
            // BinaryReader reads little-endian, matching the protocol, and ReadBoolean takes any
            // nonzero byte as true. The reads must follow the settings table byte for byte, since
            // one skipped or extra read shifts every later field.
            BinaryReader r = new BinaryReader(new MemoryStream(readBlock(0x81, settingsLength)));
            SmcSettings s = new SmcSettings(productId);
            s.neverSuspend = r.ReadBoolean();
            s.uartResponseDelay = r.ReadBoolean();
            s.useFixedBaudRate = r.ReadBoolean();
            s.disableSafeStart = r.ReadBoolean();
            // Offset 4 holds the only 32-bit setting, after the four single-byte flags.
            s.fixedBaudRateBps = r.ReadUInt32();
            s.speedUpdatePeriod = r.ReadUInt16();
            s.commandTimeout = r.ReadUInt16();
            s.serialDeviceNumber = r.ReadByte();
            s.crcMode = (SmcCrcMode)r.ReadByte();
            s.overTempMin = r.ReadUInt16();
            s.overTempMax = r.ReadUInt16();
            s.inputMode = (SmcInputMode)r.ReadByte();
            s.pwmMode = (SmcPwmMode)r.ReadByte();
            s.pwmPeriodFactor = r.ReadByte();
            s.mixingMode = (SmcMixingMode)r.ReadByte();
            s.motorInvert = r.ReadBoolean();
            s.consecGoodPulses = r.ReadByte();
            s.minPulsePeriod = r.ReadUInt16();
            s.maxPulsePeriod = r.ReadUInt16();
            s.rcTimeout = r.ReadUInt16();
            s.ignorePotDisconnect = r.ReadBoolean();
            s.tempLimitGradual = r.ReadBoolean();
            s.speedZeroBrakeAmount = r.ReadByte();
            s.ignoreErrLineHigh = r.ReadBoolean();
            // The only signed setting, read as a two's-complement 16-bit value.
            s.vinMultiplierOffset = r.ReadInt16();
            s.lowVinShutoffTimeout = r.ReadUInt16();
            s.lowVinShutoffMv = r.ReadUInt16();
            s.lowVinStartupMv = r.ReadUInt16();
            s.highVinShutoffMv = r.ReadUInt16();
            s.serialMode = (SmcSerialMode)r.ReadByte();
            // The limits and channels use shared helpers. setSmcSettings mirrors them with
            // writeLimits and its channel loop.
            s.forwardLimits = readLimits(r);
            s.reverseLimits = readLimits(r);
            s.rc1 = readChannel(r);
            s.rc2 = readChannel(r);
            s.analog1 = readChannel(r);
            s.analog2 = readChannel(r);
            return s;
        }

        public void setSmcSettings(SmcSettings s)
        {
            MemoryStream stream = new MemoryStream();
            // BinaryWriter writes little-endian and one byte, 0 or 1, per bool, so each Write
            // matches one table field. The order must stay in step with getSmcSettings.
            BinaryWriter w = new BinaryWriter(stream);
            w.Write(s.neverSuspend);
            w.Write(s.uartResponseDelay);
            w.Write(s.useFixedBaudRate);
            w.Write(s.disableSafeStart);
            w.Write(s.fixedBaudRateBps);
            w.Write(s.speedUpdatePeriod);
            w.Write(s.commandTimeout);
            w.Write(s.serialDeviceNumber);
            // Enums are cast to byte so each takes the single byte the table gives it.
            w.Write((byte)s.crcMode);
            w.Write(s.overTempMin);
            w.Write(s.overTempMax);
            w.Write((byte)s.inputMode);
            w.Write((byte)s.pwmMode);
            w.Write(s.pwmPeriodFactor);
            w.Write((byte)s.mixingMode);
            w.Write(s.motorInvert);
            w.Write(s.consecGoodPulses);
            w.Write(s.minPulsePeriod);
            w.Write(s.maxPulsePeriod);
            w.Write(s.rcTimeout);
            w.Write(s.ignorePotDisconnect);
            w.Write(s.tempLimitGradual);
            w.Write(s.speedZeroBrakeAmount);
            w.Write(s.ignoreErrLineHigh);
            w.Write(s.vinMultiplierOffset);
            w.Write(s.lowVinShutoffTimeout);
            w.Write(s.lowVinShutoffMv);
            w.Write(s.lowVinStartupMv);
            w.Write(s.highVinShutoffMv);
            w.Write((byte)s.serialMode);
            writeLimits(w, s.forwardLimits);
            writeLimits(w, s.reverseLimits);
            // Channels go in rc1, rc2, analog1, analog2 order, 15 bytes each: three single bytes,
            // then six u16 values in table order.
            foreach (SmcChannelSettings c in new SmcChannelSettings[] { s.rc1, s.rc2, s.analog1, s.analog2 })
            {
                w.Write((byte)c.alternateUse);
                w.Write(c.invert);
                w.Write(c.scalingDegree);
                foreach (ushort v in new ushort[] { c.errorMin, c.inputMin, c.inputNeutralMin, c.inputNeutralMax, c.inputMax, c.errorMax })
                    w.Write(v);
            }
            // The packed buffer is sent as the data stage of request 0x82.
            controlTransfer(0x40, 0x82, 0, 0, stream.ToArray());
        }

        public SmcVariables getSmcVariables()
        {
            // Each call clears the device's occurred-error registers, so errorOccurred only holds
            // errors since the previous read.
            BinaryReader r = new BinaryReader(new MemoryStream(readBlock(0x83, variablesLength)));
            SmcVariables v = new SmcVariables();
            v.errorStatus = (SmcError)r.ReadUInt16();
            v.errorOccurred = (SmcError)r.ReadUInt16();
            v.serialErrorOccurred = (SmcSerialError)r.ReadUInt16();
            v.limitStatus = (SmcLimitStatus)r.ReadUInt16();
            // Assigning fields through the loop variable updates v.rc1 through v.analog2. This
            // compiles only because SmcChannelVariables is a class, since C# rejects field
            // assignment on a struct loop variable.
            foreach (SmcChannelVariables c in new SmcChannelVariables[] { v.rc1, v.rc2, v.analog1, v.analog2 })
            {
                c.unlimitedRawValue = r.ReadUInt16();
                c.rawValue = r.ReadUInt16();
                c.scaledValue = r.ReadInt16();
            }
            v.targetSpeed = r.ReadInt16();
            v.speed = r.ReadInt16();
            // brakeAmount is the only single-byte variable, so vinMv starts at the odd offset 37.
            v.brakeAmount = r.ReadByte();
            v.vinMv = r.ReadUInt16();
            v.temperature = r.ReadUInt16();
            v.rcPeriod = r.ReadUInt16();
            // The raw register is kept, and convertBaudRegisterToBps turns a nonzero value into
            // bits per second.
            v.baudRateRegister = r.ReadUInt16();
            v.timeMs = r.ReadUInt32();
            v.forwardLimits = readLimits(r);
            v.reverseLimits = readLimits(r);
            return v;
        }

        /// <summary>
        /// Reads the five u16 limits, 10 bytes, in the order both tables give.
        /// </summary>
        static SmcMotorLimits readLimits(BinaryReader r)
        {
            SmcMotorLimits l = new SmcMotorLimits();
            l.maxSpeed = r.ReadUInt16();
            l.startingSpeed = r.ReadUInt16();
            l.maxAcceleration = r.ReadUInt16();
            l.maxDeceleration = r.ReadUInt16();
            l.brakeDuration = r.ReadUInt16();
            return l;
        }

        static void writeLimits(BinaryWriter w, SmcMotorLimits l)
        {
            w.Write(l.maxSpeed);
            w.Write(l.startingSpeed);
            w.Write(l.maxAcceleration);
            w.Write(l.maxDeceleration);
            w.Write(l.brakeDuration);
        }

        static SmcChannelSettings readChannel(BinaryReader r)
        {
            SmcChannelSettings c = new SmcChannelSettings();
            c.alternateUse = (SmcChannelAlternateUse)r.ReadByte();
            c.invert = r.ReadBoolean();
            c.scalingDegree = r.ReadByte();
            c.errorMin = r.ReadUInt16();
            c.inputMin = r.ReadUInt16();
            c.inputNeutralMin = r.ReadUInt16();
            c.inputNeutralMax = r.ReadUInt16();
            c.inputMax = r.ReadUInt16();
            c.errorMax = r.ReadUInt16();
            return c;
        }

        public void setSpeed(short speed)
        {
            // The signed speed travels in wValue as its 16-bit pattern: -3200 becomes 62336
            // (0xF380), which the device reads back as -3200.
            controlTransfer(0x40, 0x90, (ushort)speed, 0);
        }

        public void stop()
        {
            controlTransfer(0x40, 0x91, 0, 0);
        }

        public void resume()
        {
            controlTransfer(0x40, 0x92, 0, 0);
        }

        /// <summary>
        /// Afterwards the controller re-enumerates with a bootloader product id, and
        /// getConnectedBootloaders lists it under that id.
        /// </summary>
        public void startBootloader()
        {
            controlTransfer(0x40, 0xFF, 0, 0);
        }

        public static uint convertBaudRegisterToBps(ushort baudRegister)
        {
            // Divides 72 MHz by the register, adding half the register first to round to nearest.
            // Register 625 gives (72000000 + 312) / 625 = 115200.
            return (uint)((72000000 + baudRegister / 2) / baudRegister);
        }

        /// <summary>
        /// A speed out of 3200 as a percentage, e.g. 1600 gives "50.00%".
        /// </summary>
        public static string speedToPercentString(int speed)
        {
            // Dividing by 32 maps 3200 to 100. Negative speeds give negative percentages, so -800
            // gives "-25.00%".
            return (speed / 32m).ToString("F2") + "%";
        }

        /// <summary>
        /// An acceleration or deceleration limit; 0 means no limit.
        /// </summary>
        public static string accelDecelToString(ushort accelDecel)
        {
            return accelDecel == 0 ? "No limit" : accelDecel.ToString();
        }

        /// <summary>
        /// A temperature in tenths of a degree, e.g. 253 gives "25.3 °C".
        /// </summary>
        public static string temperatureToString(ushort temperature)
        {
            return (temperature / 10m).ToString("F1") + " \u00b0C";
        }

        /// <summary>
        /// An RC period in tenths of a millisecond; 0 means no RC signal.
        /// </summary>
        public static string rcPeriodToString(ushort rcPeriod)
        {
            return rcPeriod == 0 ? "N/A" : (rcPeriod / 10m).ToString("F1") + " ms";
        }

        /// <summary>
        /// Changes the settings the device must not get, adding one warning for each change.
        /// </summary>
        public static void fixSettings(SmcSettings s, List<string> warnings, ushort productId)
        {
            // The limits are passed by ref because SmcMotorLimits is a struct. Without ref the
            // changes would land on a copy and be lost.
            fixLimits(ref s.forwardLimits, "forward", warnings);
            fixLimits(ref s.reverseLimits, "reverse", warnings);

            // Each check fixes one value and adds its own warning, so one call can produce several
            // warnings.
            if (s.speedUpdatePeriod == 0)
            {
                s.speedUpdatePeriod = 1;
                warnings.Add("The speed update period was 0 ms, so it has been changed to 1 ms.");
            }

            // Serial device numbers run 0 to 127 and the speed-zero brake amount runs 0 to 32.
            // Larger values are cut to the top of the range.
            if (s.serialDeviceNumber > 127)
            {
                s.serialDeviceNumber = 127;
                warnings.Add("The serial device number was above 127, so it has been changed to 127.");
            }

            if (s.speedZeroBrakeAmount > 32)
            {
                s.speedZeroBrakeAmount = 32;
                warnings.Add("The speed zero brake amount was above 32, so it has been changed to 32.");
            }

            // The minimum is lowered, never the maximum raised: a minimum of 800 with a maximum of
            // 700 becomes 700, shown as "70.0 °C".
            if (s.overTempMin > s.overTempMax)
            {
                s.overTempMin = s.overTempMax;
                warnings.Add("The over-temperature minimum was above the maximum, so it has been changed to " + temperatureToString(s.overTempMax) + ".");
            }

            if (s.minPulsePeriod > s.maxPulsePeriod)
            {
                s.minPulsePeriod = s.maxPulsePeriod;
                warnings.Add("The minimum pulse period was above the maximum, so it has been changed to " + s.maxPulsePeriod + " ms.");
            }

            ushort maxVin = maxVinMv(productId);
            if (s.highVinShutoffMv > maxVin)
            {
                s.highVinShutoffMv = maxVin;
                // Millivolts are shown as volts, so 30000 prints as 30.
                warnings.Add("The high VIN shutoff was above the maximum for this device, so it has been changed to " + maxVin / 1000m + " V.");
            }

            // The startup voltage is raised to the shutoff voltage rather than the shutoff
            // lowered. Startup 5500 with shutoff 6000 becomes 6000 and prints as 6 V.
            if (s.lowVinStartupMv < s.lowVinShutoffMv)
            {
                s.lowVinStartupMv = s.lowVinShutoffMv;
                warnings.Add("The low VIN startup voltage was below the low VIN shutoff voltage, so it has been changed to " + s.lowVinShutoffMv / 1000m + " V.");
            }

            // Each channel is checked on its own, and each bad one is reset and warned about
            // separately.
            fixChannel(s.rc1, SmcChannel.Rc1, warnings);
            fixChannel(s.rc2, SmcChannel.Rc2, warnings);
            fixChannel(s.analog1, SmcChannel.Analog1, warnings);
            fixChannel(s.analog2, SmcChannel.Analog2, warnings);
        }

        static void fixLimits(ref SmcMotorLimits l, string direction, List<string> warnings)
        {
            // Order matters: maxSpeed is capped before startingSpeed is compared with it. Example:
            // maxSpeed 4000 and startingSpeed 3500 become 3200 and 3200, with two warnings.
            if (l.maxSpeed > 3200)
            {
                l.maxSpeed = 3200;
                warnings.Add("The " + direction + " max speed was above 3200, so it has been changed to 3200.");
            }
            if (l.startingSpeed > l.maxSpeed)
            {
                l.startingSpeed = l.maxSpeed;
                warnings.Add("The " + direction + " starting speed was above the max speed, so it has been changed to " + l.maxSpeed + ".");
            }
            if (l.maxAcceleration > 3200)
            {
                l.maxAcceleration = 3200;
                warnings.Add("The " + direction + " max acceleration was above 3200, so it has been changed to 3200.");
            }
            if (l.maxDeceleration > 3200)
            {
                l.maxDeceleration = 3200;
                warnings.Add("The " + direction + " max deceleration was above 3200, so it has been changed to 3200.");
            }
        }

        static void fixChannel(SmcChannelSettings c, SmcChannel channel, List<string> warnings)
        {
            // Accepts the channel only if errorMin <= inputMin <= inputNeutralMin <=
            // inputNeutralMax <= inputMax <= errorMax and the degree is at most 2. Equal
            // neighbours pass.
            if (c.errorMin <= c.inputMin && c.inputMin <= c.inputNeutralMin && c.inputNeutralMin <= c.inputNeutralMax &&
                c.inputNeutralMax <= c.inputMax && c.inputMax <= c.errorMax && c.scalingDegree <= 2)
                return;

            // Any break resets all six scaling values to the channel type's defaults and the
            // degree to 0. invert and alternateUse are left as they were.
            SmcChannelSettings d = SmcChannelSettings.defaults(SmcChannelUtil.type(channel));
            c.errorMin = d.errorMin; c.inputMin = d.inputMin; c.inputNeutralMin = d.inputNeutralMin;
            c.inputNeutralMax = d.inputNeutralMax; c.inputMax = d.inputMax; c.errorMax = d.errorMax;
            c.scalingDegree = 0;
            warnings.Add("The " + SmcChannelUtil.name(channel) + " scaling values were out of order, so they have been reset to their defaults.");
        }
    }
}
