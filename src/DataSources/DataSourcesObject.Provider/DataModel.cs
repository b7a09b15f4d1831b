using System;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.DataSourcesObject.Provider
{
    public interface IDataType
    {
        string Name { get; }
    }

    public interface IVariable
    {
        string Name { get; }

        IDataType Type { get; }
    }

    public interface IStructuredType : IDataType
    {
        IEnumerable<IVariable> Members { get; }
    }

    public interface IArrayType : IDataType
    {
        IDataType Base { get; }
    }

    /// <summary>
    /// The variables and data types of a browse result
    /// </summary>
    public interface IVariablesAndDataTypes
    {
        IEnumerable<IVariable> ToplevelVariables { get; }

        IEnumerable<IDataType> DataTypes { get; }
    }

    [Flags]
    public enum BrowseAccess
    {
        None = 0,
        BRA_READ = 1,
        BRA_WRITE = 2,
        ReadOnly = BRA_READ,
        WriteOnly = BRA_WRITE,
        ReadWrite = BRA_READ | BRA_WRITE,
        Unknown = 4
    }

    public class CompatibilityBrowseInfo
    {
        public CompatibilityBrowseInfo(bool supportsNumericallySortedGeneratedTypes)
        {
            SupportsNumericallySortedGeneratedTypes = supportsNumericallySortedGeneratedTypes;
        }

        /// <summary>
        /// Whether generated type names were ordered by their number (else by their text)
        /// </summary>
        public bool SupportsNumericallySortedGeneratedTypes { get; }

        public static CompatibilityBrowseInfo CreateForFullSupport()
        {
            return new CompatibilityBrowseInfo(true);
        }
    }

    /// <summary>
    /// What the last browse gave, so that a new browse keeps its generated type names
    /// </summary>
    public class LastBrowseInfo
    {
        public LastBrowseInfo(IVariablesAndDataTypes varsAndTypes, CompatibilityBrowseInfo optCompatibilityInfo)
        {
            VarsAndTypes = varsAndTypes;
            OptCompatibilityInfo = optCompatibilityInfo;
        }

        public IVariablesAndDataTypes VarsAndTypes { get; }

        /// <summary>May be null</summary>
        public CompatibilityBrowseInfo OptCompatibilityInfo { get; }
    }
}
