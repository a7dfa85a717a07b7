using System;

namespace Pololu.SimpleMotorController
{
    /// <summary>
    /// Bits of the error registers; values are the bits the device reports.
    /// </summary>
    [Flags]
    public enum SmcError : ushort
    {
        none = 0,
        safeStartViolation = 1 << 0,
        invalidChannel = 1 << 1,
        serialError = 1 << 2,
        commandTimeout = 1 << 3,
        limitSwitch = 1 << 4,
        lowVin = 1 << 5,
        highVin = 1 << 6,
        overheat = 1 << 7,
        motorDriverFault = 1 << 8,
        errLineHigh = 1 << 9,
    }

    /// <summary>
    /// Bits of the serial error register.
    /// </summary>
    [Flags]
    public enum SmcSerialError : ushort
    {
        none = 0,
        frame = 1 << 1,
        noise = 1 << 2,
        rxOverrun = 1 << 3,
        format = 1 << 4,
        crc = 1 << 5,
    }

    /// <summary>
    /// Bits of the limit status register; the channel bits are set while that channel's switch
    /// is active.
    /// </summary>
    [Flags]
    public enum SmcLimitStatus : ushort
    {
        none = 0,
        overTemperatureNow = 1 << 1,
        maxSpeedLimited = 1 << 2,
        startingSpeedLimited = 1 << 3,
        accelDecelBrakeLimited = 1 << 4,
        rc1 = 1 << 5,
        rc2 = 1 << 6,
        analog1 = 1 << 7,
        analog2 = 1 << 8,
        neutralStart = 1 << 9,
    }

    public enum SmcInputMode : byte { serial = 0, analog = 1, rcPwm = 2 }

    public enum SmcMixingMode : byte { independent = 0, mixedLeftStick = 1, mixedRightStick = 2 }

    public enum SmcCrcMode : byte { disabled = 0, receive = 1, receiveAndSend = 3 }

    public enum SmcSerialMode : byte { binary = 0, ascii = 1 }

    public enum SmcPwmMode : byte { bidirectional = 0 }

    public enum SmcChannel { None, Rc1, Rc2, Analog1, Analog2 }

    public enum SmcChannelType { Rc, Analog }

    public enum SmcChannelUse { None, Speed1, Speed2, KillSwitch, LimitSwitchForward, LimitSwitchReverse }

    public enum SmcChannelAlternateUse : byte { None = 0, LimitForward = 1, LimitReverse = 2, KillSwitch = 3 }
}
