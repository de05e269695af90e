/*
 * Tests SutWindowsService.StartWithoutArguments. The service reloads saved data, starts its
 * workers with their default poll intervals and flushes on stop, and a damaged DLL beside it stops
 * the start.
 */
using JaldeMex.SutContracts;
using System;
using System.IO;
using Xunit;

public class ServiceTests : StoreTest
{
    [Fact]
    public void StartReloadsTheDataStartsWorkersAndOpensTheEndpointAndStopFlushes()
    {
        Service.SetNumericProductValue(Selector, "saved", 1);
        Store.FlushIfChanged();
        Store.ClearGroups();
        File.WriteAllText(Path.Combine(SutGlobals.ServiceDataFolder, StringTable.GetString102()), "");

        SutWindowsService windowsService = new SutWindowsService();
        // Cleared first so the workers the service starts run outside xunit's context.
        LeaveTestContext();
        windowsService.StartWithoutArguments();

        Assert.True(Service.GetNumericProductValue(Selector, "saved", out _));
        Assert.Equal(10000, Store.GetWorkerPollInterval());
        Assert.Equal(15000, Store.GetCleanupPollInterval());
        Assert.True(Store.IsBusy());
        WaitFor(() => Logged(StringTable.GetString110()));
        Store.SetWorkerPollInterval(50);
        Store.SetCleanupPollInterval(50);

        Service.SetNumericProductValue(Selector, "unsaved", 2);
        // Stop writes the value that was set after the start, so the reload finds it.
        windowsService.Stop();
        Store.ReloadFromDisk();
        Assert.True(Service.GetNumericProductValue(Selector, "unsaved", out _));
    }

    [Fact]
    public void DamagedDllBesideTheServiceStopsTheStart()
    {
        string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Damaged.dll");
        // Plain text is not a readable assembly, so the DLL check at start throws
        // FileLoadException.
        File.WriteAllText(dll, "not an assembly");
        try
        {
            Assert.Throws<FileLoadException>(() => new SutWindowsService().StartWithoutArguments());
        }
        finally
        {
            File.Delete(dll);
        }
        // The failed start logged no such line and left no worker running.
        Assert.False(Logged(StringTable.GetString96()));
        Assert.False(Store.IsBusy());
    }
}
