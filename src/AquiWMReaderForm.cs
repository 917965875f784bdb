/*
 * Copies the files in the handheld's data directory over ActiveSync, through the OpenNETCF RAPI
 * class, into a folder named on the command line, and can delete each file from the device. The
 * constructor checks the arguments and starts the timers. timStart fires once and runs Reader,
 * which connects, copies and parses mainopt.xml to choose internal storage or the storage card,
 * lists the files and then starts timAction. Each timAction tick copies one file, and timView
 * shows the current Status stage. A run ends by exiting the process with one of the AquiWMDecl
 * codes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using OpenNETCF.Desktop.Communication;

//
// Das AquiWeight AktivSync Restoretool
//

namespace AquiWMReader
{
    public class AquiWMReaderForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Taken as given from args[1] with file names appended directly, so it needs a trailing
        /// backslash, e.g. c:\temp\at\ gives c:\temp\at\mainopt.xml.
        /// </summary>
        private string sDestPath;
        private string sSourcePath;
        /// <summary>
        /// This is the local copy of the device config, replaced on each run.
        /// </summary>
        private string sMainOptXML;
        private bool bDelete;
        private bool bStorageCard;
        private string sCard;
        private int Res;
        /// <summary>
        /// Holds the position in pFileList of the next file to copy, which is also fed to the
        /// progress bar.
        /// </summary>
        private int iIndex;
        private RAPI pRAPI;
        private FileList pFileList;
        /// <summary>
        /// Holds the stage number 0 to 4, set by Reader and read only by timView_Tick to pick the
        /// label text.
        /// </summary>
        private int Status;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label labelInfo;
        /// <summary>
        /// A one-shot timer: its 1000 ms Interval comes from InitializeComponent, and its handler
        /// disables it before calling Reader.
        /// </summary>
        public System.Windows.Forms.Timer timStart;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.ProgressBar progressBar;
        public System.Windows.Forms.Timer timView;
        /// <summary>
        /// Drives the copy loop: it is disabled on each tick and re-enabled by ReadFiles while
        /// files remain, so each tick copies one file.
        /// </summary>
        private System.Windows.Forms.Timer timAction;

        public AquiWMReaderForm()
        {
            // Windows Form-Designer Unterstützung
            InitializeComponent();

            // Aktivsync initialisieren
            pRAPI = new RAPI();

            // Vorbelegung
            bDelete = false;
            iIndex = 0;
            Status = 0;
            // Speicherkarten-Namen für den Fall das die Speicherkarte benutzt wird.  
            // Es wird geprüft ob die Karte in der config  drin steht. nicht das bei fehlender Karte ein Fehler kommt
            sCard = "Speicherkarte";

            // Variablen holen
            string[] args = System.Environment.GetCommandLineArgs();

            // args[0] is the program path, so a length of 3 means exactly the destination and the
            // option were given.
            if (args.Length == 3)
            {
                sDestPath = args[1];
                sMainOptXML = sDestPath+"mainopt.xml";                

                // The compare is case-insensitive through ToUpper. Any other value, including
                // DELETE=FALSE or a typo, leaves bDelete false.
                if (args[2].ToUpper() == "DELETE=TRUE")
                {
                    bDelete = true;
                }

                // aktivieren
                progressBar.Value = 0;
                labelInfo.Text = "";
                // The timers start only on valid arguments. Otherwise the process exits from
                // inside the constructor, before the form is shown.
                timStart.Enabled = true;
                timView.Enabled = true;
            }
            else
            {
                // This builds a listing of the received arguments, such as 0]= path, to show
                // beside the usage text.
                string sParams = "";

                for (int i=0;i<args.Length;i++)
                {
                    sParams = sParams + i.ToString() + "]= " + args[i] + "\n\r";
                }

                MessageBox.Show("args.length=" + args.Length.ToString() + "\n\r"+sParams);

                MessageBox.Show("Parameter fehlt:\n\rAquiWMReader <Zielpfad> <Option>\n\r<Zielpfad>\n\rhier werden die ausgelesenen Dateien hin kopiert\n\rBeispiel: c:\\temp\\at\\  \n\r<Option>\n\rDELETE=TRUE löscht die Dateien vom TDS\n\rDELETE=FALSE löscht die Dateien nicht", "FEHLER");

                // Programmende
                System.Environment.Exit(AquiWMDecl.ERR_PARAMS);
            }
        }

        /// <summary>
        /// Runs the steps in a fixed order: connect, copy the config, parse it, list files and
        /// start copying. Each step gates the next, and the first step to fail exits the process
        /// with its own code.
        /// </summary>
        public void Reader()
        {
            Status = 1;

            // Verbinden
            Res = Connect();
            if (Res == AquiWMDecl.ERR_NONE)
            {
                Status = 2;

                // Config lesen
                Res = ReadConfigXml();
                if (Res == AquiWMDecl.ERR_NONE)
                {
                    // Config holen
                    GetConfigFromXml();

                    // Quelle bestimmen
                    if (bStorageCard == true)
                    {
                        // With the default card name, this gives \Speicherkarte\aqui\data\.
                        // Without UseCard it stays \aqui\data\.
                        sSourcePath = "\\"+sCard+AquiWMDecl.sTDSDataPath;
                    }
                    else
                    {
                        sSourcePath = AquiWMDecl.sTDSDataPath;
                    }

                    Status = 3;

                    // Dateiliste lesen
                    Res = ReadFileList();
                    if (Res == AquiWMDecl.ERR_NONE)
                    {
                        // Progressbar setzen
                        progressBar.Maximum = pFileList.Count;

                        // Status 4 is set only after the progress bar's Maximum matches the file
                        // count.
                        Status = 4;

                        //Index auf Anfang
                        iIndex = 0;

                        // Dateien lesen
                        timAction.Interval = 100;
                        // Copying goes on in ReadFiles through timAction ticks 100 ms apart, not
                        // in a loop here.
                        timAction.Enabled = true;
                    }
                    else
                    {
                        // Programmende
                        System.Environment.Exit(Res);
                    }
                }
                else
                {
                    // Programmende
                    System.Environment.Exit(Res);
                }
            }
            else
            {
                // Programmende
                System.Environment.Exit(Res);
            }

        }

        /// <summary>
        /// Copies the file at iIndex, overwriting any local file of the same name, and moves on by
        /// re-enabling timAction. When the index reaches the count, it disconnects and exits with
        /// Disconnect's code. Any exception ends the whole run with ERR_READFILES, and files
        /// already copied stay in the destination.
        /// </summary>
        public void ReadFiles()
        {
            try
            {
                if (iIndex < pFileList.Count)
                {
                    // Fileinformation holen
                    FileInformation pF = pFileList[iIndex];

                    // Datei lesen
                    string sSource = sSourcePath + pF.FileName;
                    string sDest = sDestPath + pF.FileName;
                    if (File.Exists(sDest) == true)
                    {
                        File.Delete(sDest);
                    }
                    // The device file is deleted only after this copy has returned without an
                    // exception.
                    pRAPI.CopyFileFromDevice(sDest, sSource);

                    // löschen ?
                    if (bDelete == true)
                    {
                        pRAPI.DeleteDeviceFile(sSource);
                    }

                    // nächste Datei
                    iIndex++;

                    // timer aufrufen für nächste Datei
                    timAction.Enabled = true;
                }
                else
                {
                    System.Environment.Exit(Disconnect());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Auslesen der Dateien : "+ex.Message, "FEHLER");
                System.Environment.Exit(AquiWMDecl.ERR_READFILES);
            }

        }

        /// <summary>
        /// Lists sSourcePath with the *.* pattern. A null or empty list gives ERR_NOFILES, and an
        /// exception gives ERR_FILELIST.
        /// </summary>
        public int ReadFileList()
        {
            try
            {
                pFileList = pRAPI.EnumFiles(sSourcePath+"*.*");

                if (pFileList != null)
                {
                    if (pFileList.Count > 0)
                    {
                        return AquiWMDecl.ERR_NONE;
                    }
                    else
                    {
                        return AquiWMDecl.ERR_NOFILES;
                    }
                }
                else
                {
                    return AquiWMDecl.ERR_NOFILES;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Lesen der Dateiliste : "+ex.Message, "FEHLER");
                return AquiWMDecl.ERR_FILELIST;
            }
        }

        /// <summary>
        /// Removes the previous local copy first, so the parse that follows never reads a file left
        /// from an earlier run. A failed copy returns ERR_READXML.
        /// </summary>
        public int ReadConfigXml()
        {
            try
            {
                // alte mainopt löschen
                if ( File.Exists(sMainOptXML) == true )
                {
                    File.Delete(sMainOptXML);
                }

                // neue mainopt lesen
                pRAPI.CopyFileFromDevice(sMainOptXML, AquiWMDecl.sTDSConfigXML);
                return AquiWMDecl.ERR_NONE;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Auslesen von mainopt.xml : "+ex.Message, "FEHLER");
                return AquiWMDecl.ERR_READXML;
            }            
        }

        /// <summary>
        /// Resets bStorageCard to false, then scans every element. bStorageCard is only ever set to
        /// true, so any UseCard element equal to 1 selects the card. For Card, the last element
        /// wins, and sCard keeps its default when none exists.
        /// </summary>
        public void GetConfigFromXml()
        {
            // A malformed file or a non-numeric UseCard ends the run with ERR_READXML.
            XmlTextReader tr = null;

            // Standard 
            bStorageCard = false;

            try
            {
                // XML-Datei 
                tr = new XmlTextReader(sMainOptXML);
                // External resources are not resolved, and any DTD is skipped rather than
                // processed.
                tr.XmlResolver = null;
                tr.DtdProcessing = DtdProcessing.Ignore;

                while (tr.Read())
                {
                    if (tr.NodeType == XmlNodeType.Element)
                    {
                        if (tr.Name == "UseCard")
                        {
                            // <UseCard>1</UseCard> sets the flag, while 0 or any other number
                            // leaves it false.
                            if (tr.MoveToContent() != XmlNodeType.None && Convert.ToInt16(tr.ReadString()) == 1)
                            {
                                bStorageCard = true;
                            }
                        }

                        if (tr.Name == "Card")
                        {
                            if (tr.MoveToContent() != XmlNodeType.None)
                            {
                                sCard = tr.ReadString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Lesen von mainopt.xml : "+ex.Message, "FEHLER");
                System.Environment.Exit(AquiWMDecl.ERR_READXML);
            }
            finally
            {
                if (tr != null)
                {
                    tr.Close();
                }
            }
        }

        /// <summary>
        /// Prompts and retries for as long as DevicePresent is false, with no retry limit. It
        /// returns ERR_NONE only once a device is seen, and ERR_CONNECT on an exception.
        /// </summary>
        public int Connect()
        {
            try
            {
                pRAPI.Connect();

                while ( pRAPI.DevicePresent == false )
                {
                    MessageBox.Show("Bitte Handgerät anschliessen und OK drücken.", "Kein Handgerät gefunden");                    
                    pRAPI.Connect();
                }

                return AquiWMDecl.ERR_NONE;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Es ist ein Fehler aufgetreten : " + ex.Message, "FEHLER");
                return AquiWMDecl.ERR_CONNECT;
            }
        }

        /// <summary>
        /// Returns ERR_NONE or ERR_DISCONNECT. ReadFiles uses this value directly as the exit code
        /// of a completed run.
        /// </summary>
        public int Disconnect()
        {
            try
            {
                pRAPI.Disconnect();
                return AquiWMDecl.ERR_NONE;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Es ist ein Fehler aufgetreten : " + ex.Message, "FEHLER");
                return AquiWMDecl.ERR_DISCONNECT;
            }
        }


        private void timStart_Tick(object sender, EventArgs e)
        {
            // Disabling the timer first makes Reader run once. Reader runs on the UI thread, so
            // the UI waits while it connects and reads the config.
            timStart.Enabled = false;
            Reader();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Exits at once at any stage. Files already copied stay in the destination.
            System.Environment.Exit(AquiWMDecl.ERR_CANCEL);
        }

        private void timView_Tick(object sender, EventArgs e)
        {
            // Maps Status 0 to 4, as set by Reader, to a stage text. Any other value clears the
            // label.
            switch (Status)
            {
                // wait for INIT
                case 0:
                    labelInfo.Text = "Initialisierung";
                    break;

                // CONNECT Handgerät
                case 1:
                    labelInfo.Text = "Verbinden ..";
                    break;

                // READ CONFIG
                case 2:
                    labelInfo.Text = "Konfiguration lesen ..";
                    break;

                // READ FILES LIST
                case 3:
                    labelInfo.Text = "Dateiliste lesen ..";
                    break;

                // READ FILES
                case 4:
                    labelInfo.Text = "Dateien auslesen ..";
                    break;

                default:
                    labelInfo.Text = "";
                    break;
            }
        }

        /// <summary>
        /// Disabled before copying, so no second tick starts while a copy runs. With 3 files, the
        /// bar shows 0, 1 and 2 before each copy and then 3, its Maximum, on the final tick that
        /// exits.
        /// </summary>
        private void timAction_Tick(object sender, EventArgs e)
        {
            timAction.Enabled = false;
            progressBar.Value = iIndex;
            ReadFiles();
        }

        /// <summary>
        /// Disposes the designer container that owns the three timers, then the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.labelInfo = new System.Windows.Forms.Label();
            this.timStart = new System.Windows.Forms.Timer(this.components);
            this.btnCancel = new System.Windows.Forms.Button();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.timView = new System.Windows.Forms.Timer(this.components);
            this.timAction = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            //
            // labelInfo
            //
            this.labelInfo.AutoSize = true;
            this.labelInfo.Location = new System.Drawing.Point(9, 9);
            this.labelInfo.Name = "labelInfo";
            this.labelInfo.Size = new System.Drawing.Size(67, 13);
            this.labelInfo.TabIndex = 0;
            this.labelInfo.Text = "Initialisierung";
            //
            // timStart
            //
            this.timStart.Interval = 1000;
            this.timStart.Tick += new System.EventHandler(this.timStart_Tick);
            //
            // btnCancel
            //
            this.btnCancel.Location = new System.Drawing.Point(187, 59);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Abbruch";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            //
            // progressBar
            //
            this.progressBar.Location = new System.Drawing.Point(12, 30);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(250, 23);
            this.progressBar.TabIndex = 3;
            //
            // timView
            //
            this.timView.Enabled = true;
            this.timView.Tick += new System.EventHandler(this.timView_Tick);
            //
            // timAction
            //
            this.timAction.Tick += new System.EventHandler(this.timAction_Tick);
            //
            // AquiWMReaderForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(274, 92);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.labelInfo);
            this.Name = "AquiWMReaderForm";
            this.Text = "AquiWMReader";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

    }
}
