/*
 * Maps the SmcChannel enum onto the matching members of the variables, the settings and the limit
 * status. It also works out a channel's role from the input mode, the mixing mode and the
 * channel's alternate use. getChannel and getChannelSettings throw for a value that is not one of
 * the four channels, while name and limitStatusBit return an empty name or none.
 * rawValueToStandardUnitsString converts raw readings into display units.
 */
using System;

namespace Pololu.SimpleMotorController
{
    /// <summary>
    /// Finds a channel's readings and settings, and tells what the channel is used for.
    /// </summary>
    public static class SmcChannelUtil
    {
        public static SmcChannelVariables getChannel(SmcVariables variables, SmcChannel channel)
        {
            switch (channel)
            {
                case SmcChannel.Rc1: return variables.rc1;
                case SmcChannel.Rc2: return variables.rc2;
                case SmcChannel.Analog1: return variables.analog1;
                case SmcChannel.Analog2: return variables.analog2;
                // Throws rather than returning a default, so callers such as
                // ScreenLearn.updateStatus check for SmcChannel.None first.
                default: throw new ArgumentException("Invalid channel: " + channel + ".");
            }
        }

        public static SmcChannelSettings getChannelSettings(SmcSettings settings, SmcChannel channel)
        {
            switch (channel)
            {
                case SmcChannel.Rc1: return settings.rc1;
                case SmcChannel.Rc2: return settings.rc2;
                case SmcChannel.Analog1: return settings.analog1;
                case SmcChannel.Analog2: return settings.analog2;
                default: throw new ArgumentException("Invalid channel: " + channel + ".");
            }
        }

        public static SmcChannelType type(SmcChannel channel)
        {
            // Anything not analog, None included, counts as RC.
            return (channel == SmcChannel.Analog1 || channel == SmcChannel.Analog2) ? SmcChannelType.Analog : SmcChannelType.Rc;
        }

        public static string name(SmcChannel channel)
        {
            switch (channel)
            {
                case SmcChannel.Rc1: return "RC 1";
                case SmcChannel.Rc2: return "RC 2";
                case SmcChannel.Analog1: return "Analog 1";
                case SmcChannel.Analog2: return "Analog 2";
                // None and any value other than the four channels get an empty name.
                default: return "";
            }
        }

        /// <summary>
        /// In RC or analog input mode the first channel of that type drives the motor, and the
        /// second does too when the mixing mode mixes them.
        /// </summary>
        public static bool controlsMotorSpeed(SmcChannel channel, SmcInputMode inputMode, SmcMixingMode mixingMode)
        {
            // Passing no alternate use means only a speed role counts, so a channel used as a kill
            // switch or limit switch returns false.
            return use(channel, inputMode, mixingMode, SmcChannelAlternateUse.None) != SmcChannelUse.None;
        }

        public static SmcChannelUse use(SmcChannel channel, SmcInputMode inputMode, SmcMixingMode mixingMode, SmcChannelAlternateUse alternateUse)
        {
            // The channel matches the mode when an RC channel meets rcPwm or an analog channel
            // meets analog. In any other input mode no channel has a speed role.
            bool inputType = (inputMode == SmcInputMode.rcPwm && type(channel) == SmcChannelType.Rc) ||
                (inputMode == SmcInputMode.analog && type(channel) == SmcChannelType.Analog);
            bool first = channel == SmcChannel.Rc1 || channel == SmcChannel.Analog1;
            // Example: in rcPwm mode, Rc1 is Speed1 whatever its alternate use. Rc2 is Speed2
            // unless the mixing mode is independent, in which case it falls through to its
            // alternate use.
            if (inputType && first) return SmcChannelUse.Speed1;
            if (inputType && mixingMode != SmcMixingMode.independent) return SmcChannelUse.Speed2;

            // An alternate use only takes effect when the channel has no speed role.
            switch (alternateUse)
            {
                case SmcChannelAlternateUse.KillSwitch: return SmcChannelUse.KillSwitch;
                case SmcChannelAlternateUse.LimitForward: return SmcChannelUse.LimitSwitchForward;
                case SmcChannelAlternateUse.LimitReverse: return SmcChannelUse.LimitSwitchReverse;
                default: return SmcChannelUse.None;
            }
        }

        /// <summary>
        /// True while the channel's switch bit is set in the limit status.
        /// </summary>
        public static bool switchActive(SmcVariables variables, SmcChannel channel)
        {
            // For None the bit is none, so the result is false.
            return 0 != (variables.limitStatus & limitStatusBit(channel));
        }

        public static SmcLimitStatus limitStatusBit(SmcChannel channel)
        {
            switch (channel)
            {
                case SmcChannel.Rc1: return SmcLimitStatus.rc1;
                case SmcChannel.Rc2: return SmcLimitStatus.rc2;
                case SmcChannel.Analog1: return SmcLimitStatus.analog1;
                case SmcChannel.Analog2: return SmcLimitStatus.analog2;
                default: return SmcLimitStatus.none;
            }
        }

        /// <summary>
        /// RC raw values are quarter-microseconds, shown in microseconds; analog raw values are
        /// 12-bit counts of 3.3 V, shown in volts.
        /// </summary>
        public static string rawValueToStandardUnitsString(SmcChannel channel, ushort rawValue)
        {
            if (type(channel) == SmcChannelType.Rc)
                return (rawValue / 4m).ToString("F2") + " \u00b5s";
            // Analog example: 4095 gives "3.300 V" and 2048 gives 2048 × 3.3 / 4095, shown as
            // "1.650 V".
            return (rawValue * 3.3m / 4095).ToString("F3") + " V";
        }
    }
}
