// Stand-in for the maker's data collector library (JaldeMex.SesuDataCollectorBrick), written from
// the service's calls: entries are kept in the collector's storage folder and sent to the collector
// server over HTTP. The server URL comes from the CollectorServerUrl setting of the service's
// App.config.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace JaldeMex.SesuDataCollectorBrick
{
    public sealed class SesuDataCollector
    {
        /// <summary>
        /// The service passes null for the last two, and the stand-in does not use them.
        /// </summary>
        public SesuDataCollector(DirectoryInfo storageFolder, Guid productCode, string productVersion, object unused1, object unused2)
        {
            Profile = new SesuDataCollectorProfile(storageFolder, productCode, productVersion);
        }

        public SesuDataCollectorProfile Profile { get; }
    }

    public sealed class SesuDataCollectorProfile
    {
        private readonly string _entriesPath;
        private readonly Guid _productCode;
        private readonly string _productVersion;

        internal SesuDataCollectorProfile(DirectoryInfo storageFolder, Guid productCode, string productVersion)
        {
            _entriesPath = Path.Combine(storageFolder.FullName, "profile.txt");
            _productCode = productCode;
            _productVersion = productVersion;
        }

        public static string GetServerUrl() => ConfigurationManager.AppSettings["CollectorServerUrl"];

        /// <summary>
        /// Keeps one line per entry: group, name and value, each escaped and separated by a tab.
        /// </summary>
        public void CreateProfileData(string group, string name, string value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_entriesPath));
            string line = String.Join("\t", new[] { group, name, value }.Select(Uri.EscapeDataString));
            File.AppendAllText(_entriesPath, line + "\n", Encoding.UTF8);
        }

        /// <summary>
        /// Posts the kept entries to the server; throws when the server is not reached or refuses
        /// them. The entries are removed only after the server took them.
        /// </summary>
        public void UploadProfileData(bool removeAfterUpload)
        {
            string entries = File.Exists(_entriesPath) ? File.ReadAllText(_entriesPath, Encoding.UTF8) : String.Empty;
            string url = GetServerUrl().TrimEnd('/') + "/upload?product=" + _productCode.ToString("D")
                + "&version=" + Uri.EscapeDataString(_productVersion);
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.UploadString(url, entries);
            }
            if (removeAfterUpload)
            {
                File.Delete(_entriesPath);
            }
        }
    }
}
