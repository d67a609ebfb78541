/*
 * Runs a batch-script-driven container as a Windows service, with an installer that registers it
 * for automatic start. On start, PredixMachine accepts at most one argument, --force-root, taken
 * from the service start parameters or else from the process command line. It then finds the
 * install root two levels above the executable's directory, checks that both the start and stop
 * scripts exist, and launches the start script without waiting. OnStop uses the root stored during
 * OnStart to run the stop script and waits for it. Failures set ExitCode before throwing
 * PredixMachineServiceException.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Diagnostics;

namespace PredixMachineService
{
    /// <summary>
    /// Thrown for rejected arguments and for a missing start or stop script, with the reason in the
    /// message.
    /// </summary>
    public class PredixMachineServiceException : Exception
    {
        public PredixMachineServiceException()
        {
        }

        public PredixMachineServiceException(String message) : base(message)
        {
        }

        public PredixMachineServiceException(String message, Exception inner) : base(message, inner)
        {
        }

    }

    /// <summary>
    /// The RunInstaller attribute makes installation tooling run this installer's service and
    /// process installers.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components = null;
        private System.ServiceProcess.ServiceProcessInstaller PredixMachineServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller PredixMachineServiceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.PredixMachineServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.PredixMachineServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // PredixMachineServiceProcessInstaller
            // 
            this.PredixMachineServiceProcessInstaller.Password = null;
            this.PredixMachineServiceProcessInstaller.Username = null;
            // 
            // PredixMachineServiceInstaller
            // 
            this.PredixMachineServiceInstaller.Description = "This service starts the Predix Machine container.";
            this.PredixMachineServiceInstaller.ServiceName = "Predix Machine Service";
            this.PredixMachineServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.PredixMachineServiceProcessInstaller,
            this.PredixMachineServiceInstaller});

        }

        #endregion
    }

    public class PredixMachine : ServiceBase
    {

        /// <summary>
        /// Each path starts with a backslash because the root comes from Path.GetFullPath without a
        /// trailing separator.
        /// </summary>
        private const String pathToBin = "\\bin";
        private const String pathToStart = "\\bin\\start_predixmachine.bat";
        private const String pathToStop = "\\bin\\stop_predixmachine.bat";

        private const String forceRootArg = "--force-root";

        /// <summary>
        /// Set only by setPathToPredixMachine during OnStart, and read by OnStop without being
        /// checked again.
        /// </summary>
        private String pathToPredixMachine;
        private bool forceRoot;


        private IContainer components = null;

        public PredixMachine()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the start sequence without the service controller; null args make checkArgs read
        /// the process command line instead.
        /// </summary>
        public void OnDebug()
        {
            OnStart(null);
        }



        protected override void OnStart(String[] args)
        {
            try
            {
                checkArgs(args);
                setPathToPredixMachine();

                // The Process object is disposed right after Start, which releases only the
                // handle, so the script keeps running after OnStart returns.
                Process process = new Process();
                process.StartInfo.FileName = pathToPredixMachine + pathToStart;
                process.StartInfo.WorkingDirectory = pathToPredixMachine + pathToBin;
                if (forceRoot)
                {
                    process.StartInfo.Arguments = forceRootArg;
                }
                process.Start();
                process.Dispose();
            }
            catch (Exception e)
            {
                throw e;
            }



        }

        protected override void OnStop()
        {
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = pathToPredixMachine + pathToStop;
                process.StartInfo.WorkingDirectory = pathToPredixMachine + pathToBin;
                process.Start();
                // Blocks until the stop script exits, so the service does not finish stopping
                // before the script does.
                process.WaitForExit();
                process.Dispose();
            }
            catch (Exception e)
            {
                throw e;
            }

        }

        /// <summary>
        /// Start parameters take priority; the command line is read only when they are null or
        /// empty.
        /// </summary>
        private void checkArgs(string[] args)
        {
            base.OnStart(args);
            String[] arguments = Environment.GetCommandLineArgs();
            // Command-line element 0 is the executable, so an argument is sought at index 1, e.g.
            // "svc.exe --force-root" sets forceRoot, but "svc.exe --force-root x" has three
            // elements and is rejected.
            if (args == null || args.Length == 0) { 
                if (arguments.Length > 1)
                {
                    if (arguments[1].Equals(forceRootArg) && arguments.Length <= 2)
                    {
                        forceRoot = true;
                    }
                    else
                    {
                        // The ExitCode is set before throwing so the service reports it when the
                        // start fails.
                        this.ExitCode = 160;
                        throw new PredixMachineServiceException("Invalid arguments");
                    }
                }

                else
                {
                    this.forceRoot = false;
                }

            }
            else if (args[0].Equals(forceRootArg) && args.Length <= 1)
            {
                forceRoot = true;
            }
            else
            {
                this.ExitCode = 160;
                throw new PredixMachineServiceException("Invalid arguments");
            }
        }

        private void setPathToPredixMachine()
        {
            // With the executable in C:\pm\bin\service_installation\, this resolves to C:\pm, and
            // the scripts are then expected under C:\pm\bin.
            String path = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "..\\..");
            if (!File.Exists(path + pathToStart))
            {
                this.ExitCode = 3;
                throw new PredixMachineServiceException("The service cannot find the start_predixmachine.bat script.  The service executable should not be moved from bin/service_installation.  Current path is " + path + pathToStart);
            }
            if (!File.Exists(path + pathToStop))
            {
                this.ExitCode = 3;
                throw new PredixMachineServiceException("The service cannot find the stop_predixmachine.bat script.  The service executable should not be moved from bin/service_installation.  Current path is " + path + pathToStop);
            }
            // The root is stored only after both scripts are confirmed, so a failed check leaves
            // the previous value unchanged.
            this.pathToPredixMachine = path;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "PredixMachineService";
        }

        #endregion
    }
}
