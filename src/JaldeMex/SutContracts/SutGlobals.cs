using System;
using System.IO;

namespace JaldeMex.SutContracts
{
    /// <summary>
    /// Folders of the service: the data folder holds the data files, the log and the fast-IO marker.
    /// </summary>
    public static class SutGlobals
    {
        public static string ServiceDataFolder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JaldeMex", "SutService");

        /// <summary>
        /// Working folder of the data collector, emptied before each upload.
        /// </summary>
        public static string FncStorageFolder => Path.Combine(ServiceDataFolder, "FncStorage");
    }
}
