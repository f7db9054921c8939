using System;
using System.Globalization;
using System.Text;

// General notes about the implementation of the byte unit converter:
// 
// - This class provides convenience methods to convert and display byte capacity sizes. It uses internally a double
//   representation in the byte unit specified in the definition of this class and can convert values to any target unit.
//   There are methods that select an appropriate byte unit for displaying a byte size, or there are version to force a 
//   conversion to a specified byte unit.


namespace GardeNo.Utilities
{
	/// <summary>Converts byte values between binary byte units (1 KiB = 1024 Byte, 1 MiB = 1024 KiB, ...) and
	/// creates and parses their string representations.</summary>
	public static class ByteUnitConverter
	{
		// The base value of each byte unit as integer.
		public static readonly ulong[] BYTE_BASES_LONG = new ulong[] { 
			1,										// 0 B
			1024,									// 1 KiB
			1024 * 1024,							// 2 MiB
			1024L * 1024 * 1024,					// 3 GiB
			1024L * 1024 * 1024 * 1024,				// 4 TiB
			1024L * 1024 * 1024 * 1024 * 1024,		// 5 PiB
			1024L * 1024 * 1024 * 1024 * 1024 * 1024, // 6 EiB
			ulong.MaxValue,							// 7 ZiB
			ulong.MaxValue,							// 8 YiB
		};

		/// <summary>A floating point values containing the base value of each display byte unit. 
		/// Index0 = 1 Byte; Index1 = 1 KiB; Index2 = 1 MiB; ...</summary>
		public static readonly double[] BYTE_BASES_DOUBLE = new double[] {
			1, //0
			1024,
			1024 * 1024,
			1024.0 * 1024 * 1024, //3
			1024.0 * 1024 * 1024 * 1024,
			1024.0 * 1024 * 1024 * 1024 * 1024,
			1024.0 * 1024 * 1024 * 1024 * 1024 * 1024,
			1024.0 * 1024 * 1024 * 1024 * 1024 * 1024 * 1024, //7
			1024.0 * 1024 * 1024 * 1024 * 1024 * 1024 * 1024 * 1024,
		};

		// For parsing and string representation of byte units.
		static string[] _SHORT_BYTE_UNIT_IDENTIFIERS =
		{
			"b", "kib", "mib", "gib", "tib", "pib", "eib", "zib", "yib"
		};
		/// <summary>
		/// The long unit names are resource keys too. Both arrays are indexed by the ByteUnit
		/// value, so their order must match the enum and BYTE_BASES_DOUBLE.
		/// </summary>
		static string[] _LONG_BYTE_UNIT_IDENTIFIERS =
		{
			"byte(s)", "kibibyte(s)", "mebibyte(s)", "gibibyte(s)", "tebibyte(s)", 
			"pebibyte(s)", "exbibyte(s)", "zebibyte(s)", "yobibyte(s)"
		};

		/// <summary>Converts a byte value into a value in the specified byteunit. </summary>
		public static double ConvertByteToByteUnit(ulong byteValue, ByteUnit targetUnit)
		{
			// Example: 1536 bytes to KiB is 1536 / 1024 = 1.5.
			return ((double)byteValue) / BYTE_BASES_DOUBLE[(int)targetUnit];
		}

		/// <summary>Converts a value in a byte unit into a byte value. </summary>
		public static ulong ConvertByteUnitToByte(double value, ByteUnit sourceUnit)
		{
			// The cast drops any fraction of a byte. For example, 1.5 KiB gives 1536, and 1.0001
			// KiB gives 1025.
			return (ulong)(value * BYTE_BASES_DOUBLE[(int)sourceUnit]);
		}

		/// <summary>Converts a value in the specified source byte unit into a value of the target byte unit. 
		/// Calculation: sourceValue * (base<subscript>sourceUnit</subscript> / base<subscript>targetUnit</subscript>)</summary>
		public static double Convert(double sourceValue, ByteUnit sourceUnit, ByteUnit targetUnit)
		{
			// Example: 2 MiB to KiB is 2 * (1048576 / 1024) = 2048.
			return sourceValue * (BYTE_BASES_DOUBLE[(int)sourceUnit] / BYTE_BASES_DOUBLE[(int)targetUnit]);
		}

		/// <summary>Finds the biggest byte unit in which the provided byte value is at least 1.
		/// For example, if provided the value 123*1024 it would return Kilobyte.</summary>
		public static ByteUnit GetIdealByteUnitToDisplay(ulong byteValue)
		{
			// The loop starts at KiB and returns the unit below the first base the value falls
			// under. For example, 123*1024 is below 1 MiB, so KiB is returned. Zero and values
			// under 1024 give Byte.
			for (int unit = 1; unit < BYTE_BASES_LONG.Length; unit++)
			{
				if (byteValue < BYTE_BASES_LONG[unit])
				{
					return (ByteUnit)(unit - 1);
				}
			}
			// Any value of at least 1 EiB is below the ulong.MaxValue base and returns Exabyte
			// from the loop. Only ulong.MaxValue itself reaches this line.
			return ByteUnit.Exabyte; // if all else failed (exceeded long capacitiy of 8EiB
		}

		/// <summary>Finds the biggest byte unit in which the provided byte value has no fractional part.
		/// For example for the byte size 3 * 1024 it returns Kilobyte, for 1&lt;&lt;20 it returns Megabyte.</summary>
		/// <param name="byteValue">The byte count we want to display.</param>
		/// <returns>The ByteUnit that should be used for mapping the given byte value with no fractional representations
		/// of it.</returns>
		public static ByteUnit GetNonFractionalByteUnit(ulong byteValue)
		{
			// Zero divides evenly by every base, so without this check the loop would run to the
			// end.
			if (byteValue == 0)
			{
				return ByteUnit.Byte;
			}

			for (int unit = 1; unit < BYTE_BASES_LONG.Length; unit++)
			{
				// Example: 3*1024 % 1024 is 0, but 3*1024 % 1 MiB is not, so KiB is returned.
				if ((byteValue % BYTE_BASES_LONG[unit]) != 0) //if remainder != 0
				{
					return (ByteUnit)(unit - 1);
				}
			}
			return ByteUnit.Exabyte;
		}

		/// <summary>Gets the ideal ValueFormat (example ###.#) to use for writing a value with the selected unit.</summary>
		/// <param name="value">The value to display</param>
		/// <param name="unit">The unit the value is written in</param>
		public static string GetIdealNumberFormat(double value, ByteUnit unit)
		{
			// less significant values must be more exact, that is why the choice is made
			if (unit == ByteUnit.Byte)
			{
				return "##0.#";
			}
			// Larger values get fewer decimals, so the output stays at about four significant
			// digits. The leading '#' prints nothing for a zero integer part, so 0.5 shows as
			// ".5".
			if (value >= 100)
			{
				return "###.#";
			}
			if (value >= 10)
			{
				return "##.##";
			}
			return "#.###";
		}

		// Convert byte using unit and format detection

		/// <summary>Converts a byte value into its display string by selecting the ideal byte unit to
		/// display the value in and the ideal number format.</summary>
		public static string ConvertByteToByteUnitString(this ulong byteValue, bool shortUnitIdentifier = true, 
			CultureInfo culture = null)
		{
			ByteUnit byteUnit = GetIdealByteUnitToDisplay(byteValue);
			double newByteValue = ConvertByteToByteUnit(byteValue, byteUnit);
			return ToString(newByteValue, byteUnit, GetIdealNumberFormat(newByteValue, byteUnit), shortUnitIdentifier,
				culture);
		}

		/// <summary>Converts a byte value into its display string by selecting the ideal byte unit to
		/// display the value in and the ideal number format.</summary>
		public static string ConvertByteToByteUnitString(this long byteValue, bool shortUnitIdentifier = true, 
			CultureInfo culture = null)
		{
			ByteUnit byteUnit = GetIdealByteUnitToDisplay((ulong)byteValue);
			double newByteValue = ConvertByteToByteUnit((ulong)byteValue, byteUnit);
			return ToString(newByteValue, byteUnit, GetIdealNumberFormat(newByteValue, byteUnit), shortUnitIdentifier,
				culture);
		}

		/// <summary>Converts a byte value into its display string by using the byte unit parameter to
		/// display the value in and the ideal number format.</summary>
		public static string ConvertByteToByteUnitString(ulong byteValue, ByteUnit displayUnit, bool shortUnitIdentifier = true,
			CultureInfo culture = null)
		{
			double newByteValue = ConvertByteToByteUnit(byteValue, displayUnit);
			return ToString(newByteValue, displayUnit, GetIdealNumberFormat(newByteValue, displayUnit), shortUnitIdentifier,
				culture);
		}

		/// <summary>Converts a byte value into its display string by using the byte unit parameter to
		/// display the value in and the ideal number format.</summary>
		public static string ConvertByteToByteUnitString(long byteValue, ByteUnit displayUnit, bool shortUnitIdentifier = true, 
			CultureInfo culture = null)
		{
			double newByteValue = ConvertByteToByteUnit((ulong)byteValue, displayUnit);
			return ToString(newByteValue, displayUnit, GetIdealNumberFormat(newByteValue, displayUnit), shortUnitIdentifier,
				culture);
		}

		/// <summary>Converts a byte value into its display string by using the byte unit parameter to
		/// display the value in and the byte number format specified.</summary>
		public static string ConvertByteToByteUnitString(long byteValue, ByteUnit displayUnit, string numberFormat, 
			bool shortUnitIdentifier, CultureInfo culture = null)
		{
			return ToString(ConvertByteToByteUnit((ulong)byteValue, displayUnit), displayUnit,
				numberFormat, shortUnitIdentifier, culture);
		}

		/// <summary>Converts a byte value into its display string by using the byte unit parameter to
		/// display the value in and the byte number format specified.</summary>
		public static string ConvertByteToByteUnitString(ulong byteValue, ByteUnit displayUnit, string numberFormat,
			bool shortUnitIdentifier, CultureInfo culture = null)
		{
			return ToString(ConvertByteToByteUnit(byteValue, displayUnit), displayUnit, numberFormat, shortUnitIdentifier, 
				culture);
		}

		/// <summary>Gets a string representation of the value with the specified unit.</summary>
		/// <param name="shortUnitIdentifier">True to use the short unit name and false to use the long display name.</param>
		/// <param name="culture">The culture to use for constructing the string, or null to use the default localization
		/// settings.</param>
		public static string ToString(double value, ByteUnit unit, bool shortUnitIdentifier, CultureInfo culture = null)
		{
			return ToString(value, unit, GetIdealNumberFormat(value, unit), shortUnitIdentifier, culture);
		}

		/// <summary>Gets a string representation of the value with the specified unit and number format </summary>
		/// <param name="shortUnitIdentifier">True to use the short unit name and false to use the long display name.</param>
		/// <param name="culture">The culture to use for constructing the string, or null to use the default localization
		/// settings.</param>
		public static string ToString(double value, ByteUnit unit, string numberFormat, bool shortUnitIdentifier, 
			CultureInfo culture = null)
		{
			if (shortUnitIdentifier)
			{
				// The number is formatted with the culture argument, or the current culture if it is
				// null. The culture argument also selects the resource text of the unit name.
				return String.Format(
					Strings.ByteUnitFormat,
					value.ToString(numberFormat, culture),
					Strings.ResourceManager.GetString(_SHORT_BYTE_UNIT_IDENTIFIERS[(int)unit], culture));
			}
			else
			{
				return String.Format(
					Strings.ByteUnitFormat,
					value.ToString(numberFormat, culture),
					Strings.ResourceManager.GetString(_LONG_BYTE_UNIT_IDENTIFIERS[(int)unit], culture));
			}
		}

		/// <summary>Parses a string containing a byte size in this format: [double][optional space][Unit]
		/// The unit must be found otherwise FormatException will be thrown. </summary>
		public static double Parse(string value, out ByteUnit byteUnit, CultureInfo culture = null)
		{
			ArgumentChecker.CheckNotNull(value, "value");

			string sizeUnitString;
			int sizeUnitIndex;
			// The unit is found before the number is parsed, because its text must be removed
			// before double.Parse can read the number.
			byteUnit = ParseByteUnit(value, out sizeUnitIndex, out sizeUnitString);

			// If the size unit could not be found.
			if (sizeUnitIndex < 0)
			{
				throw new FormatException(
					"The format of value could not be recognized. Expected example: 200 MB");
			}
			// Every occurrence of the matched unit text is removed before trimming. For example,
			// "200 MiB" becomes "200".
			value = value.Replace(sizeUnitString, String.Empty).Trim();

			// A null culture falls back to the current culture for the decimal and group
			// separators.
			return double.Parse(value, culture == null ? CultureInfo.CurrentCulture : culture);
		}

		/// <summary>Attempts to find a byte unit name in the string. If one is found this method returns the
		/// matching ByteUnit and sets index to the position where it was found. Otherwise index is set to -1 and
		/// the returned value is meaningless.</summary>
		/// <param name="index">The out index where the byte unit name was found, or -1.</param>
		/// <returns>The ByteUnit. This value should be inspected only if (index &gt;= 0). Otherwise the value is
		/// meaningless (default: ByteUnit.Byte)</returns>
		public static ByteUnit ParseByteUnit(string value, out int index)
		{
			string byteUnitType;
			return ParseByteUnit(value, out index, out byteUnitType); // do resolution entirely by calling overloaded method
		}

		/// <summary>Attempts to find a byte unit name in the string. If one is found this method returns the
		/// matching ByteUnit, sets index to the position where it was found and byteUnitType to the unit name found.
		/// Otherwise index is set to -1 and the returned value is meaningless.</summary>
		/// <param name="index">The out index where the byte unit name was found, or -1.</param>
		/// <param name="byteUnitType">The unit name found in the input string, or null.</param>
		/// <returns>The ByteUnit. This value should be inspected only if (index &gt;= 0). Otherwise the value is
		/// meaningless (default: ByteUnit.Byte)</returns>
		private static ByteUnit ParseByteUnit(string value, out int index, out string byteUnitType)
		{
			ArgumentChecker.CheckNotNull(value, "value");

			// Units are checked in ascending order, short name before long name, and the first hit
			// wins. If a name contains a name checked earlier, the earlier unit is returned.
			for (int byteUnitIndex = 0; byteUnitIndex < _SHORT_BYTE_UNIT_IDENTIFIERS.Length; byteUnitIndex++)
			{
				ByteUnit byteUnit = (ByteUnit)byteUnitIndex;

				// Check the short unit name
				byteUnitType = Strings.ResourceManager.GetString(_SHORT_BYTE_UNIT_IDENTIFIERS[byteUnitIndex]);
				// This is an ordinal, case-sensitive search on the resource text for the current
				// UI culture.
				index = value.IndexOf(byteUnitType, StringComparison.Ordinal);
				if (index >= 0)
				{
					return byteUnit;
				}

				// Check the long unit name
				byteUnitType = Strings.ResourceManager.GetString(_LONG_BYTE_UNIT_IDENTIFIERS[byteUnitIndex]);
				index = value.IndexOf(byteUnitType, StringComparison.Ordinal);
				if (index >= 0)
				{
					return byteUnit;
				}
			}

			byteUnitType = null; // none found
			index = -1;
			return ByteUnit.Byte;
		}
	}

}
