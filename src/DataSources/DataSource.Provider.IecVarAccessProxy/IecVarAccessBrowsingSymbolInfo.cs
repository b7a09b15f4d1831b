using System;

namespace PELTELOR.ElreVia.DataSourcesProviderSymbolic.IecVarAccessBrowse
{
    /// <summary>
    /// The IEC elementary types a symbol can be browsed with
    /// </summary>
    public enum IecVarAccessBrowsingTypes
    {
        /// <summary>A type text that names no elementary type (a user-defined one)</summary>
        Unknown = -1,
        Void,
        Bool,
        Byte,
        Word,
        DWord,
        LWord,
        SInt,
        USInt,
        Int,
        UInt,
        DInt,
        UDInt,
        LInt,
        ULInt,
        Real,
        LReal,
        String,
        WString,
        Time,
        LTime,
        Date,
        Tod,
        Dt
    }

    [Flags]
    public enum IecVarAccessTypeClassFlags
    {
        None = 0,
        UserDef = 1,
        Enum = 2,
        Array = 4,
        Pointer = 8
    }

    public enum IecVarAccessAccessType
    {
        None = 0,
        Read = 1,
        Write = 2,
        ReadWrite = Read | Write
    }

    /// <summary>
    /// A symbol as browsed on the PLC
    /// </summary>
    public class IecVarAccessBrowsingSymbolInfo
    {
        private readonly string _name;
        private readonly uint _size;
        private readonly string _typeName;
        private readonly IecVarAccessBrowsingTypes _type;
        private readonly IecVarAccessTypeClassFlags _typeFlags;
        private readonly IecVarAccessAccessType _access;

        /// <param name="type">the type text, e.g. INT or STRING(80)</param>
        /// <param name="flags">IecVarAccessTypeClassFlags</param>
        /// <param name="access">IecVarAccessAccessType</param>
        public IecVarAccessBrowsingSymbolInfo(string name, uint size, string type, uint flags, char access)
        {
            _name = name;
            _size = size;
            _typeName = type;
            _type = ParseType(type);
            _typeFlags = (IecVarAccessTypeClassFlags)flags;
            _access = (IecVarAccessAccessType)access;
        }

        public string Name { get { return _name; } }

        /// <summary>Size in bytes</summary>
        public uint Size { get { return _size; } }

        public string TypeName { get { return _typeName; } }

        public IecVarAccessBrowsingTypes Type { get { return _type; } }

        public IecVarAccessTypeClassFlags TypeFlags { get { return _typeFlags; } }

        public IecVarAccessAccessType Access { get { return _access; } }

        private static IecVarAccessBrowsingTypes ParseType(string typeName)
        {
            // STRING(80) is a String
            int paren = typeName.IndexOf('(');
            IecVarAccessBrowsingTypes type;
            if (Enum.TryParse(paren < 0 ? typeName : typeName.Substring(0, paren), true, out type) && Enum.IsDefined(type))
            {
                return type;
            }
            return IecVarAccessBrowsingTypes.Unknown;
        }
    }

    internal static class EnumValueConversionHelper
    {
        /// <summary>
        /// Reads the raw bits of an enum value as a value of the enum's base type (INT 0xFFFF is -1)
        /// </summary>
        internal static long GetValueFromIecType(string baseType, ulong raw)
        {
            switch (baseType.ToUpperInvariant())
            {
                case "SINT": return (sbyte)raw;
                case "INT": return (short)raw;
                case "DINT": return (int)raw;
                case "USINT":
                case "BYTE": return (byte)raw;
                case "UINT":
                case "WORD": return (ushort)raw;
                case "UDINT":
                case "DWORD": return (uint)raw;
                default: return (long)raw;
            }
        }
    }
}
