using System;
using System.Collections.Generic;
using System.Text;
using GardeNo.Utilities;

namespace GardeNo.Logging
{
    /// <summary>
    /// Extension methods for <see cref="LogLevel"/>.
    /// </summary>
    public static class LogLevelExtension
    {
        /// <summary>
        /// Constant that contains all Log-Levels.
        /// </summary>
        public const LogLevel ALL = LogLevel.Debug | LogLevel.Timing | LogLevel.Info | LogLevel.Message | LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;

        /// <summary>
        /// Constant that contains no Log-Level.
        /// </summary>
        public const LogLevel NONE = LogLevel.None;

        /// <summary>
        /// Array that contains all Log-Levels.
        /// </summary>
        public static readonly LogLevel[] ALL_LOGLEVELS = new LogLevel[] { LogLevel.Debug, LogLevel.Timing, LogLevel.Info, LogLevel.Message, LogLevel.Warn, LogLevel.Error, LogLevel.Fatal };

        /// <summary>
        /// Determines whether the specified <paramref name="checkLogLevel"/> is contained in this instance.
        /// </summary>
        /// <param name="logLevel">this <see cref="LogLevel"/> instance.</param>
        /// <param name="checkLogLevel"><see cref="LogLevel"/> to check.</param>
        /// <returns>
        ///   <c>true</c> if the specified <paramref name="checkLogLevel"/> is contained in this instance; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsContained(this LogLevel logLevel, LogLevel checkLogLevel)
        {
            // Holds only when every bit of checkLogLevel is set, so NONE (zero) is contained in
            // every value, including NONE itself.
            return (logLevel & checkLogLevel) == checkLogLevel;
        }

        /// <summary>
        /// String representation of a log-levels, given by a fixed length (supported lengths are 3, 4, 5 and 7). A negative strLength will return a trimmed strings.
        /// If an invalid length will be given, an <see cref="ArgumentException"/> will be thrown.
        /// </summary>
        /// <param name="logLevel">log-level to return string for.</param>
        /// <param name="strLength">The length of the resulting string.</param>
        public static string ToLogString(this LogLevel logLevel, int strLength = -1)
        {
            // Only non-negative lengths are range-checked; any negative value means a trimmed
            // label with no padding.
            if (strLength >= 0)
                ArgumentChecker.CheckRange(strLength, 3, int.MaxValue, "strLength");

            // With allowALLandNONE set, ALL and NONE stay as one element, so they print as "ALL"
            // or "NONE" instead of seven parts or an empty string.
            LogLevel[] subLogLevels = logLevel.ExtractSingleLogLevels(allowALLandNONE: true);
            StringBuilder sb = new StringBuilder();

            // Thresholds pick the widest label form that still fits every part: n parts of 7 chars
            // with n-1 " | " separators need 10n-3 chars, 5-char labels need 8n-3 and 4-char
            // labels need 7n-3. For two levels these are 17, 13 and 11.
            if ((strLength < 0) || (strLength >= 10 * subLogLevels.Length - 3))
            {
                for (int i = 0; i < subLogLevels.Length; i++)
                {
                    if (i > 0)
                        sb.Append(" | ");
                    sb.Append(ToLog7String(subLogLevels[i]));
                }
            }
            else if (strLength >= 8 * subLogLevels.Length - 3)
            {
                for (int i = 0; i < subLogLevels.Length; i++)
                {
                    if (i > 0)
                        sb.Append(" | ");
                    sb.Append(ToLog5String(subLogLevels[i]));
                }
            }
            else if (strLength >= 7 * subLogLevels.Length - 3)
            {
                for (int i = 0; i < subLogLevels.Length; i++)
                {
                    if (i > 0)
                        sb.Append(" | ");
                    sb.Append(ToLog4String(subLogLevels[i]));
                }
            }
            else if (strLength >= 4 * subLogLevels.Length - 1)
            {
                for (int i = 0; i < subLogLevels.Length; i++)
                {
                    if (i > 0)
                        sb.Append('|');
                    sb.Append(ToLog3String(subLogLevels[i]));
                }
            }
            else if (strLength >= 7)
                sb.Append(ToLog7String(logLevel));
            else if (strLength >= 5)
                sb.Append(ToLog5String(logLevel));
            else if (strLength >= 4)
                sb.Append(ToLog4String(logLevel));
            else
                sb.Append(ToLog3String(logLevel));

            // Pads to strLength but never truncates, so a joined string longer than strLength is
            // returned as is. A length of zero is rejected by the range check above, so this else
            // only runs for negative lengths.
            if (strLength > 0)
            {
                for (int i = sb.Length; i < strLength; i++)
                    sb.Append(' ');
                return sb.ToString();
            }
            else
                return sb.ToString().Trim();
        }

        /// <summary>
        /// Extracts the single Log-Levels of <paramref name="logLevel"/>.
        /// </summary>
        /// <param name="logLevel"><see cref="LogLevel"/> to extract single Log-Levels for.</param>
        /// <param name="allowALLandNONE">If set to <c>true</c>, <see cref="ALL"/> and <see cref="NONE"/> are allowed lot be returned if present.
        /// By default <c>false</c>.
        /// </param>
        public static LogLevel[] ExtractSingleLogLevels(this LogLevel logLevel, bool allowALLandNONE = false)
        {
            // A single level, or ALL/NONE when allowed, is returned unsplit. Otherwise ALL would
            // expand to all seven levels and NONE to an empty array.
            if (logLevel.IsSingleLogLevel(allowALLandNONE))
                return new LogLevel[] { logLevel };

            List<LogLevel> result = new List<LogLevel>();
            // Results follow the order of ALL_LOGLEVELS, not the bit order of the enum. Bits
            // outside ALL are dropped silently.
            foreach (LogLevel testLogLevel in ALL_LOGLEVELS)
            {
                if (logLevel.IsContained(testLogLevel))
                    result.Add(testLogLevel);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Determines whether the specified <paramref name="logLevel"/> is a single Log-Level.
        /// </summary>
        /// <param name="logLevel"><see cref="LogLevel"/> to check if it is a single Log-Level.</param>
        /// <param name="allowALLandNONE">If set to <c>true</c>, <see cref="ALL"/> and <see cref="NONE"/> are allowed lot be returned if present.
        /// By default <c>false</c>.</param>
        /// <returns>
        ///   <c>true</c> if the specified <paramref name="logLevel"/> is single Log-Level; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsSingleLogLevel(this LogLevel logLevel, bool allowALLandNONE = false)
        {
            switch (logLevel)
            {
                case LogLevel.Debug:
                case LogLevel.Timing:
                case LogLevel.Info:
                case LogLevel.Message:
                case LogLevel.Warn:
                case LogLevel.Error:
                case LogLevel.Fatal:
                    return true;
                // ALL and NONE are constants, so they can be switch labels. This assumes their
                // values are distinct from the seven single levels.
                case ALL:
                case NONE:
                    return allowALLandNONE;
            }
            return false;
        }

        /// <summary>
        /// String representation of a <see cref="LogLevel"/> with a fixed length of 3.
        /// </summary>
        public static string ToLog3String(this LogLevel logLevel)
        {
            switch (logLevel)
            {
                case NONE: return nameof(NONE).Substring(0, 3).ToUpper();
                case ALL: return nameof(ALL).Substring(0, 3).ToUpper();
                case LogLevel.Debug: return nameof(LogLevel.Debug).Substring(0, 3).ToUpper();
                case LogLevel.Timing: return nameof(LogLevel.Timing).Substring(0, 3).ToUpper();
                case LogLevel.Info: return nameof(LogLevel.Info).Substring(0, 3).ToUpper();
                case LogLevel.Message: return nameof(LogLevel.Message).Substring(0, 3).ToUpper();
                case LogLevel.Warn: return nameof(LogLevel.Warn).Substring(0, 3).ToUpper();
                case LogLevel.Error: return nameof(LogLevel.Error).Substring(0, 3).ToUpper();
                case LogLevel.Fatal: return nameof(LogLevel.Fatal).Substring(0, 3).ToUpper();
            }
            return "???";
        }

        /// <summary>
        /// String representation of a <see cref="LogLevel"/> with a fixed length of 4.
        /// </summary>
        public static string ToLog4String(this LogLevel logLevel)
        {
            switch (logLevel)
            {
                case NONE: return nameof(NONE).ToUpper();
                case ALL: return nameof(ALL).ToUpper();
                case LogLevel.Debug: return nameof(LogLevel.Debug).ToUpper().Substring(0, 3) + " ";
                // Fixed literal, because the first four letters of the name would not be a
                // readable tag for Timing.
                case LogLevel.Timing: return "TIME";
                case LogLevel.Info: return nameof(LogLevel.Info).ToUpper() + " ";
                case LogLevel.Message: return nameof(LogLevel.Message).ToUpper().Substring(0, 3) + " ";
                case LogLevel.Warn: return nameof(LogLevel.Warn).ToUpper() + " ";
                case LogLevel.Error: return nameof(LogLevel.Error).ToUpper();
                case LogLevel.Fatal: return nameof(LogLevel.Fatal).ToUpper();

            }
            return "????";
        }

        /// <summary>
        /// String representation of a <see cref="LogLevel"/> with a fixed length of 5.
        /// </summary>
        public static string ToLog5String(this LogLevel logLevel)
        {
            switch (logLevel)
            {
                case NONE: return nameof(NONE).ToUpper() + " ";
                case ALL: return nameof(ALL).ToUpper() + " ";
                case LogLevel.Debug: return nameof(LogLevel.Debug).ToUpper();
                case LogLevel.Timing: return "TIMNG";
                case LogLevel.Info: return nameof(LogLevel.Info).ToUpper() + "  ";
                // The underscore pads the 3-letter tag to 5 chars so it stays distinct from the
                // 3-char form. Parse accepts "MSG_" for the same reason.
                case LogLevel.Message: return "MSG_ ";
                case LogLevel.Warn: return nameof(LogLevel.Warn).ToUpper() + "  ";
                case LogLevel.Error: return nameof(LogLevel.Error).ToUpper() + " ";
                case LogLevel.Fatal: return nameof(LogLevel.Fatal).ToUpper() + " ";

            }
            return "?????";
        }

        /// <summary>
        /// String representation of a <see cref="LogLevel"/> with a fixed length of 7.
        /// </summary>
        public static string ToLog7String(this LogLevel logLevel)
        {
            switch (logLevel)
            {
                case NONE: return nameof(NONE).ToUpper() + "    ";
                case ALL: return nameof(ALL).ToUpper() + "    ";
                case LogLevel.Debug: return nameof(LogLevel.Debug).ToUpper() + "  ";
                case LogLevel.Timing: return nameof(LogLevel.Timing).ToUpper() + " ";
                case LogLevel.Info: return nameof(LogLevel.Info).ToUpper() + "    ";
                case LogLevel.Message: return nameof(LogLevel.Message).ToUpper() + " ";
                case LogLevel.Warn: return nameof(LogLevel.Warn).ToUpper() + "    ";
                case LogLevel.Error: return nameof(LogLevel.Error).ToUpper() + "   ";
                case LogLevel.Fatal: return nameof(LogLevel.Fatal).ToUpper() + "   ";

            }
            return "???????";
        }

        /// <summary>
        /// Tries to parse a <see cref="LogLevel"/> from a string. 
        /// Returns <see cref="NONE"/> if <paramref name="str"/> is <see langword="null" /> or an empty string.
        /// </summary>
        public static LogLevel Parse(string str)
        {
            // Whitespace-only input counts as empty here too and gives NONE.
            if (string.IsNullOrWhiteSpace(str))
                return NONE;

            LogLevel result = NONE;
            // Parses each part of the '|'-joined output of ToLogString, case-insensitively and
            // ignoring surrounding blanks. Unknown tokens, including the question-mark fallbacks,
            // are skipped rather than rejected.
            foreach (string token in str.Split('|'))
            {
                string checkStr = token.Trim().ToUpperInvariant();
                switch (checkStr)
                {
                    case "NONE":
                        break;
                    case "DEBUG":
                    case "DBG":
                    case "DEB":
                        result |= LogLevel.Debug;
                        break;
                    case "TIMING":
                    case "TIME":
                    case "TIMNG":
                    case "TIM":
                        result |= LogLevel.Timing;
                        break;
                    case "INFO":
                    case "INF":
                        result |= LogLevel.Info;
                        break;
                    case "MSG":
                    case "MSG_":
                    case "MESSAG":
                    case "MESSAGE":
                    case "MESS":
                    case "MES":
                        result |= LogLevel.Message;
                        break;
                    case "WARN":
                    case "WAR":
                        result |= LogLevel.Warn;
                        break;
                    case "ERROR":
                    case "ERR":
                        result |= LogLevel.Error;
                        break;
                    case "FATAL":
                    case "FTL":
                    case "FTAL":
                    case "FAT":
                        result |= LogLevel.Fatal;
                        break;
                    case "ALL":
                        // ALL ORs in every level, so "ALL|DEBUG" still yields ALL.
                        result |= ALL;
                        break;
                    default:
                        break;
                }
            }

            return result;
        }
    }
}
