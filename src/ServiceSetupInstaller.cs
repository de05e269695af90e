/*
 * Registers the program as a Windows service when it is installed. The service runs under the
 * LocalSystem account and starts automatically, and its display name and service name come from
 * one string-table entry.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

/// <summary>
/// RunInstaller(true) lets the installer tools find this class in the assembly.
/// </summary>
[RunInstaller(true)]
public sealed class ServiceSetupInstaller : Installer
{
    private System.ComponentModel.IContainer components = null;
    private ServiceProcessInstaller serviceProcessInstaller1;
    private ServiceInstaller serviceInstaller1;
    public ServiceSetupInstaller() {
        InitializeComponent();
    }

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing && (components != null)) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
        this.serviceProcessInstaller1 = new ServiceProcessInstaller();
        this.serviceInstaller1 = new ServiceInstaller();

        this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
        this.serviceProcessInstaller1.Password = null;
        this.serviceProcessInstaller1.Username = null;

        this.serviceInstaller1.Description = StringTable.GetString79();
        this.serviceInstaller1.DisplayName = StringTable.GetString80();
        this.serviceInstaller1.ServiceName = StringTable.GetString80();
        this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
        this.Installers.AddRange(new Installer[] {
        this.serviceProcessInstaller1,
        this.serviceInstaller1});
    }

    #endregion

}
