using System.IO;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceProcess;
using Serilog;
using Serilog.Events;
using JaldeMex.SutContracts;

/// <summary>
/// this class is container for whole sut service application.
/// Services are main part of the class.
/// </summary>
internal static class ServiceEntryPoint
{
    /// <summary>
    /// Hands control to the Service Control Manager; Run blocks until the service stops.
    /// </summary>
    static void Main()
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(LogEventLevel.Information)
            .WriteTo.File(Path.Combine(SutGlobals.ServiceDataFolder, "SutService.log"))
            .CreateLogger();
        ServiceBase.Run(new SutWindowsService());
    }
}
