namespace Pololu.SimpleMotorController
{
    /// <summary>
    /// A snapshot of the device's state.  Speeds are out of 3200, VIN is in mV, the temperature
    /// in tenths of a degree Celsius and the RC period in tenths of a millisecond.
    /// </summary>
    public class SmcVariables
    {
        public SmcError errorStatus;
        /// <summary>Errors that occurred since the last read; reading clears them.</summary>
        public SmcError errorOccurred;
        public SmcSerialError serialErrorOccurred;
        public SmcLimitStatus limitStatus;
        public SmcChannelVariables rc1 = new SmcChannelVariables();
        public SmcChannelVariables rc2 = new SmcChannelVariables();
        public SmcChannelVariables analog1 = new SmcChannelVariables();
        public SmcChannelVariables analog2 = new SmcChannelVariables();
        public short targetSpeed;
        public short speed;
        public byte brakeAmount;
        public ushort vinMv;
        public ushort temperature;
        public ushort rcPeriod;
        public ushort baudRateRegister;
        public uint timeMs;
        public SmcMotorLimits forwardLimits;
        public SmcMotorLimits reverseLimits;
    }

    /// <summary>
    /// The reading of one channel.  A raw value of 65535 means the reading is not usable; an
    /// unlimited raw value of 65535 means there is no signal at all.
    /// </summary>
    public class SmcChannelVariables
    {
        public ushort unlimitedRawValue;
        public ushort rawValue;
        public short scaledValue;
    }
}
