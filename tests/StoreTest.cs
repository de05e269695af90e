using JaldeMex.SutContracts;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// SutDataStore is a process-wide singleton.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets its own empty data folder, an empty store with nothing pending, and the
/// service's log lines.
/// </summary>
public abstract class StoreTest : IDisposable, ILogEventSink
{
    protected readonly ISutService Service = new ProductDataService();
    protected readonly SutDataStore Store = SutDataStore.GetInstance();
    protected readonly GroupSelector Selector = new GroupSelector(Guid.NewGuid(), "1.0", "group");
    private readonly ConcurrentQueue<string> _log = new ConcurrentQueue<string>();

    protected StoreTest()
    {
        SutGlobals.ServiceDataFolder = Path.Combine(Path.GetTempPath(), "sut-tests", Guid.NewGuid().ToString("N"));
        Store.ReloadFromDisk();
        // A flush marks earlier tests' changes saved and sets the last save time to now.
        Store.SetNumericValue(Selector, "pending", 0);
        Store.FlushIfChanged();
        Store.ClearGroups();
        File.Delete(SutDataStore.GetDataFilePath());
        Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(this).CreateLogger();
    }

    public void Emit(LogEvent logEvent) => _log.Enqueue(logEvent.RenderMessage());

    protected bool Logged(string line) => _log.Contains(line);

    protected static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end)
        {
            Thread.Sleep(50);
        }
        Assert.True(condition());
    }

    /// <summary>
    /// xunit waits for every async operation a test starts on its context, and the workers run
    /// until they are stopped, so they are started outside that context.
    /// </summary>
    protected static void LeaveTestContext() => SynchronizationContext.SetSynchronizationContext(null);

    protected void StartWorkers()
    {
        LeaveTestContext();
        Store.SetWorkerPollInterval(50);
        Store.SetCleanupPollInterval(50);
        Store.StartWorkers();
    }

    protected void StopWorkers()
    {
        Store.StopWorkers();
        WaitFor(() => !Store.IsBusy(), 30);
    }

    public void Dispose()
    {
        if (Store.IsBusy())
        {
            StopWorkers();
        }
        Directory.Delete(SutGlobals.ServiceDataFolder, true);
    }
}
