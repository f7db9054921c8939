/*
 * Keeps a static table of named console cursor positions that can be saved, read, removed and
 * restored, and writes single-line console output. That output is either a text bar sized from a
 * fraction or text that overwrites the rest of the current line without moving to the next one.
 * The position table is one static dictionary shared by every caller in the process.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GardeNo.Utilities
{
	public class ConsoleUtilities
	{
		/// <summary>
		/// Each entry holds {top, left} in that order, and RestoreCursorPosition reads it back in
		/// the same order.
		/// </summary>
		static Dictionary<string, int[]> s_cursorPositions = new Dictionary<string, int[]>();

		public static void RememberCursorPosition(string name)
		{
			ArgumentChecker.CheckNotNull(name, @"name");

			s_cursorPositions[name] = new int[] {Console.CursorTop, Console.CursorLeft};
		}

		public static void RemoveCursorPosition(string name)
		{
			ArgumentChecker.CheckNotNull(name, @"name");

			s_cursorPositions.Remove(name);
		}

		public static int[] GetCursorPosition(string name)
		{
			ArgumentChecker.CheckNotNull(name, @"name");

			// An unknown name throws KeyNotFoundException here, while RestoreCursorPosition
			// silently ignores it.
			return s_cursorPositions[name];
		}

		public static void RestoreCursorPosition(string name)
		{
			ArgumentChecker.CheckNotNull(name, @"name");

			if (s_cursorPositions.ContainsKey(name))
			{
				int[] cursorPosition = s_cursorPositions[name];
				Console.CursorTop = cursorPosition[0];
				Console.CursorLeft = cursorPosition[1];
			}
		}


		public static void WritePercentBar(double value, string pattern, char barchar, char spacechar, int barWidth)
		{
			StringBuilder bar = new StringBuilder(barWidth);
			// value is a fraction: with barWidth 20, a value of 0.5 gives 10 bar characters and 10
			// spaces. A value above 1 makes the bar longer than barWidth.
			int limit = (int) Math.Round(value*barWidth);
			for (int i = 0; i < limit; i++)
			{
				bar.Append(barchar);
			}
			for (int i = limit; i < barWidth; i++)
			{
				bar.Append(spacechar);
			}
			// The pattern receives the bar as {0} and the raw value as {1}.
			Console.Write(pattern, bar, value);
		}

		public static void ReplaceLine(string text)
		{
			Console.CursorLeft = 0;
			AppendAtCurrentLine(text);
		}

		public static void AppendAtCurrentLine(string text)
		{
			int currentLineCursor = Console.CursorTop;
			int currentPosInLine = Console.CursorLeft;

			// When the cursor is already at the window's right edge, nothing fits.
			if (Console.WindowWidth - currentPosInLine == 0)
				return;

			// Cuts the text to the columns that are left: at column 70 of an 80-wide window, at
			// most 10 characters are written.
			text = text.Substring(0, Math.Min(text.Length, Console.WindowWidth - currentPosInLine));

			StringBuilder buffer = new StringBuilder();
			// Pads the line out to the right edge so that characters from earlier, longer output
			// are erased.
			if (text.Length + currentPosInLine < Console.WindowWidth)
			{
				for (int i = text.Length + currentPosInLine; i < Console.WindowWidth; i++)
				{
					buffer.Append(' ');
				}
			}

			Console.Write(text);
			Console.Write(buffer.ToString());
			// Writing up to the last column can wrap the cursor, so the row is restored. If the
			// text filled the line, the cursor goes back to where writing began; otherwise it sits
			// just after the text.
			Console.CursorTop = currentLineCursor;
			if (text.Length + currentPosInLine >= Console.WindowWidth)
			{
				Console.CursorLeft = currentPosInLine;
			}
			else
			{
				Console.CursorLeft = text.Length + currentPosInLine;
			}
		}
	}
}
