using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SAP.VE.FileTransfer.Tests
{
    /// <summary>
    /// Composes the container as ComServer does, in a temporary ApplicationData (Mono reads
    /// XDG_CONFIG_HOME) and machine registry (test.runsettings moves the user's), and stops the
    /// container's dispatcher afterwards, since its thread keeps the process alive.
    /// </summary>
    public abstract class ContainerTest : IDisposable
    {
        protected static readonly string TestRoot = Path.Combine(Path.GetTempPath(), "FileTransferTests-" + Guid.NewGuid().ToString("N"));

        static ContainerTest()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(TestRoot, "config"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(TestRoot, "registry"));
        }

        protected ContainerTest()
        {
            new ComServer().InitializeCompositionContainer();
        }

        protected static string LogFileLocation { get { return Logger._logFileLocation; } }

        protected static string ReadLog()
        {
            return File.Exists(LogFileLocation) ? File.ReadAllText(LogFileLocation) : "";
        }

        public virtual void Dispose()
        {
            CompContainer.Current.GetExportedValue<IWorkItemDispatcher>().Stop();
        }
    }
}
