/*
 * Checks the data model builder, which turns a flat list of browsed symbols with dotted and
 * indexed names into top-level variables, generated structure and array types, and a list of
 * per-symbol errors. It also checks the name parser on its own. The helpers build symbols with
 * INT-like defaults and print a structure's components as "name : type access" lines, so a test
 * can compare a whole type against plain strings. Generated struct types are expected to be shared
 * when their components agree, and to keep their names across browses when the last browse is
 * handed in.
 */
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.DataSourcesObject.Provider;
using PELTELOR.ElreVia.DataSourcesProviderSymbolic.DataModel;
using PELTELOR.ElreVia.DataSourcesProviderSymbolic.IecVarAccessBrowse;
using Xunit;

namespace PELTELOR.ElreVia.DataSourcesProviderSymbolic.Tests
{
    public class DataModelBuilderTests
    {
        /// <summary>
        /// The symbol constructor takes flags as uint, so the enum value is kept in that form.
        /// </summary>
        private const uint UserDef = (uint)IecVarAccessTypeClassFlags.UserDef;

        /// <summary>
        /// The defaults fit an INT: 2 bytes, no type flags, read and write. Access goes in as a
        /// char because the constructor takes one and casts it back, e.g. ReadWrite 3 becomes
        /// (char)3 and again ReadWrite.
        /// </summary>
        private static IecVarAccessBrowsingSymbolInfo Sym(string name, string type, uint size = 2, uint flags = 0,
            IecVarAccessAccessType access = IecVarAccessAccessType.ReadWrite)
        {
            return new IecVarAccessBrowsingSymbolInfo(name, size, type, flags, (char)access);
        }

        /// <summary>
        /// Fails the test unless the variable's type is a structure, and returns it cast.
        /// </summary>
        private static PlcHandlerStructureType Struct(PlcHandlerVariable variable)
        {
            return Assert.IsType<PlcHandlerStructureType>(variable.Type);
        }

        private static string[] Describe(PlcHandlerStructureType type)
        {
            return type.Components.Select(c => c.Name + " : " + c.Type.Name + " " + c.MaximalAccess).ToArray();
        }

        /// <summary>
        /// A plain holder that lets a previous builder's output be handed back in through
        /// LastBrowseInfo.
        /// </summary>
        private class VariablesAndDataTypes : IVariablesAndDataTypes
        {
            public IEnumerable<IVariable> ToplevelVariables { get; set; }

            public IEnumerable<IDataType> DataTypes { get; set; }
        }

        [Fact]
        public void BuildsToplevelVariablesAndTheirTypes()
        {
            // Enum types come in as a separate list. The eState symbol, flagged Enum with type
            // text E_State, is expected to take this type.
            PlcHandlerEnumType state = new PlcHandlerEnumType("E_State", "INT", 2, 1, new[] { new PlcHandlerEnumValue(-1, "Error") });
            PlcHandlerDataModelBuilder builder = new PlcHandlerDataModelBuilder(new[]
            {
                Sym("PLC_PRG.iCount", "INT"),
                Sym("PLC_PRG.rTemp", "REAL", 4, access: IecVarAccessAccessType.Read),
                Sym("PLC_PRG.sText", "STRING(80)", 81),
                Sym("PLC_PRG.eState", "E_State", 2, (uint)IecVarAccessTypeClassFlags.Enum),
                Sym("PLC_PRG.aPoints[2,-1].x", "DINT", 4),
                Sym("PLC_PRG.aPoints[0,3].x", "DINT", 4),
                Sym("PLC_PRG.aWords[1]", "WORD", 2, access: IecVarAccessAccessType.Write),
            }, null, new[] { state });

            // All seven symbols share the PLC_PRG prefix, so they fold into one variable of a
            // generated structure type.
            PlcHandlerVariable prg = Assert.Single(builder.ToplevelVariables);
            Assert.Equal("PLC_PRG", prg.Name);
            Assert.Equal("GeneratedType_2", prg.Type.Name);
            // Components keep first-seen order. Each array dimension spans the lowest to highest
            // index seen: aPoints has first indices 2 and 0, giving 0..2, and second indices -1
            // and 3, giving -1..3, while aWords, seen once at 1, gets 1..1. The .x after aPoints
            // makes its element a second generated struct. Read shows as ReadOnly and Write as
            // WriteOnly, and the STRING(80) text stays the type name.
            Assert.Equal(new[]
            {
                "iCount : INT ReadWrite",
                "rTemp : REAL ReadOnly",
                "sText : STRING(80) ReadWrite",
                "eState : E_State ReadWrite",
                "aPoints : ARRAY [0..2, -1..3] OF GeneratedType_3 ReadWrite",
                "aWords : ARRAY [1..1] OF WORD WriteOnly",
            }, Describe(Struct(prg)));
            Assert.Empty(builder.Errors);
        }

        [Fact]
        public void MergesGeneratedStructTypesWithTheSameComponents()
        {
            // a and b both hold only x : INT and are expected to share one type object. c differs
            // only in its component name and gets its own.
            PlcHandlerDataModelBuilder builder = new PlcHandlerDataModelBuilder(new[]
            {
                Sym("a.x", "INT"), Sym("b.x", "INT"), Sym("c.y", "INT"),
            }, null);

            PlcHandlerVariable[] vars = builder.ToplevelVariables.ToArray();
            Assert.Same(vars[0].Type, vars[1].Type);
            Assert.NotSame(vars[0].Type, vars[2].Type);
        }

        [Fact]
        public void KeepsGeneratedTypeNamesOfTheLastBrowse()
        {
            // The first browse numbers its generated types 2 and 3 in symbol order.
            PlcHandlerDataModelBuilder first = new PlcHandlerDataModelBuilder(new[] { Sym("a.x", "INT"), Sym("b.y", "INT") }, null);
            Assert.Equal(new[] { "GeneratedType_2", "GeneratedType_3" }, first.ToplevelVariables.Select(v => v.Type.Name));
            VariablesAndDataTypes last = new VariablesAndDataTypes
            {
                ToplevelVariables = first.ToplevelVariables,
                DataTypes = first.ToplevelVariables.Select(v => v.Type),
            };

            // c.z has a new shape and gets the next number, 4. b's struct {y : INT} matches
            // GeneratedType_3 of the last browse and keeps that name although it now comes second.
            PlcHandlerDataModelBuilder second = new PlcHandlerDataModelBuilder(new[] { Sym("c.z", "INT"), Sym("b.y", "INT") },
                new LastBrowseInfo(last, CompatibilityBrowseInfo.CreateForFullSupport()));

            Assert.Equal(new[] { "GeneratedType_4", "GeneratedType_3" }, second.ToplevelVariables.Select(v => v.Type.Name));
        }

        [Fact]
        public void MakesExplicitStructTypesOfUserDefSymbolsAndLeavesOutWhatCannotBeRepresented()
        {
            // fbTimer is user-defined, so it becomes a component typed by its type text, TON. The
            // test expects it to be the only one. The user-defined DATA with no member symbols, an
            // array or pointer given as a whole type text, VOID and a symbol with no access are
            // all left out, and Errors is not checked here.
            PlcHandlerDataModelBuilder builder = new PlcHandlerDataModelBuilder(new[]
            {
                Sym("PLC_PRG.fbTimer", "TON", 32, UserDef),
                Sym("PLC_PRG.fbTimer.Q", "BOOL", 1),
                Sym("PLC_PRG.dataBlock", "DATA", 8, UserDef),
                Sym("PLC_PRG.aValues", "ARRAY [0..9] OF INT", 20, (uint)IecVarAccessTypeClassFlags.Array),
                Sym("PLC_PRG.pValue", "POINTER TO INT", 8, (uint)IecVarAccessTypeClassFlags.Pointer),
                Sym("PLC_PRG.nothing", "VOID", 0),
                Sym("PLC_PRG.hidden", "INT", access: IecVarAccessAccessType.None),
            }, null);

            Assert.Equal(new[] { "fbTimer : TON ReadWrite" }, Describe(Struct(Assert.Single(builder.ToplevelVariables))));
            Assert.True(builder.UseValidTypeNames);
        }

        [Fact]
        public void ReportsABadSymbolWithItsMessageAndBuildsTheOthers()
        {
            IecVarAccessBrowsingSymbolInfo malformed = Sym("a..b", "INT");
            IecVarAccessBrowsingSymbolInfo clash = Sym("v.x", "BOOL");
            IecVarAccessBrowsingSymbolInfo unknownType = Sym("u", "FOO");
            // v is an INT before v.x treats it as a structure, so v.x is the clash. u's type FOO
            // parses to Unknown, yet u is still expected among the variables, while a..b adds
            // none. Errors come in input order, each holding the very symbol object.
            PlcHandlerDataModelBuilder builder = new PlcHandlerDataModelBuilder(new[] { Sym("v", "INT"), malformed, clash, unknownType, Sym("w", "INT") }, null);

            Assert.Equal(new[] { "v", "u", "w" }, builder.ToplevelVariables.Select(v => v.Name));
            Assert.Collection(builder.Errors,
                e => { Assert.Same(malformed, e.Symbol); Assert.Equal(ErrorMessages.IdentifierExpected + "'.'", e.Message); },
                e => { Assert.Same(clash, e.Symbol); Assert.Equal(ErrorMessages.InconsistentComponentType, e.Message); },
                e => { Assert.Same(unknownType, e.Symbol); Assert.Equal(ErrorMessages.UnexpectedType + IecVarAccessBrowsingTypes.Unknown, e.Message); });
        }

        /// <summary>
        /// Each case gives two symbols on the one name a, and the second contradicts the first. The
        /// cases are: elements with different access, a different number of indices, a struct
        /// element against an INT one, indexing a structure, and a member on an array. Exactly one
        /// error is expected.
        /// </summary>
        [Theory]
        [InlineData("a[0]", "a[1]", IecVarAccessAccessType.Read, ErrorMessages.InconsistentAccessType)]
        [InlineData("a[0]", "a[1,1]", IecVarAccessAccessType.ReadWrite, ErrorMessages.InconsistentArrayAccessRanks)]
        [InlineData("a[0].x", "a[1]", IecVarAccessAccessType.ReadWrite, ErrorMessages.InconsistentArrayBaseTypes)]
        [InlineData("a.x", "a[1]", IecVarAccessAccessType.ReadWrite, ErrorMessages.UnexpectedAccessOnStructuredType)]
        [InlineData("a[0]", "a.x", IecVarAccessAccessType.ReadWrite, ErrorMessages.UnexpectedAccessOnArrayType)]
        public void ReportsASymbolThatContradictsAnEarlierOne(string first, string second, IecVarAccessAccessType secondAccess, string message)
        {
            PlcHandlerDataModelBuilder builder = new PlcHandlerDataModelBuilder(new[] { Sym(first, "INT"), Sym(second, "INT", access: secondAccess) }, null);

            Assert.Equal(message, Assert.Single(builder.Errors).Message);
        }

        /// <summary>
        /// a and b agree and must share a type. c departs in one way per case: a shorter string
        /// type, an array range of 0..1 instead of 0..2, or DINT elements instead of INT. In each
        /// case c must not share the type.
        /// </summary>
        [Theory]
        [InlineData("v[2]", "INT", "STRING(10)", 11)]
        [InlineData("v[1]", "INT", "STRING(80)", 81)]
        [InlineData("v[2]", "DINT", "STRING(80)", 81)]
        public void MergesOnlyStructTypesWhoseStringAndArrayComponentsAgree(string lastElement, string elementType, string stringType, uint stringSize)
        {
            PlcHandlerDataModelBuilder builder = new PlcHandlerDataModelBuilder(new[]
            {
                Sym("a.v[0]", "INT"), Sym("a.v[2]", "INT"), Sym("a.x", "STRING(80)", 81),
                Sym("b.v[0]", "INT"), Sym("b.v[2]", "INT"), Sym("b.x", "STRING(80)", 81),
                Sym("c.v[0]", elementType), Sym("c." + lastElement, elementType), Sym("c.x", stringType, stringSize),
            }, null);

            PlcHandlerVariable[] vars = builder.ToplevelVariables.ToArray();
            Assert.Same(vars[0].Type, vars[1].Type);
            Assert.NotSame(vars[0].Type, vars[2].Type);
        }

        /// <summary>
        /// The parser runs alone here, fed by the scanner over the raw name. Each name yields
        /// exactly one message, naming the offending token in quotes, or "end of name" when the
        /// text runs out; for example, a[1 ends before its closing bracket. An eleven-digit index
        /// is reported as IndexExpected, like a non-numeric one.
        /// </summary>
        [Theory]
        [InlineData("a..b", ErrorMessages.IdentifierExpected + "'.'")]
        [InlineData(".a", ErrorMessages.IdentifierExpected + "'.'")]
        [InlineData("", ErrorMessages.IdentifierExpected + "end of name")]
        [InlineData("a[1", ErrorMessages.UnexpectedToken + "end of name")]
        [InlineData("a[x]", ErrorMessages.IndexExpected + "'x'")]
        [InlineData("a[99999999999]", ErrorMessages.IndexExpected + "'99999999999'")]
        [InlineData("a b", ErrorMessages.UnexpectedToken + "' '")]
        public void ReportsAMalformedName(string name, string message)
        {
            PlcHandlerExpressionParser parser = new PlcHandlerExpressionParser(new PlcHandlerItemScanner(name));
            parser.Parse();

            Assert.Equal(message, Assert.Single(parser.Messages));
        }
    }
}
