/*
 * Turns a flat list of browsed PLC symbols, each named by an access path such as a.b[2], into a
 * tree of variables and of struct, array and scalar types. Build parses each symbol it accepts
 * into a chain of component and index expressions. It walks that chain through TempTypeTable,
 * which hands out one shared type per path prefix, while the structure and array adapters add
 * components, dimensions and leaf types to those shared types. Top-level names become components
 * of one implicit struct, whose components are exposed as ToplevelVariables. TypesMerger then
 * folds structurally identical struct types into one, and a previous browse result, when given,
 * keeps generated type names stable between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.DataSourcesObject.Provider;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.DataSourcesProviderSymbolic.IecVarAccessBrowse;

namespace PELTELOR.ElreVia.DataSourcesProviderSymbolic.DataModel
{
	public class PlcHandlerDataModelBuilder
	{
		#region Construction
	
		/// <summary>
		/// All work happens here. The type table is seeded from the previous browse before Build
		/// runs, so reusable names and locked numbers are known when the first type is named.
		/// Results are then read through the properties.
		/// </summary>
		public PlcHandlerDataModelBuilder (IecVarAccessBrowsingSymbolInfo[] symbols, LastBrowseInfo optLastBrowseResult, PlcHandlerEnumType[] enumTypes = null)
		{
			_typeTable = new TempTypeTable (optLastBrowseResult?.VarsAndTypes);
			_optLastBrowseResult = optLastBrowseResult;
			_enumTypes = enumTypes;
			Build (symbols);
		}

		#endregion

		#region Public members

		/// <summary>
		/// Without a previous browse, full support is assumed. Otherwise the previous result's
		/// compatibility info is passed on as is; it may be absent, a case the sort in
		/// GetWorkingList also allows for.
		/// </summary>
		public CompatibilityBrowseInfo CompatibilityBrowseInfo {
			get {
				if (_optLastBrowseResult == null)
					return CompatibilityBrowseInfo.CreateForFullSupport ();
				return _optLastBrowseResult.OptCompatibilityInfo;
			}
		}

		public IEnumerable<PlcHandlerVariable> ToplevelVariables 
		{ 
			get { return _toplevelVars; }
		}

		public IEnumerable<PlcHandlerDataModelBuildError> Errors 
		{ 
			get { return _messages; }
		}

		/// <summary>
		/// True once at least one accepted user-defined symbol has registered its own type name
		/// through AssureExplicitStructType.
		/// </summary>
		public bool UseValidTypeNames 
		{ 
			get { return _typeTable.ExplicitlyCreatedTypeNames.Count > 0; }
		}

		#endregion

		#region Implementation

		/// <summary>
		/// Created only after the top-level variables exist, because its constructor collects the
		/// struct types reachable from them; MergeTypes then rewrites references in that same tree.
		/// </summary>
		class TypesMerger
		{
			public TypesMerger (PlcHandlerDataModelBuilder builder)
			{
				_builder = builder;
				DeriveAllStructuredTypes ();
			}

			/// <summary>
			/// Sorts struct types by descending component count, so types that could match sit next
			/// to each other. Within one count, generated names come first. They are ordered by
			/// descending number when numeric sorting is allowed (no previous browse, or one
			/// reporting support); otherwise they fall to the descending case-insensitive name
			/// comparison. Example: numerically GeneratedType_10 precedes GeneratedType_9, but as
			/// text GeneratedType_9 precedes GeneratedType_10.
			/// </summary>
			List<PlcHandlerStructureType> GetWorkingList ()
			{
				List<PlcHandlerStructureType> structTypes = new List<PlcHandlerStructureType> (_name2StructType.Values);
				structTypes.Sort (delegate (PlcHandlerStructureType left, PlcHandlerStructureType right) 
				{
					if (left.ComponentCount != right.ComponentCount)
						return right.ComponentCount - left.ComponentCount;
					Match leftMatch = REGEX_GENERATED_TYPENAME.Match (left.Name);
					Match rightMatch = REGEX_GENERATED_TYPENAME.Match (right.Name);
					if (leftMatch.Success != rightMatch.Success) {
						if (leftMatch.Success)
							return -1;
						return 1;
					}
					if (leftMatch.Success) {
						if (_builder._optLastBrowseResult == null ||
							_builder._optLastBrowseResult.OptCompatibilityInfo != null &&
							_builder._optLastBrowseResult.OptCompatibilityInfo.SupportsNumericallySortedGeneratedTypes
						)
						{
							int leftNo;
							int rightNo;
							if (int.TryParse (leftMatch.Groups[1].Value, out leftNo) && int.TryParse (rightMatch.Groups[1].Value, out rightNo))
								return rightNo - leftNo;
						}
					}
					return string.Compare(right.Name, left.Name, true);
				});
				return structTypes;
			}

			/// <summary>
			/// Walks the sorted list from its end, so each type is compared with those before it in
			/// its component-count group, and the later one survives. Example: matching
			/// GeneratedType_7 and GeneratedType_3 sort as [7, 3]. At i=1 the 3 is current, so 7 is
			/// recorded as replaced by 3 and removed.
			/// </summary>
			internal void MergeTypes ()
			{
				List<PlcHandlerStructureType> structTypes = GetWorkingList ();
				for (int i = structTypes.Count - 1; i >= 0; i--) {
					PlcHandlerStructureType curType = structTypes[i];

					for (int j = i - 1; j >= 0; j--) {
						PlcHandlerStructureType otherType = structTypes[j];

						// The list is sorted by descending count, so the first mismatch ends the
						// group and no earlier entry can match.
						if (otherType.ComponentCount != curType.ComponentCount)
							break; // cur type has less components than cur other type
						
						// Explicitly named user types are never replaced, though one can still
						// survive as the current type and absorb others.
						if (_builder._typeTable.ExplicitlyCreatedTypeNames.Contains(otherType.Name))
							continue;

						if (!AreStructTypesSimilar (curType, otherType))
							continue;

						// types are similar
						_dictReplacements.Add (otherType.Name, curType.Name);
						// Removing an entry before i shifts the current type down by one, so i is
						// decremented to keep pointing at it; a removed type can never become the
						// current one later.
						structTypes.RemoveAt (j);
						i--;
					}
				}

				// References are swapped only after all pairs are found, so every comparison above
				// sees the tree unchanged.
				if (_dictReplacements.Count > 0) {
					var replacer = new StructuredTypesReplacer (this);
					replacer.Execute (_builder.ToplevelVariables);
				}
			}

			/// <summary>
			/// Components must match pairwise in order, with names compared ignoring case and types
			/// compared recursively by structure. Two nested structs with different generated names
			/// can therefore still count as similar.
			/// </summary>
			bool AreStructTypesSimilar (PlcHandlerStructureType cur, PlcHandlerStructureType other)
			{
				if (cur.ComponentCount != other.ComponentCount)
					return false;
				//comparisons of components requires same sequence
				for (int i = 0; i < cur.ComponentCount; i++) {
					PlcHandlerVariable curF = cur.Components.ElementAt (i);
					PlcHandlerVariable otherF = other.Components.ElementAt (i);
					if (!(curF.Name.Equals (otherF.Name, StringComparison.OrdinalIgnoreCase)))
						return false;
					if (!AreTypesSimilar (curF.Type, otherF.Type))
						return false;
				}
				return true;
			}

			/// <summary>
			/// Classes must be equal first. Structs, arrays, strings and enums are then checked in
			/// detail, while any other class, such as a plain scalar, is similar on class alone.
			/// Both arguments are expected to be PlcHandlerType instances.
			/// </summary>
			bool AreTypesSimilar (IDataType cur, IDataType other)
			{
				PlcHandlerType curType = cur as PlcHandlerType;
				PlcHandlerType otherType = other as PlcHandlerType;
				if (curType.Class != otherType.Class)
					return false;

				if (curType.Class == TypeClass.TypeStruct)
					return AreStructTypesSimilar ((PlcHandlerStructureType)cur, (PlcHandlerStructureType)other);

				if (curType.Class == TypeClass.TypeArray)
					return AreArrayTypesSimilar ((PlcHandlerArrayType)cur, (PlcHandlerArrayType)other);

				if (IsString (curType.Class) && IsString (otherType.Class))
					return AreStringTypesSimilar ((PlcHandlerFixedSizeStringType)cur, (PlcHandlerFixedSizeStringType)other);

				if (curType.Class == TypeClass.TypeEnum)
					return AreEnumTypesSimilar ((PlcHandlerEnumType)cur, (PlcHandlerEnumType)other);

				return true;
			}

			/// <summary>
			/// Enums match only with the same base type name and size and the same values in the
			/// same order; value names are compared case-sensitively.
			/// </summary>
			bool AreEnumTypesSimilar (PlcHandlerEnumType cur, PlcHandlerEnumType other)
			{
				if (!cur.BaseType.Name.Equals (other.BaseType.Name, StringComparison.OrdinalIgnoreCase))
					return false;

				if (cur.BaseType.Size != other.BaseType.Size)
					return false;

				if (cur.ValueCount != other.ValueCount)
					return false;

				for (int i = 0; i < cur.ValueCount; i++) {
					var curEnumValue = cur.Enumerations.ElementAt (i);
					var otherEnumValue = other.Enumerations.ElementAt (i);
					if (curEnumValue.Name != otherEnumValue.Name || curEnumValue.Value != otherEnumValue.Value)
						return false;
				}
				return true;
			}

			/// <summary>
			/// Byte size decides, so strings of different size stay distinct types.
			/// </summary>
			bool AreStringTypesSimilar (PlcHandlerFixedSizeStringType cur, PlcHandlerFixedSizeStringType other)
			{
				if (cur.Class != other.Class)
					return false;
				if (cur.ByteSize != other.ByteSize)
					return false;
				return true;
			}

			/// <summary>
			/// Every dimension needs equal lower and upper bounds, and element types are then
			/// compared recursively.
			/// </summary>
			bool AreArrayTypesSimilar (PlcHandlerArrayType cur, PlcHandlerArrayType other)
			{
				if (cur.Dimensions.Count != other.Dimensions.Count)
					return false;

				for (int i = 0; i < cur.Dimensions.Count; i++) {
					PlcHandlerArrayDimension curDim = cur.Dimensions.ElementAt (i);
					PlcHandlerArrayDimension otherDim = other.Dimensions.ElementAt (i);
					if (curDim.LowerBound != otherDim.LowerBound)
						return false;
					if (curDim.UpperBound != otherDim.UpperBound)
						return false;
				}

				if (!AreTypesSimilar (cur.BaseType, other.BaseType))
					return false;

				return true;
			}

			/// <summary>
			/// Names are keyed ignoring case, and Dictionary.Add throws if two found types share a
			/// name in that sense.
			/// </summary>
			void DeriveAllStructuredTypes ()
			{
				StructuredTypesFinder finder = new StructuredTypesFinder ();
				finder.Search (_builder.ToplevelVariables);
				foreach (var structType in finder.Types) {
					_name2StructType.Add (structType.Name, structType);
				}
			}

			bool IsString (TypeClass tc)
			{
				return tc == TypeClass.TypeString || tc == TypeClass.TypeWString;
			}

			#region fields

			PlcHandlerDataModelBuilder _builder;
			Dictionary<string, PlcHandlerStructureType> _name2StructType = new Dictionary<string, PlcHandlerStructureType> (StringComparer.OrdinalIgnoreCase);
			/// <summary>
			/// Maps each replaced type name to the name of the type replacing it. A name is added
			/// only once, because its type leaves the working list at that moment.
			/// </summary>
			Dictionary<string, string> _dictReplacements = new Dictionary<string, string> (StringComparer.OrdinalIgnoreCase);

			#endregion

			/// <summary>
			/// Receives every type reference TypeReferenceTraverser finds in the top-level tree. It
			/// points references to a replaced struct at the surviving type, looked up by name in
			/// the merger's dictionary.
			/// </summary>
			class StructuredTypesReplacer : ITypeReferenceTraversalClient
			{
				TypesMerger _parent;

				internal StructuredTypesReplacer (TypesMerger parent)
				{
					_parent = parent;
				}

				internal void Execute(IEnumerable<PlcHandlerVariable> vars)
				{
					TypeReferenceTraverser trav = new TypeReferenceTraverser (this);
					trav.Traverse (vars);
				}

				void ITypeReferenceTraversalClient.TypeReferenceDiscovered (ITypeReference typeRef)
				{
					PlcHandlerStructureType structType = typeRef.ReferencedType as PlcHandlerStructureType;
					string replacement;
					if (structType != null && _parent._dictReplacements.TryGetValue (structType.Name, out replacement))
					{
						PlcHandlerStructureType replaceType;
						// The surviving type was taken from _name2StructType, so this lookup is
						// expected to succeed.
						Trace.Assert( _parent._name2StructType.TryGetValue (replacement, out replaceType), "_parent._name2StructType.TryGetValue(replacement, out replaceType)");
						typeRef.ReplaceType (replaceType);
					}
				}
			}
		}

		/// <summary>
		/// Keeps one type per access path, so every symbol sharing a path prefix adds to the same
		/// struct or array. It also issues struct names, reusing the previous browse's names where
		/// the path still resolves there.
		/// </summary>
		class TempTypeTable
		{
			internal TempTypeTable (IVariablesAndDataTypes optLastBrowseInfo)
			{
				_optLastBrowseInfo = optLastBrowseInfo;
				if (_optLastBrowseInfo != null)
					FillLockedTypeNumbers (_optLastBrowseInfo);
			}

			internal HashSet<string> ExplicitlyCreatedTypeNames 
			{ 
				get { return _explicitlyCreatedStructs; }
			}

			/// <summary>
			/// Numbers in GeneratedType_N names of the previous browse are locked, so the counter
			/// in GetNextStructureTypeName skips them.
			/// </summary>
			void FillLockedTypeNumbers (IVariablesAndDataTypes lastBrowseInfo)
			{
				foreach (IDataType dataType in lastBrowseInfo.DataTypes) {
					int typeNumber;
					if (TryExtractTypeNumber (dataType.Name, out typeNumber))
						_lockedTypeNumbers.Add (typeNumber);
				}
			}

			static bool TryExtractTypeNumber (string typeName, out int number)
			{
				Match match = REGEX_GENERATED_TYPENAME.Match (typeName);
				if (match.Success && match.Groups.Count >= 2 && int.TryParse (match.Groups [1].Value, out number))
					return true;
				number = -1;
				return false;
			}

			/// <summary>
			/// Key for a path. Two paths are equal when their expressions have the same kinds in
			/// the same order and component names match ignoring case. Index values are not
			/// compared, so a[1] and a[2] share the array type of a. The hash XORs the same parts,
			/// so equal keys hash alike.
			/// </summary>
			class ExpressionKey
			{
				readonly IEnumerable<PlcHandlerHelpExpression> _exprs;

				internal ExpressionKey (IEnumerable<PlcHandlerHelpExpression> expressions)
				{
					// Copied because GetType receives the preExprs list, which EvaluateExpression
					// keeps extending, and AssureExplicitStructType receives a lazy Concat; a
					// stored key must not change.
					_exprs = new List<PlcHandlerHelpExpression> (expressions);
				}

				public override int GetHashCode ()
				{
					int hash = 17;
					foreach (var item in _exprs) {
						hash ^= item.GetType().GetHashCode ();
						PlcHandlerHelpExpressionCompo compo = item as PlcHandlerHelpExpressionCompo;
						if (compo != null)
							hash ^= compo.Component.ToLowerInvariant ().GetHashCode ();
					}
					return hash;
				}

				public override bool Equals (object obj)
				{
					ExpressionKey expr = obj as ExpressionKey;
					if (expr == null) 
						return false;
					if (expr._exprs.Count() != _exprs.Count ())
						return false;
					int index = 0;
					foreach (var otherItem in expr._exprs) {
						PlcHandlerHelpExpression curItem = _exprs.ElementAt (index);
						if (otherItem.GetType () != curItem.GetType ())
							return false;
						PlcHandlerHelpExpressionCompo curCompo = curItem as PlcHandlerHelpExpressionCompo;
						PlcHandlerHelpExpressionCompo otherCompo = otherItem as PlcHandlerHelpExpressionCompo;
						if (curCompo != null && !curCompo.Component.Equals(otherCompo.Component, StringComparison.OrdinalIgnoreCase))
							return false;
						++index;
					}	
					return true;
				}
			}
				
			/// <summary>
			/// Returns the type of the container reached by preExprs, creating it on first use from
			/// the kind of the next access. A component access makes a named struct and an index
			/// access an unnamed array. Example for a.b[2]: path [top, a] followed by b yields a
			/// struct, and path [top, a, b] followed by [2] yields an array. Any other expression
			/// kind is reported and gives null.
			/// </summary>
			internal PlcHandlerType GetType (IEnumerable<PlcHandlerHelpExpression> preExprs, PlcHandlerHelpExpression curExpr, ICollection<string> errors)
			{
				PlcHandlerType type;

				if (!_types.TryGetValue (new ExpressionKey (preExprs), out type))
				{
					if (curExpr is PlcHandlerHelpExpressionCompo)
					{	
						string newTypeName = GetNextStructureTypeName (preExprs);
						AddUsedTypeName (newTypeName);
						type = new PlcHandlerStructureType (newTypeName);
					}
					else if (curExpr is PlcHandlerHelpExpressionIndex)
					{	
						type = new PlcHandlerArrayType ();
					}
					else
					{
						errors.Add (ErrorMessages.UnexpectedTokenType + curExpr.GetType ().Name); 
						return null;
					}
					
					_types.Add (new ExpressionKey (preExprs), type);
				}
				return type;
			}

			/// <summary>
			/// Gives the path of an accepted user-defined symbol a struct carrying the symbol's own
			/// type name. If an earlier symbol already typed that path, nothing changes and the
			/// name is not recorded as explicit, so the result depends on symbol order.
			/// </summary>
			internal void AssureExplicitStructType (IEnumerable<PlcHandlerHelpExpression> expr, string typeName)
			{
				PlcHandlerType type;
				if (!_types.TryGetValue (new ExpressionKey (expr), out type))
				{	
					_types.Add (new ExpressionKey (expr), new PlcHandlerStructureType (typeName));
					_explicitlyCreatedStructs.Add (typeName);
					AddUsedTypeName (typeName);
				}
			}

			void AddUsedTypeName (string typeName)
			{
				int number;
				if (TryExtractTypeNumber (typeName, out number))
					_alreadyUsedTypeNumbers.Add (number);
			}

			internal bool TryGetType (IEnumerable<PlcHandlerHelpExpression> preExprs, out PlcHandlerType type)
			{
				return _types.TryGetValue (new ExpressionKey (preExprs), out type);
			}

			readonly Dictionary<ExpressionKey, PlcHandlerType> _types = new Dictionary<ExpressionKey, PlcHandlerType> ();
			readonly HashSet<int> _lockedTypeNumbers = new HashSet<int> ();
			readonly HashSet<int> _alreadyUsedTypeNumbers = new HashSet<int> ();
			readonly HashSet<string> _explicitlyCreatedStructs = new HashSet<string> (StringComparer.OrdinalIgnoreCase);
			readonly IVariablesAndDataTypes _optLastBrowseInfo;
			int _typeNameCounter;

			/// <summary>
			/// Reuses the name the same path had in the previous browse, unless it is a generated
			/// name whose number this build already issued. Otherwise it counts up past locked
			/// numbers. Example: with GeneratedType_1 and GeneratedType_2 locked and the counter at
			/// 0, the next new name is GeneratedType_3.
			/// </summary>
			string GetNextStructureTypeName (IEnumerable<PlcHandlerHelpExpression> preExprs)
			{
				// first try to reuse last build type name 
				IDataType existingType = TryResolveExistingType (preExprs);
				if (existingType != null) 
				{ 
					int typeNumber;
					if (!TryExtractTypeNumber (existingType.Name, out typeNumber) || 
						!_alreadyUsedTypeNumbers.Contains (typeNumber))
						return existingType.Name;
				}

				do
				{
					++_typeNameCounter;
				} while (_lockedTypeNumbers.Contains (_typeNameCounter));
				
				return string.Format (GENERATED_TYPEPATTERN, _typeNameCounter);
			}

			/// <summary>
			/// Walks the previous browse's variable tree along the path, skipping the implicit
			/// top-level entry. The first component resolves a top-level variable, later components
			/// resolve struct members, and indices resolve the array element type. Any mismatch
			/// yields null. A path holding only the top-level entry also yields null, so the
			/// implicit top-level struct always gets a counted name.
			/// </summary>
			IDataType TryResolveExistingType (IEnumerable<PlcHandlerHelpExpression> preExprs)
			{
				if (_optLastBrowseInfo == null)
					return null;

				IDataType curType = null;
				bool firstExpr = true;
				foreach (PlcHandlerHelpExpression expr in preExprs) 
				{
					if (expr == IMPLICIT_TOPLEVEL_EXPR)
						continue;

					if (firstExpr) 
					{
						var compo = expr as PlcHandlerHelpExpressionCompo;
						Debug.Assert (compo != null, "compo != null"); // at least toplevel has to be PlcHandlerHelpExpressionCompo
						curType = FindToplevelType (compo);
						firstExpr = false;
					}
					else 
					{
						if (curType == null)
							return null;

						PlcHandlerHelpExpressionCompo compo = expr as PlcHandlerHelpExpressionCompo;
						PlcHandlerHelpExpressionIndex index = expr as PlcHandlerHelpExpressionIndex;
						if (compo != null)
						{
							var structType = curType as IStructuredType;
							if (structType == null)
								return null; // prevalence of known data type could break array/struct acces tree
							curType = FindCompoType (compo, structType);
						}
						else if (index != null)
						{
							var arrayType = curType as IArrayType;
							if (arrayType == null)
								return null; // prevalence of known data type could break array/struct acces tree
							curType = arrayType.Base;
						}
						else
							Debug.Assert (false, "Unexpected PlcHandlerHelpExpression.");
					}
				}
				return curType;
			}

			IDataType FindToplevelType (PlcHandlerHelpExpressionCompo compo) 
			{
				foreach (IVariable toplevelVar in _optLastBrowseInfo.ToplevelVariables)
				{
					if (compo.Component.Equals(toplevelVar.Name, StringComparison.OrdinalIgnoreCase))
						return toplevelVar.Type;
				}
				return null;
			}

			IDataType FindCompoType (PlcHandlerHelpExpressionCompo compo, IStructuredType structType) 
			{
				foreach (IVariable member in structType.Members) 
				{
					if (member.Name.Equals(compo.Component, StringComparison.OrdinalIgnoreCase))
						return member.Type;
				}
				return null;
			}
		}
		readonly TempTypeTable _typeTable;
		readonly LastBrowseInfo _optLastBrowseResult;
		readonly PlcHandlerEnumType[] _enumTypes;

		const IecVarAccessTypeClassFlags IGNORED_TYPEFLAGS = IecVarAccessTypeClassFlags.Array | IecVarAccessTypeClassFlags.Pointer;

		/// <summary>
		/// Sentinel first element of every path, which makes top-level names components of one
		/// implicit struct. TryResolveExistingType recognises it by reference, while ExpressionKey
		/// matches it by kind and component text.
		/// </summary>
		static readonly PlcHandlerHelpExpressionCompo IMPLICIT_TOPLEVEL_EXPR = new PlcHandlerHelpExpressionCompo (new PlcHandlerItemToken (IMPLICIT_TOPLEVEL_TYPE, PlcHandlerItemTokenType.Identifier));
		const string IMPLICIT_TOPLEVEL_TYPE = "@@@IMPLICIT_TOPLEVEL@@@";
		internal const string GENERATED_TYPEPATTERN = "GeneratedType_{0}";
		/// <summary>
		/// Group 1 captures the number. The pattern is not anchored, so any name containing
		/// GeneratedType_ followed by digits counts as generated.
		/// </summary>
		internal static readonly Regex REGEX_GENERATED_TYPENAME = new Regex(@"GeneratedType_(\d+)");

		readonly List<PlcHandlerDataModelBuildError> _messages = new List<PlcHandlerDataModelBuildError>();
		readonly List<PlcHandlerVariable> _toplevelVars = new List<PlcHandlerVariable> ();


		/// <summary>
		/// Filtered symbols are dropped without an error. Parse and evaluation messages become
		/// errors tied to their symbol, and anything added to the model before an evaluation
		/// failure stays there. Merging must follow DeriveToplevelVariables, because the merger
		/// searches from the top-level variables.
		/// </summary>
		void Build (IecVarAccessBrowsingSymbolInfo[] symbols)
		{
			foreach (var symbol in symbols)	
			{
				if ((symbol.TypeFlags & IGNORED_TYPEFLAGS) != 0)
					continue; // array or pointer

				if (IsUserdefSymbol(symbol) && !IsAcceptedUserdefSymbol (symbol))
					continue;

				if (symbol.Type == IecVarAccessBrowsingTypes.Void)
					continue;
				if (symbol.Access == IecVarAccessAccessType.None)
					continue;				

				var parser = new PlcHandlerExpressionParser (new PlcHandlerItemScanner (symbol.Name));
				parser.Parse ();
				if (parser.Messages.Count() == 0)
				{
					var errors = new List<string>();
					EvaluateExpression (parser.Result, symbol, errors);
					if (errors.Count > 0)
						AddErrors (symbol, errors);
				}
				else
					AddErrors (symbol, parser.Messages);
			}	
			DeriveToplevelVariables ();	
			TypesMerger merger = new TypesMerger (this);
			merger.MergeTypes ();		
		}

		/// <summary>
		/// The implicit top-level struct exists only once a symbol that is not user-defined has
		/// been evaluated; with none, ToplevelVariables stays empty.
		/// </summary>
		private void DeriveToplevelVariables ()
		{
			PlcHandlerType type;
			if (_typeTable.TryGetType(new PlcHandlerHelpExpression[] {IMPLICIT_TOPLEVEL_EXPR}, out type))
			{
				var structType = type as PlcHandlerStructureType;
				foreach (var variable in structType.Components)
					_toplevelVars.Add (variable);
			}
		}

		void AddErrors (IecVarAccessBrowsingSymbolInfo symbol, IEnumerable<string> errors)
		{
			foreach (var msg in errors) 			
				_messages.Add (new PlcHandlerDataModelBuildError (symbol, msg));
		}

		bool IsUserdefSymbol (IecVarAccessBrowsingSymbolInfo symbol)
		{
			return (symbol.TypeFlags & IecVarAccessTypeClassFlags.UserDef) == IecVarAccessTypeClassFlags.UserDef;			
		}

		/// <summary>
		/// Keeps only user-defined symbols with a non-empty type name other than DATA. Such symbols
		/// contribute a type name, not a variable.
		/// </summary>
		bool IsAcceptedUserdefSymbol (IecVarAccessBrowsingSymbolInfo symbol)
		{
			if (!IsUserdefSymbol (symbol))
				return false;
		
			if (string.IsNullOrEmpty (symbol.TypeName))
				return false;
			// "DATA" is a special type name for DataBlocks that can not be represented
			// in the data model at the moment.
			if (symbol.TypeName == "DATA")
				return false;

			return true;
		}

		/// <summary>
		/// Walks the parsed path one expression at a time. Each step fetches the shared type for
		/// the prefix, types the previous component or array element with it, then lets that type's
		/// adapter record the current access. Example a.b[2]: top gets component a typed as a
		/// struct, that struct gets b typed as an array with the symbol's access, and the array
		/// gets dimension 2..2. The final call sets the element to the scalar type. Other
		/// intermediate containers get ReadWrite access.
		/// </summary>
		private void EvaluateExpression (IEnumerable<PlcHandlerHelpExpression> subExprs, IecVarAccessBrowsingSymbolInfo symbol, ICollection<string> errors)
		{
			var preExprs = new List<PlcHandlerHelpExpression>();
			preExprs.Add (IMPLICIT_TOPLEVEL_EXPR);			
			// Accepted user-defined symbols only name the struct at their full path and add no
			// component. A variable for them appears only through other symbols that access their
			// members.
			if (IsAcceptedUserdefSymbol (symbol))
			{
				_typeTable.AssureExplicitStructType (preExprs.Concat(subExprs), symbol.TypeName);
				return;
			}

			ITypeExpressionAdapter curTypeAdapter = null;
			PlcHandlerType curType = null;
			PlcHandlerHelpExpression prevExpr = null;
			foreach (var subExpr in subExprs) 
			{
				curType = _typeTable.GetType(preExprs, subExpr, errors);
				if (curType == null)
					return;

				if (curTypeAdapter != null && curType != null) {
					// to visit changes for structComponents array dimensions data types provided by Browse function
					if (!curTypeAdapter.AdaptType (prevExpr, curType, IsLastArrayAccessExpr(subExpr, subExprs) ? symbol.Access : IecVarAccessAccessType.ReadWrite, errors))
						return;
				}

				curTypeAdapter = GetTypeAdapter (curType, errors);
				if (curTypeAdapter == null)
					return;

				if (!curTypeAdapter.Adapt(subExpr, errors))
					return;

				preExprs.Add (subExpr);
				prevExpr = subExpr;
			}
			// After the loop, the last component or array element receives the leaf type built
			// from the symbol. A conflict here is only recorded in errors.
			curTypeAdapter.AdaptType (prevExpr, GetPlcHandlerType (symbol, _enumTypes, errors), symbol.Access, errors);

		}

		/// <summary>
		/// Compares by reference with the path's final expression, so only the last element counts,
		/// and only when it is an index access.
		/// </summary>
		bool IsLastArrayAccessExpr(PlcHandlerHelpExpression expr, IEnumerable<PlcHandlerHelpExpression> allExprs)
		{
			return expr == allExprs.Last () && expr is PlcHandlerHelpExpressionIndex;
		}

		interface ITypeExpressionAdapter 
		{
			bool Adapt (PlcHandlerHelpExpression expr, ICollection<string> errors);

			bool AdaptType(PlcHandlerHelpExpression expr, PlcHandlerType type, IecVarAccessAccessType accessType, ICollection<string> errors);
		}

		class StructureTypeExprAdapter : ITypeExpressionAdapter
		{
			readonly PlcHandlerStructureType _type;

			internal StructureTypeExprAdapter (PlcHandlerStructureType type)
			{
				_type = type;
			}

			/// <summary>
			/// Adds the component on first sight; later symbols passing through the same struct
			/// reuse it and leave its typing to AdaptType.
			/// </summary>
			public bool Adapt (PlcHandlerHelpExpression expr, ICollection<string> errors)
			{
				var compo = expr as PlcHandlerHelpExpressionCompo;
				if (compo != null) 
				{
					if (!_type.Contains (compo.Component))
						_type.Add (new PlcHandlerVariable (compo.Component));
					return true;
				}
				errors.Add (ErrorMessages.UnexpectedAccessOnStructuredType);
				return false;
			}

			/// <summary>
			/// The first symbol to reach a component fixes its type and access. Later symbols must
			/// agree on the type class and on the mapped access, or an error ends that symbol's
			/// evaluation. Only the class is compared, so a different struct or string size still
			/// passes.
			/// </summary>
			public bool AdaptType (PlcHandlerHelpExpression expr, PlcHandlerType type, IecVarAccessAccessType accessType, ICollection<string> errors)
			{
				var compo = expr as PlcHandlerHelpExpressionCompo;
				if (compo != null) 
				{
					PlcHandlerVariable var;
					Trace.Assert (_type.TryGetComponent (compo.Component, out var), "_type.TryGetComponent(compo.Component, out var)");
					if (var.Type == null)
					{
						var.Type = type;
						var.MaximalAccess = MapAccessType (accessType);
						return true;
					}
					else if ((var.Type as PlcHandlerType).Class == type.Class) 
					{
						if (var.MaximalAccess == MapAccessType (accessType))
							return true;					
						else
						{
							errors.Add (ErrorMessages.InconsistentAccessType);
							return false;
						}
					}
					else 
					{
						errors.Add (ErrorMessages.InconsistentComponentType);
						return false;
					}
				}
				errors.Add (ErrorMessages.UnexpectedAccessOnStructuredType);
				return false;
			}
		}

		class ArrayTypeExprAdapter : ITypeExpressionAdapter
		{
			readonly PlcHandlerArrayType _type;

			internal ArrayTypeExprAdapter (PlcHandlerArrayType type)
			{
				_type = type;
			}

			/// <summary>
			/// The first index access sets each dimension to the accessed index as both bounds,
			/// e.g. [3, 5] gives 3..3 and 5..5. Later accesses of the same rank go to
			/// MergeDimensions, and a different rank is an error.
			/// </summary>
			public bool Adapt (PlcHandlerHelpExpression expr, ICollection<string> errors)
			{
				var index = expr as PlcHandlerHelpExpressionIndex;
				if (index != null) {
					if (_type.Dimensions.Count == 0) {
						// no dimension defined => init dimensions
						foreach (int dim in index.Dimensions)
							_type.Dimensions.Add (new PlcHandlerArrayDimension (dim, dim));
						return true;
					}
					else if (_type.Dimensions.Count == index.Dimensions.Count) {
						// check / change dimensions
						_type.MergeDimensions (index.Dimensions);
						return true;
					}
					errors.Add (ErrorMessages.InconsistentArrayAccessRanks);
					return false;
				}
				errors.Add (ErrorMessages.UnexpectedAccessOnArrayType);
				return false;
			}

			/// <summary>
			/// Sets the element type once. Later element types only need the same class, and the
			/// access type plays no part for arrays.
			/// </summary>
			public bool AdaptType (PlcHandlerHelpExpression expr, PlcHandlerType type, IecVarAccessAccessType accessType, ICollection<string> errors)
			{
				var index = expr as PlcHandlerHelpExpressionIndex;
				if (index != null)
				{
					if (_type.BaseType == null)
					{
						_type.BaseType = type;
						return true;
					}
					else {
						PlcHandlerType baseType = _type.BaseType as PlcHandlerType;
						if (type.Class == baseType.Class)
							return true;
						errors.Add(ErrorMessages.InconsistentArrayBaseTypes);
						return false;
					}
				}
				errors.Add (ErrorMessages.UnexpectedAccessOnArrayType);
				return false;
			}
		}

		/// <summary>
		/// Struct and array types each get a fresh adapter bound to the shared type instance; any
		/// other type is reported and stops the symbol.
		/// </summary>
		ITypeExpressionAdapter GetTypeAdapter (PlcHandlerType type, ICollection<string> errors)
		{
			PlcHandlerStructureType structType = type as PlcHandlerStructureType;
			if (structType != null) {
				return new StructureTypeExprAdapter (structType);
			}

			PlcHandlerArrayType arrayType = type as PlcHandlerArrayType;
			if (arrayType != null) {
				return new ArrayTypeExprAdapter (arrayType);
			}

			errors.Add (ErrorMessages.UnexpectedType + type.GetType ().Name);
			return null;
		}

		/// <summary>
		/// An enum from the given list is used only when the flags are exactly Enum and the
		/// symbol's type name equals an enum name case-sensitively. Otherwise the scalar type is
		/// built from the symbol's type and size.
		/// </summary>
		static PlcHandlerType GetPlcHandlerType (IecVarAccessBrowsingSymbolInfo symbol, PlcHandlerEnumType[] enumTypes, ICollection<string> errors)
		{
			PlcHandlerType plcHandlerType = null;
			if (symbol.TypeFlags == IecVarAccessTypeClassFlags.Enum && enumTypes != null)
			{
				plcHandlerType = Array.Find(enumTypes, (enumType) =>
				{
					return symbol.TypeName.Equals(enumType.Name);
				});
			}

			return plcHandlerType == null ? ScalarType(symbol.Type, symbol.Size, errors) : plcHandlerType;
		}

		/// <summary>
		/// String and wide string types keep the symbol's size, which AreStringTypesSimilar later
		/// compares. An unmapped type is reported but still yields a TypeOther scalar, so the
		/// variable ends up typed.
		/// </summary>
		static PlcHandlerType ScalarType(IecVarAccessBrowsingTypes type, uint typeSize, ICollection<string> errors)
		{
			TypeClass tc;
			if (PlcHandlerTypeMapping.TryGetValue (type, out tc)) 
			{
				if (tc == TypeClass.TypeString)
					return new PlcHandlerFixedSizeStringType (false, typeSize);
				if (tc == TypeClass.TypeWString)
					return new PlcHandlerFixedSizeStringType (true, typeSize);

				return new PlcHandlerScalarType(tc);
			}
			errors.Add (ErrorMessages.UnexpectedType + type.ToString());
			return new PlcHandlerScalarType(TypeClass.TypeOther);
		}

		/// <summary>
		/// Values outside the four known access kinds map to Unknown.
		/// </summary>
		static BrowseAccess MapAccessType (IecVarAccessAccessType accessType)
		{
			switch (accessType) {
				case IecVarAccessAccessType.None:
					return BrowseAccess.None;
				case IecVarAccessAccessType.Read:
					return BrowseAccess.ReadOnly;
				case IecVarAccessAccessType.ReadWrite:
					return BrowseAccess.ReadWrite;
				case IecVarAccessAccessType.Write:
					return BrowseAccess.WriteOnly;
				default:
					return BrowseAccess.Unknown;
			}
		}
	
		#endregion
	}
}
