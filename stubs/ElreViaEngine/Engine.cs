// Stand-in for the ElreVia engine (the host program): only what the plug-in calls, plus what lets a
// program play the host's part (set the engine, its OEM values, and raise Exiting).
using System;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.Core
{
    public interface IEngine
    {
        event Action Exiting;
    }

    public interface IEngine3 : IEngine
    {
        OEMCustomization OEMCustomization { get; }
    }

    public static class APEnvironment
    {
        /// <summary>Set by the host before any plug-in code runs.</summary>
        public static IEngine Engine { get; set; }
    }

    public class OEMCustomization
    {
        private readonly Dictionary<(string, string), string> _values = new Dictionary<(string, string), string>();

        public bool HasValue(string section, string key)
        {
            return _values.ContainsKey((section, key));
        }

        public string GetStringValue(string section, string key)
        {
            return _values[(section, key)];
        }

        public void SetValue(string section, string key, string value)
        {
            _values[(section, key)] = value;
        }
    }

    public class Engine : IEngine3
    {
        public event Action Exiting;

        public OEMCustomization OEMCustomization { get; } = new OEMCustomization();

        public void RaiseExiting()
        {
            Exiting?.Invoke();
        }
    }
}

namespace PELTELOR.ElreVia.Core.Components
{
    public class ComponentManager
    {
        public static readonly ComponentManager Singleton = new ComponentManager();

        /// <summary>The host's own folder.</summary>
        public string Common32Folder { get { return AppContext.BaseDirectory; } }
    }
}

namespace PELTELOR.ElreVia.Core.LanguageModel
{
    public enum TypeClass
    {
        TypeBool,
        TypeByte,
        TypeWord,
        TypeDWord,
        TypeLWord,
        TypeSInt,
        TypeUSInt,
        TypeInt,
        TypeUInt,
        TypeDInt,
        TypeUDInt,
        TypeLInt,
        TypeULInt,
        TypeReal,
        TypeLReal,
        TypeString,
        TypeWString,
        TypeTime,
        TypeLTime,
        TypeDate,
        TypeTod,
        TypeDt,
        TypeEnum,
        TypeStruct,
        TypeArray,
        TypeOther
    }
}
