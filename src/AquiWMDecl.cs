/*
 * Holds the exit codes that the reader form passes to Environment.Exit and the fixed device paths
 * it copies from. ERR_NONE is zero and the error codes run upward from 100.
 */
using System;
using System.Windows.Forms;

namespace AquiWMReader
{
    class AquiWMDecl
    {
        // Returncodes
        public const Int16 ERR_NONE = 0;
        public const Int16 ERR_PARAMS = 100;
        public const Int16 ERR_PATH = 101;
        public const Int16 ERR_ACTIVESYNC = 102;
        public const Int16 ERR_CONNECT = 103;
        public const Int16 ERR_DISCONNECT = 104;
        public const Int16 ERR_READXML = 105;
        public const Int16 ERR_FILELIST = 106;
        public const Int16 ERR_NOFILES = 107;
        public const Int16 ERR_READFILES = 108;
        /// <summary>
        /// This is the exit code used when the user presses the cancel button, whatever stage the
        /// run is in.
        /// </summary>
        public const Int16 ERR_CANCEL = 109;

        // Root-Verzeichnis Aqui Handgerät
        public const String sTDSRoot = "\\aqui";
        // Datenverzeichnis Aqui Handgerät
        public const String sTDSDataPath = "\\aqui\\data\\";
        // Config-Datei XML
        public const String sTDSConfigXML = "\\aqui\\config\\mainopt.xml";


    }
}
