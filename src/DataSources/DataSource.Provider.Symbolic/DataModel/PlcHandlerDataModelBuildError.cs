/*
 * Pairs a browsed symbol that could not go into the data model with the reason, and holds the
 * message texts used by the model builder and the expression parser. The entries ending in ": " or
 * " at " are prefixes that take more text. The parser's Error method completes its three texts
 * with the offending token in quotes, or with "end of name".
 */
using PELTELOR.ElreVia.DataSourcesProviderSymbolic.IecVarAccessBrowse;

namespace PELTELOR.ElreVia.DataSourcesProviderSymbolic.DataModel
{
	/// <summary>
	/// A symbol that could not be taken into the data model, and why
	/// </summary>
	public class PlcHandlerDataModelBuildError
	{
		private readonly IecVarAccessBrowsingSymbolInfo _symbol;
		private readonly string _message;

		public PlcHandlerDataModelBuildError(IecVarAccessBrowsingSymbolInfo symbol, string message)
		{
			_symbol = symbol;
			_message = message;
		}

		public IecVarAccessBrowsingSymbolInfo Symbol { get { return _symbol; } }

		public string Message { get { return _message; } }
	}

	/// <summary>
	/// The remaining entries read as complete sentences.
	/// </summary>
	internal static class ErrorMessages
	{
		// the data model builder's
		internal const string UnexpectedTokenType = "Unexpected expression: ";
		internal const string UnexpectedType = "Unexpected type: ";
		internal const string UnexpectedAccessOnStructuredType = "Index access on a structured type";
		internal const string UnexpectedAccessOnArrayType = "Component access on an array type";
		internal const string InconsistentAccessType = "Access differs from the access of an earlier symbol on the same component";
		internal const string InconsistentComponentType = "Type differs from the type of an earlier symbol on the same component";
		internal const string InconsistentArrayAccessRanks = "Number of indexes differs from an earlier access on the same array";
		internal const string InconsistentArrayBaseTypes = "Element type differs from an earlier access on the same array";

		// the expression parser's
		internal const string IdentifierExpected = "Identifier expected at ";
		internal const string IndexExpected = "Integer index expected at ";
		internal const string UnexpectedToken = "Unexpected ";
	}
}
