/*
 * Looks up the data model's type class for a browsed elementary type in one fixed table. Unknown
 * and Void have no entry, so TryGetValue returns false for user-defined type texts and for VOID. A
 * text such as STRING(80) reaches this table already reduced to String by the symbol info's
 * parsing, so the length never takes part in the lookup.
 */
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.DataSourcesProviderSymbolic.IecVarAccessBrowse;

namespace PELTELOR.ElreVia.DataSourcesProviderSymbolic.DataModel
{
	/// <summary>
	/// Maps the browsed IEC elementary types to the type classes of the data model
	/// </summary>
	internal static class PlcHandlerTypeMapping
	{
		private static readonly Dictionary<IecVarAccessBrowsingTypes, TypeClass> s_map = new Dictionary<IecVarAccessBrowsingTypes, TypeClass>
		{
			{ IecVarAccessBrowsingTypes.Bool, TypeClass.TypeBool },
			{ IecVarAccessBrowsingTypes.Byte, TypeClass.TypeByte },
			{ IecVarAccessBrowsingTypes.Word, TypeClass.TypeWord },
			{ IecVarAccessBrowsingTypes.DWord, TypeClass.TypeDWord },
			{ IecVarAccessBrowsingTypes.LWord, TypeClass.TypeLWord },
			{ IecVarAccessBrowsingTypes.SInt, TypeClass.TypeSInt },
			{ IecVarAccessBrowsingTypes.USInt, TypeClass.TypeUSInt },
			{ IecVarAccessBrowsingTypes.Int, TypeClass.TypeInt },
			{ IecVarAccessBrowsingTypes.UInt, TypeClass.TypeUInt },
			{ IecVarAccessBrowsingTypes.DInt, TypeClass.TypeDInt },
			{ IecVarAccessBrowsingTypes.UDInt, TypeClass.TypeUDInt },
			{ IecVarAccessBrowsingTypes.LInt, TypeClass.TypeLInt },
			{ IecVarAccessBrowsingTypes.ULInt, TypeClass.TypeULInt },
			{ IecVarAccessBrowsingTypes.Real, TypeClass.TypeReal },
			{ IecVarAccessBrowsingTypes.LReal, TypeClass.TypeLReal },
			{ IecVarAccessBrowsingTypes.String, TypeClass.TypeString },
			{ IecVarAccessBrowsingTypes.WString, TypeClass.TypeWString },
			{ IecVarAccessBrowsingTypes.Time, TypeClass.TypeTime },
			{ IecVarAccessBrowsingTypes.LTime, TypeClass.TypeLTime },
			{ IecVarAccessBrowsingTypes.Date, TypeClass.TypeDate },
			{ IecVarAccessBrowsingTypes.Tod, TypeClass.TypeTod },
			{ IecVarAccessBrowsingTypes.Dt, TypeClass.TypeDt },
		};

		internal static bool TryGetValue(IecVarAccessBrowsingTypes type, out TypeClass typeClass)
		{
			// On a miss, typeClass is left at its default value.
			return s_map.TryGetValue(type, out typeClass);
		}
	}
}
