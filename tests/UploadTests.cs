using JaldeMex.SesuDataCollectorBrick;
using JaldeMex.SutContracts;
using System;
using System.IO;
using System.Linq;
using Xunit;

public class UploadTests : StoreTest
{
    /// <summary>
    /// Fills a period with each kind of value, makes archiving due, starts the workers and waits
    /// until the archive has emptied the running period.
    /// </summary>
    private void ArchiveAPeriod()
    {
        Service.SetNumericProductValue(Selector, "a", 1);
        Service.UpdateProductMinMaxAvgValue(Selector, "m", 2);
        Service.SetApplicationValue(Selector, "app1", "v", 2);
        Service.SetApplicationValue(Selector, "app2", "v", 6);
        Service.SetApplicationCharacteristic(Selector, "app1", "color", "red");
        Service.SetApplicationCharacteristic(Selector, "app2", "color", "red");
        Service.SetSaveAndArchiveTime40DaysBack();
        StartWorkers();
        WaitFor(() => !Service.GetNumericProductValue(Selector, "a", out _));
    }

    [Fact]
    public void UploadSendsTheArchivedPeriodDeletesTheBackupAndKeepsTheRunningPeriod()
    {
        string uploads = Path.Combine(SutGlobals.ServiceDataFolder, "uploads");
        CollectorServer server = new CollectorServer("127.0.0.1", new Uri(SesuDataCollectorProfile.GetServerUrl()).Port, uploads);
        try
        {
            ArchiveAPeriod();
            Service.SetNumericProductValue(Selector, "b", 2);
            // The backup is deleted only once its upload has succeeded.
            WaitFor(() => !File.Exists(SutDataStore.GetBackupFilePath()));
            StopWorkers();
        }
        finally
        {
            server.Stop();
        }

        // Reads the single upload file and turns each tab-separated, escaped line back into
        // group|name|value.
        string[] entries = File.ReadAllLines(Directory.GetFiles(uploads).Single())
            .Select(line => string.Join("|", line.Split('\t').Select(Uri.UnescapeDataString))).ToArray();
        // Numbers are written with six decimals. m gives four entries, ending in its count of 1. v
        // from app1 and app2 is summarized as min 2, max 6, avg 4 and count 2. The color red is
        // counted for both applications.
        Assert.Equal(new[]
        {
            "group|a|1.000000",
            "group|m" + StringTable.GetString66() + "|2.000000",
            "group|m" + StringTable.GetString67() + "|2.000000",
            "group|m" + StringTable.GetString68() + "|2.000000",
            "group|m" + StringTable.GetString69() + "|1",
            "group|v" + StringTable.GetString66() + "|2.000000",
            "group|v" + StringTable.GetString67() + "|6.000000",
            "group|v" + StringTable.GetString68() + "|4.000000",
            "group|v" + StringTable.GetString75() + "|2",
            "group|color" + StringTable.GetString77() + "red|2",
        }, entries);
        Assert.True(Logged(StringTable.GetString34() + "collector stand-in ready"));
        // b was set after archiving, so it stays in the running period.
        Assert.True(Service.GetNumericProductValue(Selector, "b", out double b));
    }

    [Fact]
    public void WithoutServerTheUploadFailsAndTheBackupStays()
    {
        ArchiveAPeriod();
        // With no server listening, the logged upload result is false.
        WaitFor(() => Logged(StringTable.GetString28() + false));
        StopWorkers();
        Assert.True(File.Exists(SutDataStore.GetBackupFilePath()));
    }
}
