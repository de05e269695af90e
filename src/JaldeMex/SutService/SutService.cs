/*
 * Exposes a single-instance WCF service that records product and application measurements per
 * product group and reads them back, together with the serializable types that hold those
 * measurements and upload them to a data collector. Every set method on ProductDataService checks
 * the GroupSelector, forwards the value to the shared SutDataStore singleton, and turns any
 * failure into a logged error and a false result. The get and list methods pass straight through
 * to the store without catching anything. GroupInfo holds one group's registered versions, values,
 * counters, min/max/avg holders and per-application data. UploadGroupData flattens all of these
 * into profile entries of a SesuDataCollector and uploads them under the first registered version.
 */
using System;
using System.ServiceModel;
using System.Collections.Generic;

using Serilog;

using JaldeMex.SutContracts;
using System.Xml.Serialization;
using System.IO;
using JaldeMex.SesuDataCollectorBrick;
using System.Globalization;
using Serilog.Core;
using SesuUtilities;

#region SutService interface and class implementation

/// <summary>
/// InstanceContextMode.Single makes WCF route every client call to one ProductDataService object,
/// so calls from different clients can run on it at the same time; the class keeps no fields of its
/// own and all data lives in SutDataStore.GetInstance().
/// </summary>
[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
public sealed class ProductDataService : ISutService
{
    /// <summary>
    /// Nothing is initialised here, because each operation reaches the shared store through
    /// SutDataStore.GetInstance() when it runs.
    /// </summary>
    public ProductDataService()
    {
    }

    /// <summary>
    /// Lets a client check that the service answers; it logs the number it is given and returns
    /// true without touching the store.
    /// </summary>
    bool ISutService.Ping(Int32 increment)
    {
        Log.Information(StringTable.GetString113() + increment);
        return true;
    }

    /// <summary>
    /// Stores or overwrites a named numeric value for the group. It returns true only when the
    /// selector passes IsValidForSetMethods and the store call does not throw; an invalid selector
    /// or any exception gives false.
    /// </summary>
    public bool SetNumericProductValue(GroupSelector groupSelector, String productValueName, Double productValue)
    {
        // returns if data is successfully collected
        Boolean isDataChanged = false;
        try
        {
            // A null groupSelector makes this property access throw a NullReferenceException,
            // which the catch below logs, so the method returns false instead of faulting the WCF
            // call.
            Log.Debug(StringTable.GetString114(), groupSelector.ProductCode, groupSelector.ProductVersion, groupSelector.GroupName);
            // The value name is URI-escaped before logging, so control characters or separators in
            // client-supplied names cannot break the log line; the escaped form is used only for
            // logging, and the store gets the raw name.
            Log.Debug(StringTable.GetString115(), Uri.EscapeDataString(productValueName), productValue);

            // Only selectors that pass this check reach the store; a rejected selector is logged
            // with its product code, version and group name and leaves isDataChanged false.
            if (groupSelector.IsValidForSetMethods())
            {
                SutDataStore.GetInstance().SetNumericValue(groupSelector, productValueName, productValue);
                isDataChanged = true;
            }
            else
            {
                Log.Error(StringTable.GetString116(), groupSelector.ProductCode, groupSelector.ProductVersion, groupSelector.GroupName);
            }
        }
        catch (Exception e)
        {
            // Any exception from logging, validation or the store ends here, so clients see false
            // rather than a fault.
            Log.Error(StringTable.GetString117(), e);
        }
        return isDataChanged;
    }

    /// <summary>
    /// Works like SetNumericProductValue but for a string value. Here the value is escaped for
    /// logging as well, and Uri.EscapeDataString throws on null, so a null productValue is caught
    /// below and the method returns false.
    /// </summary>
    public bool SetStringProductValue(GroupSelector groupSelector, String productValueName, String productValue)
    {
        // returns if data is successfully collected
        Boolean isDataChanged = false;
        try
        {
            Log.Debug(StringTable.GetString118(), groupSelector.ProductCode, groupSelector.ProductVersion, groupSelector.GroupName);
            Log.Debug(StringTable.GetString115(), Uri.EscapeDataString(productValueName), Uri.EscapeDataString(productValue));

            if (groupSelector.IsValidForSetMethods())
            {
                SutDataStore.GetInstance().SetStringValue(groupSelector, productValueName, productValue);
                isDataChanged = true;
            }
            else
            {
                Log.Error(StringTable.GetString119(), groupSelector.ProductCode, groupSelector.ProductVersion, groupSelector.GroupName);
            }
        }
        catch (Exception e)
        {
            Log.Error(StringTable.GetString120(), e);
        }
        return isDataChanged;
    }

    /// <summary>
    /// Adds increment to a named counter and returns whether the store accepted it. The default of
    /// 1 applies to callers that leave the argument out, and a negative increment is passed on
    /// unchanged.
    /// </summary>
    public bool IncreaseProductCounter(GroupSelector groupSelector, String counterName, double increment = 1)
    {
        // returns if data is successfully collected
        Boolean isDataChanged = false;
        try
        {
            Log.Debug(StringTable.GetString121(), groupSelector.ProductCode, groupSelector.ProductVersion, groupSelector.GroupName);
            Log.Debug(StringTable.GetString122(), Uri.EscapeDataString(counterName), increment);

            if (groupSelector.IsValidForSetMethods())
            {
                // Only the increment is sent; the store is responsible for adding it to the
                // running total.
                SutDataStore.GetInstance().SetCounterValue(groupSelector, counterName, increment);
                isDataChanged = true;
            }
            else
            {
                Log.Error(StringTable.GetString123(), groupSelector.ProductCode, groupSelector.ProductVersion, groupSelector.GroupName);
            }
        }
        catch (Exception e)
        {
            Log.Error(StringTable.GetString124(), e);
        }
        return isDataChanged;
    }

    /// <summary>
    /// Feeds one observation into a named min/max/avg holder in the store, with the same validation
    /// and false-on-failure rule as the other set methods.
    /// </summary>
    public bool UpdateProductMinMaxAvgValue(GroupSelector groupSelector, string productValueName, double productValue)
    {
        // returns if data is successfully collected
        Boolean isDataChanged = false;
        try
        {
            Log.Debug(StringTable.GetString125(), groupSelector.ProductCode, groupSelector.ProductVersion, groupSelector.GroupName);
            Log.Debug(StringTable.GetString115(), Uri.EscapeDataString(productValueName), productValue);

            if (groupSelector.IsValidForSetMethods())
            {
                SutDataStore.GetInstance().SetMinMaxValue(groupSelector, productValueName, productValue);
                isDataChanged = true;
            }
            else
            {
                Log.Error(StringTable.GetString126(), groupSelector.ProductCode, groupSelector.ProductVersion, groupSelector.GroupName);
            }
        }
        catch (Exception e)
        {
            Log.Error(StringTable.GetString127(), e);
        }
        return isDataChanged;
    }

    /// <summary>
    /// Writes 3000 min/max/avg entries to the store in one call. It skips IsValidForSetMethods and
    /// per-item logging, and it returns nothing, so callers cannot tell whether all 3000 entries
    /// were stored.
    /// </summary>
    public void UpdateManyProductMinMaxAvgValues(GroupSelector groupSelector, string productValueName)
    {
        try
        {
            // Each pass uses the name productValueName followed by i and the value i. For example,
            // with the name "x", the loop creates "x0" holding 0 through "x2999" holding 2999.
            for (Int32 i=0; i<3000; i++)
            {
                SutDataStore.GetInstance().SetMinMaxValue(groupSelector, productValueName + i, i);
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, and the loop stops at the first failing entry,
            // so entries written before the failure stay in the store.
            Log.Error(StringTable.GetString128() + ex.Message);
        }

    }

    /// <summary>
    /// Sets a numeric value under one application of the group. Unlike the product set methods, a
    /// null selector is caught explicitly here before anything is logged.
    /// </summary>
    public bool SetApplicationValue(GroupSelector groupSelector, String applicationName, String applicationValueName, Double applicationValue)
    {
        // returns if data is successfully collected
        Boolean isDataChanged = false;
        try
        {
            if (groupSelector == null)
            {
                // The ArgumentException is thrown inside the try, so it is caught and logged below
                // and the method returns false; it never reaches the client.
                throw new ArgumentException(StringTable.GetString129(), StringTable.GetString130());
            }

            // ProductCode is logged as is, while version, group and application names are
            // URI-escaped. A null application name makes EscapeDataString throw, which also ends
            // in the catch and a false result.
            Log.Debug(StringTable.GetString131(), groupSelector.ProductCode, Uri.EscapeDataString(groupSelector.ProductVersion), Uri.EscapeDataString(groupSelector.GroupName), Uri.EscapeDataString(applicationName));
            Log.Debug(StringTable.GetString115(), Uri.EscapeDataString(applicationValueName), applicationValue);
            if (groupSelector.IsValidForSetMethods())
            {
                SutDataStore.GetInstance().SetApplicationNumericValue(groupSelector, applicationName, applicationValueName, applicationValue);
                isDataChanged = true;
            }
            else
            {
                Log.Error(StringTable.GetString132(), groupSelector.ProductCode, groupSelector.ProductVersion, groupSelector.GroupName);
            }
        }
        catch (Exception e)
        {
            Log.Error(StringTable.GetString133(), e);
        }
        return isDataChanged;
    }

    /// <summary>
    /// Sets a string characteristic under one application of the group, following the same null
    /// check, validation and catch pattern as SetApplicationValue.
    /// </summary>
    public bool SetApplicationCharacteristic(GroupSelector groupSelector, String applicationName, String applicationCharacteristicName, String applicationCharacteristic)
    {
        // returns if data is successfully collected
        Boolean isDataChanged = false;
        try
        {
            if (groupSelector == null)
            {
                throw new ArgumentException(StringTable.GetString129(), StringTable.GetString130());
            }

            Log.Debug(StringTable.GetString134(), groupSelector.ProductCode, Uri.EscapeDataString(groupSelector.ProductVersion), Uri.EscapeDataString(groupSelector.GroupName), Uri.EscapeDataString(applicationName));
            Log.Debug(StringTable.GetString135(), Uri.EscapeDataString(applicationCharacteristicName), Uri.EscapeDataString(applicationCharacteristic));
            if (groupSelector.IsValidForSetMethods())
            {
                SutDataStore.GetInstance().SetApplicationStringValue(groupSelector, applicationName, applicationCharacteristicName, applicationCharacteristic);
                isDataChanged = true;
            }
            else
            {
                Log.Error(StringTable.GetString132(), groupSelector.ProductCode, groupSelector.ProductVersion, groupSelector.GroupName);
            }
        }
        catch (Exception e)
        {
            Log.Error(StringTable.GetString136(), e);
        }
        return isDataChanged;
    }

    /// <summary>
    /// Asks the store to persist all groups, and returns without reporting success or failure to
    /// the caller.
    /// </summary>
    public void DumpDataToXml()
    {
        SutDataStore.GetInstance().SaveGroups();
    }

    /// <summary>
    /// The read methods below do not catch exceptions, so a store error reaches the client as a
    /// fault. Each Try method's bool tells whether the name was found, and the out value comes
    /// straight from the store.
    /// </summary>
    public bool GetNumericProductValue(GroupSelector groupSelector, String productValueName, out double productValue)
    {
        return SutDataStore.GetInstance().TryGetNumericValue(groupSelector, productValueName, out productValue);
    }

    public bool GetStringProductValue(GroupSelector groupSelector, String productValueName, out String productValue)
    {
        return SutDataStore.GetInstance().TryGetStringValue(groupSelector, productValueName, out productValue);
    }

    public bool GetProductCounter(GroupSelector groupSelector, String productValueName, out double productValue)
    {
        return SutDataStore.GetInstance().TryGetCounterValue(groupSelector, productValueName, out productValue);
    }

    public bool GetProductMinMaxAvgValue(GroupSelector groupSelector, String productValueName, out MinMaxAvgNou productValue)
    {
        return SutDataStore.GetInstance().TryGetMinMaxValue(groupSelector, productValueName, out productValue);
    }

    public bool GetApplicationValue(GroupSelector groupSelector, String applicationName, String productValueName, out double productValue)
    {
        return SutDataStore.GetInstance().TryGetApplicationNumericValue(groupSelector, applicationName, productValueName, out productValue);
    }

    public bool GetApplicationCharacteristic(GroupSelector groupSelector, String applicationName, String productValueName, out string productCharacteristic)
    {
        return SutDataStore.GetInstance().TryGetApplicationStringValue(groupSelector, applicationName, productValueName, out productCharacteristic);
    }

    /// <summary>
    /// Returns the selectors of every group the store knows. The list is produced by the store, and
    /// the WCF call sends a serialized copy of it to the client.
    /// </summary>
    public void GetGroupSelectors(out List<GroupSelector> groupSelectors)
    {
        SutDataStore.GetInstance().GetAllGroups(out groupSelectors);
    }

    /// <summary>
    /// Returns false when the store has no group matching the selector. Otherwise versions lists
    /// the versions the store has registered for that group.
    /// </summary>
    public bool GetRegisteredProductVersions(GroupSelector groupSelector, out List<string> versions)
    {
        return SutDataStore.GetInstance().TryGetRegisteredVersions(groupSelector, out versions);
    }

    public void GetProductCounterNames(GroupSelector groupSelector, out List<string> productCounterNames)
    {
        SutDataStore.GetInstance().GetCounterNames(groupSelector, out productCounterNames);
    }

    public void GetProductMinMaxAvgValueNames(GroupSelector groupSelector, out List<string> productValueNames)
    {
        SutDataStore.GetInstance().GetMinMaxNames(groupSelector, out productValueNames);
    }

    public void GetNumericProductValueNames(GroupSelector groupSelector, out List<string> productValueNames)
    {
        SutDataStore.GetInstance().GetNumericValueNames(groupSelector, out productValueNames);
    }

    public void GetStringProductValueNames(GroupSelector groupSelector, out List<string> productValueNames)
    {
        SutDataStore.GetInstance().GetStringValueNames(groupSelector, out productValueNames);
    }

    public void GetApplications(GroupSelector groupSelector, out List<string> applications)
    {
        SutDataStore.GetInstance().GetApplicationNames(groupSelector, out applications);
    }

    public void GetApplicationValueNames(GroupSelector groupSelector, String applicationName, out List<string> applicationValueNames)
    {
        SutDataStore.GetInstance().GetApplicationValueNames(groupSelector, applicationName, out applicationValueNames);
    }

    public void GetApplicationCharacteristicNames(GroupSelector groupSelector, String applicationName, out List<string> applicationCharacteristicNames)
    {
        SutDataStore.GetInstance().GetApplicationCharacteristicNames(groupSelector, applicationName, out applicationCharacteristicNames);
    }

    /// <summary>
    /// Returns the store's record of its last save; the value comes straight from SutDataStore.
    /// </summary>
    public DateTime GetLastSaveTime()
    {
        return SutDataStore.GetInstance().GetLastSaveTime();
    }

    public DateTime GetLastArchiveTime()
    {
        return SutDataStore.GetInstance().GetLastArchiveTime();
    }

    /// <summary>
    /// Moves the store's save and archive timestamps back through BackdateTimestamps, which in turn
    /// changes what GetLastSaveTime and GetLastArchiveTime report afterwards.
    /// </summary>
    public void SetSaveAndArchiveTime40DaysBack()
    {
        SutDataStore.GetInstance().BackdateTimestamps();
    }
}
#endregion

namespace JaldeMex.SutService {
    #region internal implementation classes

    /// <summary>
    /// this xml serializable class contains measurements of one application
    /// there may be a lot of applications
    /// </summary>
    [Serializable]
    public sealed class ApplicationInfo
    {
        /// <summary>
        /// Numeric measurements of one application, keyed by value name.
        /// </summary>
        private SerializableDictionary<string, double> _applicationValues;
        /// <summary>
        /// String characteristics of one application, keyed by characteristic name. UploadGroupData
        /// counts them across applications instead of averaging them.
        /// </summary>
        private SerializableDictionary<string, string> _applicationCharacteristics;
        /// <summary>
        /// Both dictionaries are created here so that a new instance, and one built by the XML
        /// serializer before it reads elements, has empty collections that Add can use.
        /// </summary>
        public ApplicationInfo()
        {
            this.ApplicationValues = new SerializableDictionary<string, double>();
            this.ApplicationCharacteristics = new SerializableDictionary<string, string>();
        }
        /// <summary>
        /// The public setters let the XML serializer replace the dictionaries with deserialized
        /// ones.
        /// </summary>
        public SerializableDictionary<string, double> ApplicationValues { get => _applicationValues; set => _applicationValues = value; }
        public SerializableDictionary<string, string> ApplicationCharacteristics { get => _applicationCharacteristics; set => _applicationCharacteristics = value; }
    }

    /// <summary>
    /// this xml serializable class contains all products and their measurements
    /// (each product version is also have own entry, but be only one element is used - the first one)
    /// </summary>
    public sealed class DataInfo
    {
        /// <summary>
        /// Serialized through the _LastArchiveTime property; it holds DateTime's default value
        /// until it is set.
        /// </summary>
        private DateTime _lastArchiveTime;
        private String _schemaVersion;
        private List<GroupInfo> _groupInfos;

        /// <summary>
        /// empty ctor is needed for xml serializing
        /// </summary>
        public DataInfo()
        {
        }


        /// <summary>
        /// XmlSerializer names elements after public properties, so the leading underscore in these
        /// property names becomes part of the stored XML element names.
        /// </summary>
        public DateTime _LastArchiveTime
        {
            get { return this._lastArchiveTime; }
            set { this._lastArchiveTime = value; }
        }

        public String _SchemaVersion
        {
            get { return this._schemaVersion; }
            set { this._schemaVersion = value; }
        }

        /// <summary>
        /// The constructor does not create this list, so it stays null until it is assigned, for
        /// example when a document is deserialized.
        /// </summary>
        public List<GroupInfo> _GroupInfos
        {
            get { return this._groupInfos; }
            set
            {
                this._groupInfos = value;
            }
        }
    }

    /// <summary>
    /// this xml serializable class contains all versions and their measurements
    /// of one product
    /// </summary>
    [Serializable]
    public sealed class GroupInfo
    {
        /// <summary>
        /// empty ctor is needed for xml serializing
        /// </summary>
        public GroupInfo()
        {
        }

        /// <summary>
        /// Sets only the identity of the group; no version is registered, so UploadGroupData would
        /// skip this group until RegisterProductVersion is called.
        /// </summary>
        public GroupInfo(Guid productCode, String groupName)
        {
            this.ProductCode = productCode;
            this.GroupName = groupName;
        }

        /// <summary>
        /// ProductCode and GroupName are written as XML attributes of the group element, while the
        /// collections below become child elements.
        /// </summary>
        [XmlAttribute]
        public Guid ProductCode { get; set; }
        [XmlAttribute]
        public String GroupName { get; set; }

        /// <summary>
        /// Public fields with initializers are serialized by XmlSerializer and start out as empty
        /// collections, so the methods below can call ContainsKey and Add without null checks.
        /// </summary>
        public List<String> RegisteredProductVersions = new List<string>();
        public SerializableDictionary<String, Double> NumericProductValues = new SerializableDictionary<string, double>();
        public SerializableDictionary<String, String> StringProductValues = new SerializableDictionary<string, string>();
        public SerializableDictionary<String, Double> ProductCounters = new SerializableDictionary<string, double>();
        /// <summary>
        /// The values are MinMaxAvgNou objects that are changed in place by TakeNewValue, so the
        /// dictionary entry itself is never replaced after it is first added.
        /// </summary>
        public SerializableDictionary<String, MinMaxAvgNou> ProductMinMaxAvgValues = new SerializableDictionary<string, MinMaxAvgNou>();
        public SerializableDictionary<string, ApplicationInfo> ApplicationInfos = new SerializableDictionary<string, ApplicationInfo>();

        /// <summary>
        /// Keeps versions in the order they were first registered and ignores repeats, so index 0
        /// stays the first version ever registered. UploadGroupData uploads under that version.
        /// </summary>
        public void RegisterProductVersion(String productVersion)
        {
            if (!this.RegisteredProductVersions.Contains(productVersion))
            {
                this.RegisteredProductVersions.Add(productVersion);
            }
        }

        /// <summary>
        /// Inserts the value or overwrites the one already stored; the last call for a name wins.
        /// </summary>
        public void SetNumericProductValue(String productValueName, Double productValue)
        {
            if (this.NumericProductValues.ContainsKey(productValueName))
            {
                this.NumericProductValues[productValueName] = productValue;
            }
            else
            {
                this.NumericProductValues.Add(productValueName, productValue);
            }
        }

        public void SetStringProductValue(String productValueName, String productValue)
        {
            if (this.StringProductValues.ContainsKey(productValueName))
            {
                this.StringProductValues[productValueName] = productValue;
            }
            else
            {
                this.StringProductValues.Add(productValueName, productValue);
            }
        }

        /// <summary>
        /// The result is returned through a ref parameter, and it is overwritten even when the name
        /// is missing, so callers cannot rely on keeping their own default.
        /// </summary>
        internal bool TryGetNumericProductValue(string productValueName, ref double productValue)
        {
            bool success = false;
            // This is the value the caller receives when the name is not present; the false return
            // is the reliable signal for a missing name.
            productValue = -1.2345;
            if (this.NumericProductValues.ContainsKey(productValueName))
            {
                productValue = this.NumericProductValues[productValueName];
                success = true;
            }

            return success;
        }

        internal bool TryGetStringProductValue(string productValueName, ref String productValue)
        {
            bool success = false;
            // A missing name leaves the caller with String.Empty and a false result, which keeps
            // it apart from a stored empty string, because that gives true.
            productValue = String.Empty;
            if (this.StringProductValues.ContainsKey(productValueName))
            {
                productValue = this.StringProductValues[productValueName];
                success = true;
            }

            return success;
        }

        /// <summary>
        /// The first call for a name stores the increment itself, and later calls add to it. For
        /// example, increments 1, 1 and 2.5 leave the counter at 4.5.
        /// </summary>
        public void IncreaseProductCounter(String counterName, double increment)
        {
            if (this.ProductCounters.ContainsKey(counterName))
            {
                // The compound assignment reads the current value and writes back the sum through
                // the indexer, so the key must already exist, which the ContainsKey check ensures.
                this.ProductCounters[counterName] += increment;
            }
            else
            {
                this.ProductCounters.Add(counterName, increment);
            }
        }

        /// <summary>
        /// A missing counter gives -1 and false; use the return value, not the number, to tell
        /// absence from a stored value.
        /// </summary>
        internal bool TryGetProductCounter(String counterName, ref double productValue)
        {
            bool success = false;
            productValue = -1;
            if (this.ProductCounters.ContainsKey(counterName))
            {
                productValue = this.ProductCounters[counterName];
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Creates the holder from the first observation and sends every later observation to
        /// TakeNewValue on that same object.
        /// </summary>
        internal void UpdateProductMinMaxAvg(String minMaxAvgName, double productValue)
        {
            if (this.ProductMinMaxAvgValues.ContainsKey(minMaxAvgName))
            {
                MinMaxAvgNou productValueHolder = this.ProductMinMaxAvgValues[minMaxAvgName];
                productValueHolder.TakeNewValue(productValue);
            }
            else
            {
                MinMaxAvgNou productValueHolder = new MinMaxAvgNou(productValue);
                this.ProductMinMaxAvgValues.Add(minMaxAvgName, productValueHolder);
            }
        }

        /// <summary>
        /// On a hit, the stored holder object itself is handed out, not a copy, so changes made
        /// through it affect the stored data.
        /// </summary>
        internal bool TryGetProductMinMaxAvgValue(string minMaxAvgName, ref MinMaxAvgNou productValue)
        {
            bool success = false;
            productValue = null;
            if (this.ProductMinMaxAvgValues.ContainsKey(minMaxAvgName))
            {
                productValue = this.ProductMinMaxAvgValues[minMaxAvgName];
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Creates the application entry on first use, then inserts or overwrites the named value
        /// inside it. The application entry is added to ApplicationInfos before the value is set on
        /// it.
        /// </summary>
        internal void SetApplicationValue(string applicationName, string applicationValueName, double applicationValue)
        {
            ApplicationInfo application;
            if (this.ApplicationInfos.ContainsKey(applicationName))
            {
                application = this.ApplicationInfos[applicationName];
            }
            else
            {
                application = new ApplicationInfo();
                this.ApplicationInfos.Add(applicationName, application);
            }

            if (application.ApplicationValues.ContainsKey(applicationValueName))
            {
                application.ApplicationValues[applicationValueName] = applicationValue;
            }
            else
            {
                application.ApplicationValues.Add(applicationValueName, applicationValue);
            }
        }


        /// <summary>
        /// Both the application and the value name must exist for true; a miss at either level
        /// leaves -1 and false.
        /// </summary>
        internal bool TryGetApplicationValue(String applicationName, string applicationValueName, ref double applicationValue)
        {
            bool success = false;
            applicationValue = -1;
            if (this.ApplicationInfos.ContainsKey(applicationName))
            {
                ApplicationInfo application = this.ApplicationInfos[applicationName];
                if (application.ApplicationValues.ContainsKey(applicationValueName))
                {
                    applicationValue = application.ApplicationValues[applicationValueName];
                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Same create-then-upsert steps as SetApplicationValue, applied to the string
        /// characteristics of the application.
        /// </summary>
        internal void SetApplicationCharacteristic(string applicationName, string applicationCharacteristicName, string applicationCharacteristic)
        {
            ApplicationInfo application;
            if (this.ApplicationInfos.ContainsKey(applicationName))
            {
                application = this.ApplicationInfos[applicationName];
            }
            else
            {
                application = new ApplicationInfo();
                this.ApplicationInfos.Add(applicationName, application);
            }

            if (application.ApplicationCharacteristics.ContainsKey(applicationCharacteristicName))
            {
                application.ApplicationCharacteristics[applicationCharacteristicName] = applicationCharacteristic;
            }
            else
            {
                application.ApplicationCharacteristics.Add(applicationCharacteristicName, applicationCharacteristic);
            }
        }


        internal bool TryGetApplicationCharacteristic(string applicationName, String applicationCharacteristicName, ref string applicationCharacteristic)
        {
            bool success = false;
            // The default handed back on a miss comes from StringTable rather than String.Empty as
            // in TryGetStringProductValue.
            applicationCharacteristic = StringTable.GetString36();
            if (this.ApplicationInfos.ContainsKey(applicationName))
            {
                ApplicationInfo application = this.ApplicationInfos[applicationName];
                if (application.ApplicationCharacteristics.ContainsKey(applicationCharacteristicName))
                {
                    applicationCharacteristic = application.ApplicationCharacteristics[applicationCharacteristicName];
                    success = true;
                }
            }

            return success;
        }


        /// <summary>
        /// Sends one data point to profiler collector
        /// </summary>
        internal bool UploadGroupData()
        {
            // Starts as true, and only an exception in the try block sets it to false. A group
            // with no registered version is logged as an error but still returns true.
            bool success = true;

            if (this.RegisteredProductVersions.Count == 0)
            {
                Log.Error(StringTable.GetString56() + this.ProductCode + StringTable.GetString57() + this.GroupName);
            }
            else
            {
                try
                {
                    // prepare target data collector
                    String productVersion = this.RegisteredProductVersions[0];
                    Log.Information(StringTable.GetString58() + this.ProductCode + StringTable.GetString59() + productVersion + StringTable.GetString57() + this.GroupName);
                    // The collector works in a subfolder of SutGlobals.FncStorageFolder named
                    // after the product code, formatted with a format string from StringTable, so
                    // every group of the same product shares that folder. The last two arguments
                    // are passed as null.
                    SesuDataCollector sdc = new SesuDataCollector(
                        new DirectoryInfo(
                            Path.Combine(
                                SutGlobals.FncStorageFolder,
                                this.ProductCode.ToString(StringTable.GetString60())
                            )
                        ),
                        this.ProductCode,
                        productVersion,
                        null,
                        null
                    );

                    // A fresh, non-user-overridden culture is used so that the host machine's
                    // regional settings do not change the number text.
                    NumberFormatInfo formatInfo = new CultureInfo(StringTable.GetString61(), false).NumberFormat;
                    formatInfo.NumberDecimalDigits = 6;
                    // A group size array of {0} switches off digit grouping, and six decimal
                    // digits apply to format specifiers that use NumberDecimalDigits. Together
                    // they fix how the numbers below are formatted.
                    formatInfo.NumberGroupSizes = new int[] { 0 };

                    // string values
                    foreach (KeyValuePair<string, string> value in this.StringProductValues)
                    {
                        WriteProfileEntry(sdc, this.GroupName, value.Key, value.Value);
                        Log.Debug(StringTable.GetString62(), this.GroupName, value.Key, value.Value);
                    }

                    // numeric values
                    foreach (KeyValuePair<string, double> value in this.NumericProductValues)
                    {
                        // Numeric values are turned into text with one shared format string and
                        // formatInfo before they become profile entries, so every number in an
                        // upload uses the same decimal separator and precision.
                        var convertedNumericValue = value.Value.ToString(StringTable.GetString63(), formatInfo);
                        WriteProfileEntry(sdc, this.GroupName, value.Key, convertedNumericValue);
                        Log.Debug(StringTable.GetString64(), this.GroupName, value.Key, convertedNumericValue);
                    }

                    // counter values
                    foreach (KeyValuePair<string, double> counter in this.ProductCounters)
                    {
                        var convertedCounterValue = counter.Value.ToString(StringTable.GetString63(), formatInfo);
                        WriteProfileEntry(sdc, this.GroupName, counter.Key, convertedCounterValue);
                        Log.Debug(StringTable.GetString65(), this.GroupName, counter.Key, convertedCounterValue);
                    }
                    // minmaxavg values
                    foreach (KeyValuePair<string, MinMaxAvgNou> value in this.ProductMinMaxAvgValues)
                    {
                        var convertedMin = value.Value.Min.ToString(StringTable.GetString63(), formatInfo);
                        var convertedMax = value.Value.Max.ToString(StringTable.GetString63(), formatInfo);
                        var convertedAvg = value.Value.Avg.ToString(StringTable.GetString63(), formatInfo);

                        // The update count is formatted with the default ToString, not with
                        // formatInfo.
                        var convertedNumberOfUpdates = value.Value.NumberOfUpdates.ToString();
                        // One min/max/avg holder becomes four entries whose names are the value
                        // name plus a StringTable suffix each.
                        WriteProfileEntry(sdc, this.GroupName, value.Key + StringTable.GetString66(), convertedMin);
                        WriteProfileEntry(sdc, this.GroupName, value.Key + StringTable.GetString67(), convertedMax);
                        WriteProfileEntry(sdc, this.GroupName, value.Key + StringTable.GetString68(), convertedAvg);
                        WriteProfileEntry(sdc, this.GroupName, value.Key + StringTable.GetString69(), convertedNumberOfUpdates);
                        Log.Debug(StringTable.GetString70(), this.GroupName, value.Key, convertedMin, convertedMax, convertedAvg, convertedNumberOfUpdates);
                    }

                    // Application data goes last and is merged across all applications of the
                    // group, so the upload carries no per-application breakdown.
                    this.AddApplicationValuesToCollector(sdc, formatInfo);
                    this.AddApplicationCharacteristicsToCollector(sdc);

                    // upload all values for one Product
                    Log.Information(StringTable.GetString71() + this.ProductCode + StringTable.GetString59() + productVersion + StringTable.GetString57() + this.GroupName);
                    // Sends everything gathered through CreateProfileData in one call; if it
                    // throws, the catch marks the whole group upload as failed.
                    sdc.Profile.UploadProfileData(true);
                    Log.Information(StringTable.GetString72() + this.ProductCode + StringTable.GetString59() + productVersion + StringTable.GetString57() + this.GroupName);

                }
                catch (Exception e)
                {
                    // Catches failures in creating the collector, in formatting and in the upload
                    // itself. Errors in writing single entries are already absorbed inside
                    // WriteProfileEntry.
                    Log.Error(e, StringTable.GetString73());
                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Wraps CreateProfileData so that one entry that cannot be written is logged and skipped,
        /// and the remaining entries and the upload still go ahead.
        /// </summary>
        internal static void WriteProfileEntry(SesuDataCollector sdc, String groupPoint, String valueName, string value)
        {
            try
            {
                sdc.Profile.CreateProfileData(groupPoint, valueName, value);
            }
            catch (Exception e)
            {
                Log.Error(e, StringTable.GetString74());
            }
        }

        /// <summary>
        /// Merges application values by value name across every application. For example, if app A
        /// has x = 2 and app B has x = 4, one holder is created from 2 and then given 4 through
        /// TakeNewValue, and it is uploaded under the name x.
        /// </summary>
        private void AddApplicationValuesToCollector(SesuDataCollector sdc, NumberFormatInfo formatInfo)
        {
            // A local dictionary is used, so the merged holders are discarded after the upload and
            // the stored ApplicationInfos are not changed.
            Dictionary<string, MinMaxAvgNou> allValues = new Dictionary<string, MinMaxAvgNou>();
            // now add all those values to dictionary
            MinMaxAvgNou productValueHolder;
            foreach (ApplicationInfo application in this.ApplicationInfos.Values)
            {
                foreach (KeyValuePair<string, double> applicationValue in application.ApplicationValues)
                {
                    // The order in which values reach a holder follows the enumeration order of
                    // ApplicationInfos.
                    if (allValues.ContainsKey(applicationValue.Key))
                    {
                        productValueHolder = allValues[applicationValue.Key];
                        productValueHolder.TakeNewValue(applicationValue.Value);
                    }
                    else
                    {
                        productValueHolder = new MinMaxAvgNou(applicationValue.Value);
                        allValues.Add(applicationValue.Key, productValueHolder);
                    }
                }
            }
            foreach (KeyValuePair<string, MinMaxAvgNou> value in allValues)
            {
                var convertedMin = value.Value.Min.ToString(StringTable.GetString63(), formatInfo);
                var convertedMax = value.Value.Max.ToString(StringTable.GetString63(), formatInfo);
                var convertedAvg = value.Value.Avg.ToString(StringTable.GetString63(), formatInfo);

                var convertedNumberOfUpdates = value.Value.NumberOfUpdates.ToString();
                WriteProfileEntry(sdc, this.GroupName, value.Key + StringTable.GetString66(), convertedMin);
                WriteProfileEntry(sdc, this.GroupName, value.Key + StringTable.GetString67(), convertedMax);
                WriteProfileEntry(sdc, this.GroupName, value.Key + StringTable.GetString68(), convertedAvg);
                // The count suffix here comes from StringTable.GetString75, while the product
                // min/max/avg count above uses GetString69.
                WriteProfileEntry(sdc, this.GroupName, value.Key + StringTable.GetString75(), convertedNumberOfUpdates);
                Log.Debug(StringTable.GetString76(), this.GroupName, value.Key, convertedMin, convertedMax, convertedAvg, convertedNumberOfUpdates);
            }
        }

        /// <summary>
        /// Counts, for each characteristic name, how many applications report each distinct value.
        /// For example, if three applications report "a", "b" and "a" for the same name, the counts
        /// are a: 2 and b: 1.
        /// </summary>
        private void AddApplicationCharacteristicsToCollector(SesuDataCollector sdc)
        {
            Dictionary<string, CharacteristicTally> allValues = new Dictionary<string, CharacteristicTally>();

            // now add all those values to dictionary
            foreach (ApplicationInfo application in this.ApplicationInfos.Values)
            {
                foreach (KeyValuePair<string, string> characteristic in application.ApplicationCharacteristics)
                {
                    // An empty tally is created the first time a characteristic name is seen, so
                    // the indexer on the next line always finds an entry.
                    if (!allValues.ContainsKey(characteristic.Key))
                    {
                        allValues.Add(characteristic.Key, new CharacteristicTally());
                    }
                    allValues[characteristic.Key].TakeNewValue(characteristic.Value);
                }
            }

            foreach (KeyValuePair<string, CharacteristicTally> value in allValues)
            {
                foreach (KeyValuePair<string, int> valueCount in value.Value.ValueCounts)
                {
                    // The entry name combines the characteristic name, a StringTable separator and
                    // the reported value, and the entry value is the number of applications that
                    // reported it.
                    WriteProfileEntry(sdc, this.GroupName, value.Key + StringTable.GetString77() + valueCount.Key, valueCount.Value.ToString());
                    Log.Debug(StringTable.GetString78(), this.GroupName, value.Key + StringTable.GetString77() + valueCount.Key, valueCount.Value);
                }
            }
        }

        /// <summary>
        /// Holds one counter for each distinct value of a single characteristic.
        /// </summary>
        private sealed class CharacteristicTally
        {
            public Dictionary<string, int> ValueCounts = new Dictionary<string, int>();

            public void TakeNewValue(string value)
            {
                // TryGetValue leaves count at 0 for a value not seen yet, so the first occurrence
                // is stored as 1 and each later one adds 1.
                ValueCounts.TryGetValue(value, out int count);
                ValueCounts[value] = count + 1;
            }
        }
    }
    #endregion
}
