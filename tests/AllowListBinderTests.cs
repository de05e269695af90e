/*
 * Checks AllowListSerializationBinder. A listed type name gives null, which lets BinaryFormatter
 * bind the type itself, while an unlisted name throws ArgumentException, so deserializing a
 * List<int> through the binder fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

public class AllowListBinderTests
{
    [Fact]
    public void BinderLetsListedTypeNamesThroughAndRefusesOthers()
    {
        AllowListSerializationBinder binder = AllowListSerializationBinder.GetInstance();
        Assert.Null(binder.BindToType("assembly", StringTable.GetString83() + ".Type"));
        Assert.Null(binder.BindToType("assembly", StringTable.GetString85()));
        // The second entry passes only as the exact name: a type name under it throws.
        Assert.Throws<ArgumentException>(() => binder.BindToType("assembly", StringTable.GetString85() + ".Type"));

        MemoryStream stream = new MemoryStream();
        new BinaryFormatter().Serialize(stream, new List<int> { 1 });
        stream.Position = 0;
        BinaryFormatter formatter = new BinaryFormatter { Binder = binder };
        Assert.Throws<ArgumentException>(() => formatter.Deserialize(stream));
    }
}
