using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GardeNo.Utilities.Extensions
{
  /// <summary>
  /// Provides extensions to array objects.
  /// </summary>
  public static class ArrayExtension
  {
    /// <summary>
    /// Compares to arrays for equality.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="array"></param>
    /// <param name="compareArray"></param>
    /// <param name="sort"></param>
    /// <returns></returns>
    public static bool ArrayEquals<T>(this T [] array, T [] compareArray, bool sort = false)
    {
      if (array == compareArray) return true;
      if (array == null || compareArray == null) return false;
      if (array.Length != compareArray.Length) return false;
      if (sort)
      {
        // Sorting happens in place, so with sort set both caller arrays stay reordered afterwards.
        Array.Sort(array);
        Array.Sort(compareArray);
      }

      for (int i=0;i<array.Length;i++)
      {
        if (!Equals(array[i], compareArray[i])) return false;
      }

      return true;
    }
    
    /// <summary>
    /// Appends a single item to the current array.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="array"></param>
    /// <param name="newValue"></param>
    /// <returns></returns>
    public static T [] Add<T>(this T [] array, T newValue, int insertIndex = -1)
    {
      if (array == null)
      {
        return new T[] {newValue};
      }
      else
      {
        T [] ta = new T [array.Length + 1];
        // An index outside 0..Length-1 appends instead. Inserting c at 1 into [a,b] gives [a,c,b].
        if (insertIndex >= 0 && insertIndex < array.Length)
        {
          if (insertIndex > 0)
          {
            Array.Copy(array, 0, ta, 0, insertIndex);
          }

          // Shifts the tail one slot right, leaving insertIndex free for the new value.
          Array.Copy(array, insertIndex, ta, insertIndex + 1, array.Length - insertIndex);
          ta[insertIndex] = newValue;
        }
        else
        {
          Array.Copy(array, 0, ta, 0, array.Length);
          ta[array.Length] = newValue;
        }

        return ta;
      }
    }
    
    /// <summary>
    /// Appends a list of values to the current array.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="array"></param>
    /// <param name="newValues"></param>
    /// <returns></returns>
    public static T [] AddAll<T>(this T [] array, IEnumerable<T> newValues, int insertIndex = -1)
    {
      if (newValues != null)
      {
        if (insertIndex < 0)
        {
          // A negative index means append; this reads array.Length, so array must not be null
          // here.
          insertIndex = array.Length;
        }

        foreach (T v in newValues)
        {
          array  = array.Add(v, insertIndex);
          // Advancing the index keeps the inserted values in their original order.
          insertIndex++;
        }
      }

      return array;
    }

    /// <summary>
    /// Appends a list of values to the current array.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="array"></param>
    /// <param name="newValues"></param>
    /// <returns></returns>
    public static T [] AddAll<T>(this T [] array, params T[] newValues)
    {
      return array.AddAll((IEnumerable<T>) newValues);
    }

    
    /// <summary>
    /// Grows or shrinks the array to the specified length.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="array"></param>
    /// <param name="length"></param>
    /// <param name="shrink"></param>
    /// <returns></returns>
    public static T [] EnsureLength<T>(this T [] array, int length, bool shrink = false)
    {
      ArgumentChecker.CheckRange(length, 0, Int32.MaxValue, "should be a valid length value");
      if (array == null)
      {
        return new T [length];
      }
      else if (array.Length == length)
      {
        return array;
      }
      else if (array.Length > length)
      {
        // Without shrink, a longer array is returned unchanged rather than truncated.
        if (!shrink) return array;
        T [] ta = new T [length];
        Array.Copy(array, 0, ta, 0, length);
        return ta;
      }
      else
      {
        T [] ta = new T [length];
        Array.Copy(array, 0, ta, 0, array.Length);
        return ta;
      }
    }
    
    /// <summary>
    /// Removes an item from the current array.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="array"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static T[] Remove<T>(this T [] array, T value)
    {
      // Only the first occurrence is removed; an absent value returns the same array.
      int x = array.FindIndexOf(value);
      if (x >= 0)
      {
        array = array.Remove(x);
      }

      return array;
    }
    
    /// <summary>
    /// Tells if an element is in the array.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="array"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static bool Contains<T>(this T [] array, T value)
    {
      return array.FindIndexOf(value) >= 0;
    }
    
    /// <summary>
    /// Removes an item from the array at a specific index. This is an alias for RemoveAt().
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="array"></param>
    /// <param name="index"></param>
    /// <returns></returns>
    public static T [] Remove<T>(this T [] array, int index)
    {
      return array.RemoveAt(index);
    }
    
    /// <summary>
    /// Removes an item from the current array with a specific index.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="array"></param>
    /// <param name="index"></param>
    /// <returns></returns>
    public static T[] RemoveAt<T>(this T[] array, int index)
    {
      if (array == null) return null;
      // The index must lie within 0..Length-1. The result is always a new array, one element
      // shorter.
      T[] ta = new T[array.Length - 1];
      if (index > 0)
      {
        Array.Copy(array, 0, ta, 0, index);
      }

      if (index < array.Length - 1)
      {
        Array.Copy(array, index + 1, ta, index, array.Length - index - 1);
      }

      return ta;
    }

    /// <summary>
    /// Locates the index of an element in the array.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="array"></param>
    /// <param name="searchValue"></param>
    /// <param name="occurence"></param>
    /// <returns></returns>
    public static int FindIndexOf<T>(this T [] array, T searchValue, int occurence = 0)
    {
      if (array != null)
      {
        for (int i = 0; i < array.Length; i++)
        {
          // A null search value matches null elements only, so Equals is never called on null.
          if (array[i] == null && searchValue == null)
          {
            // occurence counts the matches to skip: 0 finds the first match, 1 the second.
            if (occurence <= 0) return i;
            occurence--;
          }
          else if (array[i] != null && searchValue != null && array[i].Equals(searchValue))
          {
            if (occurence <= 0) return i;
            occurence--;
          }
        }
      }

      return -1;
    }
    
    /// <summary>
    /// Gets a unique hash code for a common value array.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="elements"></param>
    /// <param name="orderIndependend"></param>
    /// <returns></returns>
    public static int GetArrayHashCode<T>(this IEnumerable<T> elements, bool orderIndependend = false)
    {
      if (elements == null) return 0;
      unchecked
      {
        int result = 17;
        // A multiplier of 1 turns the hash into a plain sum, so element order does not matter. The
        // count is mixed in at the end so that length still counts. Null elements are not allowed.
        int multiplier = orderIndependend ? 1 : 31;
        int count = 0;
        foreach (T element in elements)
        {
          result = (result * multiplier) + element.GetHashCode();
          count++;
        }

        result = result * 31 + count;
        return result;
      }
    }
    
    /// <summary>
    /// Finds the index of the item matching a specific condition, queried by a predicate.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="elements"></param>
    /// <param name="acceptor"></param>
    /// <param name="startIndex"></param>
    /// <returns></returns>
    public static int FindIndex<T>(this IEnumerable<T> elements, Predicate<T> acceptor, int startIndex = 0)
    {
      if (elements == null) return -1;
      int i = 0;
      IEnumerator<T> it = elements.GetEnumerator();
      // Skips the first startIndex elements. The returned index counts from the start of the
      // sequence, not from startIndex.
      while (i < startIndex && it.MoveNext())
      {
        i++;
      }

      while (it.MoveNext())
      {
        if (acceptor(it.Current)) return i;
        i++;
      }

      return -1;
    }

    /// <summary>
    /// Converts a collection of elements into a string, using a specific renderer pattern and a common separator for the items. The second form
    /// provides support to defining a specific separator to use between the last two elements. This is useful to generate pretty texts like
    /// 'a, b and c' or 'x; y; z' etc.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="elements"></param>
    /// <param name="elementPattern"></param>
    /// <param name="separator"></param>
    /// <param name="lastSeparator"></param>
    /// <returns></returns>
    public static string ToString<T>(this IEnumerable<T> elements, string separator, string elementPattern = null, string lastSeparator = null)
    {
      return elements.ToString(elementPattern == null ? (Func<T, string>) null : t => String.Format(elementPattern, t), separator, lastSeparator);
    }

    /// <summary>
    /// Converts a collection of elements into a string, using a specific renderer function and a common separator for the items. The second form
    /// provides support to defining a specific separator to use between the last two elements. This is useful to generate pretty texts like
    /// 'a, b and c' or 'x; y; z' etc.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="elements"></param>
    /// <param name="elementConverter"></param>
    /// <param name="separator"></param>
    /// <param name="lastSeparator"></param>
    /// <returns></returns>
    public static string ToString<T>(this IEnumerable<T> elements, Func<T, string> elementConverter, string separator, string lastSeparator = null)
    {
      if (separator == null) separator = String.Empty;
      if (elements == null) return String.Empty;
      StringBuilder result = new StringBuilder();
      T[] elements_ = elements.ToArray();
      for (int i = 0; i < elements_.Length; i++)
      {
        T t = elements_[i];
        if (elementConverter != null)
        {
          result.Append(elementConverter(t));
        }
        else
        {
          result.Append(t == null ? "null" : t.ToString());
        }

        if (i < elements_.Length - 1)
        {
          // The last separator only goes between the final two elements, giving "a, b and c".
          if (lastSeparator != null && i == elements_.Length - 2)
          {
            result.Append(lastSeparator);
          }
          else
          {
            result.Append(separator);
          }
        }
      }

      return result.ToString();
    }
  }
}
