/*
 * Drives a cash drawer over a serial port, sending a five-byte command to open a drawer and a
 * three-byte status query whose first reply character decides open or closed. Each command sets up
 * and opens the port through InitRS232, sends, and then closes and disposes it, so COMattiva is
 * true only while one command runs. The BloccoRS232 lock keeps OpenDrawer, ReadDrawer and the
 * background watch from using the port at the same time. StartCheckStatus starts a
 * BackgroundWorker that reads once per run; its completion handler raises StatusChanged when the
 * state text changed and restarts the worker until StopCheckStatus asks it to stop. When raw debug
 * is on, every step appends a timestamped line to a log file, which DeleteLOG and MoveLOG manage.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.ComponentModel;

namespace axonCashDrawer
{
    /// <summary>
    /// Holds the port settings, the last read state and the watch worker's flags; one instance owns
    /// one SerialPort object at a time in MSCOMM1.
    /// </summary>
    public class axonCashDrawer
    {
        //#region Variabili di configurazione privata
        public enum COMSpeedEnum : long
        {
            /// <summary>
            /// Each value equals the baud rate in its name; InitRS232 gets the rate by stripping
            /// "bps" from the value's name, so renaming a member changes the number sent to the
            /// port.
            /// </summary>
            bps9600 = 9600L,
            bps19200 = 19200L,
            bps38400 = 38400L,
            bps57600 = 57600L,
            bps115200 = 115200L
        }

        public enum DebugTypeEnum : int
        {
            DebugVerbose = 0,
            DebugCompact = 1
        }

        /// <summary>
        /// Off makes ScriviLog return at once; Compact drops entries logged with type 2 and keeps
        /// type 1; Verbose writes both.
        /// </summary>
        public enum RawDebugActiveType : int
        {
            RawDebug_Off = 0,
            RawDebugVerbose = 1,
            RawDebugCompact = 2
        }

        /// <summary>
        /// This nested delegate hides System.EventHandler inside the class, and StatusChanged is
        /// declared with it.
        /// </summary>
        public delegate void EventHandler(object sender, EventArgs e);

        //Porta COM
        private int fCOMPortNum;
        /// <summary>
        /// Turned into "COM" plus the number in InitRS232; it is read on every command, so a change
        /// takes effect on the next open.
        /// </summary>
        public int COMPortNum
        {
            get { return fCOMPortNum; }
            set { fCOMPortNum = value; }
        }

        //Speed COM
        private COMSpeedEnum fCOMSpeed;
        /// <summary>
        /// Read on every command as the baud rate; the constructor puts 9600 in place when it is
        /// still zero.
        /// </summary>
        public COMSpeedEnum COMSpeed
        {
            get { return fCOMSpeed; }
            set { fCOMSpeed = value; }
        }

        //Drawer Number (0/1)
        private int fDrawerNumber;
        /// <summary>
        /// OpenDrawer resets any value other than 0 or 1 to 0 and writes it into byte 2 of the open
        /// command.
        /// </summary>
        public int DrawerNumber
        {
            get { return fDrawerNumber; }
            set { fDrawerNumber = value; }
        }

        //Drawer PulseT1
        private int fDrawerPulseT1;
        /// <summary>
        /// Byte 3 of the open command; OpenDrawer treats 0 as unset and uses 50, and a value
        /// outside 0..255 makes Convert.ToByte throw, which is reported as an open error.
        /// </summary>
        public int DrawerPulseT1
        {
            get { return fDrawerPulseT1; }
            set { fDrawerPulseT1 = value; }
        }

        //Drawer PulseT2
        private int fDrawerPulseT2;
        /// <summary>
        /// Byte 4 of the open command; 0 is replaced by 100, with the same 0..255 limit as the
        /// first pulse.
        /// </summary>
        public int DrawerPulseT2
        {
            get { return fDrawerPulseT2; }
            set { fDrawerPulseT2 = value; }
        }

        // Errore Generico
        private string fErroreDescription;
        /// <summary>
        /// OpenDrawer clears it at the start; both commands set it on a failure and clear it after
        /// a successful send or read.
        /// </summary>
        public string ErroreDescription
        {
            get { return fErroreDescription; }
            set { fErroreDescription = value; }
        }

        //Raw Debug
        private RawDebugActiveType fRawDebugActive;
        public RawDebugActiveType RawDebugActive
        {
            get { return fRawDebugActive; }
            set { fRawDebugActive = value; }
        }

        /// <summary>
        /// ScriviLog appends to this path, and DeleteLOG and MoveLOG act on the same path.
        /// </summary>
        private string fRawDebugFile;
        public string RawDebugFile
        {
            get { return fRawDebugFile; }
            set { fRawDebugFile = value; }
        }

        //Eventi
        public event EventHandler StatusChanged;
        
        //#endregion

        //#region Variabili di lavoro (non esposte)

        private static bool Loaded = false;

        //Check Stato Drawer
        private string StatoDrawer;
        
        //Gestione RS232
        private SerialPort MSCOMM1;
        /// <summary>
        /// Collects the characters received after one status query; it is emptied before each query
        /// is sent.
        /// </summary>
        private string RXbufferRS232;
        /// <summary>
        /// Set true only when InitRS232 opens the port and set false at the end of every command,
        /// so each command normally builds a new SerialPort.
        /// </summary>
        private bool COMattiva;
        private string RispostaRS232;
        /// <summary>
        /// Keeps the read loop in LeggiStatoDrawer going until a reply arrives or the timeout is
        /// reached.
        /// </summary>
        private bool WaitRispostaRS232;
        /// <summary>
        /// Shared by OpenDrawer, ReadDrawer and CheckSt_DoWork, which may run on the worker thread,
        /// so a query and an open never mix on the wire.
        /// </summary>
        private object BloccoRS232 = new object();
        
        //Per il CheckStato del drawer su evento
        private BackgroundWorker CheckSt;
        /// <summary>
        /// True from StartCheckStatus until StopCheckStatus or the completion handler clears it; it
        /// stops a second worker from being started while one runs.
        /// </summary>
        private bool CheckStAttivo;
        private bool CheckStBusy;
        /// <summary>
        /// Stop request read by the completion handler, which then does not restart the worker.
        /// </summary>
        private bool ChiudiCheckSt;
        /// <summary>
        /// Set on the worker thread when a read gives a new state and read in the completion
        /// handler to decide whether StatusChanged is raised.
        /// </summary>
        private bool DaiEvento;

        //#endregion

        //#region proprietà publiche

        public string Stato_Drawer_Info
        {
            // Holds "APERTO" or "CHIUSO" after a successful read and is empty after a read error,
            // a timeout included. It is null before any read.
            get { return StatoDrawer; }
        }

        //#endregion

        //#region Metodi publici

        public axonCashDrawer()
        {
            // Loaded is a static flag, shared by every instance of the class.
            if (!Loaded)
            {
                // A freshly built object has zero in these fields, so COM5 and 9600 bps are the
                // defaults.
                if (COMPortNum == 0)
                    COMPortNum = 5;

                if (COMSpeed == 0)
                    COMSpeed = COMSpeedEnum.bps9600;

                // These drawer and pulse defaults match the base bytes of the open command, so
                // OpenDrawer sends them unchanged.
                DrawerNumber = 0;
                DrawerPulseT1 = 50;
                DrawerPulseT2 = 100;

                //Raw Debug
                RawDebugActive = RawDebugActiveType.RawDebug_Off;
                // Only used when raw debug is switched on.
                RawDebugFile = @"C:\AxonDebug.txt";
        
                //Variabili Gestione RS232
                COMattiva = false;
        
                //Variabili CheckStato Drawer su Evento
                CheckStAttivo = false;
                CheckStBusy = false;
                ChiudiCheckSt = false;
            }

        }

        /// <summary>
        /// Returns true without doing anything when the watch is already active.
        /// </summary>
        public bool StartCheckStatus()
        {
            bool blRisposta = true;
            if (!CheckStAttivo)
            {
                try
                {
                    CheckStBusy = false;
                    ChiudiCheckSt = false;
                    // A new worker is built on every start; the completion handler ignores events
                    // whose sender is an earlier worker.
                    CheckSt = new BackgroundWorker();
                    CheckSt.DoWork += new DoWorkEventHandler(CheckSt_DoWork);
                    CheckSt.RunWorkerCompleted += new RunWorkerCompletedEventHandler(CheckSt_RunWorkerCompleted);
                    CheckSt.WorkerReportsProgress = true;
                    CheckSt.WorkerSupportsCancellation = true;
                    // Starts one read on a pool thread; the completion handler keeps the watch
                    // going by starting the worker again.
                    CheckSt.RunWorkerAsync();
                    CheckStAttivo = true;
                    
                    blRisposta = true;
                    ScriviLog(2, "Attivato polling check stato Drawer su Evento", 0, 0);
                }
                catch
                {
                    blRisposta = false;
                    ScriviLog(2, "Errore attivazione polling check stato Drawer su Evento", 0, 0);
                }
            }
            return blRisposta;
        }


        /// <summary>
        /// Returns without waiting: a read in progress finishes, and the stop takes effect in the
        /// completion handler.
        /// </summary>
        public bool StopCheckStatus()
        {
            bool n_Risposta = true;
            if (CheckStAttivo)
            {
                try
                {
                    CheckStAttivo = false;
                    ChiudiCheckSt = true;
                    CheckStBusy = false;
                    // CancelAsync only raises CancellationPending; DoWork checks it only at its
                    // start, and ChiudiCheckSt is what prevents the restart.
                    CheckSt.CancelAsync();

                    n_Risposta = true;
                    ScriviLog(2, "Disattivato polling check stato Drawer", 0, 0);
                }
                catch
                {
                    n_Risposta = false;
                    ScriviLog(2, "Errore disattivazione polling check stato Drawer", 0, 0);
                }
            }

            return n_Risposta;
        }

        /// <summary>
        /// Returns true only when the command bytes were written; the port is closed again after
        /// the attempt.
        /// </summary>
        public bool OpenDrawer()
        {
            // The watch worker reads the same port: one command at a time.
            lock (BloccoRS232)
            {
                bool blRisposta = true;
                //==================================================================================================================
                if (this.DrawerNumber != 0 && this.DrawerNumber != 1)
                    this.DrawerNumber = 0;

                // Zero counts as not set, so a maintainer cannot send a zero pulse through this
                // method.
                if (this.DrawerPulseT1 == 0)
                    this.DrawerPulseT1 = 50;

                if (this.DrawerPulseT2 == 0)
                    this.DrawerPulseT2 = 100;
                //==================================================================================================================


                ErroreDescription = String.Empty;
                bool blInitRS232 = false;
                //Controlla lo stato della Porta.
                if (!COMattiva)
                {
                    // COMSpeed's name, for example "bps9600", is passed as text; InitRS232 strips
                    // the prefix and parses 9600.
                    blInitRS232 = InitRS232(COMPortNum, COMSpeed.ToString().Trim());
                    if (!blInitRS232)
                    {
                        COMattiva = false;
                        blRisposta = false;
                        ErroreDescription = "Inizializzazione porta COM " + COMPortNum.ToString().Trim() + " non riuscita!";

                        ScriviLog(2, "OpenDrawer - Inizializzazione porta COM " + COMPortNum.ToString().Trim() + " non riuscita!", 0, 0);
                    }
                    else
                    {
                        ScriviLog(2, "OpenDrawer - Inizializzata porta COM " + COMPortNum.ToString().Trim(), 0, 0);
                    }                
                }
                //Controlla che l'oggetto MSComm sia aperto.
                try
                {
                    // Checks the port once more; a failure to open here sets the error text and
                    // leaves COMattiva false, so nothing is sent.
                    if (!MSCOMM1.IsOpen)
                    {
                        MSCOMM1.Open();
                        ScriviLog(2, "OpenDrawer - Apertura porta COM " + COMPortNum.ToString().Trim(), 0, 0);
                    }
                }
                catch
                {
                    COMattiva = false;
                    blRisposta = false;
                    ErroreDescription = "Apertura porta COM " + COMPortNum.ToString().Trim() + " non riuscita!";

                    ScriviLog(2, "OpenDrawer - Apertura porta COM " + COMPortNum.ToString().Trim() + " non riuscita!", 0, 0);
                }
        
                //Procede alla gestione del cassetto.
                if (COMattiva)
                {
                    bool n_Errore;
                    n_Errore = false;

                    //Chiede l'apertura del cassetto. Il timeout su operazioni di scrittura è stato portato a 500 millisecondi 
                    try
                    {
                        byte[] bArray;
                        // Base command with drawer 0 and pulses 50 and 100; only differing
                        // settings are patched in, for example drawer 1 with T1 80 gives
                        // {27,112,1,80,100}.
                        bArray = new byte[] { 27, 112, 0, 50, 100 };
                        if(DrawerNumber == 1)
                            bArray[2] = 1;
                        if (DrawerPulseT1 != 50)
                            bArray[3] = Convert.ToByte(DrawerPulseT1);
                        if (DrawerPulseT2 != 100)
                            bArray[4] = Convert.ToByte(DrawerPulseT2);

                        // With WriteTimeout at 500 ms, a port that cannot accept the bytes makes
                        // Write throw, which is reported as an open error.
                        MSCOMM1.Write(bArray, 0, 5);
                    }
                    catch
                    {
                        n_Errore = true;
                    }
                    if (n_Errore)
                    {

                        this.ErroreDescription = "Errore nell'apertura del Drawer!";
                        ScriviLog(2, "Errore nell'apertura del Drawer!", 0, 1);
                        COMattiva = false;
                        blRisposta = false;

                        // On error the port is closed and disposed, and COMattiva is false, so the
                        // next call builds a fresh SerialPort.
                        try
                        {
                            if (MSCOMM1.IsOpen)
                                MSCOMM1.Close();
                            MSCOMM1.Dispose();
                        }
                        catch
                        {

                        }


                    }
                    else
                    {
                        blRisposta = true;

                        this.ErroreDescription = String.Empty;
                        ScriviLog(2, "OpenDrawer - Invio Comando Apertura cassetto eseguito con successo!", 0, 0);
                        // The port is also released after a successful send, so it stays free
                        // between commands.
                        COMattiva = false;

                        try
                        {
                            if (MSCOMM1.IsOpen)
                                MSCOMM1.Close();
                            MSCOMM1.Dispose();
                        
                            ScriviLog(2, "OpenDrawer - Chiusura porta COM " + COMPortNum.ToString().Trim(), 0, 0);
                        }

                        catch
                        {
                        
                            ScriviLog(2, "OpenDrawer - Chiusura porta COM " + COMPortNum.ToString().Trim() + " non riuscita!", 0, 0);
                        }


                    }
                }

                return blRisposta;
            }
        }

        /// <summary>
        /// Public entry for a single status read; it takes the same lock as the watch worker, so it
        /// waits for any read in progress.
        /// </summary>
        public bool ReadDrawer()
        {
            bool blRisposta;
        
            // The result state is left in StatoDrawer and shown through Stato_Drawer_Info.
            lock (BloccoRS232)
                blRisposta = LeggiStatoDrawer();
        
            return blRisposta;
        }

        //#endregion

        //#region metodi privati

        private bool LeggiStatoDrawer()
        {
            // Called only while the caller holds BloccoRS232; it uses the same open, send and
            // close steps as OpenDrawer.
            bool blRisposta = true;
            bool blInitRS232 = false;
            //Controlla lo stato della Porta.
            if (!COMattiva)
            {
                blInitRS232 = InitRS232(COMPortNum, COMSpeed.ToString().Trim());
                if (!blInitRS232)
                {
                    COMattiva = false;
                    blRisposta = false;
                    ErroreDescription = "Inizializzazione porta COM " + COMPortNum.ToString().Trim() + " non riuscita!";

                    ScriviLog(2, "LeggiStatoDrawer - Inizializzazione porta COM " + COMPortNum.ToString().Trim() + " non riuscita!", 0, 0);
                }
                else
                {
                    ScriviLog(2, "LeggiStatoDrawer - Inizializzata porta COM " + COMPortNum.ToString().Trim(), 0, 0);
                }
            }
            //Controlla che l'oggetto MSComm sia aperto.
            try
            {
                if (!MSCOMM1.IsOpen)
                {
                    MSCOMM1.Open();
                    ScriviLog(2, "LeggiStatoDrawer - Apertura porta COM " + COMPortNum.ToString().Trim(), 0, 0);
                }
            }
            catch
            {
                COMattiva = false;
                blRisposta = false;
                ErroreDescription = "Apertura porta COM " + COMPortNum.ToString().Trim() + " non riuscita!";

                ScriviLog(2, "LeggiStatoDrawer - Apertura porta COM " + COMPortNum.ToString().Trim() + " non riuscita!", 0, 0);
            }
        
            //Procede alla lettura
            if (COMattiva)
            {
                bool n_Errore;
                n_Errore = false;
                //Prova ad inviare il comando per la lettura dello stato e riceve la risposta.
                try
                {
                    int nTime;
                    bool blErrore;
                    TimeSpan ts;
                    DateTime InizioCom;
                    DateTime FineCom;
                    string cStatoCass;
                    nTime = 0;
                    WaitRispostaRS232 = true;
                    RXbufferRS232 = String.Empty;
                    cStatoCass = string.Empty;
                    InizioCom = DateTime.Now;
                    blErrore = false;
                    // Status query; the reply's first character is read as the drawer state.
                    byte[] bArray = new byte[] { 29, 114, 2 };
                    MSCOMM1.Write(bArray, 0, 3);
                    // Polls ReadExisting with no pause until a character arrives or 2000 ms have
                    // passed.
                    while (WaitRispostaRS232)
                    {
                        RXbufferRS232 += MSCOMM1.ReadExisting();
                        if (RXbufferRS232.Length > 0)
                        {
                            // A first character of "\0" means APERTO and any other means CHIUSO;
                            // further characters are ignored.
                            if (RXbufferRS232.Substring(0, 1) == "\0")
                            {
                                cStatoCass = "APERTO";
                            }
                            else
                            {
                                cStatoCass = "CHIUSO";
                            }
                            WaitRispostaRS232 = false;
                            RispostaRS232 = String.Empty;
                            blErrore = false;
                        }

                        FineCom = DateTime.Now;
                        ts = FineCom.Subtract(InizioCom);
                        // Elapsed milliseconds from the time span's parts, for example 2 s and 100
                        // ms give 2000 + 100 = 2100, which ends the wait as a timeout.
                        nTime = (ts.Minutes * 60 * 1000 + ts.Seconds * 1000 + ts.Milliseconds);
                        // This check runs after the reply check, so a reply first seen at 2000 ms
                        // or later still counts as an error.
                        if (nTime >= 2000)
                        {
                            WaitRispostaRS232 = false;
                            RispostaRS232 = String.Empty;
                            blErrore = true;
                        }
                    }

                    // A timeout is a read error and goes through the error branch below.
                    if (!blErrore)
                    {                    
                        // StatoDrawer changes only here and in the error branch, never on a failed
                        // port open.
                        StatoDrawer = cStatoCass;
                        ScriviLog(2, "LeggiStatoDrawer - Acquisito stato Drawer: " + cStatoCass, 0, 0);
                    }
                    else
                        n_Errore = true;
                }
                catch
                {
                    n_Errore = true;
                }
                if (n_Errore)
                {

                    this.ErroreDescription = "Errore nella lettura dello stato del Drawer!";
                    ScriviLog(2, "Errore nella lettura dello stato del Drawer!", 0, 1);
                    COMattiva = false;
                    blRisposta = false;
                    // Emptied on a read error; the watch raises no event for the failed read, but
                    // the next good read differs from the empty value and does raise one.
                    StatoDrawer = String.Empty;

                    try
                    {
                        if (MSCOMM1.IsOpen)
                            MSCOMM1.Close();
                        MSCOMM1.Dispose();
                    }
                    catch
                    {

                    }


                }
                else
                {
                    // As in OpenDrawer, the port is closed and COMattiva cleared after every
                    // finished read.
                    blRisposta = true;

                    this.ErroreDescription = String.Empty;
                    COMattiva = false;
                    try
                    {
                        if (MSCOMM1.IsOpen)
                            MSCOMM1.Close();
                        MSCOMM1.Dispose();
                        ScriviLog(2, "LeggiStatoDrawer - Chiusura porta COM " + COMPortNum.ToString().Trim(), 0, 0);
                    }
                    catch
                    {
                        ScriviLog(2, "LeggiStatoDrawer - Chiusura porta COM " + COMPortNum.ToString().Trim() + " non riuscita!", 0, 0);
                    }


                }
            }

            return blRisposta;
        }

        /// <summary>
        /// Returns true only when the port reports open; any exception in setup is logged and
        /// turned into false.
        /// </summary>
        private bool InitRS232(int nCOM, string cSpeed)
        {
            bool blRisposta = false;
        
            // Strips a leading "bps" in any case, so "bps19200" becomes "19200" before
            // Convert.ToInt32.
            if (cSpeed.Substring(0, 3).ToUpper() == "BPS")
                cSpeed = cSpeed.Substring(3);
        
            //*********************************************************************** Configurazione porta Seriale
            try
            {
                // The existing port object is reused only while COMattiva is true; otherwise a new
                // SerialPort replaces it.
                if (!COMattiva)
                    MSCOMM1 = new SerialPort();

                // A port still open is closed first, because its name and speed are set next.
                if (MSCOMM1.IsOpen)
                {
                    ScriviLog(1, "Connessione RS232: Porta seriale già aperta, la chiudo", 0, 1);
                    MSCOMM1.Close();
                }
                MSCOMM1.PortName = "COM" + nCOM.ToString().Trim();
                MSCOMM1.BaudRate = Convert.ToInt32(cSpeed);
                MSCOMM1.Parity = Parity.None;
                MSCOMM1.DataBits = 8;
                MSCOMM1.StopBits = StopBits.One;
                MSCOMM1.Handshake = Handshake.None;
                // ReadExisting in the status loop does not wait on this timeout, which is why that
                // loop keeps its own 2000 ms limit.
                MSCOMM1.ReadTimeout = 500; //La informazione viene fissa
                MSCOMM1.WriteTimeout = 500;    
                MSCOMM1.ReceivedBytesThreshold = 1; // Numero dei caratteri in arrivo per i quali il driver genera l'evento
                ScriviLog(1, "Connessione RS232: tentativo di apertura della Porta seriale", 0, 1);
                // Throws when the port name is unknown or busy, which lands in the catch and
                // returns false.
                MSCOMM1.Open();
                if (MSCOMM1.IsOpen)
                {
                    ScriviLog(2, "Connessione RS232: APERTA Porta seriale", 0, 0);
                    COMattiva = true;
                    blRisposta = true;
                }
                else
                {
                    ScriviLog(2, "Connessione RS232: Porta seriale ancora CHIUSA - errore in apertura", 0, 2);
                    blRisposta = false;
                }
            }
            catch
            {
            
                ScriviLog(2, "Connessione RS232: Porta seriale ancora CHIUSA - errore in apertura", 0, 2);
                COMattiva = false;
                blRisposta = false;
            }

            return blRisposta;
        }

        /// <summary>
        /// nTipo 1 entries pass Compact mode and type 2 pass only Verbose; nSepa 1 adds a separator
        /// line before, 2 after, 3 both and 0 none.
        /// </summary>
        private void ScriviLog(int nTipo, string cDato, int nTitolo, int nSepa)
        {

            if (RawDebugActive == RawDebugActiveType.RawDebug_Off)
                return;
            else
            {
                if ((RawDebugActive == RawDebugActiveType.RawDebugCompact) && (nTipo == 2))
                    return;
            }

            string cData;
            cData = String.Empty;
            int n_ore, n_min, n_sec, n_MSec;
            string c_ore, c_min, c_sec, c_MSec;
            string cLogData;
            string cLogRiga;
        
            // The day in "ddMMyyyy" is reordered into year-month-day with dashes by fixed
            // substrings.
            cData = DateTime.Today.ToString("ddMMyyyy");
            cData = cData.Substring(4, 4) + "-" + cData.Substring(2, 2) + "-" + cData.Substring(0, 2);

            n_ore = DateTime.Now.Hour;
            n_min = DateTime.Now.Minute;
            n_sec = DateTime.Now.Second;
            n_MSec = DateTime.Now.Millisecond;
            c_ore = n_ore.ToString().Trim().PadLeft(2, '0');
            c_min = n_min.ToString().Trim().PadLeft(2, '0');
            c_sec = n_sec.ToString().Trim().PadLeft(2, '0');
            c_MSec = n_MSec.ToString().Trim().PadLeft(3, '0');
            // Time parts are zero-padded, for example hour 9 and millisecond 7 become "09" and
            // "007".
            cData = cData + " " + c_ore + "." + c_min + "." + c_sec + "." + c_MSec;
            //Creo riga Log
            cLogData = "==============================================================================================================";
            cLogRiga = string.Empty;

            if (nSepa == 1 || nSepa == 3)
                cLogRiga = cLogData + "\r\n"; 

            cLogRiga = cLogRiga + cData + " - " + cDato;

            if (nSepa == 2 || nSepa == 3)
                cLogRiga = cLogRiga + "\r\n" + cLogData;

            try
            {
                // The file is opened in append mode for each line, and any write error is
                // swallowed so logging never breaks a command.
                using (StreamWriter outFile = new StreamWriter(RawDebugFile, true))
                {
                    outFile.WriteLine(cLogRiga);
                    outFile.Close();
                }
            }
            catch
            {

            }

        }


        /// <summary>
        /// Returns false when the log file does not exist or cannot be deleted.
        /// </summary>
        public bool DeleteLOG()
        {
            bool Risposta = false;
            if (File.Exists(RawDebugFile) == true)
            {
                try
                {
                    System.IO.File.Delete(RawDebugFile);
                    Risposta = true;
                }
                catch
                {
                    Risposta = false;
                }
            }

            return Risposta;
        }

        /// <summary>
        /// Copies the log to NewPath, overwriting any file there, then deletes the source; it
        /// returns false when the target folder or the log is missing or any step throws.
        /// </summary>
        public bool MoveLOG(string NewPath)
        {
            bool Risposta = false;
            try
            {
                string PathOnly = Path.GetDirectoryName(NewPath);

				if (Directory.Exists(PathOnly) == true)
				{
					if (File.Exists(RawDebugFile) == true)
					{
						File.Copy(RawDebugFile, NewPath, true);
						File.Delete(RawDebugFile);
						Risposta = true;
					}
				}
			}
            catch
            {
                Risposta = false;
            }

            return Risposta;
        }

        //#endregion

        //#region Gestione Eventi
        private void CheckSt_DoWork(object sender, DoWorkEventArgs e)
        {
            // Each run makes at most one read; repetition comes from the completion handler
            // starting the worker again.
            bool blElabora;
            blElabora = true;
        
            // A stop asked before the run started skips the read and marks the stop for the
            // completion handler.
            if (CheckSt.CancellationPending)
            {
                ChiudiCheckSt = true;
                blElabora = false;
            }

            if (blElabora)
            {
                if (CheckStBusy)
                {
                    blElabora = false;
                    System.Threading.Thread.Sleep(1000); // Aspetto un secondo prima della prossima
                }
            }

            if (blElabora)
            {
                CheckStBusy = true;
                DaiEvento = false;
                string cOldStatoDrawer; 
                bool n_Risposta;

                // The state before the read is kept so the new value can be compared; a null start
                // means the first good read counts as a change.
                cOldStatoDrawer = StatoDrawer;
                n_Risposta = false;

                // Holding the lock makes an OpenDrawer or ReadDrawer call wait until this read has
                // closed the port.
                lock (BloccoRS232)
                    n_Risposta = LeggiStatoDrawer();
                if (n_Risposta)
                {
                    // String comparison by value, for example a change from "CHIUSO" to "APERTO"
                    // sets DaiEvento.
                    if (cOldStatoDrawer != StatoDrawer)
                    {
                        DaiEvento = true;
                    }

                    // The 1 second pause happens when nothing changed, as after a failed read below.
                    // After a change, the event is raised and the next poll starts immediately.
                    if (!DaiEvento)
                    {
                        System.Threading.Thread.Sleep(1000); // Aspetto un secondo prima della prossima
                    }
                }
                else
                    System.Threading.Thread.Sleep(1000); // Aspetto un secondo prima della prossima
            }
        
        }

        /// <summary>
        /// BackgroundWorker runs this handler on the context that started the worker, so
        /// StatusChanged handlers run there rather than on the pool thread.
        /// </summary>
        private void CheckSt_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A worker stopped before a new StartCheckStatus ends here, and leaves the new one alone.
            if (sender != CheckSt)
                return;
            // Clears the busy flag set in DoWork before the next run is started.
            CheckStBusy = false;
            // A stop was asked by StopCheckStatus or seen in DoWork; the worker is left ended and
            // the watch marked inactive.
            if (ChiudiCheckSt)
            {
                ChiudiCheckSt = false;
                CheckStAttivo = false;
            }
            else
            {
                if (DaiEvento)
                {
                    ScriviLog(2, "Cambio Stato del Drawer. Generazione evento di cambio stato.", 0, 0);
                    EventHandler handler = StatusChanged;
                    if (handler != null)
                        handler(this, EventArgs.Empty);
                }

                // Starting the same worker again is allowed here because its previous run has
                // completed.
                CheckSt.RunWorkerAsync();
            }
        }

        //#endregion

    }
}
