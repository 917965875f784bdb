// Stand-in for ActiveSync's RAPI and the handheld: the folder named by the environment variable
// RAPI_DEVICE_ROOT plays the device, device paths such as \aqui\data\*.* are taken below it.
using System;
using System.IO;

namespace OpenNETCF.Desktop.Communication
{
    /// <summary>
    /// Connected only means the RAPI_DEVICE_ROOT folder exists when Connect runs; unlike the real
    /// RAPI, no ActiveSync connection is made.
    /// </summary>
    public class RAPI
    {
        private bool bConnected;

        public bool DevicePresent
        {
            get { return bConnected; }
        }

        public void Connect()
        {
            // Handgerät gilt als angeschlossen, wenn sein Ordner existiert
            string sRoot = Environment.GetEnvironmentVariable("RAPI_DEVICE_ROOT");
            bConnected = !String.IsNullOrEmpty(sRoot) && Directory.Exists(sRoot);
        }

        public void Disconnect()
        {
            bConnected = false;
        }

        public void CopyFileFromDevice(string localFile, string deviceFile)
        {
            File.Copy(LocalPath(deviceFile), localFile);
        }

        public void DeleteDeviceFile(string deviceFile)
        {
            File.Delete(LocalPath(deviceFile));
        }

        public FileList EnumFiles(string pattern)
        {
            string sPath = LocalPath(pattern);
            string sMask = Path.GetFileName(sPath);

            // *.* trifft wie auf dem Gerät auch Dateien ohne Punkt
            string[] files = Directory.GetFiles(Path.GetDirectoryName(sPath), sMask == "*.*" ? "*" : sMask);

            FileInformation[] list = new FileInformation[files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                list[i] = new FileInformation(Path.GetFileName(files[i]));
            }
            return new FileList(list);
        }

        private static string LocalPath(string deviceFile)
        {
            string sRoot = Environment.GetEnvironmentVariable("RAPI_DEVICE_ROOT");
            return Path.Combine(sRoot, deviceFile.TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar));
        }
    }

    public class FileList
    {
        private readonly FileInformation[] files;

        internal FileList(FileInformation[] files)
        {
            this.files = files;
        }

        public int Count
        {
            get { return files.Length; }
        }

        public FileInformation this[int index]
        {
            get { return files[index]; }
        }
    }

    public class FileInformation
    {
        internal FileInformation(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; private set; }
    }
}
