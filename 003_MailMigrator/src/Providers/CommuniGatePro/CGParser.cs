using System;
using System.Text;

using MailMigrator.Utils;
using MailMigrator.Core.Logging;

namespace MailMigrator.Providers.CommuniGatePro
{
	/// <summary>
	/// Parser class for Communigate Pro
	/// </summary>
	public class CGParser : Parser
	{
		/// <summary>
		/// Initializes a new instance of the CGParser class
		/// </summary>
		/// <param name="Text"></param>
		/// <param name="fromFile"></param>
		public CGParser(string Text, bool fromFile)
			: base(Text, fromFile)
		{
		}

		/// <summary>
		/// Initializes a new instance of the CGParser class
		/// </summary>
		/// <param name="fileName"></param>
		public CGParser(string fileName)
			: base(fileName, true)
		{
		}

		/// <summary>
		/// Gets values of the parser
		/// </summary>
		/// <returns></returns>
		public System.Collections.Hashtable GetValues()
		{
			System.Collections.Hashtable ht = new System.Collections.Hashtable();
			GetValues(ht, null);
			return ht;
		}

		/// <summary>
		/// Returns a value used C-style encoding in quotes
		/// </summary>
		/// <param name="Value"></param>
		/// <returns></returns>
		public static string ParseCString(string Value)
		{
			// Strings without a backslash are returned unchanged, null and empty included.
			if (Value != null && Value.Length > 0 && Value.IndexOf('\\') >= 0)
			{
				StringBuilder sb = new StringBuilder(Value.Length);
				for (int i = 0; i < Value.Length; i++)
				{
					if (Value[i] == '\\' && i + 1 < Value.Length)
					{
						// A digit after the backslash takes exactly three decimal digits, so
						// "\065" gives 'A'; fewer than three characters left makes Substring
						// throw.
						if (char.IsDigit(Value, i + 1))
						{
							sb.Append((char)ushort.Parse(Value.Substring(i + 1, 3)));
							i += 3;
						}
						else if (Value[i + 1] == 'x' || Value[i + 1] == 'X')
						{
							// A hex escape reads two digits, so "\x41" gives 'A'; i moves to the
							// second digit here, and the loop step passes it.
							sb.Append((char)ushort.Parse(Value.Substring(i + 2, 2),
								System.Globalization.NumberStyles.AllowHexSpecifier));
							i += 3;
						}
						else if (Value[i + 1] == 'n')
						{
							// \n, \r and \e all become CRLF.
							sb.Append("\r\n");
							i++;
						}
						else if (Value[i + 1] == 'r')
						{
							sb.Append("\r\n");
							i++;
						}
						else if (Value[i + 1] == 'e')
						{
							sb.Append("\r\n");
							i++;
						}
						else
						{
							// Any other escaped character is kept as is, so "\\" gives one
							// backslash and "\"" a quote.
							sb.Append(Value[i + 1]);
							i++;
						}
					}
					else
						sb.Append(Value[i]);
				}
				Value = sb.ToString();
			}
			return Value;
		}

		/// <summary>
		/// Started tells whether the opening "(" was already consumed by the caller; a nested "("
		/// recurses and its list is added as a single element.
		/// </summary>
		private System.Collections.ArrayList ParseArray(bool Started)
		{
			System.Collections.ArrayList res = new System.Collections.ArrayList();
			string Word;
			string tmpValue = string.Empty;
			bool NestedValue = false;

			while ((Word = NextWord()) != null)
				if (Word == "(")
				{
					if (Started)
					{
						res.Add(ParseArray(true));
						NestedValue = true;
					}
					else
						Started = true;
				}
				else if (Word == ")")
					if (!Started)
					{
						Logger.Warning("Cannot parse CommuniGate Pro data. '()' balance failed.");
						break;
					}
					else
					{
						// NestedValue stops a nested list being followed by an empty string
						// element for the same slot.
						if (!NestedValue)
							res.Add(StringUtils.UnQuoteString(tmpValue));
						break;
					}
				else if (Word == ",")
				{
					if (!NestedValue)
						res.Add(StringUtils.UnQuoteString(tmpValue));
					NestedValue = false;
					tmpValue = string.Empty;
				}
				else
					tmpValue += Word;
			return res;
		}

		/// <summary>
		/// Fills res with key = value; pairs until stopString or the end of input; a bare "{"
		/// section is merged into the same table, not nested.
		/// </summary>
		private void GetValues(System.Collections.Hashtable res, string stopString)
		{
			string Word;
			while ((Word = NextWord()) != null)
			{
				if (stopString != null && Word == stopString)
				{
					// end parsing
					return;
				}

				if (Word == "{")
				{
					// parse as section
					GetValues(res, "}");
				}
				else
				{
					string key = StringUtils.UnQuoteString(Word);
					Word = NextWord();
					if (Word == "=")
					{
						// parse value
						Word = NextWord();
						object val = null;
						if (Word == "{")
						{
							// nested section
							val = GetNestedValue();
							Word = NextWord(); //end of section
						}
						else if (Word == "(")
						{
							val = ParseArray(true);
							Word = NextWord();
						}
						else
						{
							string resultStr = Word;
							// A plain value takes every word up to ";", so words separated by
							// spaces are joined with no space between them.
							while ((Word = NextWord()) != ";" && Word != null)
								resultStr += Word;
							val = StringUtils.UnQuoteString(resultStr);
						}

						// check result
						if (Word == ";" || Word == null)
						{
							if (res.ContainsKey(key))
							{
								Logger.Debug("CGParser.Configuration key refinition: {0}", key);
								// A repeated key keeps the last value.
								res[key] = val;
							}
							else
							{
								res.Add(key, val);
							}
						}
						else
						{
							Logger.Warning("Cannot parse CommuniGate Pro data. Expected ';', but '{0}' found", Word);
						}
					}
					else
					{
						Logger.Warning("Cannot parse CommuniGate Pro data. Expected '=', but '{0}' found", Word);
					}
				} //value
			} //while
		}

		private System.Collections.Hashtable GetNestedValue()
		{
			System.Collections.Hashtable res = new System.Collections.Hashtable();
			GetValues(res, "}");
			return res;
		}

		protected override bool IsOpenQuote(string data, int position)
		{
			if (base.IsOpenQuote(data, position))
			{
				// A quote right after a backslash is escaped and doesn't open or close a string.
				if (data[position] == '"' && position > 0 && data[position - 1] == '\\')
					return false;
				else
					return true;
			}
			return false;
		}

		protected override bool IsCloseQuote(string data, int startposition, int position)
		{
			if (base.IsCloseQuote(data, startposition, position))
			{
				// A quote after an odd run of backslashes is escaped; "\\" is an escaped backslash.
				int backslashes = 0;
				while (position - backslashes - 1 > startposition && data[position - backslashes - 1] == '\\')
					backslashes++;
				if (data[position] == '"' && backslashes % 2 == 1)
					return false;
				else
					return true;
			}
			return false;
		}

		protected override bool IsWordDelimiter(string data, int position)
		{
			if (base.IsWordDelimiter(data, position))
				return true;

			if (data[position] == ';' || data[position] == '=')
				return true;

			return false;
		}

		/// <summary>
		/// Only a "#" at the very start of the data counts as a comment; "#" anywhere else is kept
		/// as data.
		/// </summary>
		protected override bool IsOpenLineComment(string data, int position)
		{
			// We do not parse end of line comment (often in CGP file)
			// but in global settings there is a special settings. They start with #. We must parse only start.
			return position == 0 && data[position] == '#';
		}

		/// <summary>
		/// Parses size
		/// </summary>
		/// <param name="size"></param>
		/// <returns></returns>
		public static long ParseSize(string size)
		{
			// Null gives 0 and "unlimited" in any case gives -1; only the upper-case G, M and K
			// suffixes are known, so "2M" gives 2097152, while "2m" makes long.Parse throw.
			long res = 0;
			if (size != null)
			{
				if (string.Compare(size, "unlimited", true) == 0)
				{
					res = -1;
				}
				else if (size.EndsWith("G"))
				{
					res = long.Parse(size.Substring(0, size.Length - 1)) * 1024 * 1024 * 1024;
				}
				else if (size.EndsWith("M"))
				{
					res = long.Parse(size.Substring(0, size.Length - 1)) * 1024 * 1024;
				}
				else if (size.EndsWith("K"))
				{
					res = long.Parse(size.Substring(0, size.Length - 1)) * 1024;
				}
				else
				{
					res = long.Parse(size);
				}
			}
			return res;
		}
	}
}
