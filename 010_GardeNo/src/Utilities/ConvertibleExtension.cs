/*
 * Orders convertible types into chains that run from narrow to wide and end at string. These
 * chains are used to test whether a value is numeric and to pick a type that two values share.
 * FindSuccessor gives the next wider step for a type, and GetConvertibleChain collects those steps
 * widest-first. FindCommonType compares two chains from the wide end and keeps the narrowest type
 * they have in common, and ConvertToCommonType converts to that type through Convert.ChangeType.
 */
using System;
using System.Collections.Generic;

namespace GardeNo.Utilities
{
	public static class ConvertibleExtension
	{
		/// <summary>
		/// This dictionary establishes the narrowest type for each numeric conversion.
		/// The types are returned in this order of preference. 
		/// The last numeric type has string as successor, which mark the end.
		/// Any non-numeric value has the Enum type as parent, ending with string also.
		/// </summary>
		static readonly Dictionary<Type, Type> s_successor;

		/// <summary>
		/// Signed and unsigned types of one size lead to the same wider type: byte and sbyte both
		/// go to short, and int and uint both go to long.
		/// </summary>
		static ConvertibleExtension()
		{
			s_successor = new Dictionary<Type, Type>();

			s_successor[typeof(bool)] = typeof(byte);

			s_successor[typeof(byte)] = typeof(short);
			s_successor[typeof(sbyte)] = typeof(short);
			s_successor[typeof(short)] = typeof(int);
			s_successor[typeof(ushort)] = typeof(int);
			s_successor[typeof(int)] = typeof(long);
			s_successor[typeof(uint)] = typeof(long);
			s_successor[typeof(long)] = typeof(decimal);
			s_successor[typeof(ulong)] = typeof(decimal);
			s_successor[typeof(decimal)] = typeof(double);
			s_successor[typeof(float)] = typeof(double);
			s_successor[typeof(double)] = typeof(string);

			s_successor[typeof(char)] = typeof(string);
			s_successor[typeof(Enum)] = typeof(string);
			s_successor[typeof(DateTime)] = typeof(string);
		}

		private static Type FindSuccessor(Type type)
		{
			// A concrete enum type steps to System.Enum, whose entry then leads to string.
			if (type.IsEnum && type != typeof(Enum))
			{
				return typeof(Enum);
			}

			if (s_successor.ContainsKey(type))
			{
				return s_successor[type];
			}

			// A type with no entry steps straight to string, so its chain holds only the type
			// itself.
			return typeof(string);
		}

		public static bool IsNumeric(this IConvertible value)
		{
			ArgumentChecker.CheckNotNull(value, @"value");

			Type type = value.GetType();

			if (type == typeof(string))
			{
				return false;
			}

			// A value is numeric only if its chain reaches double. bool also qualifies, because it
			// leads to byte.
			while (type != typeof(string))
			{
				if (type == typeof(double))
				{
					return true;
				}

				type = FindSuccessor(type);
			}

			return false;
		}

		public static IConvertible ConvertTo(this IConvertible value, Type targetType)
		{
			ArgumentChecker.CheckNotNull(value, @"value");
			ArgumentChecker.CheckNotNull(targetType, @"targetType");

			return (IConvertible) Convert.ChangeType(value, targetType);
		}

		public static IConvertible ConvertToCommonType(this IConvertible value, IConvertible other)
		{
			ArgumentChecker.CheckNotNull(value, @"value");
			ArgumentChecker.CheckNotNull(other, @"other");

			// Only value is converted; other serves only to choose the target type.
			return value.ConvertTo(value.FindCommonType(other));
		}

		public static Type FindCommonType(this IConvertible value, IConvertible other)
		{
			ArgumentChecker.CheckNotNull(value, @"value");
			ArgumentChecker.CheckNotNull(other, @"other");

			Type[] selfChain = value.GetConvertibleChain();
			Type[] otherChain = other.GetConvertibleChain();
			// Chains are widest-first, so different first entries mean the two values have nothing
			// in common short of string. For example, int starts at double and char starts at
			// char.
			if (selfChain[0] != otherChain[0])
			{
				return typeof(string);
			}

			// int gives [double, decimal, long, int] and float gives [double, float]. They first
			// differ at index 1, so the result is double.
			int limit = Math.Min(selfChain.Length, otherChain.Length);
			for (int i = 1; i < limit; i++) // check for different types
			{
				if (selfChain[i] != otherChain[i])
				{
					return selfChain[i - 1];
				}
			}

			// One chain is a prefix of the other. For int and short the first four entries match,
			// so the result is int.
			return selfChain[limit - 1];
		}

		private static Type[] GetConvertibleChain(this IConvertible value)
		{
			ArgumentChecker.CheckNotNull(value, @"value");

			Type type = value.GetType();
			List<Type> successors = new List<Type>();
			do
			{
				// Inserting at the front leaves the widest type at index 0. string itself appears
				// only when value is a string.
				successors.Insert(0, type);

				if (type != typeof(string))
				{
					type = FindSuccessor(type);
				}
			}
			while (type != typeof(string));

			return successors.ToArray();
		}
	}
}
