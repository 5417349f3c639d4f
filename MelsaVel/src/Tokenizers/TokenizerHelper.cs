/*
 * Splits a SQL string into statements and words by running QueryTokenizer or StringTokenizer over
 * OriginalSQL. Each method builds a fresh tokenizer, so calls do not depend on each other, except
 * that IsInQuote reflects only the most recent GetAllWords call.
 */
using System.Collections.Generic;

namespace MelsaVel.Source.Tokenizers
{
	public class TokenizerHelper
	{
		public TokenizerHelper(string originalSql)
		{
			OriginalSQL = originalSql;
		}

		public List<string> SplitStringIntoQueries()
		{
			QueryTokenizer qt = new QueryTokenizer(OriginalSQL);
			Queue<MelsaVel.Source.Tokenizers.Token> tokens = qt.GetTokens();

			if (tokens.Count == 0)
			{
				// With no boundary tokens, the whole text, even if empty or whitespace, is
				// returned as one query.
				return new List<string>() { OriginalSQL };
			}

			List<string> queries = new List<string>();

			int lastIndex = 0;

			foreach (MelsaVel.Source.Tokenizers.Token t in tokens)
			{
				// Each token position is taken as the last character of a statement and is
				// included in the slice; for "a;b" with a token at 1, this yields "a;" and sets
				// lastIndex to 2.
				string query = OriginalSQL.Substring(lastIndex, t.Position - lastIndex + 1);
				queries.Add(query);

				lastIndex = t.Position + 1;
			}

			// Text after the last token is added only when it holds more than whitespace.
			if (lastIndex < OriginalSQL.Length && !string.IsNullOrWhiteSpace(OriginalSQL.Substring(lastIndex)))
			{
				queries.Add(OriginalSQL.Substring(lastIndex));
			}

			return queries;
		}

		public List<string> GetAllWords(int checkPosition)
		{
			StringTokenizer st = new StringTokenizer(OriginalSQL);

			Queue<MelsaVel.Source.Tokenizers.Token> tokens = st.GetTokens(checkPosition);

			// Saves the quote state reached during tokenizing so callers can read it after this
			// call.
			IsInQuote = st.IsInQuote;

			List<string> wordsInsideQuery = new List<string>();

			foreach (var item in tokens)
			{
				wordsInsideQuery.Add(item.Value);
			}

			return wordsInsideQuery;
		}

		public int FirstQueryPosition()
		{
			QueryTokenizer qt = new QueryTokenizer(OriginalSQL);
			Token firstToken = qt.GetFirstToken();

			if (firstToken != null)
			{
				return firstToken.Position;
			}
			// -1 means no boundary token was found.
			return -1;
		}

		public int LastQueryPosition()
		{
			QueryTokenizer qt = new QueryTokenizer(OriginalSQL);
			Token lastToken = qt.GetLastToken();

			if (lastToken != null)
			{
				return lastToken.Position;
			}
			return -1;
		}

		public bool IsInQuote { get; private set; }

		public string OriginalSQL;
	}
}
