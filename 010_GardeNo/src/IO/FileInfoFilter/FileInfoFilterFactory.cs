/*
 * Turns filter strings into filter objects, and reads or writes them as UTF-8 files with the hbf
 * extension. Every public Parse overload funnels into one WorkVariables instance. That instance
 * tries each known filter parser in turn and passes itself to them, so nested parts come back
 * through it. It also tracks where each nested part starts in the whole text, so parse errors
 * carry absolute positions.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using GardeNo.Utilities;
using GardeNo.IO.FileAccess;

namespace GardeNo.IO.FileInfoFilter
{
public static class FileInfoFilterFactory
{
	public const string FILTER_FILE_EXTENSION="hbf";

	public static IFileInfoFilter Parse(string filterString,bool asPart=false)
	{
		return Parse(filterString,asPart,null,out _);
	}

	public static IFileInfoFilter Parse(string filterString,bool asPart,
		out IEnumerable<ParsePosition> parseErrors)
	{
		return Parse(filterString,asPart,null,out parseErrors);
	}

	public static IFileInfoFilter Parse(string filterString,bool asPart,
		Type expectedType,out IEnumerable<ParsePosition> parseErrors)
	{
		WorkVariables w=new WorkVariables();
		IFileInfoFilter result=w.Parse(new ParsePosition(filterString,0),asPart,
			expectedType);
		parseErrors=w.GetErrors();
		return result;
	}

	public static IEnumerable<string> FindFilterFiles(string path,
		IFileAccessBasicRead fileAccess)
	{
		ArgumentChecker.CheckNotNull(path,"path");
		ArgumentChecker.CheckNotNull(fileAccess,"fileAccess");
		return fileAccess.ListEntries(path,false,true,false,"*."+
			FILTER_FILE_EXTENSION);
	}

	public static IFileInfoFilter ReadFilterFromFile(string path,
		IFileAccessBasicRead fileAccess,out IEnumerable<ParsePosition> parseErrors)
	{
		ArgumentChecker.CheckNotNull(path,"path");
		ArgumentChecker.CheckNotNull(fileAccess,"fileAccess");
		using (FileStream fileStream=fileAccess.OpenRead(path))
		using (StreamReader streamReader=new StreamReader(fileStream,Encoding.UTF8))
		{
			// The file holds the part form that WriteFilterToFile writes, so it is parsed with
			// asPart set.
			return Parse(streamReader.ReadToEnd(),true,out parseErrors);
		}
	}

	public static void WriteFilterToFile(string path,IFileInfoFilter fileInfoFilter,
		IFileAccessBasic fileAccess)
	{
		ArgumentChecker.CheckNotNull(path,"path");
		ArgumentChecker.CheckNotNull(fileInfoFilter,"fileInfoFilter");
		ArgumentChecker.CheckNotNull(fileAccess,"fileAccess");
		// FileMode.Create replaces any existing file, and FileShare.None keeps other openers out
		// while writing.
		using (FileStream fileStream=fileAccess.Open(path,FileMode.Create,
			System.IO.FileAccess.Write,FileShare.None,CopyFileOptions.None))
		using (StreamWriter streamWriter=new StreamWriter(fileStream,Encoding.UTF8))
		{
			streamWriter.Write(fileInfoFilter.GetFilterString(true));
		}
	}

	#region Nested classes

	private sealed class WorkVariables : ICreateFileInfoFilter
	{
		/// <summary>
		/// The parsers are tried in this order and the first non-null result wins, so a narrower
		/// parser has to come before one that would also accept its text; GroupFileInfoFilter.Parse
		/// comes last.
		/// </summary>
		private static readonly Func<string,bool,ICreateFileInfoFilter,
			IFileInfoFilter>[] CREATE_FUNCS=new Func<string,bool,ICreateFileInfoFilter,
			IFileInfoFilter>[]
		{
			FullNamePatternFileInfoFilter.Parse,FilePathFileInfoFilter.Parse,
			FileNameFileInfoFilter.Parse,FileSizeFileInfoFilter.Parse,
			FileAgeFileInfoFilter.Parse,IncludeExcludeFileInfoFilter.Parse,
			GroupFileInfoFilter.Parse
		};

		private int globalPosition;
		private readonly List<ParsePosition> errors=new List<ParsePosition>();

		public WorkVariables()
		{
		}

		public IFileInfoFilter Parse(ParsePosition text,bool asPart=false)
		{
			return Parse(text,asPart,null);
		}

		internal IFileInfoFilter Parse(ParsePosition text,bool asPart,Type type)
		{
			ArgumentChecker.CheckNotNull(text,"text");
			// globalPosition is the absolute offset of the current text. Each nested call adds its
			// own start, and the finally block restores the old value, so sibling parts are
			// measured from their parent's offset.
			int oldPos=globalPosition;
			try
			{
				globalPosition+=text.Position;
				string originalText=text.Text;
				Func<string,bool,ICreateFileInfoFilter,IFileInfoFilter> expectedFunc=
					null;
				if (type!=null)
				{
					// When a type is requested, the parser declared by that type runs first; if it
					// returns null, all the others are still tried.
					expectedFunc=CREATE_FUNCS.FirstOrDefault(
						createFunc => createFunc.Method.DeclaringType==type);
					if (expectedFunc!=null)
					{
						IFileInfoFilter filter=expectedFunc(originalText,asPart,this);
						if (filter!=null) return filter;
					}
				}
				foreach (Func<string,bool,ICreateFileInfoFilter,
					IFileInfoFilter> createFunc in CREATE_FUNCS)
				{
					if (createFunc==expectedFunc) continue;
					IFileInfoFilter filter=createFunc(originalText,asPart,this);
					if (filter!=null) return filter;
				}
				// No parser accepted the text, so the error points at its start.
				AddError(new ParsePosition(text.Text,0));
				return null;
			}
			finally
			{
				globalPosition=oldPos;
			}
		}

		public int GetPosition()
		{
			return globalPosition;
		}

		/// <summary>
		/// Positions arrive relative to the current text, and adding globalPosition makes them
		/// absolute: a part starting at 12 that reports position 3 is stored as 15.
		/// </summary>
		public void AddError(ParsePosition pos)
		{
			ArgumentChecker.CheckNotNull(pos,"pos");
			errors.Add(new ParsePosition(pos.Text,globalPosition+pos.Position));
		}

		public IList<ParsePosition> GetErrors()
		{
			return errors;
		}
	}

	#endregion
}
}
