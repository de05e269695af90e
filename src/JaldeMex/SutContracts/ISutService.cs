/*
 * Declares the WCF operations of the service, each naming its target with a GroupSelector. Set
 * calls such as SetNumericProductValue and IncreaseProductCounter return false and store nothing
 * when the selector is null or fails IsValidForSetMethods. Get calls return false when the name is
 * not stored as that kind of value, and otherwise hand the value out. Listing calls fill an out
 * list of names.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace JaldeMex.SutContracts
{
    /// <summary>
    /// The operations other programs call over the named pipe; ProductDataService implements them.
    /// </summary>
    [ServiceContract]
    public interface ISutService
    {
        [OperationContract]
        bool Ping(Int32 increment);

        [OperationContract]
        bool SetNumericProductValue(GroupSelector groupSelector, String productValueName, Double productValue);

        [OperationContract]
        bool SetStringProductValue(GroupSelector groupSelector, String productValueName, String productValue);

        /// <summary>
        /// The counter grows by increment, or by 1 when it is left out, so one default call and one
        /// call with 2 leave it at 3.
        /// </summary>
        [OperationContract]
        bool IncreaseProductCounter(GroupSelector groupSelector, String counterName, double increment = 1);

        /// <summary>
        /// Keeps the running minimum, maximum, average and update count of the name: values 2 then
        /// 6 give min 2, max 6, avg 4 and two updates.
        /// </summary>
        [OperationContract]
        bool UpdateProductMinMaxAvgValue(GroupSelector groupSelector, string productValueName, double productValue);

        /// <summary>
        /// Takes no value of its own; afterwards an entry named productValueName followed by 2999
        /// exists, with maximum 2999.
        /// </summary>
        [OperationContract]
        void UpdateManyProductMinMaxAvgValues(GroupSelector groupSelector, string productValueName);

        /// <summary>
        /// On upload, values of the same name under different applications are summarized together
        /// as one min, max, average and count.
        /// </summary>
        [OperationContract]
        bool SetApplicationValue(GroupSelector groupSelector, String applicationName, String applicationValueName, Double applicationValue);

        [OperationContract]
        bool SetApplicationCharacteristic(GroupSelector groupSelector, String applicationName, String applicationCharacteristicName, String applicationCharacteristic);

        [OperationContract]
        void DumpDataToXml();

        /// <summary>
        /// A name stored only as another kind, such as a string value, gives false here.
        /// </summary>
        [OperationContract]
        bool GetNumericProductValue(GroupSelector groupSelector, String productValueName, out double productValue);

        [OperationContract]
        bool GetStringProductValue(GroupSelector groupSelector, String productValueName, out String productValue);

        [OperationContract]
        bool GetProductCounter(GroupSelector groupSelector, String productValueName, out double productValue);

        [OperationContract]
        bool GetProductMinMaxAvgValue(GroupSelector groupSelector, String productValueName, out MinMaxAvgNou productValue);

        [OperationContract]
        bool GetApplicationValue(GroupSelector groupSelector, String applicationName, String productValueName, out double productValue);

        [OperationContract]
        bool GetApplicationCharacteristic(GroupSelector groupSelector, String applicationName, String productValueName, out string productCharacteristic);

        /// <summary>
        /// Each product and group appears once, however many versions wrote to it.
        /// </summary>
        [OperationContract]
        void GetGroupSelectors(out List<GroupSelector> groupSelectors);

        [OperationContract]
        bool GetRegisteredProductVersions(GroupSelector groupSelector, out List<string> versions);

        [OperationContract]
        void GetProductCounterNames(GroupSelector groupSelector, out List<string> productCounterNames);

        [OperationContract]
        void GetProductMinMaxAvgValueNames(GroupSelector groupSelector, out List<string> productValueNames);

        [OperationContract]
        void GetNumericProductValueNames(GroupSelector groupSelector, out List<string> productValueNames);

        [OperationContract]
        void GetStringProductValueNames(GroupSelector groupSelector, out List<string> productValueNames);

        [OperationContract]
        void GetApplications(GroupSelector groupSelector, out List<string> applications);

        [OperationContract]
        void GetApplicationValueNames(GroupSelector groupSelector, String applicationName, out List<string> applicationValueNames);

        [OperationContract]
        void GetApplicationCharacteristicNames(GroupSelector groupSelector, String applicationName, out List<string> applicationCharacteristicNames);

        [OperationContract]
        DateTime GetLastSaveTime();

        [OperationContract]
        DateTime GetLastArchiveTime();

        /// <summary>
        /// Moves both times back so the next worker poll finds saving and archiving due; the
        /// archive empties the running period and moves the data file to the backup.
        /// </summary>
        [OperationContract]
        void SetSaveAndArchiveTime40DaysBack();
    }
}
