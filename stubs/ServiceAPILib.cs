// Stand-in for the service library: the log helper and the licence dongle utility. The dongle
// utility is a licence check that always refuses: no module, licence or update is ever accepted.
// Only the members the flasher calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ServiceAPILib
{
    public enum LogStringType
    {
        gGUI_STR_LOG_INFO,
        gGUI_STR_LOG_WARNING,
        gGUI_STR_LOG_ERROR
    }

    public interface IXMLDOMNode
    {
    }

    public interface ILogHelper
    {
        void PostString(LogStringType type, string text);
        void PostData(string name, object data);
        void ExportToFile(string fileName);
    }

    public interface CoLogHelper : ILogHelper
    {
    }

    /// <summary>
    /// All instances share one log, kept in the order posted.
    /// </summary>
    public class CoLogHelperClass : CoLogHelper
    {
        private static readonly List<byte[]> entries = new List<byte[]>();

        public void PostString(LogStringType type, string text)
        {
            Post(type + ": " + text);
        }

        public void PostData(string name, object data)
        {
            Post("DATA " + name + ":");
            lock (entries)
                entries.Add((byte[])data);
            Post("");
        }

        private static void Post(string line)
        {
            lock (entries)
                entries.Add(Encoding.UTF8.GetBytes(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + "\r\n"));
        }

        public void ExportToFile(string fileName)
        {
            using (FileStream file = File.Create(fileName))
            {
                lock (entries)
                    foreach (byte[] entry in entries)
                        file.Write(entry, 0, entry.Length);
            }
        }
    }

    public enum LicenseFileStateInfo
    {
        LicenseFileState_Ok,
        LicenseFileState_NoLicenseFile,
        LicenseFileState_TimeOutSinceLastUpdateExpired,
        LicenseFileState_InvalidHardwareKey,
        LicenseFileState_InvalidLicenseFileFormat
    }

    /// <summary>
    /// The licence dongle: it opens, shows its serial and reads its data, but holds no licence,
    /// so every check refuses.
    /// </summary>
    public class CoSenselockUtilityClass
    {
        public object deviceSerial { get; private set; }

        public LicenseFileStateInfo LicenseFileState => LicenseFileStateInfo.LicenseFileState_NoLicenseFile;

        public int LicenseFileUpdateIndex => 0;

        public bool Open(object guid)
        {
            deviceSerial = guid;
            return true;
        }

        public bool Load(object data)
        {
            return data is byte[];
        }

        public bool IsModuleEnabled(object module)
        {
            return false;
        }

        public bool CheckLicense(object license)
        {
            return false;
        }

        public bool ScanDevice(object data)
        {
            return false;
        }

        /// <summary>
        /// A missing node is no licence file; any other is a licence for another dongle.
        /// </summary>
        public LicenseFileStateInfo CheckUpdateFile(IXMLDOMNode node)
        {
            return node == null ? LicenseFileStateInfo.LicenseFileState_InvalidLicenseFileFormat : LicenseFileStateInfo.LicenseFileState_InvalidHardwareKey;
        }

        public void UploadUpdate(IXMLDOMNode node)
        {
            throw new UnauthorizedAccessException("No licence update is accepted.");
        }

        public void Release()
        {
        }

        public void Close()
        {
        }
    }
}
