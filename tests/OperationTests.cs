/*
 * Calls ProductDataService through ISutService against an empty store. The tests check that each
 * kind of value round-trips, that invalid or null selectors are refused, that the listing calls
 * name what was set, and that reads keep working while another thread adds groups.
 */
using JaldeMex.SutContracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

public class OperationTests : StoreTest
{
    [Fact]
    public void PingAnswers()
    {
        Assert.True(Service.Ping(1));
    }

    [Fact]
    public void CollectOpsStoreWhatTheyAreGiven()
    {
        Assert.True(Service.SetNumericProductValue(Selector, "n", 1.5));
        Assert.True(Service.SetStringProductValue(Selector, "s", "text"));
        Assert.True(Service.IncreaseProductCounter(Selector, "c"));
        // The default increment of 1 plus 2 gives the counter 3 below.
        Assert.True(Service.IncreaseProductCounter(Selector, "c", 2));
        Assert.True(Service.UpdateProductMinMaxAvgValue(Selector, "m", 2));
        Assert.True(Service.UpdateProductMinMaxAvgValue(Selector, "m", 6));
        Service.UpdateManyProductMinMaxAvgValues(Selector, "x");
        Assert.True(Service.SetApplicationValue(Selector, "app", "v", 3));
        Assert.True(Service.SetApplicationCharacteristic(Selector, "app", "color", "red"));

        Assert.True(Service.GetNumericProductValue(Selector, "n", out double n));
        Assert.Equal(1.5, n);
        Assert.True(Service.GetStringProductValue(Selector, "s", out string s));
        Assert.Equal("text", s);
        Assert.True(Service.GetProductCounter(Selector, "c", out double c));
        Assert.Equal(3, c);
        Assert.True(Service.GetProductMinMaxAvgValue(Selector, "m", out MinMaxAvgNou m));
        // Min and max follow 2 and 6; the running mean goes from 2 to 2 + (6 - 2) / 2 = 4; there
        // are two updates.
        Assert.Equal(new double[] { 2, 6, 4, 2 }, new double[] { m.Min, m.Max, m.Avg, m.NumberOfUpdates });
        // UpdateManyProductMinMaxAvgValues made an entry named x2999 whose maximum is 2999.
        Assert.True(Service.GetProductMinMaxAvgValue(Selector, "x2999", out MinMaxAvgNou x));
        Assert.Equal(2999, x.Max);
        Assert.True(Service.GetApplicationValue(Selector, "app", "v", out double v));
        Assert.Equal(3, v);
        Assert.True(Service.GetApplicationCharacteristic(Selector, "app", "color", out string color));
        Assert.Equal("red", color);
    }

    [Fact]
    public void InvalidOrNullSelectorGivesFalseAndStoresNothing()
    {
        // Each selector fails IsValidForSetMethods: one has an empty version, the other Guid.Empty
        // as its product code.
        GroupSelector noVersion = new GroupSelector(Guid.NewGuid(), "", "group");
        GroupSelector noProduct = new GroupSelector(Guid.Empty, "1.0", "group");

        Assert.False(Service.SetNumericProductValue(noVersion, "n", 1));
        Assert.False(Service.IncreaseProductCounter(noProduct, "c"));
        Assert.False(Service.SetStringProductValue(null, "s", "text"));
        Assert.False(Service.SetApplicationValue(null, "app", "v", 1));
        Assert.False(Service.SetApplicationCharacteristic(noVersion, "app", "color", "red"));

        Service.GetGroupSelectors(out List<GroupSelector> groups);
        // No refused call left a group behind.
        Assert.Empty(groups);
    }

    [Fact]
    public void ReadOpsListWhatWasCollected()
    {
        Service.SetNumericProductValue(Selector, "n", 1);
        Service.SetStringProductValue(Selector, "s", "text");
        Service.IncreaseProductCounter(Selector, "c");
        Service.UpdateProductMinMaxAvgValue(Selector, "m", 1);
        Service.SetApplicationValue(Selector, "app", "v", 1);
        // Same product, another version and the group name in capitals. The single group below
        // shows that this call lands in the same group, and both versions are registered there.
        Service.SetApplicationCharacteristic(new GroupSelector(Selector.ProductCode, "2.0", "GROUP"), "app", "color", "red");

        Service.GetGroupSelectors(out List<GroupSelector> groups);
        GroupSelector group = Assert.Single(groups);
        Assert.Equal(Selector.ProductCode, group.ProductCode);
        Assert.True(Service.GetRegisteredProductVersions(group, out List<string> versions));
        Assert.Equal(new[] { "1.0", "2.0" }, versions);
        Service.GetNumericProductValueNames(group, out List<string> numericNames);
        Service.GetStringProductValueNames(group, out List<string> stringNames);
        Service.GetProductCounterNames(group, out List<string> counterNames);
        Service.GetProductMinMaxAvgValueNames(group, out List<string> minMaxNames);
        Service.GetApplications(group, out List<string> applications);
        Service.GetApplicationValueNames(group, "app", out List<string> valueNames);
        Service.GetApplicationCharacteristicNames(group, "app", out List<string> characteristicNames);
        // Select(Assert.Single) fails unless every list holds exactly one name, and the names must
        // come in this order.
        Assert.Equal(new[] { "n", "s", "c", "m", "app", "v", "color" },
            new[] { numericNames, stringNames, counterNames, minMaxNames, applications, valueNames, characteristicNames }.Select(Assert.Single));
        // The StoreTest constructor's flush set the last save time to now.
        Assert.True(DateTime.Now - Service.GetLastSaveTime() < TimeSpan.FromMinutes(1));
        // No archive has run within the last 30 days.
        Assert.True(DateTime.Now - Service.GetLastArchiveTime() < TimeSpan.FromDays(30));

        // s was stored as a string, so a numeric lookup of it fails.
        Assert.False(Service.GetNumericProductValue(Selector, "s", out _));
        // A product that was never set has no registered versions.
        Assert.False(Service.GetRegisteredProductVersions(new GroupSelector(Guid.NewGuid(), "1.0", "group"), out _));
    }

    [Fact]
    public void ReadOpsWhileAnotherCallerAddsGroupsDoNotThrow()
    {
        // Another thread adds 2000 new groups while this one keeps reading; the test passes when
        // no read throws.
        Thread adder = new Thread(() =>
        {
            for (int i = 0; i < 2000; i++)
            {
                Service.SetNumericProductValue(new GroupSelector(Guid.NewGuid(), "1.0", "group"), "n", i);
            }
        });
        adder.Start();
        while (adder.IsAlive)
        {
            Service.GetGroupSelectors(out _);
            Service.GetNumericProductValue(Selector, "n", out _);
        }
    }
}
