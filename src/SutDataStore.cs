/*
 * Keeps product data collected per group in memory and stores it as a compressed XML list of
 * DataInfo snapshots. Setters change a group under _lock and bump _changeCount, and the save
 * worker writes the file once more than 100 changes are pending or the maximum save delay has
 * passed. Every 30 days that worker moves the file to a backup path and starts an empty period.
 * The upload worker imports the backup into separate lists, uploads each group and deletes the
 * backup only when all uploads succeed. The service calls ReloadFromDisk before StartWorkers, and
 * FlushIfChanged when stopping.
 */
using JaldeMex.SesuDataCollectorBrick;
using JaldeMex.SoftwareUpdate;
using JaldeMex.SutContracts;
using JaldeMex.SutService;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Threading;
using System.Xml.Serialization;

/// <summary>
/// Process-wide singleton holding per-group product data; every mutation, every file write and
/// every walk of _groups by GetGroup and GetAllGroups happens under _lock.
/// </summary>
public sealed class SutDataStore : IDisposable
{
    /// <summary>
    /// Stamped into every DataInfo that is written, and compared, ignoring case, with the last
    /// entry of an imported file. A different value makes the import fail.
    /// </summary>
    readonly string _schemaVersion = StringTable.GetString3();

    /// <summary>
    /// Groups of the current period, found by product code and group name in GetGroup.
    /// </summary>
    private List<GroupInfo> _groups = null;
    /// <summary>
    /// History written to disk as one XML list. Each SaveDataFile appends one entry, and archiving
    /// or ReloadFromDisk clears or replaces the list.
    /// </summary>
    private List<DataInfo> _dataInfos = null;
    private bool _disposed = false;
    /// <summary>
    /// All three values are milliseconds: 600000 is 10 minutes and 3600000 is one hour. The first
    /// caps how long changes may wait unsaved, the second is the save worker's sleep and the third
    /// is the upload worker's sleep.
    /// </summary>
    private int _maxSaveDelay = 600000;
    private int _workerPollInterval = 600000;
    private int _cleanupPollInterval = 3600000;

    private readonly object _lock = new object();
    /// <summary>
    /// Wires both workers without starting them and stamps the save and archive times with the
    /// current time. Without a reload, the first archive therefore falls 30 days after the store is
    /// created.
    /// </summary>
    private SutDataStore() { // very important: restrict constructor from external calls
        _groups = new List<GroupInfo>();
        _dataInfos = new List<DataInfo>();

        _saveWorker = new BackgroundWorker();
        _saveWorker.DoWork += SaveWorkerDoWork;

        _uploadWorker = new BackgroundWorker();
        _uploadWorker.DoWork += UploadWorkerDoWork;

        DateTime cutoff = DateTime.Now; // Use the same timestamp for two subsequent method calls (if not, there may be two different archives written)
        SetLastArchiveTime(cutoff);
        SetLastSaveTime(cutoff);

        Log.Information(StringTable.GetString4());
    }

    /// <summary>
    /// Built once when the type is initialized; GetInstance only returns it.
    /// </summary>
    private static readonly SutDataStore _instance = new SutDataStore(); // classic singleton pattern

    private DateTime _lastArchiveTime = new DateTime();
    public DateTime GetLastArchiveTime() => _lastArchiveTime;
    private void SetLastArchiveTime(DateTime value) => _lastArchiveTime = value;

    /// <summary>
    /// Compressed data file that the save worker writes and that archiving moves to the backup
    /// path.
    /// </summary>
    public static string GetDataFilePath() =>
        Path.Combine(SutGlobals.ServiceDataFolder, StringTable.GetString0());

    /// <summary>
    /// Scratch file for uncompressed XML, shared by SaveDataFile, ImportArchive, SaveGroups and
    /// LoadGroups, so any of them can overwrite what another left there.
    /// </summary>
    private static string GetUncompressedFilePath() =>
        Path.Combine(SutGlobals.ServiceDataFolder, StringTable.GetString1());

    /// <summary>
    /// Archived period waiting for upload; the upload worker deletes it once every group in it has
    /// uploaded.
    /// </summary>
    public static string GetBackupFilePath() =>
        Path.Combine(SutGlobals.ServiceDataFolder, StringTable.GetString2());

    #region properties
    /// <summary>
    /// SetFastIoLoop in the service lowers the two poll intervals when its marker file exists.
    /// </summary>
    public int GetMaxSaveDelay() => _maxSaveDelay;
    public void SetMaxSaveDelay(int value) => _maxSaveDelay = value;
    public int GetWorkerPollInterval() => _workerPollInterval;
    public void SetWorkerPollInterval(int value) => _workerPollInterval = value;
    public int GetCleanupPollInterval() => _cleanupPollInterval;
    public void SetCleanupPollInterval(int value) => _cleanupPollInterval = value;
    #endregion

    #region Instance
    public static SutDataStore GetInstance() => _instance;
    #endregion

    /// <summary>
    /// Empties the list in place rather than replacing the reference.
    /// </summary>
    public void ClearGroups()
    {
        Log.Information(StringTable.GetString5());
        _groups.Clear();
    }

    /// <summary>
    /// Resets both stop flags before starting. RunWorkerAsync throws InvalidOperationException if a
    /// worker is still busy, so a restart has to wait until IsBusy turns false.
    /// </summary>
    public void StartWorkers()
    {
        Log.Information(StringTable.GetString6() + GetWorkerPollInterval().ToString() + StringTable.GetString7() + GetCleanupPollInterval().ToString());
        _stopSaveWorker = false;
        _stopUploadWorker = false;
        _saveWorker.RunWorkerAsync();
        _uploadWorker.RunWorkerAsync();
    }

    private readonly BackgroundWorker _saveWorker;
    private readonly BackgroundWorker _uploadWorker;

    private bool _stopSaveWorker;
    private bool _stopUploadWorker;

    #region Counting thread
    /// <summary>
    /// Only sets the flags. Each loop sees them after its current sleep, which can last a full poll
    /// interval, and IsBusy reports when both loops have exited.
    /// </summary>
    public void StopWorkers() // shutdown method
    {
        Log.Information(StringTable.GetString8());
        _stopSaveWorker = true;
        _stopUploadWorker = true;
    }

    public bool IsBusy() =>
        _saveWorker.IsBusy || _uploadWorker.IsBusy;

    /// <summary>
    /// _changeCount grows by one per setter call and _savedChangeCount holds its value at the last
    /// successful save, so their difference is the number of unsaved changes.
    /// </summary>
    private long _changeCount = 0;
    private long _savedChangeCount = 0;

    private DateTime _lastSaveTime = new DateTime();
    public DateTime GetLastSaveTime() => _lastSaveTime;
    private void SetLastSaveTime(DateTime value) => _lastSaveTime = value;


    /// <summary>
    /// Set to true when the save loop starts.
    /// </summary>
    public bool IsSaveRunning = false;


    /// <summary>
    /// Each pass decides under _lock whether to save and logs outside the lock. It then archives if
    /// 30 days have passed and sleeps for the worker poll interval. An exception in a pass is
    /// logged and the loop goes on.
    /// </summary>
    private void SaveWorkerDoWork(object sender, DoWorkEventArgs e)
    {
        IsSaveRunning = true;

        Log.Information(StringTable.GetString9() + _changeCount.ToString() + StringTable.GetString10() + _savedChangeCount.ToString() + StringTable.GetString11() + GetLastSaveTime().ToString());

        while (!_stopSaveWorker)
        {
            try
            {
                bool saved = false;
                lock (_lock)
                {
                    if (_changeCount > _savedChangeCount) // something new has happened...
                    {
                        // Example: with 150 changes counted and 40 saved, the 110 pending exceed
                        // 100 and the file is written at once. With 30 pending, the save waits
                        // until more than 600000 ms have passed since the last save.
                        if (_changeCount - _savedChangeCount > 100 || (DateTime.Now - GetLastSaveTime()).TotalMilliseconds > GetMaxSaveDelay())
                        {
                            saved = SaveDataFile();
                            if (saved)
                            {
                                // The counters and save time move only on success, so a failed
                                // write is retried on the next pass.
                                _savedChangeCount = _changeCount;
                                SetLastSaveTime(DateTime.Now);
                            }
                        }
                    }
                }
                if (saved)
                {
                    Log.Information(StringTable.GetString12() + _savedChangeCount.ToString());
                }

                // Example: an archive time 31 days back exceeds the 30-day span and archives on
                // this pass. BackdateTimestamps forces this by moving the time 40 days back.
                if (DateTime.Now - GetLastArchiveTime() > new TimeSpan(30, 0, 0, 0)) // Obsolete archives will no longer be needed: Switch files every month
                {
                    ArchiveDataFile(); // Save and replace current datafile
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc, StringTable.GetString13());
            }
            // Sleeping outside the try keeps the pause even after a failed pass.
            Thread.Sleep(GetWorkerPollInterval());
        }
    }

    /// <summary>
    /// Moves the current data file into the backup slot and starts a fresh period. A backup that
    /// has not yet been uploaded is deleted and replaced. If the move throws, for example because
    /// no data file exists yet, the archive time stays unchanged and the next save-worker pass
    /// tries again.
    /// </summary>
    private void ArchiveDataFile()
    {
        try
        {
            lock (_lock) // Lock while replacing the archive
            {
                if (File.Exists(GetBackupFilePath()))
                {
                    // File.Move does not overwrite an existing target, so the old backup has to be
                    // removed first.
                    File.Delete(GetBackupFilePath());
                }
                File.Move(GetDataFilePath(), GetBackupFilePath());
                SetLastArchiveTime(DateTime.Now);
            }
            Log.Information(StringTable.GetString14() + GetBackupFilePath());
            lock (_lock)
            {
                // The archived groups and save history are dropped before the fresh file is
                // written, so the new period starts empty in memory and on disk.
                ClearGroups();
                _dataInfos.Clear();
                // Writes a file whose history holds a single entry with an empty group list; the
                // change counters are left as they are.
                SaveDataFile();
            }
        }
        catch (Exception exc)
        {
            Log.Error(exc, StringTable.GetString15());
        }
    }



    /// <summary>
    /// Uses the same check as the save worker but without the 100-change or delay threshold, so any
    /// pending change is written. The service calls it on stop and on shutdown.
    /// </summary>
    internal void FlushIfChanged() // replacement for the v1 ShutDownEventHandler
    {
        try
        {
            Log.Information(StringTable.GetString16() + _changeCount.ToString() + StringTable.GetString10() + _savedChangeCount.ToString());

            bool saved = false;
            lock (_lock)
            {
                if (_changeCount > _savedChangeCount) // something new has happened...
                {
                    saved = SaveDataFile();
                    if (saved)
                    {
                        _savedChangeCount = _changeCount;
                        SetLastSaveTime(DateTime.Now);
                    }
                }
            }
            if (saved)
            {
                Log.Information(StringTable.GetString17() + _savedChangeCount.ToString());
            }
        }
        catch (Exception exc)
        {
            Log.Error(exc, StringTable.GetString18());
        }
    }


    /// <summary>
    /// Waits 3 seconds and logs one server connectivity check, whose outcome does not affect the
    /// loop. After that, on every cleanup poll interval it uploads and removes the backup file if
    /// one exists.
    /// </summary>
    private void UploadWorkerDoWork(object sender, DoWorkEventArgs e)
    {
        Thread.Sleep(3000);

        Log.Information(StringTable.GetString19());

        CheckServerConnection();

        while (!_stopUploadWorker)
        {

            try
            {
                // Is there something to process?
                if (File.Exists(GetBackupFilePath()))
                {
                    Log.Information(StringTable.GetString20());
                    if (UploadArchive())
                    {
                        Log.Information(StringTable.GetString21());
                        // The backup is deleted only when every group has uploaded. Otherwise the
                        // same backup is tried again on the next pass, unless archiving replaces
                        // it first.
                        File.Delete(GetBackupFilePath());
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc, StringTable.GetString22());
            }
            Thread.Sleep(GetCleanupPollInterval());
        }
    }

    /// <summary>
    /// Returns true only when the backup imports and every group's UploadGroupData returns true. An
    /// archive whose group list is empty counts as uploaded.
    /// </summary>
    private bool UploadArchive()
    {
        bool uploaded = false;

        Log.Information(StringTable.GetString23() + SesuDataCollectorProfile.GetServerUrl());

        // The storage folder is removed recursively before each attempt. A failure to remove it is
        // logged and the upload still goes ahead.
        string storageFolder = SutGlobals.FncStorageFolder;
        try
        {
            if (Directory.Exists(storageFolder))
            {
                Directory.Delete(storageFolder, true);
                Log.Information(StringTable.GetString24());
            }
        }
        catch (Exception exception)
        {
            Log.Error(exception, StringTable.GetString25() + storageFolder + StringTable.GetString26());
        }


        List<GroupInfo> groups = null;
        List<DataInfo> dataInfos = null;
        // ImportArchive returns false for a missing file, a failed decompression, an empty history
        // or a schema mismatch, which leaves uploaded false.
        try
        {
            // Reads the archive into its own lists; the running period in memory stays as it is.
            if (ImportArchive(GetBackupFilePath(), out DateTime archiveTime, ref groups, ref dataInfos)) // Import currrent archive
            {
                uploaded = true;

                // The loop does not stop at the first failure, so every group is still attempted,
                // and one failed group keeps the whole archive for a retry.
                foreach (GroupInfo x in groups)
                {
                    if (!x.UploadGroupData())
                    {
                        uploaded = false;
                    }
                }
            }
        }
        catch (Exception exception)
        {
            Log.Error(exception, StringTable.GetString27());
            uploaded = false;
        }


        Log.Information(StringTable.GetString28() + uploaded.ToString());

        return uploaded;
    }


    #endregion

    /// <summary>
    /// Example: an archive time of today becomes 40 days ago, past the 30-day span, so the next
    /// save-worker pass archives. The save time also moves past the maximum save delay, so any
    /// pending change is written on that pass too.
    /// </summary>
    public void BackdateTimestamps()
    {
        SetLastSaveTime(GetLastSaveTime() - new TimeSpan(40, 0, 0, 0));
        SetLastArchiveTime(GetLastArchiveTime() - new TimeSpan(40, 0, 0, 0));
        Log.Information(StringTable.GetString29() + GetLastSaveTime().ToString() + StringTable.GetString30() + GetLastArchiveTime().ToString());
    }

    #region Misc
    /// <summary>
    /// Only logs. It trims a trailing slash from the server URL, appends a fixed suffix, reads the
    /// response through WebClient.OpenRead and logs its text. Any failure is logged and swallowed.
    /// </summary>
    private static void CheckServerConnection()
    {
        try
        {

            using (WebClient request = new WebClient())
            {
                string serverUrl = SesuDataCollectorProfile.GetServerUrl();
                int length = serverUrl.Length;
                // The length check keeps an empty URL from being indexed before its start; only
                // one trailing slash is removed.
                if (length > 0 && serverUrl[length - 1] == '/')
                {
                    serverUrl = serverUrl.Substring(0, length - 1);
                }

                serverUrl += StringTable.GetString31();

                Log.Information(StringTable.GetString32() + serverUrl);

                // Got answer?
                using (Stream reply = request.OpenRead(serverUrl))
                {
                    Log.Information(StringTable.GetString33());
                    using (StreamReader streamReader = new StreamReader(reply))
                    {
                        string replyText = streamReader.ReadToEnd();
                        Log.Information(StringTable.GetString34() + replyText);
                    }
                }
            }
        }
        catch (Exception exc)
        {
            Log.Error(exc, StringTable.GetString35());
        }
    }
    #endregion

    #region Regular archive
    #region Manage device info
    /// <summary>
    /// returns the group info, if existing
    /// </summary>
    /// <param name="selector"></param>
    /// <param name="create">if group is not present, create it anyway</param>
    /// <returns></returns>
    public GroupInfo GetGroup(GroupSelector selector, bool create)
    {
        GroupInfo group = null;
        lock (_lock)
        {
            foreach (GroupInfo x in _groups)
            {
                if (x.ProductCode == selector.ProductCode && x.GroupName.Equals(selector.GroupName, StringComparison.CurrentCultureIgnoreCase))
                {
                    group = x;
                    break;
                }
            }

            if (group == null && create)
            {
                group = new GroupInfo(selector.ProductCode, selector.GroupName);
                _groups.Add(group);
            }
        }

        // This registration runs after the lock here is released. The setters call GetGroup from
        // inside their own _lock, so for them it is still covered.
        if (group != null && create)
        {
            group.RegisterProductVersion(selector.ProductVersion);
        }

        return group;
    }
    #endregion

    #region Incorporate device info
    public void SetNumericValue(GroupSelector selector, string name, double value)
    {
        lock (_lock)
        {
            // GetGroup takes _lock again on this thread. Monitor locks are reentrant, so the
            // nested lock does not block.
            GetGroup(selector, true).SetNumericProductValue(name, value);
            _changeCount++;
        }
    }

    public void SetStringValue(GroupSelector selector, string name, string value)
    {
        lock (_lock)
        {
            GetGroup(selector, true).SetStringProductValue(name, value);
            _changeCount++;
        }
    }

    /// <summary>
    /// Never creates a group. value is -1.0 when no group matches; a found group passes value on to
    /// its own lookup.
    /// </summary>
    public bool TryGetNumericValue(GroupSelector selector, string name, out double value)
    {
        bool found = false;
        value = -1.0;

        GroupInfo group = GetGroup(selector, false);
        if (group != null)
        {
            found = group.TryGetNumericProductValue(name, ref value);
        }

        return found;
    }

    public bool TryGetStringValue(GroupSelector selector, string name, out string value)
    {
        bool found = false;
        value = string.Empty;

        GroupInfo group = GetGroup(selector, false);
        if (group != null)
        {
            found = group.TryGetStringProductValue(name, ref value);
        }

        return found;
    }

    /// <summary>
    /// Hands value to IncreaseProductCounter instead of storing it directly; the change is
    /// otherwise counted like the other setters.
    /// </summary>
    public void SetCounterValue(GroupSelector selector, string name, double value)
    {
        lock (_lock)
        {
            GetGroup(selector, true).IncreaseProductCounter(name, value);
            _changeCount++;
        }
    }

    public bool TryGetCounterValue(GroupSelector selector, string name, out double value)
    {
        bool found = false;
        value = -1.0;

        GroupInfo group = GetGroup(selector, false);
        if (group != null)
        {
            found = group.TryGetProductCounter(name, ref value);
        }

        return found;
    }
    #endregion

    #region Inquiry
    /// <summary>
    /// Returns one selector per stored group, with a null version because groups are keyed only by
    /// product code and name.
    /// </summary>
    public void GetAllGroups(out List<GroupSelector> selectors)
    {
        selectors = new List<GroupSelector>();
        lock (_lock)
        {
            foreach (GroupInfo x in _groups)
            {
                selectors.Add(new GroupSelector(x.ProductCode, null, x.GroupName)); // Version is NULL here
            }
        }
    }

    /// <summary>
    /// Reports true whenever the group exists, even if it has registered no versions.
    /// </summary>
    public bool TryGetRegisteredVersions(GroupSelector selector, out List<string> versions) // return all collected versions
    {
        bool found = false;
        versions = new List<string>();

        GroupInfo group = GetGroup(selector, false);
        if (group != null)
        {
            versions = group.RegisteredProductVersions;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Like the other name queries, returns a new list of the chosen dictionary's keys, which is
    /// empty when no group matches.
    /// </summary>
    public void GetCounterNames(GroupSelector selector, out List<string> names) // return all collected performance counters
    {
        names = new List<string>();
        GroupInfo group = GetGroup(selector, false);
        if (group != null)
        {
            foreach (string name in group.ProductCounters.Keys)
            {
                names.Add(name);
            }
        }
    }

    public void GetNumericValueNames(GroupSelector selector, out List<string> names)
    {
        names = new List<string>();
        GroupInfo group = GetGroup(selector, false);
        if (group != null)
        {
            foreach (string name in group.NumericProductValues.Keys)
            {
                names.Add(name);
            }
        }
    }

    public void GetStringValueNames(GroupSelector selector, out List<string> names)
    {
        names = new List<string>();
        GroupInfo group = GetGroup(selector, false);
        if (group != null)
        {
            foreach (string name in group.StringProductValues.Keys)
            {
                names.Add(name);
            }
        }
    }

    public void GetMinMaxNames(GroupSelector selector, out List<string> names) // return all collected minmaxavg values
    {
        names = new List<string>();
        GroupInfo group = GetGroup(selector, false);
        if (group != null)
        {
            foreach (string name in group.ProductMinMaxAvgValues.Keys)
            {
                names.Add(name);
            }
        }
    }

    public void GetApplicationNames(GroupSelector selector, out List<string> names) // return all collected applications
    {
        names = new List<string>();
        GroupInfo group = GetGroup(selector, false);
        if (group != null)
        {
            foreach (string name in group.ApplicationInfos.Keys)
            {
                names.Add(name);
            }
        }
    }

    /// <summary>
    /// Each level is checked for null, so an unknown application, or one without values, yields an
    /// empty list rather than an error.
    /// </summary>
    public void GetApplicationValueNames(GroupSelector selector, string application, out List<string> names) // return all collected application values for a named device
    {
        names = new List<string>();
        GroupInfo group = GetGroup(selector, false);
        if (group != null)
        {
            if (group.ApplicationInfos != null)
            {
                if (group.ApplicationInfos.ContainsKey(application))
                {

                    ApplicationInfo applicationInfo = group.ApplicationInfos[application];

                    if (applicationInfo != null)
                    {
                        if (applicationInfo.ApplicationValues != null)
                        {
                            foreach (string name in applicationInfo.ApplicationValues.Keys)
                            {
                                names.Add(name);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same walk as GetApplicationValueNames, but over the application's characteristics instead of
    /// its values.
    /// </summary>
    public void GetApplicationCharacteristicNames(GroupSelector selector, string application, out List<string> names) // return all collected application characteristics for a named device
    {
        names = new List<string>();
        GroupInfo group = GetGroup(selector, false);
        if (group != null)
        {
            if (group.ApplicationInfos != null)
            {
                if (group.ApplicationInfos.ContainsKey(application))
                {

                    ApplicationInfo applicationInfo = group.ApplicationInfos[application];

                    if (applicationInfo != null)
                    {
                        if (applicationInfo.ApplicationCharacteristics != null)
                        {
                            foreach (string name in applicationInfo.ApplicationCharacteristics.Keys)
                            {
                                names.Add(name);
                            }
                        }
                    }
                }
            }
        }
    }

    public void SetMinMaxValue(GroupSelector selector, string name, double value)
    {
        lock (_lock)
        {
            GetGroup(selector, true).UpdateProductMinMaxAvg(name, value);
            _changeCount++;
        }
    }

    /// <summary>
    /// value stays null when no group matches.
    /// </summary>
    public bool TryGetMinMaxValue(GroupSelector selector, string name, out MinMaxAvgNou value)
    {
        bool found = false;
        value = null;

        GroupInfo group = GetGroup(selector, false);
        if (group != null)
        {
            found = group.TryGetProductMinMaxAvgValue(name, ref value);
        }

        return found;
    }

    public void SetApplicationNumericValue(GroupSelector selector, string application, string name, double value)
    {
        lock (_lock)
        {
            GetGroup(selector, true).SetApplicationValue(application, name, value);
            _changeCount++;
        }
    }

    public bool TryGetApplicationNumericValue(GroupSelector selector, string application, string name, out double value)
    {
        bool found = false;
        value = -1.0;

        GroupInfo group = GetGroup(selector, false);
        if (group != null)
        {
            found = group.TryGetApplicationValue(application, name, ref value);
        }

        return found;
    }

    public void SetApplicationStringValue(GroupSelector selector, string application, string name, string value)
    {
        lock (_lock)
        {
            GetGroup(selector, true).SetApplicationCharacteristic(application, name, value);
            _changeCount++;
        }
    }

    public bool TryGetApplicationStringValue(GroupSelector selector, string application, string name, out string value)
    {
        bool found = false;
        // The fallback value comes from the string table rather than being an empty string.
        value = StringTable.GetString36();

        GroupInfo group = GetGroup(selector, false);
        if (group != null)
        {
            found = group.TryGetApplicationCharacteristic(application, name, ref value);
        }

        return found;
    }

    /// <summary>
    /// Like TryGetRegisteredVersions without the found flag, so an empty list also stands for a
    /// missing group.
    /// </summary>
    public List<string> GetRegisteredVersions(GroupSelector selector)
    {
        List<string> versions = new List<string>();
        GroupInfo group = GetGroup(selector, false);
        if (group != null)
        {
            versions = group.RegisteredProductVersions;
        }
        return versions;
    }
    #endregion

    #region Archiving data
    /// <summary>
    /// Appends a DataInfo snapshot, serializes the whole history to the scratch file, compresses it
    /// to the data file and deletes the scratch file. Returns false on any exception, and the
    /// appended entry stays in the history either way. The file therefore grows by one entry per
    /// save until archiving clears the history.
    /// </summary>
    public bool SaveDataFile() // write one compressed combined data file
    {
        string dataFilePath = GetDataFilePath();
        string uncompressedFilePath = GetUncompressedFilePath();
        DateTime archiveTime = GetLastArchiveTime();

        Log.Information(StringTable.GetString37() + dataFilePath);

        bool saved = false;

        _dataInfos.Add(new DataInfo()
        {
            _LastArchiveTime = archiveTime,
            _SchemaVersion = _schemaVersion,
            _GroupInfos = _groups
        });

        try
        {
            // Creates the data folder on first use.
            if (!Directory.Exists(SutGlobals.ServiceDataFolder))
            {
                Directory.CreateDirectory(SutGlobals.ServiceDataFolder);
            }

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            // FileMode.Create truncates any scratch file left from an earlier run.
            using (FileStream stream = new FileStream(uncompressedFilePath, FileMode.Create))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<DataInfo>));
                serializer.Serialize(stream, _dataInfos);
            }
            stopwatch.Stop();

            Log.Information(StringTable.GetString38() + stopwatch.ElapsedMilliseconds.ToString() + StringTable.GetString39());

            // If compression throws, the scratch file remains and the method returns false.
            FileCompression.CompressFile(uncompressedFilePath, dataFilePath);
            File.Delete(uncompressedFilePath);
            saved = true;
        }
        catch (Exception exc)
        {
            Log.Error(exc, StringTable.GetString40());
        }

        return saved;
    }

    /// <summary>
    /// Keeps the in-memory state only on a successful import. _groups is cleared first, so a
    /// failed or schema-mismatched load starts empty, dropping whatever was in memory.
    /// </summary>
    public void ReloadFromDisk()
    {
        Log.Information(StringTable.GetString41());

        _groups.Clear();
        _dataInfos.Clear();

        DateTime archiveTime;
        List<GroupInfo> groups = null;
        // _dataInfos is passed by ref, so the loaded history replaces the list and later saves
        // append to it.
        if (ImportArchive(GetDataFilePath(), out archiveTime, ref groups, ref _dataInfos))
        {
            // The archive time read from the file replaces the one set at construction. A file
            // whose archive time is more than 30 days old is therefore archived on the first
            // save-worker pass.
            ClearGroups();
            SetLastArchiveTime(archiveTime);
            _groups = groups;  // Some devices might be lost for the runtime data. This is a design decision, i.e. turn off inactive devices
        }

        Log.Information(StringTable.GetString42());
    }

    /// <summary>
    /// Imports the result of a combined data file
    /// </summary>
    private bool ImportArchive(string path, out DateTime archiveTime, ref List<GroupInfo> groups, ref List<DataInfo> dataInfos) // Merges a combined data file 
    {
        bool imported = false;
        archiveTime = DateTime.Now; // The instant in time this archive refers to
        groups = null;  // The groups (devices and their data) contained in this archive

        Log.Information(StringTable.GetString43() + path);

        string uncompressedFilePath = GetUncompressedFilePath();

        if (File.Exists(path))
        {
            try
            {
                if (FileCompression.DecompressFile(path, uncompressedFilePath))
                {
                    Stopwatch stopwatch = new Stopwatch();
                    stopwatch.Start();

                    using (FileStream stream = new FileStream(uncompressedFilePath, FileMode.Open))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(List<DataInfo>));
                        dataInfos = (List<DataInfo>)serializer.Deserialize(stream);

                        // An empty history imports nothing and leaves imported false.
                        if (dataInfos.Count > 0)
                        {
                            archiveTime = dataInfos[dataInfos.Count - 1]._LastArchiveTime; // Time stamp of the most recent archive
                            string schemaVersion = dataInfos[dataInfos.Count - 1]._SchemaVersion;        // Archive schema version
                            if (!schemaVersion.Equals(_schemaVersion, StringComparison.OrdinalIgnoreCase))
                            {
                                Log.Error(StringTable.GetString44() + schemaVersion + StringTable.GetString45() + _schemaVersion);
                            }
                            else
                            {
                                groups = dataInfos[dataInfos.Count - 1]._GroupInfos;
                                Log.Information(StringTable.GetString46() + stopwatch.ElapsedMilliseconds.ToString() + StringTable.GetString39());
                                imported = true;
                            }
                        }
                    }
                    stopwatch.Stop();

                    File.Delete(uncompressedFilePath);
                }
                else
                {
                    Log.Error(StringTable.GetString47() + path);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.GetString48());
                imported = false;
            }
        }

        Log.Information(StringTable.GetString49() + imported.ToString());
        return imported;
    }

    /// <summary>
    /// Writes _groups alone to the shared scratch path, uncompressed and without a DataInfo
    /// wrapper. FileShare.None keeps other opens out while it writes, and errors are only logged.
    /// </summary>
    public void SaveGroups()
    {
        string path = GetUncompressedFilePath();
        Log.Information(StringTable.GetString50() + path);
        try
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                FileSecurity security = stream.GetAccessControl();
                stream.SetAccessControl(security);
                XmlSerializer serializer = new XmlSerializer(typeof(List<GroupInfo>));
                serializer.Serialize(stream, _groups);
            }
            stopwatch.Stop();

            Log.Information(StringTable.GetString51() + stopwatch.ElapsedMilliseconds.ToString() + StringTable.GetString39());
        }
        catch (Exception exc)
        {
            Log.Error(exc, StringTable.GetString52());
        }
    }

    /// <summary>
    /// Replaces the _groups reference with the list read from the scratch path, which must hold a
    /// bare group list as SaveGroups writes it. On failure the current list stays.
    /// </summary>
    public void LoadGroups()
    {
        string path = GetUncompressedFilePath();
        Log.Information(StringTable.GetString53() + path);
        try
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<GroupInfo>));
                _groups = (List<GroupInfo>)serializer.Deserialize(stream);
            }
            stopwatch.Stop();

            Log.Information(StringTable.GetString54() + stopwatch.ElapsedMilliseconds.ToString());
        }
        catch (Exception exc)
        {
            Log.Error(exc, StringTable.GetString55());
        }
    }
    #endregion
    #endregion

    /// <summary>
    /// The flag makes repeated calls harmless. The workers are disposed only when disposing is
    /// true, which is what Dispose passes.
    /// </summary>
    private void DisposeResources(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                _saveWorker.Dispose();
                _uploadWorker.Dispose();
            }
            _disposed = true;
        }
    }

    public void Dispose()
    {
        DisposeResources(true);
        GC.SuppressFinalize(this);
    }
}
