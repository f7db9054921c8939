namespace GardeNo.Utilities
{
    using System;
    using System.Collections.Generic;

    /// <summary>.
    /// Simple and indispensable argument checker makes life easier
    /// </summary>
    public static class ArgumentChecker
    {

        /// <summary>
        /// Fails with an optional formatted message.
        /// </summary>
        /// <param name="message">The optional message to use, or default if <code>null</code></param>
        /// <param name="parameters">The parameters to format the message with</param>
        public static void Fail(string message, params object[] parameters)
        {
            string text;
            if (message == null)
            {
                text = "Check failed";
            }
            else if (parameters == null || parameters.Length == 0)
            {
                text = message;
            }
            else
            {
                try
                {
                    text = string.Format(message, parameters);
                }
                catch
                {
                    text = message;
                }
            }

            throw new ArgumentException(text);
        }

        /// <summary>
        /// Fails with an optional formatted message.
        /// </summary>
        /// <param name="message">The optional message to use, or default if <code>null</code></param>
        /// <param name="parameters">The parameters to format the message with</param>
        public static void FailState(string message, params object[] parameters)
        {
            string text;
            if (message == null)
            {
                text = "Check failed";
            }
            else if (parameters == null || parameters.Length == 0)
            {
                text = message;
            }
            else
            {
                try
                {
                    text = string.Format(message, parameters);
                }
                catch
                {
                    text = message;
                }
            }

            throw new IllegalStateException(text);
        }

        /// <summary>
        /// Throws if given arg is null.
        /// This specifically checks for null and not string.Empty
        /// since 'Empty' may not be good enough for certain method arguments.
        /// </summary>
        /// <typeparam name="T">Object that is being tested</typeparam>
        /// <param name="arg">Element to test</param>
        /// <param name="argName">Name of argument variable</param>
        /// <returns>the argument for in-place use</returns>
        public static T CheckNotNull<T>(this T arg, string argName = null)
        {
            argName = string.IsNullOrEmpty(argName) ? string.Empty : $"({argName}) ";

            // Instead of calling CheckNull, we replicate the code here for higher-resolution stack traces
            if (arg == null)
            {
                Fail("{0}an argument can not be null", argName);
            }

            return arg;
        }

        /// <summary>
        /// Tests if all elements of an enumerable are not null, and fail if one is null.
        /// </summary>
        /// <typeparam name="T">The type of the elements of the enumerable</typeparam>
        /// <param name="enumerable">The enumerable to test</param>
        /// <param name="argName">The name of the argument to test</param>
        public static void CheckAllNotNull<T>(IEnumerable<T> enumerable, string argName = null)
        {
            if (enumerable == null)
            {
                // Enumerable is itself null, so we can not check
                return;
            }

            using (var e = enumerable.GetEnumerator())
            {
                int index = 0;
            
                while (e.MoveNext())
                {
                    // We call CheckNotNull to get higher-resolution stack traces
                    CheckNotNull(e.Current, $"{argName}[{index}]");
                    index++;
                }
            }
        }

        /// <summary>
        /// Throws if the given arg is NOT null.  Useful for a one-time use variable
        /// that must be left null.
        /// </summary>
        /// <param name="arg">Element to test</param>
        /// <param name="argName">Name of argument variable</param>
        public static void CheckNull(object arg, string argName)
        {
            argName = string.IsNullOrEmpty(argName) ? string.Empty : $"({argName}) ";
            if (arg != null)
            {
                Fail("{0}an argument must be null", argName);
            }
        }

        /// <summary>
        /// Checks if the condition is true. If false, then it will throw with the given message.
        /// </summary>
        /// <param name="condition">The condition to test for true value.</param>
        /// <param name="message">The message format to wrap into the exception if test fails.</param>
        /// <param name="parameters">Parameters used in format of the message.</param>
        public static void CheckTrue(bool condition, string message, params object[] parameters)
        {
            if (!condition)
            {
                Fail(message ?? "Argument must be true", parameters);
            }
        }

        /// <summary>
        /// Checks if the condition is false. If true, then it will throw with the given message.
        /// </summary>
        /// <param name="condition">The condition to test for false value.</param>
        /// <param name="message">The message format to wrap into the exception if test fails.</param>
        /// <param name="parameters">Parameters used in format of the message.</param>
        public static void CheckFalse(bool condition, string message, params object[] parameters)
        {
            if (condition)
            {
                Fail(message ?? "Argument must be true", parameters);
            }
        }
        
        /// <summary>
        /// Fails if <code>condition</code> is <code>false</code> with message
        /// <code>message</code>, which is extended with formatting arguments
        /// <code>parameters</code>.
        /// </summary>
        /// <param name="condition">Fails if condition is false</param>
        /// <param name="message">The message of the exception</param>
        /// <param name="parameters">Formatting arguments of the message</param>
        public static void CheckTrueState(bool condition, string message, params object[] parameters)
        {
            if (!condition)
            {
                FailState(message ?? "Argument must be true", parameters);
            }
        }

        /// <summary>
        /// Test if a string is within a certain length boundary.
        /// </summary>
        /// <param name="toCheck">The string to check</param>
        /// <param name="argName">The name of the argument</param>
        /// <param name="minLength">The minimum length of the string</param>
        /// <param name="maxLength">The maximum length of the string</param>
        public static void CheckLength(string toCheck, string argName, int minLength = -1, int maxLength = -1)
        {
            argName = string.IsNullOrEmpty(argName) ? string.Empty : $"({argName}) ";
            if (toCheck != null)
            {
                if (minLength > 0 && toCheck.Length < minLength)
                {
                    Fail("{0}string must be at least {1} characters in length (was {2})", argName, minLength, toCheck.Length);
                }

                if (maxLength > 0 && toCheck.Length > maxLength)
                {
                    Fail("{0}string must be at most {1} characters in length (was {2})", argName, maxLength, toCheck.Length);
                }
            }
            else if (minLength > 0)
            {
                Fail("{0}must be at least {1} characters in length", argName, minLength);
            }
        }

        /// <summary>
        /// Checks if the value is within specified lower bound and upper bound.
        /// It includes the lower bound check but excludes the check for upper bound.
        /// </summary>
        /// <param name="value">Value that needs to be checked for range.</param>
        /// <param name="lowerBound">Lower-Bound of the range.</param>
        /// <param name="upperBound">Upper-Bound of the range.</param>
        /// <param name="argName">The argument name to be used in case we need to fail.</param>
        /// <returns>The value being tested for quick in-line checking.</returns>
        public static long CheckRange(long value, long lowerBound, long upperBound, string argName = null)
        {
            argName = string.IsNullOrEmpty(argName) ? string.Empty : $"({argName}) ";
            if (lowerBound > value || value >= upperBound)
            {
                Fail(
                    "{0} (value) must be in the range [{1},{2}). found {3}", argName, lowerBound, upperBound, value);
            }

            return value;
        }

        /// <summary>Extension form for int values (see the long overload).</summary>
        public static int CheckRange(this int value, int lowerBound, int upperBound, string argName = null)
        {
            CheckRange((long)value, lowerBound, upperBound, argName);
            return value;
        }

        /// <summary>
        /// Checks if the value is within specified lower bound and upper bound.
        /// It includes the lower bound check but excludes the check for upper bound.
        /// </summary>
        /// <param name="value">Value that needs to be checked for range.</param>
        /// <param name="lowerBound">Lower-Bound of the range.</param>
        /// <param name="upperBound">Upper-Bound of the range.</param>
        /// <param name="argName">The argument name to be used in case we need to fail.</param>
        /// <returns>The value being tested for quick in-line checking.</returns>
        public static ulong CheckRange(ulong value, ulong lowerBound, ulong upperBound, string argName = null)
        {
            argName = string.IsNullOrEmpty(argName) ? string.Empty : $"({argName}) ";
            if (lowerBound > value || value >= upperBound)
            {
                Fail(
                    "{0} (value) must be in the range [{1},{2}). found {3}", argName, lowerBound, upperBound, value);
            }

            return value;
        }

        /// <summary>
        /// Checks if the value is within specified lower bound and upper bound.
        /// It includes the lower bound check but excludes the check for upper bound.
        /// </summary>
        /// <param name="value">Value that needs to be checked for range.</param>
        /// <param name="lowerBound">Lower-Bound of the range.</param>
        /// <param name="upperBound">Upper-Bound of the range.</param>
        /// <param name="argName">The argument name to be used in case we need to fail.</param>
        /// <returns>The value being tested for quick in-line checking.</returns>
        public static double CheckRange(double value, double lowerBound, double upperBound, string argName = null)
        {
            argName = string.IsNullOrEmpty(argName) ? string.Empty : $"({argName}) ";
            if (!(lowerBound <= value) || !(value < upperBound))
            {
                Fail(
                    "{0} (value) must be in the range [{1},{2}). found {3}", argName, lowerBound, upperBound, value);
            }

            return value;
        }

        /// <summary>
        /// Checks if the value is within specified lower bound and upper bound.
        /// It includes both the lower bound and the upper bound.
        /// </summary>
        /// <param name="value">Value that needs to be checked for range.</param>
        /// <param name="lowerBound">Lower-Bound of the range.</param>
        /// <param name="upperBound">Upper-Bound of the range.</param>
        /// <param name="argName">The argument name to be used in case we need to fail.</param>
        /// <returns>The value being tested for quick in-line checking.</returns>
        public static double CheckRangeInclusive(double value, double lowerBound, double upperBound, string argName)
        {
            argName = string.IsNullOrEmpty(argName) ? string.Empty : $"({argName}) ";
            if (!(lowerBound <= value) || !(value <= upperBound))
            {
                Fail(
                    "{0} (value) must be in the range [{1},{2}]. found {3}", argName, lowerBound, upperBound, value);
            }

            return value;
        }

        /// <summary>
        /// Checks if the value is within specified lower bound and upper bound.
        /// It includes both the lower bound and the upper bound.
        /// </summary>
        /// <param name="value">Value that needs to be checked for range.</param>
        /// <param name="lowerBound">Lower-Bound of the range.</param>
        /// <param name="upperBound">Upper-Bound of the range.</param>
        /// <param name="argName">The argument name to be used in case we need to fail.</param>
        /// <returns>The value being tested for quick in-line checking.</returns>
        public static long CheckRangeInclusive(long value, long lowerBound, long upperBound, string argName)
        {
            argName = string.IsNullOrEmpty(argName) ? string.Empty : $"({argName}) ";
            if (lowerBound > value || value > upperBound)
            {
                Fail(
                    "{0} (value) must be in the range [{1},{2}]. found {3}", argName, lowerBound, upperBound, value);
            }

            return value;
        }

        /// <summary>
        /// Checks if the value is within specified lower bound and upper bound.
        /// It includes both the lower bound and the upper bound.
        /// </summary>
        /// <param name="value">Value that needs to be checked for range.</param>
        /// <param name="lowerBound">Lower-Bound of the range.</param>
        /// <param name="upperBound">Upper-Bound of the range.</param>
        /// <param name="argName">The argument name to be used in case we need to fail.</param>
        /// <returns>The value being tested for quick in-line checking.</returns>
        public static ulong CheckRangeInclusive(ulong value, ulong lowerBound, ulong upperBound, string argName)
        {
            argName = string.IsNullOrEmpty(argName) ? string.Empty : $"({argName}) ";
            if (lowerBound > value || value > upperBound)
            {
                Fail(
                    "{0} (value) must be in the range [{1},{2}]. found {3}", argName, lowerBound, upperBound, value);
            }

            return value;
        }
        
        /// <summary>
        /// Testing if the string is not empty.
        /// </summary>
        /// <param name="arg">the string that is tested to be not empty</param>
        /// <param name="argName">the name of the argument which is used in the output message when test fails</param>
        public static void CheckNotEmpty(string arg, string argName = null)
        {
            argName = string.IsNullOrEmpty(argName) ? string.Empty : $"({argName}) ";
            if (string.IsNullOrWhiteSpace(arg))
            {
                Fail("{0} cannot be null, empty string (\"\"), or whitespace (\" \")", argName);
            }
        }
    }
}
