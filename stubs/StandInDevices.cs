// Stand-in for the hardware: two motor controllers of two models and, after a controller is told
// to start its bootloader, that bootloader.  The USB replacement in UsbWrapper.cs reaches them.
// Controllers follow the protocol written at the top of Smc.cs; bootloaders answer the requests
// that Bootloader.cs sends.  Readings can be changed while the program runs from the text file
// named by the SMC_STANDIN_FILE environment variable, read again on each request; each line is
// "SERIAL KEY VALUE" with the keys firmware (e.g. 1.04), vin (mV), temperature (tenths of a
// degree C), rc1, rc2, analog1 and analog2 (raw readings; 65535 = nothing connected).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Tests")]

namespace Pololu.UsbWrapper
{
    internal abstract class StandInDevice
    {
        public ushort vendorId = 0x1FFB;
        public ushort productId;
        public string serialNumber;
        public Guid interfaceGuid;

        public abstract uint transfer(byte requestType, byte request, ushort value, ushort index, byte[] data);
    }

    /// <summary>
    /// The devices plugged in.
    /// </summary>
    public static class StandInBus
    {
        static readonly List<StandInDevice> devices = new List<StandInDevice>();

        static StandInBus()
        {
            powerUp();
        }

        /// <summary>
        /// Unplugs everything and plugs in the two controllers, freshly powered.
        /// </summary>
        public static void powerUp()
        {
            lock (devices)
            {
                devices.Clear();
                devices.Add(new StandInController(0x00A1, "33FF-6A06-4D4B-0001", 30000));
                devices.Add(new StandInController(0x00A2, "33FF-6A06-4D4B-0002", 40000));
            }
        }

        internal static StandInDevice find(string serialNumber, ushort productId)
        {
            lock (devices)
                return devices.Find(d => d.serialNumber == serialNumber && d.productId == productId);
        }

        internal static List<DeviceListItem> list(Predicate<StandInDevice> match)
        {
            lock (devices)
                return devices.FindAll(match).ConvertAll(d => new DeviceListItem(d.productId, d.serialNumber));
        }

        internal static uint transfer(StandInDevice device, byte requestType, byte request, ushort value, ushort index, byte[] data)
        {
            lock (devices)
            {
                if (!devices.Contains(device))
                    throw new IOException("USB control transfer failed: the device is no longer connected.");
                return device.transfer(requestType, request, value, index, data);
            }
        }

        internal static void replace(StandInDevice oldDevice, StandInDevice newDevice)
        {
            devices[devices.IndexOf(oldDevice)] = newDevice;
        }

        /// <summary>
        /// The readings file's values for the given device, by key.
        /// </summary>
        internal static Dictionary<string, string> readings(string serialNumber)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            string fileName = Environment.GetEnvironmentVariable("SMC_STANDIN_FILE");
            if (String.IsNullOrEmpty(fileName) || !File.Exists(fileName)) return result;
            foreach (string line in File.ReadAllLines(fileName))
            {
                string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 3 && parts[0] == serialNumber)
                    result[parts[1]] = parts[2];
            }
            return result;
        }

        internal static Exception stall()
        {
            return new IOException("USB control transfer failed: the device stalled the request.");
        }
    }

    internal class StandInController : StandInDevice
    {
        readonly byte[] settings = new byte[125];
        readonly ushort maxVinMv;
        Stopwatch upTime;
        bool held;
        short setSpeed;
        ushort errorOccurred;

        public StandInController(ushort productId, string serialNumber, ushort maxVinMv)
        {
            this.productId = productId;
            this.serialNumber = serialNumber;
            this.maxVinMv = maxVinMv;
            interfaceGuid = new Guid("5b6f0f3a-6c1e-4d55-8a0e-2f8d1c3b7e41");
            factoryReset();
            powerUp();
        }

        internal void factoryReset()
        {
            Array.Clear(settings, 0, settings.Length);
            put(4, 4, 9600);
            put(8, 2, 1);
            put(12, 1, 13);
            put(14, 2, 700);
            put(16, 2, 800);
            put(23, 1, 2);
            put(24, 2, 9);
            put(26, 2, 100);
            put(28, 2, 500);
            put(32, 1, 32);
            put(36, 2, 250);
            put(38, 2, 5500);
            put(40, 2, 5800);
            put(42, 2, maxVinMv);
            put(45, 2, 3200);
            put(55, 2, 3200);
            int[] rc = { 2000, 4000, 5900, 6100, 8000, 10000 }, analog = { 0, 40, 2015, 2080, 4055, 4095 };
            for (int channel = 0; channel < 4; channel++)
                for (int i = 0; i < 6; i++)
                    put(68 + 15 * channel + 2 * i, 2, (channel < 2 ? rc : analog)[i]);
        }

        /// <summary>
        /// Safe start holds the motor after power-up in serial mode unless it is disabled.
        /// </summary>
        public StandInController powerUp()
        {
            upTime = Stopwatch.StartNew();
            setSpeed = 0;
            held = get(18, 1) == 0 && get(3, 1) == 0;
            return this;
        }

        void put(int offset, int size, long value)
        {
            for (int i = 0; i < size; i++)
                settings[offset + i] = (byte)(value >> (8 * i));
        }

        int get(int offset, int size)
        {
            int value = 0;
            for (int i = 0; i < size; i++)
                value |= settings[offset + i] << (8 * i);
            return value;
        }

        public override uint transfer(byte requestType, byte request, ushort value, ushort index, byte[] data)
        {
            switch (request)
            {
                case 0x81:
                    Array.Copy(settings, data, settings.Length);
                    return (uint)settings.Length;
                case 0x82:
                    if (data.Length != settings.Length) throw StandInBus.stall();
                    Array.Copy(data, settings, settings.Length);
                    return (uint)data.Length;
                case 0x83:
                    return variables(data);
                case 0x84:
                    string firmware;
                    if (!StandInBus.readings(serialNumber).TryGetValue("firmware", out firmware)) firmware = "1.04";
                    string[] version = firmware.Split('.');
                    data[0] = Byte.Parse(version[0]);
                    data[1] = Byte.Parse(version[1]);
                    return 2;
                case 0x90:
                    setSpeed = (short)value;
                    return 0;
                case 0x91:
                    setSpeed = 0;
                    held = true;
                    return 0;
                case 0x92:
                    held = false;
                    return 0;
                case 0xFF:
                    StandInBus.replace(this, new StandInBootloader((ushort)(productId + 8), this));
                    return 0;
                default:
                    throw StandInBus.stall();
            }
        }

        /// <summary>
        /// The scaled value of a reading: -3200 to 3200 from input min to input max, 0 within
        /// the neutral range, raised to the power of the scaling degree + 1.
        /// </summary>
        short scale(int channel, ushort raw)
        {
            int o = 65 + 15 * channel;
            int inputMin = get(o + 5, 2), neutralMin = get(o + 7, 2), neutralMax = get(o + 9, 2), inputMax = get(o + 11, 2);
            double fraction = 0;
            if (raw < neutralMin)
                fraction = -Math.Min(1, (neutralMin - raw) / (double)Math.Max(1, neutralMin - inputMin));
            else if (raw > neutralMax)
                fraction = Math.Min(1, (raw - neutralMax) / (double)Math.Max(1, inputMax - neutralMax));
            double scaled = Math.Sign(fraction) * Math.Pow(Math.Abs(fraction), get(o + 2, 1) + 1) * 3200;
            return (short)(get(o + 1, 1) != 0 ? -scaled : scaled);
        }

        uint variables(byte[] data)
        {
            BinaryWriter w = new BinaryWriter(new MemoryStream(data));
            Dictionary<string, string> readings = StandInBus.readings(serialNumber);
            Func<string, ushort, ushort> reading = (key, defaultValue) =>
                readings.ContainsKey(key) ? UInt16.Parse(readings[key]) : defaultValue;
            // With no entry in the readings file, VIN is a fixed 12000 mV and the temperature a
            // fixed 25.0 degrees C, where a real controller measures both.
            ushort vin = reading("vin", 12000);
            ushort temperature = reading("temperature", 250);
            string[] keys = { "rc1", "rc2", "analog1", "analog2" };
            ushort[] unlimited = new ushort[4], raw = new ushort[4];
            short[] scaled = new short[4];
            ushort limitStatus = 0, errorStatus = 0;
            bool[] switchActive = new bool[4];   // indexed by alternate use
            for (int c = 0; c < 4; c++)
            {
                unlimited[c] = reading(keys[c], 65535);
                int o = 65 + 15 * c;
                raw[c] = (unlimited[c] < get(o + 3, 2) || unlimited[c] > get(o + 13, 2)) ? (ushort)65535 : unlimited[c];
                scaled[c] = raw[c] == 65535 ? (short)0 : scale(c, raw[c]);
                if (get(o, 1) != 0 && scaled[c] >= 1600)
                {
                    limitStatus |= (ushort)(1 << (5 + c));
                    switchActive[get(o, 1)] = true;
                }
            }

            int inputMode = get(18, 1), mixingMode = get(21, 1);
            int first = inputMode == 1 ? 2 : 0;
            int target = setSpeed;
            if (inputMode != 0)
            {
                if (raw[first] == 65535 || (mixingMode != 0 && raw[first + 1] == 65535)) errorStatus |= 1 << 1;
                target = mixingMode == 0 ? scaled[first] :
                    scaled[first] + (mixingMode == 1 ? 1 : -1) * scaled[first + 1];
                target = Math.Max(-3200, Math.Min(3200, target));
            }

            if (switchActive[3] || (switchActive[1] && target > 0) || (switchActive[2] && target < 0))
                errorStatus |= 1 << 4;
            if (held)
            {
                errorStatus |= 1 << 0;
                if (inputMode != 0 && target == 0) limitStatus |= 1 << 9;
            }
            if (vin < get(38, 2)) errorStatus |= 1 << 5;
            if (vin > get(42, 2)) errorStatus |= 1 << 6;
            if (temperature >= get(16, 2)) errorStatus |= 1 << 7;
            if (temperature >= get(14, 2)) limitStatus |= 1 << 1;

            // The speed jumps straight to the clamped target in the same reading, with none of the
            // acceleration or deceleration ramp that a real controller applies.
            int speed = errorStatus != 0 ? 0 : Math.Max(-get(55, 2), Math.Min(get(45, 2), target));
            if (speed != target && errorStatus == 0) limitStatus |= 1 << 2;
            errorOccurred |= errorStatus;

            w.Write(errorStatus);
            w.Write(errorOccurred);
            w.Write((ushort)0);
            w.Write(limitStatus);
            for (int c = 0; c < 4; c++)
            {
                w.Write(unlimited[c]);
                w.Write(raw[c]);
                w.Write(scaled[c]);
            }
            w.Write((short)target);
            w.Write((short)speed);
            w.Write((byte)(speed == 0 ? get(32, 1) : 0));
            w.Write(vin);
            w.Write(temperature);
            // The RC period is a fixed 20.0 ms whenever either RC channel has a usable reading,
            // not a measured one.
            w.Write((ushort)(raw[0] != 65535 || raw[1] != 65535 ? 200 : 0));
            w.Write((ushort)(get(2, 1) != 0 ? 72000000 / Math.Max(1, get(4, 4)) : 0));
            w.Write((uint)upTime.ElapsedMilliseconds);
            w.Write(settings, 45, 20);
            errorOccurred = 0;
            return 69;
        }
    }

    internal class StandInBootloader : StandInDevice
    {
        const uint flashStart = 0x8002000;
        const int pageSize = 1024;
        internal readonly byte[] flash = new byte[120 * 1024];
        readonly StandInController application;
        bool initialized;
        int pagesLeft;
        byte error;

        public StandInBootloader(ushort productId, StandInController application)
        {
            this.productId = productId;
            this.application = application;
            serialNumber = application.serialNumber;
            interfaceGuid = new Guid("82959cfa-7a2d-431f-a9a1-500b55d90950");
            // Filling the flash with 0x5A stands in for installed firmware, so the application
            // check at request 0x84 finds one until the flash is erased.
            for (int i = 0; i < flash.Length; i++) flash[i] = 0x5A;
        }

        public override uint transfer(byte requestType, byte request, ushort value, ushort index, byte[] data)
        {
            switch (request)
            {
                case 0x80:
                    initialized = true;
                    pagesLeft = flash.Length / pageSize;
                    error = 0;
                    return 0;
                case 0x81:
                    if (!initialized)
                        error = 1;
                    else if (pagesLeft > 0)
                    {
                        pagesLeft--;
                        for (int i = 0; i < pageSize; i++) flash[pagesLeft * pageSize + i] = 0xFF;
                    }
                    data[0] = error;
                    data[1] = (byte)pagesLeft;
                    return 2;
                case 0x82:
                    uint address = value | ((uint)index << 16);
                    if (!initialized || pagesLeft != 0) error = 1;
                    else if (data.Length != 64) error = 2;
                    else if (address < flashStart || address + 64 > flashStart + flash.Length) error = 6;
                    else if (address % 64 != 0) error = 8;
                    else
                    {
                        Array.Copy(data, 0, flash, address - flashStart, 64);
                        return 64;
                    }
                    throw StandInBus.stall();
                case 0x83:
                    data[0] = error;
                    return 1;
                case 0x84:
                    data[0] = (byte)(Array.Exists(flash, b => b != 0xFF) ? 1 : 0);
                    return 1;
                case 0xFE:
                    // An upgrade erases the settings too.
                    if (initialized) application.factoryReset();
                    StandInBus.replace(this, application.powerUp());
                    return 0;
                default:
                    throw StandInBus.stall();
            }
        }
    }
}
