// Stand-in for the maker's JaldeMex.SoftwareUpdate library, which these sources do not hold:
// the DLL integrity check, environment logging, TLS switch and gzip file compression the service
// calls, written from those calls.
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;

namespace JaldeMex.SoftwareUpdate
{
    public static class IntegrityCheckForUsedDlls
    {
        /// <summary>
        /// Returns the names of the DLLs beside the service that are not readable .NET assemblies.
        /// </summary>
        public static List<string> DllIntegrityCheck()
        {
            List<string> failed = new List<string>();
            foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                try
                {
                    AssemblyName.GetAssemblyName(dll);
                }
                catch (Exception)
                {
                    failed.Add(Path.GetFileName(dll));
                }
            }
            return failed;
        }
    }

    public static class Global
    {
        public static void LogEnvironment()
        {
            Process process = Process.GetCurrentProcess();
            Log.Information("OS {OS}, runtime {Runtime}, 64-bit process {Is64}, machine {Machine}, process {Process} ({Id})",
                Environment.OSVersion, Environment.Version, Environment.Is64BitProcess, Environment.MachineName, process.ProcessName, process.Id);
        }
    }

    public static class InternetUtilities
    {
        public static void EnableTls12()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }

    public static class FileCompression
    {
        public static void CompressFile(string source, string target)
        {
            using (FileStream input = File.OpenRead(source))
            using (GZipStream output = new GZipStream(File.Create(target), CompressionMode.Compress))
            {
                input.CopyTo(output);
            }
        }

        /// <summary>
        /// Returns false when the source is missing or not gzip data.
        /// </summary>
        public static bool DecompressFile(string source, string target)
        {
            try
            {
                using (GZipStream input = new GZipStream(File.OpenRead(source), CompressionMode.Decompress))
                using (FileStream output = File.Create(target))
                {
                    input.CopyTo(output);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Decompressing {Source} failed", source);
                return false;
            }
        }
    }
}
