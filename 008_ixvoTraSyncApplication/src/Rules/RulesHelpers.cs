/*
 * Builds regex patterns for rule matching. GenerateMixedPattern reduces a template to its shape,
 * emitting a counted class for each run of letters, digits, whitespace or listed punctuation, and
 * keeping bracketed text literal. Both generators wrap their core in one envelope, so a match may
 * start only at the string start or after whitespace, and end only at the string end or before
 * whitespace.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Application.Rules;

internal partial class RulesHelpers
{
	/// <summary>
	/// Text between '[' and ']' without the brackets, shortest first; GetBracketsGroupRegex
	/// compiles it.
	/// </summary>
	public const string REGEX_BRACKETS_GROUP_PATTERN = @"(?<=\[).+?(?=\])";

	/// <summary>
	/// Every regex metacharacter in the name is escaped, so the name matches as typed.
	/// </summary>
	public static string GenerateRegexForSubfolders(string filename)
	{
		// For "Tax (A)" the core is "Tax \(A\)".
		string regex = Escape(filename);

		//Configure the regex.
		string patternForSubfolders = @$"((.+)\s+|^){regex}((\s+).+|$)";

		return patternForSubfolders;
	}

	/// <example>
	/// Input: "I77741707"<br/>
	/// Output: "((.+)\s+|^)\p{L}{1}\d{8}((\s+).+|$)"
	/// </example>
	public static string GenerateMixedPattern(string input)
	{
		// The removed set comes from the platform, so which characters survive to the loop differs
		// between Windows and Unix.
		foreach (var ch in Path.GetInvalidFileNameChars())
		{
			input = input.Replace(ch.ToString(), "");
		}

		string regex = "";
		int spacesCount = 0;
		int digitsCount = 0;
		int charCount = 0;
		int symbolsCount = 0;

		// Matches are found once on the cleaned input and consumed in order, one for each '[' the
		// loop reaches.
		var bracketsMatch = GetBracketsGroupRegex().Match(input);

		// i is advanced only inside the body, and each pass takes at most one run of each kind, in
		// a fixed order. For "AB-12 x" the core is \p{L}{2}-{1}\d{2}\s{1}\p{L}{1}.
		for (int i = 0; i < input.Length;)
		{
			int start = i;

			if (i < input.Length && Char.IsLetter(input[i]))
			{
				for (int j = i; j < input.Length; j++)
				{
					if (Char.IsLetter(input[j]))
					{
						charCount++;
						i++;

						// The inner loop breaks on the last character of the run, so i ends on the
						// first character after it.
						if (j == input.Length - 1 || !Char.IsLetter(input[j+1]))
						{
							break;
						}
					}
				}

				// Only the count is kept, so any letters of that count match, in any script.
				regex += $"\\p{{L}}{{{charCount}}}";
				charCount = 0;
			}

			if (i < input.Length && Char.IsDigit(input[i]))
			{
				for (int j = i; j < input.Length; j++)
				{
					if (Char.IsDigit(input[j]))
					{
						digitsCount++;
						i++;

						if (j == input.Length - 1 || !Char.IsDigit(input[j+1]))
						{
							break;
						}
					}
				}

				regex += $"\\d{{{digitsCount}}}";
				digitsCount = 0;
			}

			if (i < input.Length && Char.IsWhiteSpace(input[i]))
			{
				for (int j = i; j < input.Length; j++)
				{
					if (Char.IsWhiteSpace(input[j]))
					{
						spacesCount++;
						i++;

						if (j == input.Length - 1 || !Char.IsWhiteSpace(input[j+1]))
						{
							break;
						}
					}
				}

				regex += $"\\s{{{spacesCount}}}";
				spacesCount = 0;
			}

			CountOtherSymbols(input, '-', ref regex, ref symbolsCount, ref i);
			CountOtherSymbols(input, '_', ref regex, ref symbolsCount, ref i);
			CountOtherSymbols(input, '@', ref regex, ref symbolsCount, ref i);
			CountOtherSymbols(input, '.', ref regex, ref symbolsCount, ref i);
			CountOtherSymbols(input, ',', ref regex, ref symbolsCount, ref i);
			CountOtherSymbols(input, ':', ref regex, ref symbolsCount, ref i);
			CountOtherSymbols(input, ';', ref regex, ref symbolsCount, ref i);
			CountOtherSymbols(input, '(', ref regex, ref symbolsCount, ref i);
			CountOtherSymbols(input, ')', ref regex, ref symbolsCount, ref i);

			// The next bracket match is only used when all brackets in the input pair up. Its
			// inner text is inserted escaped, so it matches as typed, and the two bracket
			// characters are skipped.
			if (i < input.Length && input[i] == '[' && IsBalanced(input))
			{
				regex += Regex.Escape(bracketsMatch.Value);
				i += bracketsMatch.Length + 2;
				bracketsMatch = bracketsMatch.NextMatch();
			}

			// A character that no branch consumes, such as '#' or a '[' in unbalanced input, is
			// skipped and adds nothing to the pattern.
			if (i == start)
			{
				i++;
			}
		}

		//Configure the regex.
		string patternForSubfolders = $@"((.+)\s+|^){regex}((\s+).+|$)";

		return patternForSubfolders;
	}

	/// <summary>
	/// Consumes a run of the given symbol at i and emits it escaped with its count: ".." gives
	/// \.{2}, and "-" gives -{1}.
	/// </summary>
	private static void CountOtherSymbols(string input, char symbol, ref string regex, ref int symbolsCount, ref int i)
	{
		if (input.Contains(symbol.ToString()) && i < input.Length && input[i] == symbol)
		{
			for (int j = i; j < input.Length; j++)
			{
				if (input[j] == symbol)
				{
					symbolsCount++;
					i++;

					if (j == input.Length - 1 || input[j+1] != symbol)
					{
						break;
					}
				}
			}

			regex += $"{Regex.Escape(symbol.ToString())}{{{symbolsCount}}}";
			symbolsCount = 0;
		}
	}

	/// <summary>
	/// Openers are pushed and closers pop the stack, and the result is true when the stack is empty
	/// at the end: "[x]" gives true and "[x" gives false.
	/// </summary>
	private static bool IsBalanced(string input)
	{
		bool isBalanced = false;
		var stack = new Stack<char>();

		foreach (var ch in input) {
			if (ch == '{' || ch == '[' || ch == '(') {
				stack.Push(ch);
			} else if (ch == '}' || ch == ']' || ch == ')') {
				if (stack.Count == 0) {
					isBalanced = false;
				} else {
					char opening = stack.Pop();
					if (!IsMatchingPair(opening, ch)) {
						isBalanced = false;
					}
				}
			}
		}

		if (stack.Count == 0) {
			isBalanced = true;
		} else {
			isBalanced = false;
		}

		return isBalanced;
	}

	private static bool IsMatchingPair(char opening, char closing)
	{
		if (opening == '(' && closing == ')') return true;
		if (opening == '[' && closing == ']') return true;
		if (opening == '{' && closing == '}') return true;
		return false;
	}

	private static string Escape(string input)
	{
		string regex = "";
		foreach (var ch in input)
		{
			if ("()[]{}\\^$.|?*+".Contains(ch))
			{
				regex += Regex.Escape(ch.ToString());
			}
			else
			{
				regex += ch;
			}
		}

		return regex;
	}

	/// <summary>
	/// Splits only on the space character; repeated spaces leave no empty entries, and tabs stay
	/// inside words.
	/// </summary>
	public static List<string> SeparateWords(string input)
	{
		var result = new List<string>();

		string[] words = input.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

		foreach (var word in words)
		{
			result.Add(word);
		}

		return result;
	}
	
	[GeneratedRegex(REGEX_BRACKETS_GROUP_PATTERN)]
	private static partial Regex GetBracketsGroupRegex();

	public static bool IsExactMatch(RuleMatchOptionType matchType) => matchType == RuleMatchOptionType.Exact;

}
