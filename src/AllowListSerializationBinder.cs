/*
 * Checks each type name a deserializer asks for against a fixed set of string-table entries before
 * binding. BindToType logs every request and lets a name through when it starts with one of five
 * prefixes or equals one of two exact names. Any other name logs the rejected type and assembly
 * and throws ArgumentException. GetInstance hands out one shared binder, created on its first
 * call.
 */
using Serilog;
using System;
using System.Runtime.Serialization;

public sealed class AllowListSerializationBinder : SerializationBinder
{
    /// <summary>
    /// All comparisons are ordinal and case-sensitive, and only typeName is tested, while
    /// assemblyName is just logged. The throw is the only way a name is rejected.
    /// </summary>
    public override Type BindToType(string assemblyName, string typeName) // IMPORTANT !!!
    {
        Log.Debug(StringTable.GetString81() + typeName + StringTable.GetString82() + assemblyName);

        if (!typeName.StartsWith(StringTable.GetString83(), StringComparison.Ordinal))
        {
            if (!typeName.StartsWith(StringTable.GetString84(), StringComparison.Ordinal))
            {
                if (!typeName.Equals(StringTable.GetString85(), StringComparison.Ordinal))
                {
                    if (!typeName.Equals(StringTable.GetString86(), StringComparison.Ordinal))
                    {
                        if (!typeName.StartsWith(StringTable.GetString87(), StringComparison.Ordinal))
                        {
                            if (!typeName.StartsWith(StringTable.GetString88(), StringComparison.Ordinal))
                            {
                                if (!typeName.StartsWith(StringTable.GetString89(), StringComparison.Ordinal))
                                {
                                    Log.Error(StringTable.GetString90() + typeName); // Somebody is trying to slip in his own type
                                    Log.Error(StringTable.GetString91() + assemblyName);
                                    throw new ArgumentException(StringTable.GetString92() + typeName);
                                }
                            }
                        }
                    }
                }
            }
        }

        return null;    // We are to stupid to load additional types, default type binder will try anyway
    }

    private static AllowListSerializationBinder _binder;
    /// <summary>
    /// Creates the binder on the first call and returns that same object on later calls.
    /// </summary>
    public static AllowListSerializationBinder GetInstance()
    {
        if (_binder == null)
        {
            _binder = new AllowListSerializationBinder();
        }
        return _binder;
    }
}
