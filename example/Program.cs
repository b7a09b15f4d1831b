// The start: plays the host's part (it sets the ElreVia engine stand-in going, with the OEM value that
// points at the proxy stand-in built beside it) and browses a PLC through the plug-in.
// Usage: BrowseSample <ini file> [<file on the PLC> <path on the host>]
using System;
using System.IO;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.DataSourcesObject.Provider;
using PELTELOR.ElreVia.DataSourcesProviderSymbolic.DataModel;
using PELTELOR.ElreVia.DataSourcesProviderSymbolic.IecVarAccessBrowse;

namespace PELTELOR.ElreVia.DataSourcesProviderSymbolic.BrowseSample
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exactly one or three arguments are accepted; two (a PLC file without a host path) or
            // any other count prints the usage and exits with 2.
            if (args.Length != 1 && args.Length != 3)
            {
                Console.Error.WriteLine("Usage: BrowseSample <ini file> [<file on the PLC> <path on the host>]");
                return 2;
            }
            Engine engine = new Engine();
            // The executable path is built beside this program's base directory, with ".exe" added
            // only on Windows, and the engine is installed as APEnvironment.Engine before the
            // proxy singleton is first fetched below.
            engine.OEMCustomization.SetValue("DataSourcesProviderSymbolic", "IecVarAccessBrowsingProxy",
                Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "IecVarAccessBrowsingProxy.exe" : "IecVarAccessBrowsingProxy"));
            APEnvironment.Engine = engine;

            IecVarAccessBrowsingProxy proxy = IecVarAccessBrowsingProxy.Singleton;
            // The calls run in order: create, configure, set log file, connect, browse, then
            // disconnect and destroy. An IecVarAccessBrowsingException at any step skips the rest,
            // including disconnect and destroy, and the program exits with 1.
            try
            {
                IecVarAccessBrowsingProxyObject browsing = proxy.BrowsingCreate();
                proxy.BrowsingConfigure(browsing, File.ReadAllText(args[0]));
                // The log sits next to the ini file under the same name, so "conf/plc.ini" logs to
                // the full path of "conf/plc.log".
                proxy.BrowsingSetLogFile(browsing, Path.ChangeExtension(Path.GetFullPath(args[0]), ".log"));
                proxy.BrowsingConnect(browsing);
                // The applications, symbols and enum types are each read into an array before
                // BrowseFinish, and only these arrays are used afterwards.
                IecVarAccessBrowsingProxyObject browseResult = proxy.BrowseStart(browsing);
                string[] applications = proxy.BrowseGetApplications(browseResult);
                IecVarAccessBrowsingSymbolInfo[] symbols = proxy.BrowseGetVariableInfos(browseResult);
                PlcHandlerEnumType[] enumTypes = proxy.BrowseGetEnumTypeInfos(browseResult);
                proxy.BrowseFinish(browseResult);

                Console.WriteLine("Applications: " + string.Join(", ", applications));
                PlcHandlerDataModelBuilder builder = new PlcHandlerDataModelBuilder(symbols, null, enumTypes);
                foreach (PlcHandlerVariable variable in builder.ToplevelVariables)
                {
                    Print(variable, "");
                }
                // Build errors are printed after the whole variable tree; each one names the
                // symbol that was left out of the model.
                foreach (PlcHandlerDataModelBuildError error in builder.Errors)
                {
                    Console.WriteLine("Error in " + error.Symbol.Name + ": " + error.Message);
                }

                // The upload runs only when the PLC file and host path were both given, and the
                // proxy's return value is printed as it is.
                if (args.Length == 3)
                {
                    Console.WriteLine("Upload " + args[1] + ": " + proxy.BrowsingUploadFile(browsing, args[1], args[2]));
                }
                proxy.BrowsingDisconnect(browsing);
                proxy.BrowsingDestroy(browsing);
            }
            catch (IecVarAccessBrowsingException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                // Runs on success and after the return of 1 alike, but not after the usage return
                // of 2, which comes before the try.
                engine.RaiseExiting();
            }
            return 0;
        }

        /// <summary>
        /// Writes one line such as "x : INT (...)", with ", implicitly added" inside the
        /// parentheses when set, then the type's members four spaces deeper; for example, a struct
        /// component at the second level gets eight spaces.
        /// </summary>
        private static void Print(PlcHandlerVariable variable, string indent)
        {
            Console.WriteLine(indent + variable.Name + " : " + variable.Type.Name + " (" + variable.MaximalAccess
                + (variable.ImplicitlyAdded ? ", implicitly added" : "") + ")");
            PrintMembers(variable.Type, indent + "    ");
        }

        /// <summary>A struct's components, an array's elements' members, an enum's values</summary>
        private static void PrintMembers(IDataType type, string indent)
        {
            if (type is PlcHandlerStructureType structType)
            {
                foreach (PlcHandlerVariable component in structType.Components)
                {
                    Print(component, indent);
                }
            }
            else if (type is PlcHandlerArrayType arrayType)
            {
                // An array prints no line of its own for its elements; its base type's members
                // print at the same indent, once rather than per element. Scalar and string types
                // fall through every branch and print nothing.
                PrintMembers(arrayType.BaseType, indent);
            }
            else if (type is PlcHandlerEnumType enumType)
            {
                foreach (PlcHandlerEnumValue value in enumType.Enumerations)
                {
                    Console.WriteLine(indent + value.Name + " = " + value.Value);
                }
            }
        }
    }
}
