/*
 * Runs the data collector as a Windows service. On start it checks DLL integrity and refuses to
 * start if any file is reported. It then logs the environment, enables TLS 1.2, reloads stored
 * data, may shorten the poll intervals and starts the data-store workers. Last, it hosts a WCF
 * named-pipe service on a background worker. Stop and shutdown flush pending changes and set
 * isStopping, which ends the pipe host loop within about 10 seconds and closes the host.
 */
using JaldeMex.SoftwareUpdate;
using JaldeMex.SutContracts;
using Serilog;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.ComponentModel;
using System.IO;
using System.Reflection;


public sealed class SutWindowsService : ServiceBase
{
    /// <summary>
    /// Polled by the pipe host loop every 10 seconds and set by OnStop and OnShutdown.
    /// </summary>
    private bool isStopping;
    private ServiceHost serviceHost = null;
    private IContainer components = null;

    public SutWindowsService() {
        InitializeComponent();
        CanShutdown = true;
        // These settings let the service control manager deliver OnShutdown and OnPowerEvent.
        CanHandlePowerEvent = true;
    }

    private static readonly BackgroundWorker pipeHostWorker = new BackgroundWorker();

    /// <summary>
    /// Runs OnStart with null arguments from outside the service control manager; OnStart never
    /// reads args.
    /// </summary>
    public void StartWithoutArguments() => this.OnStart(null);
    protected override void OnStart(string[] args) {
        // Any DLL reported by the check stops startup: each one is logged, and the thrown
        // FileLoadException makes the start fail before any data is loaded.
        List<string> unsafeDlls = IntegrityCheckForUsedDlls.DllIntegrityCheck();
        if (unsafeDlls.Count > 0) {
            Log.Fatal(StringTable.GetString93());
            foreach (string dll in unsafeDlls) {
                Log.Information(StringTable.GetString94() + dll);
            }
            throw new FileLoadException(StringTable.GetString95());
        }

        Global.LogEnvironment();
        InternetUtilities.EnableTls12();

        Log.Information(StringTable.GetString96());
        // Loading happens before the workers start, so the first save appends to the loaded
        // history.
        SutDataStore.GetInstance().ReloadFromDisk();

        SetFastIoLoop();

        Log.Information(StringTable.GetString97());
        SutDataStore.GetInstance().StartWorkers();

        Log.Information(StringTable.GetString98());
        SutWindowsService.pipeHostWorker.DoWork += PipeHostWorkerDoWork;
        SutWindowsService.pipeHostWorker.RunWorkerAsync();
    }

    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
        Log.Information(StringTable.GetString99() + powerStatus.ToString());
        return base.OnPowerEvent(powerStatus);
    }

    protected override void OnStop() {
        Log.Information(StringTable.GetString100());
        // Pending changes are written before the flag ends the pipe host.
        SutDataStore.GetInstance().FlushIfChanged();
        // Tell the while() in the background thread to stop:
        isStopping = true;

        base.OnStop();
    }

    protected override void OnShutdown() {
        Log.Information(StringTable.GetString101());
        SutDataStore.GetInstance().FlushIfChanged();
        isStopping = true;
        base.OnShutdown();
    }

    /// <summary>
    /// When the marker file is present, the save worker polls every 10 seconds and the upload
    /// worker every 15 seconds, instead of every 10 minutes and every hour. An error leaves the
    /// defaults in place.
    /// </summary>
    private static void SetFastIoLoop() {
        try {
            if (File.Exists(Path.Combine(SutGlobals.ServiceDataFolder, StringTable.GetString102()))) {
                SutDataStore.GetInstance().SetWorkerPollInterval(10000);
                SutDataStore.GetInstance().SetCleanupPollInterval(15000);
            }
        }
        catch (Exception e) {
            Log.Error(StringTable.GetString103(), e);
        }
    }

    /// <summary>
    /// If you brick me up, I'll become a WCF Service, which will create a WCF Pipe. Using this, people can get hold of
    /// the information they like to have.
    /// </summary>
    private void PipeHostWorkerDoWork(object sender, DoWorkEventArgs e) {
        // Hosts ProductDataService over a named pipe with transport security until isStopping is
        // set, then closes the host. If opening or hosting throws, the error is logged and the
        // service keeps running without the pipe.
        try {
            Log.Information(StringTable.GetString104());

            string directory = Directory.GetCurrentDirectory();
            Log.Information(StringTable.GetString105() + directory);

            directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Log.Information(StringTable.GetString106() + directory);
            
            string sutPipeAddress = StringTable.GetString107();
            ProductDataService productDataService = new ProductDataService();
            serviceHost = new ServiceHost(productDataService);

            NetNamedPipeBinding pipeBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
            serviceHost.AddServiceEndpoint(typeof(ISutService), pipeBinding, sutPipeAddress);

            Log.Information(StringTable.GetString108() + sutPipeAddress + StringTable.GetString109());

            serviceHost.Open();

            Log.Information(StringTable.GetString110());
            while (!isStopping) {
                Thread.Sleep(10000); // To prevent a crash if there is no other job present, just wait here until the service shuts down
            }
            Log.Information(StringTable.GetString111());
            serviceHost.Close();
        }
        catch (Exception exception) {
            Log.Error(exception, StringTable.GetString112());
        }
    }

    protected override void Dispose(bool disposing) {
        if (disposing && (components != null)) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Uses the same string-table name that the installer sets as ServiceName, so the running
    /// service matches its registration.
    /// </summary>
    private void InitializeComponent() {
        components = new Container();
        this.ServiceName = StringTable.GetString80();
    }
}
