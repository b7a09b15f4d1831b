/*
 * Runs the browsing calls end to end against a real proxy process. A static fixture registers an
 * engine whose OEM values name the proxy executable. Each test then creates a browsing, configures
 * it from SamplePlc/plc.ini and connects, and from there browses, uploads a file or provokes error
 * answers. The tests that go on working with the program destroy the browsings and browse results
 * they create. One test ends the program through the engine's Exiting event.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.DataSourcesProviderSymbolic.DataModel;
using PELTELOR.ElreVia.DataSourcesProviderSymbolic.IecVarAccessBrowse;
using PELTELOR.ElreVia.IECVarAccessCommon;
using Xunit;

namespace PELTELOR.ElreVia.DataSourcesProviderSymbolic.Tests
{
    /// <summary>
    /// Plays the host's part once: the proxy singleton subscribes to the first engine it sees
    /// </summary>
    public class EngineFixture
    {
        internal static readonly Engine Engine = new Engine();

        static EngineFixture()
        {
            // The program path is stored under this section and key. On Windows the built program
            // carries .exe and elsewhere it has no extension, and the path is made absolute from
            // the test output folder.
            Engine.OEMCustomization.SetValue("DataSourcesProviderSymbolic", "IecVarAccessBrowsingProxy",
                Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "IecVarAccessBrowsingProxy.exe" : "IecVarAccessBrowsingProxy"));
            // This is set after the OEM value, so an engine reached through APEnvironment already
            // names the program.
            APEnvironment.Engine = Engine;
        }
    }

    /// <summary>
    /// Browses the sample PLC through the proxy stand-in built beside the tests; one collection, as the
    /// singleton and its program are shared
    /// </summary>
    public class BrowsingProxyTests : IClassFixture<EngineFixture>
    {
        private readonly IecVarAccessBrowsingProxy _proxy = IecVarAccessBrowsingProxy.Singleton;

        /// <summary>
        /// Returns a connected browsing. The ini text goes whole to BrowsingConfigure, whose
        /// SymbolFile= line names the sample PLC file. Connect answers an error if that line is
        /// missing or the file does not exist.
        /// </summary>
        private IecVarAccessBrowsingProxyObject ConnectToSamplePlc()
        {
            IecVarAccessBrowsingProxyObject browsing = _proxy.BrowsingCreate();
            _proxy.BrowsingConfigure(browsing, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SamplePlc", "plc.ini")));
            _proxy.BrowsingConnect(browsing);
            return browsing;
        }

        [Fact]
        public void BrowsesThePlcAndBuildsItsDataModel()
        {
            IecVarAccessBrowsingProxyObject browsing = ConnectToSamplePlc();
            // The browse result has a handle of its own, and the calls below read from it.
            // BrowseFinish releases it before the browsing is disconnected and destroyed, so
            // nothing of this test stays open in the shared program.
            IecVarAccessBrowsingProxyObject browseResult = _proxy.BrowseStart(browsing);
            string[] applications = _proxy.BrowseGetApplications(browseResult);
            // The null second argument hands in no last browse.
            PlcHandlerDataModelBuilder builder = new PlcHandlerDataModelBuilder(
                _proxy.BrowseGetVariableInfos(browseResult), null, _proxy.BrowseGetEnumTypeInfos(browseResult));
            _proxy.BrowseFinish(browseResult);
            _proxy.BrowsingDisconnect(browsing);
            _proxy.BrowsingDestroy(browsing);

            Assert.Equal(new[] { "Application", "VisuApplication" }, applications);
            Assert.Empty(builder.Errors);
            PlcHandlerStructureType application = (PlcHandlerStructureType)builder.ToplevelVariables.First().Type;
            PlcHandlerVariable plcPrg;
            Assert.True(application.TryGetComponent("PLC_PRG", out plcPrg));
            PlcHandlerVariable state;
            Assert.True(((PlcHandlerStructureType)plcPrg.Type).TryGetComponent("eState", out state));
            // Enum values travel as raw bits of the type's size, so a 2-byte -1 arrives as 0xFFFF.
            // Expecting Error=-1 checks that the sign is restored on reading.
            Assert.Equal(new[] { "Error=-1", "Idle=0", "Running=1" },
                ((PlcHandlerEnumType)state.Type).Enumerations.Select(v => v.Name + "=" + v.Value));
        }

        [Fact]
        public void UploadsAFileFromThePlc()
        {
            IecVarAccessBrowsingProxyObject browsing = ConnectToSamplePlc();
            // GetTempFileName creates an empty file, so the upload has to overwrite an existing
            // target.
            string hostPath = Path.GetTempFileName();

            // The PLC-side path is taken relative to the symbol file's folder. A missing source
            // comes back as FileNotFound in the return value, not as an exception.
            Assert.Equal(ErrorCodes.OK, _proxy.BrowsingUploadFile(browsing, "Files/AlarmHistory.csv", hostPath));
            Assert.StartsWith("Time;Alarm;State", File.ReadAllText(hostPath));
            Assert.Equal(ErrorCodes.FileNotFound, _proxy.BrowsingUploadFile(browsing, "Files/Missing.csv", hostPath));
            _proxy.BrowsingDestroy(browsing);
            File.Delete(hostPath);
        }

        [Fact]
        public void AnErrorAnswerEndsInAnException()
        {
            // This browsing is neither configured nor connected, so Connect answers NotConfigured
            // and BrowseStart answers NotAuthenticated. The test expects the second to arrive as
            // the login subclass of the exception.
            IecVarAccessBrowsingProxyObject browsing = _proxy.BrowsingCreate();

            IecVarAccessBrowsingException error = Assert.Throws<IecVarAccessBrowsingException>(() => _proxy.BrowsingConnect(browsing));
            Assert.Contains(ErrorCodes.NotConfigured.ToString(), error.Message);
            Assert.Throws<IecVarAccessBrowsingLoginException>(() => _proxy.BrowseStart(browsing));
            _proxy.BrowsingDestroy(browsing);
        }

        [Fact]
        public void TheEnginesExitingMakesTheProgramExit()
        {
            IecVarAccessBrowsingProxyObject browsing = _proxy.BrowsingCreate();
            using Process process = Process.GetProcessById(browsing.ProcessId);

            EngineFixture.Engine.RaiseExiting();

            Assert.True(process.WaitForExit(10000));
            Assert.True(_proxy.IsShutdown);
        }
    }
}
