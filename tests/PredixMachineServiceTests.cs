/*
 * Tests a Windows service by building a fresh gateway folder in the temp directory for each test,
 * loading the service into its own AppDomain based at that gateway's bin/service_installation
 * folder, and calling its non-public OnStart and OnStop by reflection. The tests judge the outcome
 * mostly by the lines that appear in the gateway's gateway.log. These lines name the script that
 * ran, its argument and the bin folder. Because the log is written asynchronously, Log polls for
 * it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace PredixMachineService.Tests
{
    /// <summary>
    /// Calls OnStart and OnStop by reflection, as a service host does, inside an AppDomain whose
    /// base directory is a gateway's bin/service_installation/ folder.
    /// </summary>
    public class ServiceHost : MarshalByRefObject
    {
        /// <summary>
        /// Built inside the domain that creates the host, so the service sees that domain's base
        /// directory.
        /// </summary>
        private readonly PredixMachine service = new PredixMachine();

        /// <summary>
        /// Read through the cross-domain proxy, so the value comes from the service in the other
        /// AppDomain.
        /// </summary>
        public int ExitCode { get { return service.ExitCode; } }

        /// <summary>Returns the exception's message, or null when the call returns.</summary>
        public String Call(String method, params String[] args)
        {
            try
            {
                // OnStart takes one string[] parameter, so args is wrapped in an object array.
                // OnStop takes none, so it gets null.
                typeof(PredixMachine).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(service, method == "OnStart" ? new object[] { args } : null);
                return null;
            }
            catch (TargetInvocationException e)
            {
                // Only exceptions thrown by the invoked method are caught. Their message crosses
                // the domain boundary as a plain string.
                return e.InnerException.Message;
            }
        }
    }

    public class PredixMachineServiceTests
    {
        private static String NewGateway()
        {
            // A random folder name keeps each test's gateway and log apart.
            String gateway = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(gateway, "bin", "service_installation"));
            // The scripts come from the gateway/bin folder in the test output directory.
            foreach (String script in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gateway", "bin")))
            {
                File.Copy(script, Path.Combine(gateway, "bin", Path.GetFileName(script)));
            }
            // Placing the assembly under the name PredixMachineService.exe mirrors the installed
            // layout that the other tests run.
            File.Copy(typeof(PredixMachine).Assembly.Location, Path.Combine(gateway, "bin", "service_installation", "PredixMachineService.exe"));
            return gateway;
        }

        private static ServiceHost Host(String gateway)
        {
            AppDomainSetup setup = new AppDomainSetup { ApplicationBase = Path.Combine(gateway, "bin", "service_installation") + "/" };
            // The gateway path doubles as the domain name. The returned object is a proxy into
            // that domain.
            AppDomain domain = AppDomain.CreateDomain(gateway, null, setup);
            return (ServiceHost)domain.CreateInstanceFromAndUnwrap(typeof(ServiceHost).Assembly.Location, typeof(ServiceHost).FullName);
        }

        /// <summary>The lines of gateway.log, once it has the given count or five seconds have passed.</summary>
        private static String[] Log(String gateway, int lines)
        {
            String log = Path.Combine(gateway, "gateway.log");
            // At most 50 tries of 100 ms, about five seconds. With lines = 1, the wait ends once
            // the first line is present.
            for (int i = 0; i < 50 && (!File.Exists(log) || File.ReadAllLines(log).Length < lines); i++)
            {
                Thread.Sleep(100);
            }
            // Returns whatever is there even if short. A missing log gives an empty array.
            return File.Exists(log) ? File.ReadAllLines(log) : new String[0];
        }

        [Fact]
        public void StartRunsTheStartScriptWithForceRootAndStopWaitsForTheStopScript()
        {
            String gateway = NewGateway();
            ServiceHost host = Host(gateway);

            Assert.Null(host.Call("OnStart", "--force-root"));
            Assert.Equal(new[] { "start_predixmachine.bat --force-root " + Path.Combine(gateway, "bin") }, Log(gateway, 1));

            Assert.Null(host.Call("OnStop"));
            // No polling here: OnStop is expected to return only after the stop script has written
            // its line. With no argument, two spaces separate the script name from the folder.
            Assert.Equal("stop_predixmachine.bat  " + Path.Combine(gateway, "bin"), File.ReadAllLines(Path.Combine(gateway, "gateway.log")).Last());
        }

        [Theory]
        [InlineData("--bogus")]
        [InlineData("--force-root", "--bogus")]
        public void InvalidArgumentsEndTheStartWithExitCode160(params String[] args)
        {
            String gateway = NewGateway();
            ServiceHost host = Host(gateway);

            Assert.Equal("Invalid arguments", host.Call("OnStart", args));
            Assert.Equal(160, host.ExitCode);
            // Nothing should be written, so this wait runs the full five seconds.
            Assert.Empty(Log(gateway, 1));
        }

        [Fact]
        public void MissingScriptsEndTheStartWithExitCode3AndTheStopWithItsOwnError()
        {
            String gateway = NewGateway();
            // Only the scripts in bin are removed. The exe in service_installation stays.
            foreach (String script in Directory.GetFiles(Path.Combine(gateway, "bin")))
            {
                File.Delete(script);
            }
            ServiceHost host = Host(gateway);

            Assert.StartsWith("The service cannot find the start_predixmachine.bat script.", host.Call("OnStart", "--force-root"));
            Assert.Equal(3, host.ExitCode);
            Assert.NotNull(host.Call("OnStop"));
        }

        [Fact]
        public void DebugExeStartsTheGatewayWithItsOwnCommandLine()
        {
            String gateway = NewGateway();
            String bin = Path.Combine(gateway, "bin");
            int runs = 0;
            foreach (String args in new[] { "", "--force-root" })
            {
                // Runs the exe directly under mono, outside any service host. An empty args value
                // yields the double space expected below.
                using (Process mono = Process.Start("mono", Path.Combine(bin, "service_installation", "PredixMachineService.exe") + " " + args))
                {
                    mono.WaitForExit();
                }
                // Waiting for this run's line before the next run keeps the log order fixed.
                Log(gateway, ++runs);
            }

            Assert.Equal(new[] { "start_predixmachine.bat  " + bin, "start_predixmachine.bat --force-root " + bin }, Log(gateway, runs));
        }

        [Fact]
        public void InstallUtilFindsTheInstallerOfAnAutomaticService()
        {
            // RunInstaller(true) is what lets installer tools pick up this class.
            Assert.True(typeof(ProjectInstaller).GetCustomAttribute<RunInstallerAttribute>().RunInstaller);
            ProjectInstaller installer = new ProjectInstaller();
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("Predix Machine Service", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Single(installer.Installers.OfType<ServiceProcessInstaller>());
        }
    }
}
