namespace Pololu.SimpleMotorController
{
    /// <summary>
    /// The settings stored on the device.  Units: voltages in mV, temperatures in tenths of a
    /// degree Celsius, the command timeout in units of 10 ms, pulse periods in ms and the RC
    /// timeout in ms.
    /// </summary>
    public class SmcSettings
    {
        public bool neverSuspend;
        public bool uartResponseDelay;
        public bool useFixedBaudRate;
        public bool disableSafeStart;
        public uint fixedBaudRateBps = 9600;
        public ushort speedUpdatePeriod = 1;
        public ushort commandTimeout;
        public byte serialDeviceNumber = 13;
        public SmcCrcMode crcMode;
        public ushort overTempMin = 700;
        public ushort overTempMax = 800;
        public SmcInputMode inputMode = SmcInputMode.serial;
        public SmcPwmMode pwmMode = SmcPwmMode.bidirectional;
        public byte pwmPeriodFactor;
        public SmcMixingMode mixingMode = SmcMixingMode.independent;
        public bool motorInvert;
        public byte consecGoodPulses = 2;
        public ushort minPulsePeriod = 9;
        public ushort maxPulsePeriod = 100;
        public ushort rcTimeout = 500;
        public bool ignorePotDisconnect;
        public bool tempLimitGradual;
        public byte speedZeroBrakeAmount = 32;
        public bool ignoreErrLineHigh;
        public short vinMultiplierOffset;
        public ushort lowVinShutoffTimeout = 250;
        public ushort lowVinShutoffMv = 5500;
        public ushort lowVinStartupMv = 5800;
        public ushort highVinShutoffMv;
        public SmcSerialMode serialMode = SmcSerialMode.binary;
        public SmcMotorLimits forwardLimits = new SmcMotorLimits(3200);
        public SmcMotorLimits reverseLimits = new SmcMotorLimits(3200);
        public SmcChannelSettings rc1 = SmcChannelSettings.defaults(SmcChannelType.Rc);
        public SmcChannelSettings rc2 = SmcChannelSettings.defaults(SmcChannelType.Rc);
        public SmcChannelSettings analog1 = SmcChannelSettings.defaults(SmcChannelType.Analog);
        public SmcChannelSettings analog2 = SmcChannelSettings.defaults(SmcChannelType.Analog);

        /// <summary>
        /// The defaults of the given model.
        /// </summary>
        public SmcSettings(ushort productId)
        {
            highVinShutoffMv = Smc.maxVinMv(productId);
        }
    }

    /// <summary>
    /// Motor limits for one direction.  Speeds and accelerations are out of 3200; the brake
    /// duration is in ms.  A struct, so two sets of limits are equal when all their values are.
    /// </summary>
    public struct SmcMotorLimits
    {
        public ushort maxSpeed;
        public ushort startingSpeed;
        public ushort maxAcceleration;
        public ushort maxDeceleration;
        public ushort brakeDuration;

        public SmcMotorLimits(ushort maxSpeed)
        {
            this.maxSpeed = maxSpeed;
            startingSpeed = maxAcceleration = maxDeceleration = brakeDuration = 0;
        }
    }

    /// <summary>
    /// The use and scaling of one input channel.  Raw values are in quarter-microseconds for RC
    /// channels and in 12-bit ADC counts for analog channels.  A valid channel has
    /// errorMin &lt;= inputMin &lt;= inputNeutralMin &lt;= inputNeutralMax &lt;= inputMax &lt;= errorMax.
    /// </summary>
    public class SmcChannelSettings
    {
        public SmcChannelAlternateUse alternateUse;
        public bool invert;
        /// <summary>0 is linear, 1 quadratic, 2 cubic.</summary>
        public byte scalingDegree;
        public ushort errorMin;
        public ushort inputMin;
        public ushort inputNeutralMin;
        public ushort inputNeutralMax;
        public ushort inputMax;
        public ushort errorMax;

        public static SmcChannelSettings defaults(SmcChannelType type)
        {
            SmcChannelSettings s = new SmcChannelSettings();
            if (type == SmcChannelType.Rc)
            {
                s.errorMin = 2000; s.inputMin = 4000; s.inputNeutralMin = 5900;
                s.inputNeutralMax = 6100; s.inputMax = 8000; s.errorMax = 10000;
            }
            else
            {
                s.errorMin = 0; s.inputMin = 40; s.inputNeutralMin = 2015;
                s.inputNeutralMax = 2080; s.inputMax = 4055; s.errorMax = 4095;
            }
            return s;
        }
    }
}
