/*
 * Turns a symbol name into a list of access steps. The scanner cuts the text into tokens on
 * demand, and the parser keeps one token of lookahead in _token. For each identifier it appends a
 * component step, and for each bracketed list of integers an index step. Parsing stops at the
 * first syntax error, so Messages holds at most one entry and Result keeps the steps found before
 * it. Parse must run before Result or Messages is read; for example, "a[2,-1].x" yields a
 * component a, an index [2,-1] and a component x.
 */
using System.Collections.Generic;
using System.Globalization;

namespace PELTELOR.ElreVia.DataSourcesProviderSymbolic.DataModel
{
	internal enum PlcHandlerItemTokenType
	{
		Identifier,
		Number,
		Dot,
		OpenBracket,
		CloseBracket,
		Comma,
		Invalid,
		End
	}

	internal class PlcHandlerItemToken
	{
		private readonly string _text;
		private readonly PlcHandlerItemTokenType _type;

		internal PlcHandlerItemToken(string text, PlcHandlerItemTokenType type)
		{
			_text = text;
			_type = type;
		}

		internal string Text { get { return _text; } }

		internal PlcHandlerItemTokenType Type { get { return _type; } }
	}

	/// <summary>
	/// Splits a symbol name such as <c>Application.PLC_PRG.aPoints[2,-1].x</c> into tokens
	/// </summary>
	internal class PlcHandlerItemScanner
	{
		private readonly string _text;
		private int _pos;

		internal PlcHandlerItemScanner(string text)
		{
			// A null name is scanned as empty, so the first token is End and the parser reports
			// "Identifier expected at end of name".
			_text = text ?? string.Empty;
		}

		internal PlcHandlerItemToken Next()
		{
			if (_pos >= _text.Length)
			{
				return new PlcHandlerItemToken(string.Empty, PlcHandlerItemTokenType.End);
			}
			int start = _pos;
			// Each token consumes at least one character, so repeated calls always reach End.
			char c = _text[_pos++];
			PlcHandlerItemTokenType type;
			if (char.IsLetter(c) || c == '_')
			{
				while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || _text[_pos] == '_'))
				{
					_pos++;
				}
				type = PlcHandlerItemTokenType.Identifier;
			}
			else if (char.IsDigit(c) || c == '-')
			{
				// A '-' starts a number even with no digits after it. "-" alone becomes a Number
				// token that int.TryParse later rejects, and "2a" gives Number "2" followed by
				// Identifier "a".
				while (_pos < _text.Length && char.IsDigit(_text[_pos]))
				{
					_pos++;
				}
				type = PlcHandlerItemTokenType.Number;
			}
			else
			{
				switch (c)
				{
					case '.': type = PlcHandlerItemTokenType.Dot; break;
					case '[': type = PlcHandlerItemTokenType.OpenBracket; break;
					case ']': type = PlcHandlerItemTokenType.CloseBracket; break;
					case ',': type = PlcHandlerItemTokenType.Comma; break;
					// Any other character, a space included, becomes a one-character Invalid
					// token.
					default: type = PlcHandlerItemTokenType.Invalid; break;
				}
			}
			return new PlcHandlerItemToken(_text.Substring(start, _pos - start), type);
		}
	}

	internal abstract class PlcHandlerHelpExpression
	{
	}

	/// <summary>A component access: <c>.x</c></summary>
	internal class PlcHandlerHelpExpressionCompo : PlcHandlerHelpExpression
	{
		private readonly string _component;

		internal PlcHandlerHelpExpressionCompo(PlcHandlerItemToken token)
		{
			_component = token.Text;
		}

		internal string Component { get { return _component; } }
	}

	/// <summary>An index access: <c>[2,-1]</c></summary>
	internal class PlcHandlerHelpExpressionIndex : PlcHandlerHelpExpression
	{
		private readonly IList<int> _dimensions;

		internal PlcHandlerHelpExpressionIndex(IList<int> dimensions)
		{
			_dimensions = dimensions;
		}

		/// <summary>The index value of each dimension</summary>
		internal IList<int> Dimensions { get { return _dimensions; } }
	}

	/// <summary>
	/// Parses a symbol name into its access path:
	/// Identifier { '.' Identifier | '[' Integer { ',' Integer } ']' }
	/// </summary>
	internal class PlcHandlerExpressionParser
	{
		private readonly PlcHandlerItemScanner _scanner;
		private readonly List<PlcHandlerHelpExpression> _result = new List<PlcHandlerHelpExpression>();
		private readonly List<string> _messages = new List<string>();
		private PlcHandlerItemToken _token;

		internal PlcHandlerExpressionParser(PlcHandlerItemScanner scanner)
		{
			_scanner = scanner;
		}

		internal IList<PlcHandlerHelpExpression> Result { get { return _result; } }

		/// <summary>The syntax errors; the Result is incomplete when there are any</summary>
		internal IEnumerable<string> Messages { get { return _messages; } }

		internal void Parse()
		{
			// Primes the lookahead. The name must begin with an identifier, so "[1]" fails at
			// once.
			_token = _scanner.Next();
			bool ok = ParseComponent();
			while (ok && _token.Type != PlcHandlerItemTokenType.End)
			{
				if (_token.Type == PlcHandlerItemTokenType.Dot)
				{
					// The dot is consumed here and an identifier must follow, so "a..b" fails with
					// "Identifier expected at '.'".
					_token = _scanner.Next();
					ok = ParseComponent();
				}
				else if (_token.Type == PlcHandlerItemTokenType.OpenBracket)
				{
					// The '[' is still current; the first Next inside ParseIndex consumes it.
					ok = ParseIndex();
				}
				else
				{
					// For example, "a b" stops at the Invalid space token with "Unexpected ' '",
					// and "a]" stops with "Unexpected ']'".
					ok = Error(ErrorMessages.UnexpectedToken);
				}
			}
		}

		private bool ParseComponent()
		{
			if (_token.Type != PlcHandlerItemTokenType.Identifier)
			{
				return Error(ErrorMessages.IdentifierExpected);
			}
			_result.Add(new PlcHandlerHelpExpressionCompo(_token));
			_token = _scanner.Next();
			return true;
		}

		private bool ParseIndex()
		{
			List<int> dimensions = new List<int>();
			do
			{
				_token = _scanner.Next();
				int value;
				// A Number token can still fail here, for example "-" or a value beyond the int
				// range such as "99999999999".
				if (_token.Type != PlcHandlerItemTokenType.Number || !int.TryParse(_token.Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
				{
					return Error(ErrorMessages.IndexExpected);
				}
				dimensions.Add(value);
				_token = _scanner.Next();
			} while (_token.Type == PlcHandlerItemTokenType.Comma);

			// "a[1" ends with "Unexpected end of name", and "a[1;" with "Unexpected ';'".
			if (_token.Type != PlcHandlerItemTokenType.CloseBracket)
			{
				return Error(ErrorMessages.UnexpectedToken);
			}
			_result.Add(new PlcHandlerHelpExpressionIndex(dimensions));
			_token = _scanner.Next();
			return true;
		}

		private bool Error(string message)
		{
			_messages.Add(message + (_token.Type == PlcHandlerItemTokenType.End ? "end of name" : "'" + _token.Text + "'"));
			return false;
		}
	}
}
