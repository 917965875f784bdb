using System;
using System.Windows.Forms;

namespace AquiWMReader
{
    static class Program
    {
        /// <summary>
        /// Startpunkt: das Formular liest seine Parameter selbst.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new AquiWMReaderForm());
        }
    }
}
