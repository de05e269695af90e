/*
 * Tests the gzip data file. A reload rebuilds values from the file once the save worker has
 * written it, a file with another schema version is not loaded, and archiving moves the file to
 * the backup and starts an empty period.
 */
using JaldeMex.SoftwareUpdate;
using JaldeMex.SutContracts;
using System;
using System.IO;
using System.Threading;
using Xunit;

public class DataFileTests : StoreTest
{
    [Fact]
    public void SaveWorkerWritesAfterMoreThan100ChangesAndReloadReadsThemBack()
    {
        StartWorkers();
        // Exactly 100 changes stay below the save threshold, so no data file exists yet.
        for (int i = 0; i < 100; i++)
        {
            Service.IncreaseProductCounter(Selector, "c");
        }
        Thread.Sleep(500);
        Assert.False(File.Exists(SutDataStore.GetDataFilePath()));

        // The 101st change passes the threshold, and the worker writes the file.
        Service.UpdateProductMinMaxAvgValue(Selector, "m", 4);
        WaitFor(() => File.Exists(SutDataStore.GetDataFilePath()));
        StopWorkers();

        // Clearing memory first shows that the values read back come from the file.
        Store.ClearGroups();
        Store.ReloadFromDisk();
        Assert.True(Service.GetProductCounter(Selector, "c", out double c));
        Assert.Equal(100, c);
        Assert.True(Service.GetProductMinMaxAvgValue(Selector, "m", out MinMaxAvgNou m));
        Assert.Equal(4, m.Avg);
    }

    [Fact]
    public void DataFileOfAnotherSchemaVersionIsNotImported()
    {
        Service.SetNumericProductValue(Selector, "n", 1);
        Store.FlushIfChanged();
        string xml = Path.Combine(SutGlobals.ServiceDataFolder, "data.xml");
        // Unpacked so the schema version element can be checked and changed, then packed back in
        // place.
        FileCompression.DecompressFile(SutDataStore.GetDataFilePath(), xml);
        string current = "<_SchemaVersion>" + StringTable.GetString3() + "<";
        Assert.Contains(current, File.ReadAllText(xml));
        File.WriteAllText(xml, File.ReadAllText(xml).Replace(current, "<_SchemaVersion>other<"));
        FileCompression.CompressFile(xml, SutDataStore.GetDataFilePath());

        Store.ReloadFromDisk();
        Assert.False(Service.GetNumericProductValue(Selector, "n", out _));
    }

    [Fact]
    public void ArchiveMovesTheDataFileToTheBackupAndStartsThePeriodEmpty()
    {
        Service.SetNumericProductValue(Selector, "a", 1);
        // Makes archiving due at the first worker poll, which empties the in-memory values.
        Service.SetSaveAndArchiveTime40DaysBack();
        StartWorkers();
        WaitFor(() => !Service.GetNumericProductValue(Selector, "a", out _));
        StopWorkers();

        Assert.True(File.Exists(SutDataStore.GetBackupFilePath()));
        // A fresh data file is written for the new, empty period.
        Assert.True(File.Exists(SutDataStore.GetDataFilePath()));
        Assert.True(DateTime.Now - Service.GetLastArchiveTime() < TimeSpan.FromMinutes(1));

        Store.ReloadFromDisk();
        Assert.False(Service.GetNumericProductValue(Selector, "a", out _));
    }
}
