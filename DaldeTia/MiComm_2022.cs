/*
 * Drives one serial link under a chosen driver, or protocol: Send frames a command to suit that
 * driver, writes it on a worker thread and blocks until the DataReceived handler signals a
 * complete reply or a time limit ends. ExtractReponseIfNeeded then checks the reply's length and
 * checksum and cuts the answer that Reponse returns. Setting DriverMidi picks the reply analyser,
 * the timeout, the default baud rate and whether length and checksum are checked. Under the MAC23
 * and MAC34 drivers, text commands go through a converter that turns a mnemonic, an optional
 * address and its parameters into a list of raw frames, sends them in order and rebuilds a text
 * answer from the replies. Outcomes build up as bits in a 16-bit status word and in counters. The
 * receive buffer, its indexes and the reception state are shared between the worker, the event
 * handler and the caller's thread.
 */
using System;

using System.Threading;
using System.Globalization;
using System.Diagnostics;

using System.IO.Ports;

namespace DaldeTia
{
    /// <summary>
    /// Each instance owns its own serial port, wait handle, receive buffers, converter lists and
    /// status word. Send keeps its caller blocked until the reply is complete, the driver timeout
    /// ends or the ten-second join limit passes.
    /// </summary>
    public class MiComm_2022
    {
        //-----------------------------------------  Set : Secret
        #region //------------------------------------------------ Set : Secret

        // ****************************************************** Set : types exportées

        //--------------------------------------------  Debug non IHM
        internal delegate void TypeDelegate_Output(string _texte);
        /// <summary>
        /// Sink for debug text. Output calls it only after SetOutput has turned f_OutputIsUsed on,
        /// and the null-conditional call skips it while no sink has been given.
        /// </summary>
        private TypeDelegate_Output DelegateSur_Output;

        /// <summary>
        /// Called by Analyse_MIMU after every pass with the receive buffer and the size of the last
        /// read. Create_Structures installs an empty placeholder, so the call has a target from
        /// construction on.
        /// </summary>
        private PtrDisplay.TypeDelegate_AsciiViewDisplay DelegateSur_AsciiViewDisplay;

        // ****************************************************** Set : constantes

        private const int
            __ok__  = 0,
            __nok__ = 1,

            __I_TotalSend__ = 0,
            __I_Correct__   = 1,
            __I_Failed__    = 2,
            __I_TimeOut__   = 3,
            __I_BadLng__    = 4,
            __I_BadChk__    = 5,
            __I_EmissFailed__ = 6,
            __I_OpenFailed__  = 7,
            __I_CloseFailed__ = 8,
            __I_ReadFailed__  = 9,
            __I_DBG__         = 10,

            __I_WWH__  = 10,  // pour les trames WWH
            __I_SWH__  = 10,  // pour les trames SWH
            __I_MTO__  = 10,  // pour les trames MTO
            __I_ENC__  = 10,  // pour les trames EXN
            __I_DWH__  = 10,  // pour les trames DWH

            // --------------------Set : Enums
            __RESET_STATUS__ = 0,

            // -----------------------------  Set : caractères de protocole
            __STX__       = 2,
            __ETX__       = 3,
            __ACK__       = 6,
            __NACK__      = 21,
            __XOFF__      = 19,
            __XOFFERR__   = 24,
            __XON__       = 26,
            __XONERREUR__ = 23,
            __PROMPT__    = 62,
            __MISTAKE__   = 33,
            __SPACE__     = 32,
            __CR__        = 13,
            __LF__        = 10,

            __LG_TRAMEMIBL__      = 16,
            __LG_TRAMEXONXOFF__   = 230,

            _MAXCOUNT_  = 4096,
            _BAUDRATE_  = 115200,

            __TIMEOUT_MIN__     = 10,
            __TIMEOUT_MAX__     = 30000,
            __TIMEOUT_DEFAUT__  = 500,
            __TIMEOUT_CPTMAX__  = 15,
            __TIMEOUT_MAC23__   = 900,

            // -----------------------------  Set : états de réception
            __WAITACK_  = 17,
            __WAITXOFF_ = 34,
            __WAITXON_  = 51,
            __WAITREP_  = 68,
            __WAITEND_  = 85,
            __WAITSTX_  = 102,

            // -----------------------------  Set : détail compte rendu
            __NAK_for_acq    = 1,
            __OTHER_for_acq  = 2,
            __XON_for_acq    = 4,
            __XOFFERR        = 16,
            __XON_for_XOFF   = 32,
            __OTHER_for_XOFF = 64,
            __OTHER_for_XON  = 512,
            __OVERFLOW__     = 1024,
            __NULL_IN_TRAME__ = 2048,
            __XONisERREUR__  = 4096,

            // -----------------------------  Set : bits
            _b00_ = 0x0001,
            _b01_ = 0x0002,
            _b02_ = 0x0004,
            _b03_ = 0x0008,
            _b04_ = 0x0010,
            _b05_ = 0x0020,
            _b06_ = 0x0040,
            _b07_ = 0x0080,
            _b08_ = 0x0100,
            _b09_ = 0x0200,
            _b10_ = 0x0400,
            _b11_ = 0x0800,
            _b12_ = 0x1000,
            _b13_ = 0x2000,
            _b14_ = 0x4000,
            _b15_ = 0x8000;

        // ****************************************************** Set : variables

        // $--$ Indique si trame EWU
        private bool
            f_SystemError,
            f_TimeOutError,
            f_TrameEWU,
            f_BaudRateFailed,
            f_PortNameFailed,
            f_ProtocoleFailed,
            f_CloseFailed,
            f_OpenFailed,
            f_MacConverterIsCreate,
            f_ContextIsMac,
            f_Need_Check_LG_CHK,
            f_Serimer__CmdeQ,
            f_ViewASCII,
            f_RecepIsDone;


        //  Must be EWH, one per instance and port
        private
            EventWaitHandle ewh_SynchroThread;

        /// <summary>
        /// Created in Create_Structures with the placeholder name "none", the class default rate,
        /// no parity, 8 data bits and one stop bit. The PortName and BaudRate properties read and
        /// write it directly, and the driver setter changes its rate through BaudRate.
        /// </summary>
        private System.IO.Ports.SerialPort my_SerialPort;

        //--------------------------------------------  Set : variables
        private Thread
            SendThread;
        /// <summary>
        /// Raw bytes from the port, _MAXCOUNT_ (4096) long. Reception appends each read at
        /// Idx_BufCom, and the analyser reads forward from Idx_Analyse until it catches up.
        /// </summary>
        private byte[]
          BUFCOM;

        /// <summary>
        /// Reception adds each read count to Idx_BufCom and subtracts it from Cpt_BufCom, the room
        /// left to read into. Open and each completed frame set them back to 0 and 4096.
        /// </summary>
        private int
            Idx_BufCom, Cpt_BufCom;

        /// <summary>
        /// Next byte of BUFCOM for the analyser. A pass ends when this index reaches Idx_BufCom, so
        /// the next DataReceived event resumes at the right byte.
        /// </summary>
        private int
            Idx_Analyse;

        /// <summary>
        /// Length of the last completed frame in Reception_BRUT, written by the analyser when it
        /// sees the end byte. Send_Internal zeroes it before each send and sets the reply bit only
        /// when it is non-zero.
        /// </summary>
        private int
            NbRecepChar;

        /// <summary>
        /// Completed frame as chars, _IMAX_MAC23_ (255) long. The analysers write it from
        /// idx_ReceptionBRUT and end the frame with a 0 char. Their caps keep writes inside it: 16
        /// for MIBL, 230 for the XON analysers, the array length for the others.
        /// </summary>
        private char[]
            Reception_BRUT;

        /// <summary>
        /// Write position in Reception_BRUT. It is kept across DataReceived events, so a frame that
        /// arrives over several reads is joined in one array. Each analyser puts it back to 0 at
        /// the end byte.
        /// </summary>
        private int
            idx_ReceptionBRUT;

        /// <summary>
        /// Text returned by Reponse. ExtractReponseIfNeeded cuts it from Recep according to the
        /// driver's reference code, or writes spaces when the exchange carried no characters.
        /// </summary>
        private string
            RepBrute;

        /// <summary>
        /// Send_Internal points this at Reception_BRUT after each exchange. Both names then refer
        /// to the same array, so the length and checksum checks read exactly what the analyser
        /// wrote.
        /// </summary>
        private char[]
            Recep;

        /// <summary>
        /// Gate for Output: SetOutput sets it, while ResetDebug and the globals initialisation
        /// clear it.
        /// </summary>
        private bool
            f_OutputIsUsed;

        /// <summary>
        /// Etat_Reception is the analyser state, one of the __WAIT...__ values, and Send_Internal
        /// puts it back to __WAITACK_ before each send. XoffState keeps the XOFF byte that carries
        /// the input state, and it is copied to X_Etat when a frame ends.
        /// </summary>
        private int
            Etat_Reception,
            XoffState;

        //--------------------------------------------  Set : Delegate
        private delegate void
            TypeDelegate_Analyse();

        /// <summary>
        /// Analyser that Reception calls after every read. CheckAndSet_Current_Driver chooses it
        /// for each driver, and the SIMULATION driver leaves it null.
        /// </summary>
        private TypeDelegate_Analyse
            DelegateSur_Analyse;

        #endregion //--------------------------------------------- Set : Secret

        //------------------------------------------- Constructeur
        #region //------------------------------------------------ Constructeur

        //******************************************************  Set : Constructeur
        /// <summary>
        /// Constructeur
        /// </summary>
        public MiComm_2022()
        {
            // The globals must be set before the structures, because the driver setter at the end
            // reaches the serial port that Create_Structures builds.
            Initialisation_des_Globales();
            // Builds the port, counters and wait handle that the driver setter on the next step
            // needs.
            Create_Structures();
            // Setting the driver also loads its analyser, its 500 ms timeout and its default rate
            // of 38400 into the still-closed port.
            DriverMidi = "DMAC";
        }

        /// <summary>
        /// The driver name is matched in upper case; an unknown name leaves the driver as Unknow
        /// and sets the protocol-failed bit.
        /// </summary>
        public MiComm_2022(string _theDriver)
        {
            // Flags and indexes come first, then the structures, as in the default constructor,
            // because the driver setter writes the port's rate.
            Initialisation_des_Globales();
            Create_Structures();
            // A null name throws here. The setter upper-cases the name again, so "mac23" selects
            // MAC23.
            DriverMidi = _theDriver.ToUpper();
        }

        /// <summary>
        /// Vide les tampons de communication et revient au driver par defaut
        /// </summary>
        public void Reset()
        {
            // Buffers are discarded only on a real open port; the status word and driver are reset
            // in every case.
            if (IsOpen && my_SerialPort.IsOpen)
            {
                // Bytes still held by the driver's input and output buffers are dropped, so a
                // stale reply is not read as the answer to the next command.
                my_SerialPort.DiscardInBuffer();
                my_SerialPort.DiscardOutBuffer();
                // Clearing the handle keeps a late reply signal from ending the next exchange
                // early.
                ewh_SynchroThread.Reset();
            }
            // Every status bit is cleared, including the failed bit. While the port is still open,
            // the driver setter below cannot change the rate and sets the baudrate bit again.
            _Status = __RESET_STATUS__;
            DriverMidi = "DMAC";
        }

        #endregion //----------------------------------------- Constructeur


        //------------------------------------------- Debug
        #region //------------------------------------------------ Debug

        internal void SetOutput(TypeDelegate_Output ptrOutputFn_)
        {
            // A null sink leaves output turned on, but Output then writes nothing.
            f_OutputIsUsed = true;
            DelegateSur_Output = ptrOutputFn_;
        }

        /// <summary>
        /// Turns output on without changing the sink, so text goes to whatever sink was set last.
        /// </summary>
        private void SetOutput()
        {
            f_OutputIsUsed = true;
        }

        /// <summary>
        /// Debug text reaches the sink only while output is turned on. Finalise and the ql answer
        /// path write through here.
        /// </summary>
        private void Output(string _texte)
        {
            if (f_OutputIsUsed)
            {
                DelegateSur_Output?.Invoke(_texte);
            }
        }
        /// <summary>
        /// Turns output off but keeps the sink, so a later SetOutput() without argument restores
        /// it.
        /// </summary>
        private void ResetDebug()
        {
            f_OutputIsUsed = false;
        }

        /// <summary>
        /// Does nothing. It fills the ASCII view slot at construction so Analyse_MIMU can call the
        /// delegate without a null check.
        /// </summary>
        private void PlaceHolder_AsciiViewDisplay(byte[] data_, int nbElt_)
        {

        }

        private void ErrorOutput(string _texte)
        {
        }

        #endregion //--------------------------------------------- Debug


        //--------------------------------------------  MacConvert
        #region //------------------------------------------------ MacConvert

        // ******************************************************   Dynamic mod
        private enum MacListeCmde
        {
            /// <summary>
            /// Member names are the mnemonics that IsCmde compares with lower-cased input, and
            /// Enum.Parse turns a matched name back into its value. Renaming a member therefore
            /// changes which text command is accepted.
            /// </summary>
            mr      = 0,
            mrz     = 1,
            am      = 2,
            bn      = 3,
            bp      = 4,
            di      = 5,
            dg      = 6,
            gi      = 7,
            mb      = 8,
            mbr     = 9,
            mbs     = 10,
            mn      = 11,
            msn     = 12,
            mss     = 13,
            mza     = 14,
            mzi     = 15,
            wl      = 16,
            wx      = 17,
            ga      = 18,
            gh      = 19,
            gf      = 20,
            gt      = 21,
            ge      = 22,
            gs      = 23,
            gm      = 24,
            gr      = 25,
            ws      = 26,
            sy      = 27,
            qp      = 28,
            qx      = 29,
            ql      = 30,
            qb      = 31,
            qv      = 32,
            qa      = 33,
            sb      = 34,
            /// <summary>
            /// IsCmde compares at most three characters, so the four-letter name last cannot be
            /// matched. Init_or_Reinit uses it as the "no command" value of _mlc.
            /// </summary>
            last    = 35
        }

        // ******************************************************  Index Expert
        private const int
            Index_mr      = 0,
            Index_mrz     = 1,
            Index_ms      = 2,
            Index_mbmn    = 3,

            Index_mz      = 7,
            Index_am      = 8,
            Index_bp      = 9,
            Index_bn      = 10,
            Index_di      = 11,
            Index_gi      = 12,
            Index_wx1     = 13,
            Index_wl      = 14,
            Index_wx2     = 15,
            Index_ws      = 16,
            Index_sy      = 17,

            Index_ga      = 19,
            Index_gh      = 20,

            Index_ge      = 23,
            Index_gs      = 24,
            Index_gm      = 25,
            Index_gr      = 26,

            Index_dg      = 28,

            Index_qp      = 32,
            Index_qx      = 33,
            Index_qb_2    = 34,
            Index_qb_1    = 35,
            Index_qv      = 36,
            Base_qv       = 85,

            Index_ql_1    = 37,
            Index_ql_2    = 38,
            Index_qa      = 39,

            PreRequis_GIQL = 42,

            GI_MAC34       = 6499;

        // Liste des cmdes parametrables MAC23_34
        private const int
            _param__MB = 9,
            _param__MBR = 1,
            _param__MBS = 8,
            _param__MSS = 1,
            _param__MZA = 1;

        // ******************************************************  Set : constante MAC23
        private const int
            __TOOSMALL__   = 2,
            __UNKNOWN__    = 3,
            __CMDEERROR__  = 4,

            __COMMINGSOON__ = 99,

            Nppp_Mac23      = 10,
            Nppp_Mac34      = 50,

            _IMAX_MAC23_    = 255;

        /// <summary>
        /// Frames to send for one command, filled from index 0 by the Add_ methods. Entries past
        /// IndexListe stay empty strings after Init_or_Reinit.
        /// </summary>
        private string[]
            ListeCmde;

        /// <summary>
        /// Processing code for the frame in the same slot of ListeCmde. -1 ends the list, 0 marks a
        /// plain command whose raw reply is kept, and any other value tells MacConvert_BuildReponse
        /// how to read that frame's reply.
        /// </summary>
        private int[]
            ListeTraitement;

        /// <summary>
        /// Capacity of both lists. qv needs the most slots, 17: sixteen word reads and one final
        /// entry.
        /// </summary>
        private const int
            _MaxElt = 50;

        /// <summary>
        /// Next free slot. Every Add_ method writes at this index and then increments it, so the
        /// two lists stay paired slot by slot.
        /// </summary>
        private int
            IndexListe;

        /// <summary>
        /// Names of MacListeCmde in value order, read once by Mac23_34Converter and searched by
        /// IsCmde.
        /// </summary>
        private string[]
            ListeMnemo;

        /// <summary>
        /// Index of the frame Convert is sending. On a failed step MacConvert_BuildReponse writes
        /// -1 into that slot's processing code.
        /// </summary>
        private int
            idxEmission;

        /// <summary>
        /// f_SomeThingToDo is raised by Convert for a frame with a processing code and lowered by
        /// MacConvert_BuildReponse when it handles the reply. f_Mac34orMac23 is true under MAC34.
        /// f_SigneGF_IsMinus holds the sign of a gf speed. f_Need_To_Cancel and f_AllIsCorrect
        /// steer answers built over two frames. f_NoAdresse stays true until Convert finds an
        /// address.
        /// </summary>
        private bool
            f_SomeThingToDo,
            f_Mac34orMac23,
            f_SigneGF_IsMinus,
            f_Need_To_Cancel,
            f_AllIsCorrect,
            f_NoAdresse;

        /// <summary>
        /// Error text built by Finalise and returned by Get_Info("ERROR_MACCONVERTER").
        /// Init_or_Reinit empties it at the start of each conversion, so it only describes the
        /// latest command.
        /// </summary>
        private string
            MacCnv__DetailErreur;

        // $--$ Set : variable d'exportation CmdeToConvert
        internal string
            MacCnv__CmdeToConvert;

        /// <summary>
        /// Tell ExtractReponseIfNeeded how the last MAC frame went out. A converter frame's reply
        /// goes to MacConvert_BuildReponse, and an expert frame's reply is kept as received.
        /// </summary>
        private bool
            f_SendByMacConverter,
            f_SendByMacExpert;

        // $--$ Set : variable d'exportation de MacConvert_InputReponse
        private string
            MacCnv__FinalReponse;

        /// <summary>
        /// Command found by IsCmde. Every Is_ property and the switch in BuildCmde read it.
        /// </summary>
        private MacListeCmde
            _mlc;

        /// <summary>
        /// Partial answer held between the frames of one command: the first half of qb, the raw
        /// first reply of ql, or the text collected from the qv words.
        /// </summary>
        private string
            MacCnv_En_Attente;

        /// <summary>
        /// Param_VVVV is the speed word from Check_ParamVitesse. adresseFound is the parsed
        /// address, or -1. The two params come from the command text. WhatIsTheTraitement is the
        /// processing code of the latest frame that has one. Data_giql is the byte read by the gi
        /// prerequisite, and gi_Param keeps the gi percentage until Convert scales it.
        /// </summary>
        private int
            Param_VVVV,
            adresseFound,
            theFirst_Param,
            theSecond_Param,

            WhatIsTheTraitement,
            Data_giql,

            gi_Param;

        /// <summary>
        /// Reads true once Convert has found a two-digit numeric address at the start of the
        /// command.
        /// </summary>
        private bool
            IsAdresse
            {
            get { return !f_NoAdresse; }
        }

        //------------------------------------  Creation du convertisseur
        private void Mac23_34Converter()
        {
            // Built once, on the first converted send in MAC context. The flag set at the end
            // keeps Send from building the lists again.
            f_Need_To_Cancel = false;
            f_SomeThingToDo = false;
            f_Mac34orMac23 = false;
            f_SigneGF_IsMinus = false;

            // Both lists are sized _MaxElt and share IndexListe, so slot i of ListeCmde always
            // pairs with slot i of ListeTraitement.
            ListeTraitement = new int[_MaxElt];
            ListeCmde = new string[_MaxElt];
            // Enum.GetNames returns the names in value order, from mr up to last.
            ListeMnemo = Enum.GetNames(typeof(MacListeCmde));

            idxEmission = 0;
            Init_or_Reinit();

            f_MacConverterIsCreate = true;
        }

        /// <summary>
        /// Clears the state of one conversion. Convert calls it before parsing, so no list entry,
        /// address, parameter or error text survives from the previous command.
        /// </summary>
        private void Init_or_Reinit()
        {
            MacCnv__DetailErreur = string.Empty;
            MacCnv__CmdeToConvert = string.Empty;

            _mlc = MacListeCmde.last;
            theFirst_Param = 0;

            // -1 marks that no address was found. IsAdresse actually reads f_NoAdresse, set on the
            // next step.
            adresseFound = -1;
            f_NoAdresse = true;

            // Every slot gets -1 as its processing code, so the send loop in Convert stops right
            // after the last entry that was added.
            for (int i = 0; i < _MaxElt; i++)
            {
                ListeCmde[i] = "";
                ListeTraitement[i] = -1;
            }

            IndexListe = 0;
            WhatIsTheTraitement = 0;
            Data_giql = 0;
        }

        /// <summary>
        /// Splits a 32-bit value into four chars, most significant byte first; for example
        /// 0x41424344 gives chars 0x41, 0x42, 0x43, 0x44.
        /// </summary>
        private string QuadChar(int Value)
        {
            char[]
                _car = new char[4];

            _car[3] = (char)(Value & 0xFF);
            _car[2] = (char)((Value >> 8) & 0xFF);
            _car[1] = (char)((Value >> 16) & 0xFF);
            _car[0] = (char)((Value >> 24) & 0xFF);

            return new string(_car);
        }

        //------------------------------------  Proprietes des commandes
        private bool Is_Memo3Car
        {
            get
            {
                // These are the three-letter mnemonics. For them BuildCmde moves the end of the
                // mnemonic one place further: without an address, "mbr" ends at 3 while "mb" ends
                // at 2.
                switch (_mlc)
                {
                    case MacListeCmde.mrz:
                    case MacListeCmde.mbr:
                    case MacListeCmde.mbs:
                    case MacListeCmde.msn:
                    case MacListeCmde.mss:
                    case MacListeCmde.mza:
                    case MacListeCmde.mzi:
                        return true;

                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Commands that must carry a first parameter; BuildCmde rejects the command when the
        /// parameter's presence does not match this.
        /// </summary>
        private bool Is_ParamNeed
        {
            get
            {
                switch (_mlc)
                {
                    case MacListeCmde.am:
                    case MacListeCmde.bn:
                    case MacListeCmde.bp:
                    case MacListeCmde.dg:
                    case MacListeCmde.gi:
                    case MacListeCmde.wl:
                    case MacListeCmde.wx:
                    case MacListeCmde.ga:
                    case MacListeCmde.gf:
                    case MacListeCmde.gt:
                    case MacListeCmde.sb:
                        return true;

                    default:
                        return false;
                }
            }
        }

        private bool Is_2ndParamNeed
        {
            get
            {
                // wx and gt are the only commands that carry two parameters.
                return (_mlc == MacListeCmde.wx) || (_mlc == MacListeCmde.gt);
            }
        }

        private bool IsParamHexa
        {
            get
            {
                // Only am takes its parameter in hex. Every other command's parameter is parsed as
                // decimal.
                return (_mlc == MacListeCmde.am);
            }
        }

        /// <summary>
        /// Range check for the first or second parameter of the current command. For gf it also
        /// records the sign and validates the magnitude through Check_ParamVitesse, which sets
        /// Param_VVVV.
        /// </summary>
        private bool Is_GoodParam(int _theParam, bool _Second = false)
        {
            if (!_Second)
            {
                switch (_mlc)
                {
                    case MacListeCmde.am:
                        // On bools, & evaluates both sides and gives the same result as &&. 0 to
                        // 121 is accepted.
                        return (_theParam >= 0) & (_theParam <= 121);

                    case MacListeCmde.bn:
                    case MacListeCmde.bp:
                    case MacListeCmde.ga:
                        // The range is -2^30 to 2^30-1.
                        return (_theParam >= -1073741824) & (_theParam <= 1073741823);

                    case MacListeCmde.dg:
                        // The limit is _IMAX_MAC23_ (255), the largest value of one byte.
                        return (_theParam >= 0) & (_theParam <= _IMAX_MAC23_);

                    case MacListeCmde.gf:
                        f_SigneGF_IsMinus = (_theParam < 0);
                        if (f_SigneGF_IsMinus)
                        {
                            // Only the magnitude is checked; the sign travels separately in
                            // f_SigneGF_IsMinus.
                            _theParam = -_theParam;
                        }
                        return Check_ParamVitesse(_theParam);

                    case MacListeCmde.gi:
                        // gi is a percentage, 0 to 100. BuildCmde scales it differently under
                        // MAC23 and MAC34.
                        return (_theParam >= 0) & (_theParam <= 100);

                    case MacListeCmde.gt:
                        // A signed value that fits in 16 bits. BuildCmde later sends it as four
                        // hex digits.
                        return (_theParam >= -32767) & (_theParam <= 32767);

                    case MacListeCmde.wl:
                        // The upper bound depends on the driver: 1500 for MAC23 and 3000 for
                        // MAC34.
                        return (_theParam >= 6) & (_theParam <= Wl_Max);

                    case MacListeCmde.wx:
                        return (_theParam >= 37) & (_theParam <= 65000);

                    case MacListeCmde.sb:
                        return (_theParam == 9600) | (_theParam == 19200) | (_theParam == 38400);

                    default:
                        return false;
                }
            }

            // Ranges for the second parameter: wx accepts 0 to 9999 and gt 39 to 45000. Any other
            // command has no second parameter and fails here.
            switch (_mlc)
            {
                case MacListeCmde.wx:
                    return (_theParam >= 0) & (_theParam <= 9999);

                case MacListeCmde.gt:
                    return (_theParam >= 39) & (_theParam <= 45000);

                default:
                    return false;
            }
        }

        //------------------------------------  Methodes internes
        private bool IsCmde(string _the3Chars)
        {
            // Lower-casing makes the match case-insensitive, so "MR " and "mr " both select mr.
            string
                _code = _the3Chars.ToLower();

            // Convert passes exactly three characters. A space in the third place means a
            // two-letter mnemonic, so the space is dropped before the first search.
            if(_the3Chars[2] == ' ')
            {
                _code = _code.Remove(2, 1);
            }

            // First search: the three characters as given, or two when the space was dropped.
            // CompareTo returns 0 only for an exact match.
            foreach (string _item in ListeMnemo)
            {
                if (_item.CompareTo(_code) == 0)
                {
                    // Enum.Parse of the matched name sets the current command for every later step
                    // of the conversion.
                    _mlc = (MacListeCmde)Enum.Parse(typeof(MacListeCmde), _item);
                    return true;
                }
            }

            // Second search: a two-letter mnemonic followed directly by its value, as in "am5",
            // keeps only its first two letters and matches am. BuildCmde then finds "5" as the
            // parameter.
            if (_code.Length == 3)
            {
                _code = _code.Remove(2, 1);
                foreach (string _item in ListeMnemo)
                {
                    if (_item.CompareTo(_code) == 0)
                    {
                        _mlc = (MacListeCmde)Enum.Parse(typeof(MacListeCmde), _item);
                        return true;
                    }
                }
            }
            // No match leaves _mlc at last, the value Init_or_Reinit set, and Convert reports code
            // 3.
            return false;
        }

        //------------------------------------  Methods
        /// <summary>
        /// Construction de la commande
        /// </summary>
        /// <param name="tramecommande">trame anscii avec minimum adresse cmde, max adresse cmde maitre !</param>
        private bool BuildCmde(string tramecommande)
        {
            string
                paramAscii;

            bool
                IsParam;
            // The mnemonic starts at 0, or at 2 after an address, and is 2 or 3 characters long;
            // OutputCmde is where " !" sits when there is no parameter.
            int
                OutputCmde = 2;

            // With an address, as in "05mr", the mnemonic sits at 2 and 3, so the parameter search
            // starts two places later.
            if (!f_NoAdresse)
            {
                OutputCmde += 2;
            }

            // For example "05mbr" ends its mnemonic at 5, where Convert's " !" follows when there
            // is no parameter.
            if (Is_Memo3Car)
            {
                OutputCmde++;
            }

            // Convert always appends " !", so finding it right after the mnemonic means no
            // parameter was given.
            if (tramecommande.IndexOf(" !") == OutputCmde)
            {
                IsParam = false;
            }
            else
            {
                IsParam = true;
            }

            // A missing parameter, or one given to a command that takes none, fails here without a
            // Finalise code, so the detail shows only the CMDEERROR code 4 that Convert adds.
            if (Is_ParamNeed != IsParam)
            {
                return false;
            }

            if (Is_ParamNeed)
            {
                // Trim drops the space after the mnemonic. For "am 1F !" this gives "1F !", the
                // space is found at 2, and "1F" parses as 31.
                paramAscii = tramecommande.Substring(OutputCmde).Trim();
                int
                    index;
                // The parameter runs up to the next space; the trailing " !" guarantees that one
                // exists.
                index = paramAscii.IndexOf(" ");
                if (IsParamHexa)
                {
                    // The hex style takes no sign and no "0x" prefix, so "0x1F" or "-1" fails with
                    // code 6, written [0006].
                    if (!int.TryParse(paramAscii.Substring(0, index), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out theFirst_Param))
                    {
                        return Finalise(6);
                    }
                }
                else if (!int.TryParse(paramAscii.Substring(0, index), out theFirst_Param))
                {
                    // The default decimal parse accepts a leading sign, which gf and gt need for
                    // negative values.
                    return Finalise(6);
                }

                if (!Is_GoodParam(theFirst_Param))
                {
                    // Code 7 marks a first parameter out of range. For gf, Check_ParamVitesse may
                    // already have added its own code before this one.
                    return Finalise(7);
                }
                // The rest keeps its leading space, so " !" at position 0 means no second
                // parameter.
                paramAscii = paramAscii.Substring(index);
                if (paramAscii.IndexOf(" !") == 0)
                {
                    IsParam = false;
                }
                else
                {
                    IsParam = true;
                }
                // Code 8 covers both a missing second parameter and one that the command does not
                // take.
                if (Is_2ndParamNeed != IsParam)
                {
                    return Finalise(8);
                }

                if (Is_2ndParamNeed)
                {
                    // Trim drops the leading space, and the second parameter then ends at the
                    // space before "!".
                    paramAscii = paramAscii.Trim();
                    index = paramAscii.IndexOf(" ");
                    if (!int.TryParse(paramAscii.Substring(0, index), out theSecond_Param))
                    {
                        return Finalise(6);
                    }

                    if (!Is_GoodParam(theSecond_Param, true))
                    {
                        return Finalise(8);
                    }
                }
            }

            // Each case turns the command into frames. Fixed commands map to an index, parameter
            // commands carry the value, and the q reads add processing codes that tell
            // MacConvert_BuildReponse how to rebuild their answer.
            switch (_mlc)
            {
                case MacListeCmde.mr:
                    Add_Commande(Index_mr);
                    break;

                case MacListeCmde.mrz:
                    Add_Commande(Index_mrz);
                    break;

                case MacListeCmde.di:
                    Add_Commande(Index_di);
                    break;

                case MacListeCmde.mn:
                    Add_Commande(Index_mbmn);
                    break;

                case MacListeCmde.msn:
                    Add_Commande(Index_ms);
                    break;

                case MacListeCmde.mzi:
                    Add_Commande(Index_mz);
                    break;

                case MacListeCmde.gh:
                    Add_Commande(Index_gh);
                    break;

                case MacListeCmde.ge:
                    Add_Commande(Index_ge);
                    break;

                case MacListeCmde.gs:
                    Add_Commande(Index_gs);
                    break;

                case MacListeCmde.gm:
                    Add_Commande(Index_gm);
                    break;

                case MacListeCmde.gr:
                    Add_Commande(Index_gr);
                    break;

                case MacListeCmde.ws:
                    Add_Commande(Index_ws);
                    break;

                case MacListeCmde.sy:
                    Add_Commande(Index_sy);
                    break;

                case MacListeCmde.am:
                    Add_Commande(Index_am, theFirst_Param);
                    break;

                case MacListeCmde.bn:
                    Add_Commande(Index_bn, theFirst_Param);
                    break;

                case MacListeCmde.bp:
                    Add_Commande(Index_bp, theFirst_Param);
                    break;

                case MacListeCmde.dg:
                    Add_Commande(Index_dg, theFirst_Param);
                    break;

                // mb, mbr and mbs share one index with mn and differ only in the parameter value
                // they send, taken from the _param__ constants.
                case MacListeCmde.mb:
                    Add_Commande(Index_mbmn, _param__MB);
                    break;

                case MacListeCmde.mbr:
                    Add_Commande(Index_mbmn, _param__MBR);
                    break;

                case MacListeCmde.mbs:
                    Add_Commande(Index_mbmn, _param__MBS);
                    break;

                // mss shares its index with msn and adds the _param__MSS value.
                case MacListeCmde.mss:
                    Add_Commande(Index_ms, _param__MSS);
                    break;

                case MacListeCmde.mza:
                    Add_Commande(Index_mz, _param__MZA);
                    break;

                case MacListeCmde.ga:
                    Add_Commande(Index_ga, theFirst_Param);
                    break;

                case MacListeCmde.gi:
                    if(f_Mac34orMac23)
                    {
                        // On MAC34, gi is sent in two steps: a prerequisite read fills Data_giql,
                        // and the GI_MAC34 entry computes the frame later in Convert from that
                        // reply.
                        Add_PreRequis(PreRequis_GIQL);
                        Add_Traitement(GI_MAC34);
                        gi_Param = theFirst_Param;
                    } 

                    // On MAC23 the percentage is scaled to 0..255 and halved with rounding: 50
                    // gives 50*255/100 = 127, which is odd, so 129, then 64.
                    if(!f_Mac34orMac23) 
                    { 
                        // convert %
                        theFirst_Param = theFirst_Param * _IMAX_MAC23_ / 100;

                        // arondi
                        if ((theFirst_Param & 1) != 0)
                        {
                            // Adding 2 to an odd value before the shift rounds half upward: 127
                            // gives 64, and 128 also gives 64.
                            theFirst_Param += 2;
                        }
                        
                        // convert Param in WORD
                        theFirst_Param >>= 1;
                        Add_Commande(Index_gi, theFirst_Param);
                    }
                    break;

                case MacListeCmde.wl:
                    // wl is scaled by 10*200 on MAC23 or 50*200 on MAC34; for example 6 on MAC23
                    // gives 6000000/12000 = 500, then 250.
                    theFirst_Param *= (f_Mac34orMac23) ? 50 * 200 : 10 * 200;
                    // Integer division. At the MAC23 upper limit of 1500, 6000000/3000000 is 2, so
                    // the word is 1. At the lower limit of 6 it is 250.
                    theFirst_Param = 6000000 / theFirst_Param;

                    // arondi
                    if ((theFirst_Param & 1) != 0)
                    {
                        theFirst_Param += 2;
                    }

                    // convert Param in WORD
                    theFirst_Param >>= 1;
                    Add_Commande(Index_wl, theFirst_Param);
                    break;

                case MacListeCmde.gf:
                    // Raw frame: optional address, code 15, four zeros, sign byte F6 or 00, then
                    // the four-hex-digit speed word from Check_ParamVitesse.
                    Add_Commande(((IsAdresse) ? adresseFound.ToString("D2") : "") + "15" +
                        "0000" +
                        ((f_SigneGF_IsMinus) ? "F6" : "00") +
                        Param_VVVV.ToString("X4"));
                    break;

                case MacListeCmde.sb:
                    // The baud rate is sent as a selector 1, 2 or 3 under index 27; Is_GoodParam
                    // already limits it to these three values.
                    if (theFirst_Param == 9600)
                        Add_Commande(27, 1);
                    if (theFirst_Param == 19200)
                        Add_Commande(27, 2);
                    if (theFirst_Param == 38400)
                        Add_Commande(27, 3);
                    break;

                case MacListeCmde.gt:
                    // The signed first parameter is kept as its 16-bit two's complement, so -1 is
                    // sent as FFFF.
                    theFirst_Param &= 0xffff;
                    // Rejects periods whose quotient 24000000/p falls under 0x186 (390), that is p
                    // above 61538; this also happens before the scaling below.
                    if ((24000000 / theSecond_Param) < 0x186)
                    {
                        // Finalise writes codes in hex, so 153 appears as [0099].
                        return Finalise(153);
                    }
                    // For example 1000 on MAC23 gives 96000000/10000 = 9600, which is even, so
                    // 4800.
                    theSecond_Param *= (f_Mac34orMac23) ? 50 : 10;
                    theSecond_Param = 96000000 / theSecond_Param;
                    if ((theSecond_Param & 1) != 0)
                    {
                        theSecond_Param += 2;
                    }
                    theSecond_Param >>= 1;

                    // With -1 and 1000 on MAC23 and no address, the frame is "1600FFFF12C0", since
                    // 4800 is 0x12C0.
                    Add_Commande(((IsAdresse) ? adresseFound.ToString("D2") : "") + "16" +
                        "00" + theFirst_Param.ToString("X4") +
                        theSecond_Param.ToString("X4"));
                    break;

                case MacListeCmde.wx:
                    // Same speed limit as gt and gf: a value of 61539 or more gives a quotient
                    // under 390 and is refused.
                    if ((24000000 / theFirst_Param) < 0x186)
                    {
                        // Code 136 appears in the detail as [0088].
                        return Finalise(136);
                    }
                    theFirst_Param *= (f_Mac34orMac23) ? 50 : 10;
                    // For example 1000 on MAC23 gives 48000000/10000 = 4800, then 2400. The second
                    // parameter is then scaled against that result and must fit in one byte.
                    theFirst_Param = 48000000 / theFirst_Param;
                    if ((theFirst_Param & 1) != 0)
                    {
                        theFirst_Param += 2;
                    }
                    theFirst_Param >>= 1;
                    theSecond_Param *= 8000;
                    // With a first parameter of 1000 on MAC23 the word is 2400. A second parameter
                    // of 5000 then gives 40000000/288000 = 138, then 69, which fits in one byte.
                    theSecond_Param /= (theFirst_Param * 120);
                    if ((theSecond_Param & 1) != 0)
                    {
                        theSecond_Param += 2;
                    }
                    theSecond_Param >>= 1;

                    if (theSecond_Param > 0xff)
                    {
                        // A result above one byte is refused with code 137, written [0089].
                        return Finalise(137);
                    }

                    Add_Commande(Index_wx1, theFirst_Param);
                    Add_Commande(Index_wx2, theSecond_Param);
                    break;

                // The q commands send a read under their own index and carry a processing code, so
                // Convert marks the reply for MacConvert_BuildReponse to reformat.
                case MacListeCmde.qp:
                    Add_Traitement(Index_qp);
                    break;

                case MacListeCmde.qa:
                    Add_Traitement(Index_qa);
                    break;

                case MacListeCmde.qx:
                    Add_Traitement(Index_qx);
                    break;

                // ql and qb each need two reads. The first reply is held in MacCnv_En_Attente
                // until the second one arrives.
                case MacListeCmde.ql:
                    Add_Traitement(Index_ql_1);
                    Add_Traitement(Index_ql_2);
                    break;

                case MacListeCmde.qb:
                    Add_Traitement(Index_qb_1);
                    Add_Traitement(Index_qb_2);
                    break;

                case MacListeCmde.qv:
                    // qv reads 16 words; each one's reply is collected by MacConvert_BuildReponse
                    // before the final qv entry assembles the answer.
                    Add_qv(Base_qv);
                    Add_Traitement(Index_qv);
                    break;

                default:
                    // A command with no case here fails with code 34, written [0022].
                    return Finalise(34);
            }

            // true means the frames are queued, and Convert sends them next in list order.
            return true;
        }


        /// <summary>
        /// Each Add_ call writes at IndexListe and moves it on; a processing code of 0 means a
        /// plain command whose reply is passed through unchanged.
        /// </summary>
        private void Add_Commande(int indexExpert, int _Parametre = 0)
        {
            ListeTraitement[IndexListe] = 0;
            // GenereCommande adds the address when one was found, so every queued frame carries
            // the same address as the command text.
            ListeCmde[IndexListe] = GenereCommande(indexExpert, _Parametre);
            IndexListe++;
        }

        /// <summary>
        /// Takes a frame that is already built. gf, gt and the qv reads use it because their layout
        /// is not index, sub-index and an eight-digit value.
        /// </summary>
        private void Add_Commande(string _cmde)
        {
            ListeTraitement[IndexListe] = 0;
            ListeCmde[IndexListe] = _cmde;
            IndexListe++;
        }

        private void Add_PreRequis(int _prerequis)
        {
            // Only PreRequis_GIQL is handled. Any other code adds nothing and leaves IndexListe
            // where it was.
            switch (_prerequis)
            {
                case PreRequis_GIQL:
                    // The processing code is kept so the reply can be recognised and its first
                    // byte stored in Data_giql.
                    ListeTraitement[IndexListe] = _prerequis;
                    // Index 42 with sub-index 0x40 and eight zeros. MacConvert_BuildReponse stores
                    // the first two hex digits of the reply in Data_giql.
                    ListeCmde[IndexListe] = GenereCommande(_prerequis, 0x40, "00000000");
                    IndexListe++;
                    break;
                default:
                    break;
            }
        }

        private void Add_Traitement(int indexExpert)
        {
            // The processing code is also the index of the read frame, so qp sends index 32,
            // written "20", and its reply becomes an "ep" answer.
            ListeTraitement[IndexListe] = indexExpert;
            // GI_MAC34 gets no frame here; Convert builds it only once Data_giql is known.
            if (indexExpert != GI_MAC34)
            {
                ListeCmde[IndexListe] = GenereCommande(indexExpert, 0);
            }
            IndexListe++;
        }

        private void Add_qv(int _baseTraitement)
        {
            // Sixteen entries with processing codes Base_qv+0 to Base_qv+15 (85 to 100), each a
            // read with code 29 and its own sub-index.
            for(int i=0; i<16; i++)
            {
                ListeTraitement[IndexListe] = _baseTraitement + i;
                // Sub-index 4*i steps through 16 consecutive 32-bit words: 00, 04, ... 3C.
                ListeCmde[IndexListe] = (((IsAdresse) ? adresseFound.ToString("D2") : "") + "29" +
                    (4*i).ToString("X2") + "00000000");
                IndexListe++;
            }
        }

        private string GenereCommande(int index, int Parametre = 0)
        {
            // The value is written as eight hex digits, so 250 becomes "000000FA" and a negative
            // value shows as its 32-bit two's complement.
            return GenereCommande(index, 0, Parametre.ToString("X8"));
        }

        /// <summary>
        /// Frame body: optional two-digit address, index and sub-index as two hex digits each, then
        /// the parameter text.
        /// </summary>
        private string GenereCommande(int index, int SousIndex, string Param)
        {
            // With address 5, the wl index 14 and value 250: "05" + "0E" + "00" + "000000FA".
            return ((IsAdresse) ? (adresseFound).ToString("D2") : "") + index.ToString("X2") + 
                SousIndex.ToString("X2") + Param;
        }

        private int Wl_Max
        {
            get
            {
                // Convert sets f_Mac34orMac23 before parsing, so the limit follows the driver of
                // the current command.
                if (!f_Mac34orMac23)
                    return 1500;
                else
                    return 3000;
            }
        }

        private int Gf_Min
        {
            get
            {
                if (!f_Mac34orMac23)
                    return 37;
                else
                    return 8;
            }
        }

        /// <summary>
        /// Turns a speed into the 16-bit word Param_VVVV. Zero is accepted only for gf, giving a
        /// word of 0. For example 1000 on MAC23 gives 48000000/10000 = 4800, then 2400. A result of
        /// 0 or above 0xFFFF is refused.
        /// </summary>
        private bool
            Check_ParamVitesse(int _valeur)
        {
            if (_valeur < 0)
            {
                // Negative values are refused with 48, written [0030]. gf passes only the
                // magnitude, so its own sign never reaches this point.
                return Finalise(48);
            }
            if ((_mlc == MacListeCmde.gf) && (_valeur == 0))
            {
                Param_VVVV = 0;
                return true;
            }
            
            if (_valeur == 0)
            {
                return Finalise(49);
            }

            // _OGNL_:  avec ce test, pas possible de laisser les moteurs en continu (wait...)
            if (24000000 / _valeur < 0x186)
            {
                // Code 50 covers speeds above 61538, for which 24000000/v falls under 390.
                return Finalise(50);
            }

            // The factor is 10 under MAC23 and 50 under MAC34, the same factors that wx and gt
            // use.
            _valeur *= f_Mac34orMac23 ? Nppp_Mac34 : Nppp_Mac23;

            _valeur = 48000000 / _valeur;
            if ((_valeur & 1) != 0)
            {
                _valeur += 2;
            }
            _valeur >>= 1;
            // A speed of 1 on MAC34 gives 48000000/50 = 960000, then 480000. That is above 0xFFFF,
            // so it is refused with code 52.
            if (_valeur == 0 | _valeur > 0xffff)
            {
                return Finalise(52);
            }

            Param_VVVV = _valeur;
            return true;
        }

        //------------------------------------  Conversion et emission
        private bool Convert(string _cmdeToConvert)
        {
            // The lists and error detail of the previous command are cleared before anything is
            // parsed.
            Init_or_Reinit();
            // The MAC34 choice is read again on every call, so a driver change takes effect on the
            // next command.
            f_Mac34orMac23 = (DriverMidi == "MAC34");

            bool
                f_Ok = true;

            // Tabs become spaces before trimming, so "am\t1F" parses like "am 1F".
            string
                _cmde = _cmdeToConvert.Replace('\t', ' ');
            _cmde = _cmde.Trim();
            // The cleaned text is kept for the error header that Finalise writes.
            MacCnv__CmdeToConvert = _cmde;

            string
                _adresse = string.Empty;
            try
            {
                // Fewer than two characters throws here and ends the conversion with code
                // TOOSMALL.
                _adresse = _cmde.Substring(0, 2);
            }
            catch
            {
                f_Ok = false;
            }

            if (!f_Ok)
            {
                return Finalise(__TOOSMALL__);
            }

            int
                _adr;
            // When the first two characters parse as an integer, as in "05mr", they are the
            // address, and the mnemonic slice below starts at index 2.
            if (int.TryParse(_adresse, out _adr))
            {
                adresseFound = _adr;
                f_NoAdresse = false;
            }

            // The " !" marker gives BuildCmde a fixed end: the last parameter always ends at the
            // space before "!", and the three-character slice below cannot run short for a
            // two-letter command such as "mr".
            _cmde += " !";

            // Takes three characters after the optional address. IsCmde reduces them to the
            // mnemonic and sets _mlc.
            if (!IsCmde(_cmde.Substring((IsAdresse) ? 2 : 0, 3)))
            {
                return Finalise(__UNKNOWN__);
            }

            if (!BuildCmde(_cmde))
            {
                // A BuildCmde failure adds code 4 after any more precise code it logged, for
                // example "[0007] [0004]" for a parameter out of range.
                return Finalise(__CMDEERROR__);
            }

            // The answer-building flags and the send index are reset before the first frame of
            // this command goes out.
            f_Need_To_Cancel = false;
            f_AllIsCorrect = false;
            idxEmission = 0;

            int
                _traitement;
            string
                _trame;

            // The list ends at the first entry whose processing code is -1, which Init_or_Reinit
            // puts in every unused slot.
            for (int n = 0; n < ListeCmde.Length; n++)
            {
                // n only bounds the loop. idxEmission is the index actually read, and the two
                // advance together.
                _traitement = ListeTraitement[idxEmission];
                _trame = ListeCmde[idxEmission];

                if (_traitement == -1)
                {
                    break;
                }

                // WhatIsTheTraitement keeps the code of the frame about to be sent, so the reply
                // handler knows how to read that frame's answer.
                if (_traitement != 0)
                {
                    f_SomeThingToDo = true;
                    WhatIsTheTraitement = _traitement;
                }

                if (_traitement == GI_MAC34)
                {
                    // Data_giql was set by the prerequisite reply sent just before; the percentage
                    // is scaled by it and then halved with rounding.
                    gi_Param = gi_Param * Data_giql / 100;
                    if ((gi_Param & 1) != 0)
                    {
                        gi_Param += 2;
                    }
                    gi_Param /= 2;
                    // For example 50 % with Data_giql 200 gives 100, which is even, so 50. That
                    // value is sent under the gi index as eight hex digits.
                    _trame = GenereCommande(Index_gi, gi_Param);
                    // Set to 0, so the reply to the computed gi frame reaches the default case,
                    // which returns false and leaves the raw reply in Reponse.
                    WhatIsTheTraitement = 0;
                }

                // Send_Internal blocks until this frame's exchange ends, so replies come back one
                // by one in list order.
                f_SendByMacConverter = true;
                Send_Internal(_trame);
                // Set after Send_Internal, which cleared the status at its start, so the converter
                // bit is still present when Send returns.
                Set(Flag.cs_MACCONVERTER, true);
                idxEmission++;
            }

            // Returns true even when a frame failed. The outcome of the last frame is in Status
            // and Reponse.
            return true;
        }

        //------------------------------------  Construction de la reponse
        private bool MacConvert_BuildReponse(string Adr_, string Param_)
        {
            // Only frames with a processing code are rebuilt. For a plain frame this returns false
            // and Reponse keeps the raw reply.
            if (!f_SomeThingToDo)
            {
                return false;
            }
            // Cleared here, so each flagged frame is handled once. Convert raises it again for the
            // next flagged frame.
            f_SomeThingToDo = false;
            MacCnv__FinalReponse = string.Empty;

            int
                _valeur;

            // Any earlier failure, an unexpected-reply bit or a non-hex parameter sends the code
            // to the error answer at the end.
            if (!f_Need_To_Cancel && !Is(Flag.cs_UNEXPECTED) &&
                int.TryParse(Param_, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _valeur))
            {
                switch (WhatIsTheTraitement)
                {
                    case Index_qp:
                        // qp answers in decimal: address "05" and parameter "000000FA" give "05ep
                        // 250".
                        MacCnv__FinalReponse = Adr_ + "ep " + _valeur.ToString();
                        return true;

                    case Index_qx:
                        // qx and qa keep the value as eight hex digits, for example "05ex
                        // 000000FA".
                        MacCnv__FinalReponse = Adr_ + "ex " + _valeur.ToString("X8");
                        return true;

                    case Index_qa:
                        MacCnv__FinalReponse = Adr_ + "ea " + _valeur.ToString("X8");
                        return true;

                    case Index_qb_1:
                        // First half of qb; the answer is only completed when qb_2 arrives with
                        // f_AllIsCorrect still true.
                        MacCnv_En_Attente = Adr_ + "eb bn:" + _valeur.ToString();
                        NbRecepChar = 0;
                        MacCnv__FinalReponse = "";
                        f_AllIsCorrect = true;
                        // Returning false keeps the raw reply of this intermediate frame in
                        // Reponse. The complete answer replaces it after the second frame.
                        return false;

                    case Index_qb_2:
                        if (f_AllIsCorrect)
                        {
                            MacCnv__FinalReponse = MacCnv_En_Attente + " bp:" + _valeur.ToString();
                            return true;
                        }
                        // Without a valid first half, the break leads to the error answer at the
                        // end of the method.
                        break;

                    case Index_ql_1:
                        // The first ql reply is kept as received, because its fields are cut by
                        // position once the second reply arrives.
                        MacCnv_En_Attente = Param_;
                        NbRecepChar = 0;
                        MacCnv__FinalReponse = "";
                        f_AllIsCorrect = true;
                        return false;

                    case Index_ql_2:
                        if (f_AllIsCorrect)
                        {
                            Output(Param_);

                            int
                                _wl, _wh, _wt, _gi, _sens, _mode, _dg;

                            // The first reply of ql is read by position: two hex digits for wl and
                            // four for wh from offset 4. The second reply holds wt, gi, direction,
                            // mode and dg.
                            int.TryParse(MacCnv_En_Attente.Substring(0, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _wl);
                            int.TryParse(MacCnv_En_Attente.Substring(4, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _wh);
                            int.TryParse(Param_.Substring(0, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _wt);
                            int.TryParse(Param_.Substring(2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _gi);
                            int.TryParse(Param_.Substring(4, 1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _sens);
                            int.TryParse(Param_.Substring(5, 1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _mode);
                            int.TryParse(Param_.Substring(6, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _dg);

                            // A direction of 0 reads as n, and any other value as p.
                            string
                                _md_sens = (_sens == 0) ? "n " : "p ",
                                _md_mode = "mn";

                            // Modes 1, 8 and 9 map back to mbr, mbs and mb, the values the
                            // _param__ constants send. Any other value reads as mn.
                            switch (_mode)
                            {
                                case 1:
                                    _md_mode = "mbr";
                                    break;
                                case 8:
                                    _md_mode = "mbs";
                                    break;
                                case 9:
                                    _md_mode = "mb";
                                    break;
                            }

                            // gi en %
                            _gi = _gi * 2 * 200 / _IMAX_MAC23_;
                            if ((_gi & 1) != 0)
                            {
                                _gi += 2;
                            }
                            // For a raw gi byte of 0x80 (128): 128*400/255 = 200, which is even,
                            // so 100 %.
                            _gi /= 2;

                            // wl
                            _wl *= f_Mac34orMac23 ? Nppp_Mac34 : Nppp_Mac23;
                            _wl *= 200;
                            // For a raw wl of 0xFA (250) on MAC23: 250*10*200 = 500000, and
                            // 6000000/500000 = 12, then 6. This is the reverse of the wl
                            // conversion in BuildCmde.
                            _wl = 6000000 / _wl;
                            if ((_wl & 1) != 0)
                            {
                                _wl += 2;
                            }
                            _wl >>= 1;

                            // wt
                            _wt *= _wh;
                            // wt is scaled with the raw wh read above, before wh itself is
                            // converted below, so these two blocks must keep their order.
                            _wt *= 120;
                            _wt /= 2000;
                            if ((_wt & 1) != 0)
                            {
                                _wt += 2;
                            }
                            _wt >>= 1;

                            // wh
                            _wh *= f_Mac34orMac23 ? Nppp_Mac34 : Nppp_Mac23;
                            // A raw wh of 2400 on MAC23 gives 48000000/24000 = 2000, then 1000,
                            // the reverse of the wx conversion.
                            _wh = 48000000 / _wh;
                            if ((_wh & 1) != 0)
                            {
                                _wh += 2;
                            }
                            _wh >>= 1;

                            // The answer lists wl, wh, wt, gi and dg in decimal, then md as the
                            // direction letter followed by the mode name, for example "md:n mb".
                            MacCnv__FinalReponse = Adr_ + "el " +
                                " wl:" + _wl.ToString() +
                                " wh:" + _wh.ToString() +
                                " wt:" + _wt.ToString() +
                                " gi:" + _gi.ToString() +
                                " dg:" + _dg.ToString() +
                                " md:" + _md_sens + _md_mode;
                            return true;
                        }
                        break;

                    case Index_qv:
                        // The final qv reply, in hex, comes first, followed by the text gathered
                        // from the sixteen words.
                        MacCnv__FinalReponse = Adr_ + "ev " + _valeur.ToString("X8") + " " + MacCnv_En_Attente;
                        MacCnv_En_Attente = string.Empty;
                        return true;

                    case Base_qv:
                        // Base_qv is the first of the 16 qv words, so it restarts the collected
                        // text; the other words are appended in the default case.
                        MacCnv_En_Attente = QuadChar(_valeur);
                        NbRecepChar = 0;
                        MacCnv__FinalReponse = "";
                        return false;

                    case PreRequis_GIQL:
                        int
                            _data;
                        // Only the first two hex digits count, so "C8000000" sets Data_giql to
                        // 200. A reply that does not parse leaves the earlier value.
                        if (int.TryParse(Param_.Substring(0, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _data))
                        {
                            Data_giql = _data;
                        }
                        // false keeps the raw prerequisite reply in Reponse. The gi frame that
                        // Convert sends next reads Data_giql.
                        return false;

                    default:
                        // Each later qv word is appended as four chars, most significant byte
                        // first, for example 0x41424344 adds "ABCD".
                        MacCnv_En_Attente += QuadChar(_valeur);
                        NbRecepChar = 0;
                        MacCnv__FinalReponse = "";
                        return false;
                }
            }

            // Reached on any failed step; marks the exchange cancelled so the rest of the sequence
            // is not treated as valid.
            ListeTraitement[idxEmission] = -1;
            MacCnv__FinalReponse = " ! MacCnv : erreur trame intermedaire ";
            f_Need_To_Cancel = true;
            // Returns true so the error text replaces the raw reply in Reponse.
            return true;
        }
        #endregion //----------------------------------------- MacConvert

        //------------------------------------------  Status
        #region //------------------------------------------------ Status

        //****************************  Variables  set: Status
        private enum Flag : int
        {
            /// <summary>
            /// Names the status conditions. Set maps each of them to one bit of _Status, while Is
            /// reads back only some and returns false for the rest.
            /// </summary>
            cs_REPONSE = 0,
            cs_TIMEOUT = 1,
            cs_SYSTEM = 2,
            cs_UNEXPECTED = 3,
            cs_COMLOST = 4,
            cs_ERRLNG = 5,
            cs_ERRCHK = 6,
            cs_OVERRANGE = 7,
            cs_MACCONVERTER = 8,
            cs_ERRMACCONVERTER = 9,
            cs_BAUDRATE = 10,
            cs_PORTNAME = 11,
            cs_PROTOCOLEFAILED = 12,
            cs_CLOSE = 13,
            cs_OPEN = 14,

            /// <summary>
            /// cs_FAILED has no case in Set, which derives its bit from the other bits after every
            /// change.
            /// </summary>
            cs_FAILED = 15,
            last = 16
        }

        //----------------------  Set: variable
        private const uint

            __b_Set_REPONSE__  = _b00_,
            __b_Set_MACCONVERTER__ = _b01_,
            __b_Set_OVERRANGE__    = _b02_,
            __b_Set_PORTNAME__     = _b03_,

            __b_Set_PROTOCOLE__    = _b04_,
            __b_Set_BAUDRATE__     = _b05_,
            __b_Set_ERRMACCONVERTER__ = _b06_,
            __b_Set_CLOSE__  = _b07_,

            __b_Set_OPEN__   = _b08_,
            __b_Set_ERROR_LNG__ = _b09_,
            __b_Set_ERROR_CHK__ = _b10_,
            __b_Set_UNEXPECTED__ = _b11_,

            __b_Set_SYSTEM_ERROR__ = _b12_,
            __b_Set_TIMEOUT__      = _b13_,
            __b_Set_COMLOST__      = _b14_, // _0x4000_,

            __b_Set_FAILED__       = _b15_ ; // _0x8000_;

        /// <summary>
        /// Each Rst mask is the complement of its Set bit, so ANDing with it clears that one bit
        /// and keeps all the others.
        /// </summary>
        private const uint

            __b_Rst_REPONSE__  = ~__b_Set_REPONSE__,
            __b_Rst_TIMEOUT__  = ~__b_Set_TIMEOUT__,
            __b_Rst_SYSTEM_ERROR__ = ~__b_Set_SYSTEM_ERROR__,
            __b_Rst_UNEXPECTED__ = ~__b_Set_UNEXPECTED__,
            __b_Rst_COMLOST__ = ~__b_Set_COMLOST__,
            __b_Rst_ERROR_LNG__ = ~__b_Set_ERROR_LNG__,
            __b_Rst_ERROR_CHK__ = ~__b_Set_ERROR_CHK__,

            __b_Rst_OVERRANGE__ = ~__b_Set_OVERRANGE__,
            __b_Rst_MACCONVERTER__ = ~__b_Set_MACCONVERTER__,
            __b_Rst_ERRMACCONVERTER__ = ~__b_Set_ERRMACCONVERTER__,

            __b_Rst_OPEN__ = ~__b_Set_OPEN__,
            __b_Rst_CLOSE__ = ~__b_Set_CLOSE__,

            __b_Rst_PROTOCOLE__  = ~__b_Set_PROTOCOLE__,
            __b_Rst_PORTNAME__  = ~__b_Set_PORTNAME__,
            __b_Rst_BAUDRATE__  = ~__b_Set_BAUDRATE__,

            __b_Rst_FAILED__  = ~__b_Set_FAILED__;

        //--------------------------------------------  Set: Variables
        private uint
            _Status;

        /// <summary>
        /// _X_Etat is the input-state byte from the latest frame's XOFF. _DetailCr collects bits
        /// that describe where the last reply departed from the expected byte sequence.
        /// </summary>
        private int
            _X_Etat,

            _DetailCr;

        // $--$ détermine le driver courant
        private DriverOrProtocol
            Current_driver;

        // $--$ référence de driver
        private int
            RefDriver;

        // $--$ Timeout_Reply
        private int
            _Timeout;

        // $--$ Detection d'une ligne coupée
        private int
            Timeout_Cpt;

        //****************************  Decoration
        /// <summary>
        /// Identité de la version, sans mention de marque
        /// </summary>
        /// \ingroup Global_DLL_Information
        private const string
            MyVersion = "v1.32";
        private const string
            NameVersion = "MiCom_2022 v1.32 ©DaldeTia 06/2025";

        public static string
            Identity
        {
            get { return NameVersion; }
        }

        /// <summary>
        /// Fournit des informations sur la DLL, lui même ou encore sur un groupe de sujets
        /// </summary>
        /// <param name="about_">Sujet sur lequel on souhaite récuperer des informations</param>
        /// <returns>Chaine de caractère contenant l'information demandée</returns>
        /// \ingroup Global_DLL_Information
        public string
        Get_Info(string about_)
        {
            // Topics are compared in upper case, so "identity" works too. Any topic not listed
            // returns "??".
            if (about_.ToUpper().CompareTo("IDENTITY") == 0)
                return NameVersion;

            if (about_.ToUpper().CompareTo("DRIVER") == 0)
                return "MIBL DMAC BMAC MICROMAC17 MAC23 MAC34 MIMU MIP";
            
            if (about_.ToUpper().CompareTo("DRVMIDI") == 0)
                return "XON MIMU MIBL MIP DMAC BMAC BOOT MAC23 MAC34 SM4F SERIMER MICROMAC17 DPM8600 MACEXPERT SIMULATION";

            if (about_.ToUpper().CompareTo("PORT") == 0)
            {
                
                // Lists the serial port names the system reports, joined by single spaces.
                string[]
                    tabPorts = System.IO.Ports.SerialPort.GetPortNames();

                string
                    buffer = string.Empty;

                foreach (string item in tabPorts)
                {
                    buffer += " " + item;
                }
                return buffer.Trim();
            }
            
            // Rates are given per driver as NAME=rate,rate, with entries separated by semicolons.
            if (about_.ToUpper().CompareTo("BAUD") == 0) 
                return "MIBL=" + "115200" + ";" +
                    "BMAC=" + "38400,9600,19200,115200" + ";" +
                    "DMAC=" + "38400,9600,19200,115200" + ";" +
                    "MICROMAC17=" + "38400,9600,19200,115200" + ";" +
                    "MAC23=" + "38400,9600,19200" + ";" +
                    "MAC34=" + "38400,9600,19200" + ";" +
                    "MIP=" + "9600" + ";" +
                    "MINU=" + "115200";


            // Empty after a conversion that succeeded, since Init_or_Reinit clears it and only
            // Finalise writes it.
            if (about_.ToUpper().CompareTo("ERROR_MACCONVERTER") == 0)
                return MacCnv__DetailErreur;

            if (about_.ToUpper().CompareTo("?") == 0)
                return "GetInfo topics: IDENTITY DRIVER PORT BAUD ERROR_MACCONVERTER";

            return "??";
        }

        /// <summary>
        /// Records an error code in the converter detail, as four hex digits after the command
        /// text, and always returns false so callers can return its result.
        /// </summary>
        private bool
            Finalise(int _code)
        {
            if (string.IsNullOrEmpty(MacCnv__DetailErreur))
            {
                // The header with the command text is written once per conversion, and later codes
                // are appended. A bad "am 999" gives "!! ?? MacConverter : am 999: [0007] [0004]",
                // since 0x999 is above 121.
                MacCnv__DetailErreur = "!! ?? MacConverter : " + MacCnv__CmdeToConvert + ":";
            }
            MacCnv__DetailErreur += " [" + _code.ToString("X4") + "]";
            // The converter-error bit lies above the two low bits, so Set also raises the failed
            // bit.
            Set(Flag.cs_ERRMACCONVERTER, true);
            Output(MacCnv__DetailErreur);
            return false;
        }

        //****************************  Methodes
        //---------------------------- Set de Reset
        private void Set(Flag whatToDo, bool state_ = true)
        {
            // reset : set failed @ false
            _Status &= __b_Rst_FAILED__;

            switch (whatToDo)
            {
                case Flag.cs_REPONSE:
                    _Status = (state_) ? _Status | __b_Set_REPONSE__ : _Status & __b_Rst_REPONSE__;
                    break;

                case Flag.cs_MACCONVERTER:
                    _Status = (state_) ? _Status | __b_Set_MACCONVERTER__ : _Status & __b_Rst_MACCONVERTER__;
                    break;

                case Flag.cs_TIMEOUT:
                    _Status = (state_) ? _Status | __b_Set_TIMEOUT__ : _Status & __b_Rst_TIMEOUT__;
                    break;

                case Flag.cs_SYSTEM:
                    _Status = (state_) ? _Status | __b_Set_SYSTEM_ERROR__ : _Status & __b_Rst_SYSTEM_ERROR__;
                    break;

                case Flag.cs_UNEXPECTED:
                    _Status = (state_) ? _Status | __b_Set_UNEXPECTED__ : _Status & __b_Rst_UNEXPECTED__;
                    break;

                case Flag.cs_COMLOST:
                    _Status = (state_) ? _Status | __b_Set_COMLOST__ : _Status & __b_Rst_COMLOST__;
                    break;

                case Flag.cs_ERRLNG:
                    _Status = (state_) ? _Status | __b_Set_ERROR_LNG__ : _Status & __b_Rst_ERROR_LNG__;
                    break;

                case Flag.cs_ERRCHK:
                    _Status = (state_) ? _Status | __b_Set_ERROR_CHK__ : _Status & __b_Rst_ERROR_CHK__;
                    break;

                case Flag.cs_OVERRANGE:
                    _Status = (state_) ? _Status | __b_Set_OVERRANGE__ : _Status & __b_Rst_OVERRANGE__;
                    break;

                case Flag.cs_ERRMACCONVERTER:
                    _Status = (state_) ? _Status | __b_Set_ERRMACCONVERTER__ : _Status & __b_Rst_ERRMACCONVERTER__;
                    break;

                case Flag.cs_BAUDRATE:
                    _Status = (state_) ? _Status | __b_Set_BAUDRATE__ : _Status & __b_Rst_BAUDRATE__;
                    break;

                case Flag.cs_PORTNAME:
                    _Status = (state_) ? _Status | __b_Set_PORTNAME__ : _Status & __b_Rst_PORTNAME__;
                    break;

                case Flag.cs_PROTOCOLEFAILED:
                    _Status = (state_) ? _Status | __b_Set_PROTOCOLE__ : _Status & __b_Rst_PROTOCOLE__;
                    break;

                case Flag.cs_CLOSE:
                    _Status = (state_) ? _Status | __b_Set_CLOSE__ : _Status & __b_Rst_CLOSE__;
                    break;

                case Flag.cs_OPEN:
                    _Status = (state_) ? _Status | __b_Set_OPEN__ : _Status & __b_Rst_OPEN__;
                    break;
                default:
                    break;
            }

            // $--$ 09/01/11  Pipeau 
            if ((_Status == __b_Set_FAILED__) | (_Status == 0x8001) |
                (_Status == 0x8002) |
                (_Status == 0x8003))
            {
                _Status &= __b_Rst_FAILED__;
            }

            // Any bit above the reply and converter bits raises the failed bit: 0x0001 or 0x0003
            // stays as it is, while a lone timeout 0x2000 becomes 0xA000.
            if (_Status > 0x0003)
            {
                _Status |= __b_Set_FAILED__;
            }
        }

        //---------------------------- Set : Reset pin
        private void Reset(Flag whatToDo)
        {
            // Clears one flag. The failed bit is then recomputed as in Set.
            Set(whatToDo, false);
        }

        //---------------------------  Consulter pin
        private bool Is(Flag whatToDo)
        {
            uint
                _b_protection = 0;

            // A flag with no case returns false, so cs_OPEN or cs_ERRMACCONVERTER read false here
            // even while their bit is set.
            switch (whatToDo)
            {
                case Flag.cs_TIMEOUT:
                    _b_protection = __b_Set_TIMEOUT__;
                    break;

                case Flag.cs_SYSTEM:
                    _b_protection = __b_Set_SYSTEM_ERROR__;
                    break;

                case Flag.cs_PROTOCOLEFAILED:
                    _b_protection = __b_Set_PROTOCOLE__;
                    break;

                case Flag.cs_COMLOST:
                    _b_protection = __b_Set_COMLOST__;
                    break;

                case Flag.cs_ERRLNG:
                    _b_protection = __b_Set_ERROR_LNG__;
                    break;

                case Flag.cs_ERRCHK:
                    _b_protection = __b_Set_ERROR_CHK__;
                    break;

                case Flag.cs_REPONSE:
                    _b_protection = __b_Set_REPONSE__;
                    break;

                case Flag.cs_UNEXPECTED:
                    _b_protection = __b_Set_UNEXPECTED__;
                    break;

                case Flag.cs_MACCONVERTER:
                    _b_protection = __b_Set_MACCONVERTER__;
                    break;

                default:
                    return false;
            }
            return ((_Status & _b_protection) == _b_protection);
        }

        //****************************  Propriétés
        //-------------------------------------------  Status
        /// <summary>
        /// Status du status (Pipeau)
        /// </summary>
        /// \ingroup Global_DLL_Status
        public int Status
        {
            // Bits from low to high: reply, converter, over-range, port name, protocol, baud rate,
            // converter error, close, open, length, checksum, unexpected, system, timeout, com
            // lost, failed.
            get { return ((int)_Status); }
        }

        /// <summary>
        /// Etat du poste recu. 1 Haut, 0 bas
        /// </summary>
        /// \ingroup Global_DLL_Status
        public int X_Etat
        {
            get { return _X_Etat; }
        }
        
        public int DetailCr 
        {
            // Bits set by the analysers, for example 1 for a NACK where an ACK was expected, 16
            // for XOFFERR, 1024 for an overflowing frame and 4096 for a frame ended by XONERREUR.
            get { return _DetailCr; }
        }

        //***************************************************  Protocole
        private enum DriverOrProtocol
        {
            /// <summary>
            /// DriverMidi returns these names through ToString, so a driver that was set reads back
            /// as the same upper-case name.
            /// </summary>
            Unknow = 0,
            XON = 1,
            MIMU = 2,
            MIBL = 3,
            MIP = 4,
            DMAC = 5,
            BMAC = 6,
            MICROMAC17 = 7,
            MAC23 = 8,
            MAC34 = 9,
            SERIMER = 10,
            DPM8600 = 11,
            MACEXPERT = 12,
            BOOT = 13,
            SM4F = 14,
            SIMULATION = 15
        }

        public string DriverMidi
        {
            get
            {
                // Reads Unknow after a name the setter did not recognise.
                return (Current_driver.ToString());
            }
            set
            {
                CheckAndSet_Current_Driver(value);
            }
        }

        internal int MiShellDriver
        {
            // Several drivers share a reference code: DMAC, BMAC and MICROMAC17 use __BDU_MAC__,
            // and XON and BOOT use __XON_BOOT__. ExtractReponseIfNeeded branches on this code, not
            // on the driver.
            get { return RefDriver; }
        }

        //****************************  Methodes
        //--------------------------------------  CheckAndSet_Current_Driver
        private void CheckAndSet_Current_Driver(string driver_)
        {
            // Cleared first, so the flag stays set only when no branch matches the name.
            f_ProtocoleFailed = false;
            driver_ = driver_.ToUpper();

            // Each branch sets the driver, its reference code, its analyser, whether length and
            // checksum are checked, the MAC context, the timeout and the default rate. It then
            // clears the protocol bit.
            if (driver_.CompareTo("SM4F") == 0)
            {
                // protocole
                Current_driver = DriverOrProtocol.SM4F;

                // Ref. driver
                RefDriver = CTE_MiCom2022.__SM4F__;
                // SM4F shares the MAC analyser, which also accepts XONERREUR as an end byte, but
                // not the MAC context.
                DelegateSur_Analyse = Analyse_XON_XONERREUR;

                f_Need_Check_LG_CHK = true;
                f_ContextIsMac = false;

                _Timeout = __TIMEOUT_DEFAUT__;
                // This goes through the BaudRate setter, which fails and sets the baudrate bit if
                // the port is already open.
                BaudRate = "9600";
                Reset(Flag.cs_PROTOCOLEFAILED);
            }
            else if (driver_.CompareTo("XON") == 0)
            {
                // protocole
                Current_driver = DriverOrProtocol.XON;

                // Ref. driver
                RefDriver = CTE_MiCom2022.__XON_BOOT__;
                DelegateSur_Analyse = Analyse_XOFFETENDU;

                f_Need_Check_LG_CHK = true;
                f_ContextIsMac = false;

                _Timeout = __TIMEOUT_DEFAUT__;
                BaudRate = "9600";
                Reset(Flag.cs_PROTOCOLEFAILED);
            }
            else if (driver_.CompareTo("MIMU") == 0)
            {
                // protocole
                Current_driver = DriverOrProtocol.MIMU;

                // Ref. driver
                RefDriver = CTE_MiCom2022.__MIMU__;
                // MIMU and MIBL skip the framed length and checksum check. ExtractReponseIfNeeded
                // checks their character count instead.
                DelegateSur_Analyse = Analyse_MIMU;

                f_Need_Check_LG_CHK = false;
                f_ContextIsMac = false;

                _Timeout = __TIMEOUT_DEFAUT__;
                BaudRate = "115200";
                Reset(Flag.cs_PROTOCOLEFAILED);
            }
            else if (driver_.CompareTo("MIBL") == 0)
            {
                // protocole
                Current_driver = DriverOrProtocol.MIBL;

                // Ref. driver
                RefDriver = CTE_MiCom2022.__MIBL__;
                DelegateSur_Analyse = Analyse_MIBL0505;

                f_Need_Check_LG_CHK = false;
                f_ContextIsMac = false;

                _Timeout = __TIMEOUT_DEFAUT__;
                BaudRate = "115200";
                Reset(Flag.cs_PROTOCOLEFAILED);
            }
            else if (driver_.CompareTo("MIP") == 0)
            {
                // protocole
                Current_driver = DriverOrProtocol.MIP;

                // Ref. driver
                RefDriver = CTE_MiCom2022.__MIP505_S1__;
                DelegateSur_Analyse = Analyse_XOFFETENDU;

                f_Need_Check_LG_CHK = true;
                f_ContextIsMac = false;

                _Timeout = __TIMEOUT_DEFAUT__;
                BaudRate = "115200";
                Reset(Flag.cs_PROTOCOLEFAILED);
            }
            else if (driver_.CompareTo("DMAC") == 0)
            {
                // protocole
                Current_driver = DriverOrProtocol.DMAC;

                // Ref. driver
                RefDriver = CTE_MiCom2022.__BDU_MAC__;
                DelegateSur_Analyse = Analyse_XOFFETENDU;

                f_Need_Check_LG_CHK = true;
                f_ContextIsMac = false;

                _Timeout = __TIMEOUT_DEFAUT__;
                BaudRate = "38400";
                Reset(Flag.cs_PROTOCOLEFAILED);
            }
            else if (driver_.CompareTo("BMAC") == 0)
            {
                // protocole
                Current_driver = DriverOrProtocol.BMAC;

                // Ref. driver
                RefDriver = CTE_MiCom2022.__BDU_MAC__;
                DelegateSur_Analyse = Analyse_XOFFETENDU;

                f_Need_Check_LG_CHK = true;
                f_ContextIsMac = false;

                // BMAC and MICROMAC17 wait 5000 ms for a reply, ten times the default.
                _Timeout = 5000;
                BaudRate = "38400";
                Reset(Flag.cs_PROTOCOLEFAILED);
            }
            else if (driver_.CompareTo("BOOT") == 0)
            {
                // protocole
                Current_driver = DriverOrProtocol.BOOT;

                DelegateSur_Analyse = Analyse_XOFFXON;

                f_Need_Check_LG_CHK = true;
                f_ContextIsMac = false;

                // Ref. driver
                RefDriver = CTE_MiCom2022.__XON_BOOT__;
                _Timeout = 1000;
                BaudRate = "115200";
                Reset(Flag.cs_PROTOCOLEFAILED);
            }

            else if (driver_.CompareTo("MAC23") == 0)
            {
                // protocole
                Current_driver = DriverOrProtocol.MAC23;

                DelegateSur_Analyse = Analyse_XON_XONERREUR;

                f_Need_Check_LG_CHK = true;
                // Only MAC23 and MAC34 set the MAC context, which makes Send pass commands through
                // the converter.
                f_ContextIsMac = true;

                // Ref. driver
                RefDriver = CTE_MiCom2022.__MAC23__;
                _Timeout = __TIMEOUT_MAC23__;
                BaudRate = "38400";
                Reset(Flag.cs_PROTOCOLEFAILED);

            }
            else if (driver_.CompareTo("MAC34") == 0)
            {
                // protocole
                Current_driver = DriverOrProtocol.MAC34;

                DelegateSur_Analyse = Analyse_XON_XONERREUR;

                f_Need_Check_LG_CHK = true;
                f_ContextIsMac = true;

                // Ref. driver
                RefDriver = CTE_MiCom2022.__MAC34__;
                _Timeout = __TIMEOUT_MAC23__;
                BaudRate = "38400";
                Reset(Flag.cs_PROTOCOLEFAILED);
            }
          
            else if (driver_.CompareTo("SERIMER") == 0)
            {

                // protocole
                Current_driver = DriverOrProtocol.SERIMER;

                DelegateSur_Analyse = Analyse_ACK_SERIMER;

                f_Need_Check_LG_CHK = true;
                f_ContextIsMac = false;

                // Ref. driver
                RefDriver = CTE_MiCom2022.__SERIMER__;
                _Timeout = __TIMEOUT_DEFAUT__;
                BaudRate = "9600";
                Reset(Flag.cs_PROTOCOLEFAILED);
            }
            else if (driver_.CompareTo("MICROMAC17") == 0)
            {

                // protocole
                Current_driver = DriverOrProtocol.MICROMAC17;

                DelegateSur_Analyse = Analyse_XOFFETENDU;

                f_Need_Check_LG_CHK = true;
                f_ContextIsMac = false;

                // Ref. driver
                RefDriver = CTE_MiCom2022.__BDU_MAC__;
                _Timeout = 5000;
                BaudRate = "38400";
                Reset(Flag.cs_PROTOCOLEFAILED);
            }
            else if (driver_.CompareTo("DPM8600") == 0)
            {

                // protocole
                Current_driver = DriverOrProtocol.DPM8600;

                // DPM8600 lines end on LF and carry no length or checksum to check.
                DelegateSur_Analyse = Analyse_DPM8600;

                f_Need_Check_LG_CHK = false;
                f_ContextIsMac = false;

                // Ref. driver
                RefDriver = CTE_MiCom2022.__DPM8600__;
                _Timeout = __TIMEOUT_DEFAUT__;
                BaudRate = "9600";
                Reset(Flag.cs_PROTOCOLEFAILED);

            }
            else if (driver_.CompareTo("MACEXPERT") == 0)
            {
                // protocole
                Current_driver = DriverOrProtocol.MACEXPERT;

                DelegateSur_Analyse = Analyse_XON_XONERREUR;

                f_Need_Check_LG_CHK = true;
                // MACEXPERT uses the MAC analyser but not the MAC context, so its commands go out
                // unconverted and its payload is cut like a framed reply.
                f_ContextIsMac = false;

                // Ref. driver
                RefDriver = CTE_MiCom2022.__MACEXPERT__;
                _Timeout = __TIMEOUT_MAC23__;
                BaudRate = "38400";
                Reset(Flag.cs_PROTOCOLEFAILED);
            }
            else if (driver_.CompareTo("SIMULATION") == 0)
            {
                // protocole
                Current_driver = DriverOrProtocol.SIMULATION;

                // No analyser is installed; Send_Internal returns before any transmission for this
                // driver, and Open and Close do nothing.
                DelegateSur_Analyse = null;

                f_Need_Check_LG_CHK = false;
                f_ContextIsMac = false;

                // Ref. driver
                RefDriver = 0;
                _Timeout = __TIMEOUT_DEFAUT__;
                BaudRate = "9600";
                Reset(Flag.cs_PROTOCOLEFAILED);
            }
            else
            {
                // The previous analyser, reference code, timeout and rate stay in place. Only the
                // driver name becomes Unknow.
                f_ProtocoleFailed = true;
                Current_driver = DriverOrProtocol.Unknow;
                Set(Flag.cs_PROTOCOLEFAILED, true);
            }
        }

        #endregion //------------------------------------------- Status




        //------------------------------------------  COM_A
        #region //------------------------------------------------ COM_A

        //****************************  Methodes
        //--------------------------------------- Close
        /// <summary>
        /// Ferme le canal de communication avec l'axon 
        /// </summary>
        /// <returns>Statut de la cloture de port</returns>
        /// \ingroup Communication
        public int Close()
        {
            // check shunt
            if (Current_driver == DriverOrProtocol.SIMULATION)
                return (__ok__);

            // The handler is removed before closing because Open adds it again on every call;
            // without this, each reply would be analysed once per earlier Open.
            my_SerialPort.DataReceived -= Reception;

            f_CloseFailed = false;
            try
            {
                my_SerialPort.Close();
            }
            catch
            {
                f_CloseFailed = true;
            }

            // The close bit follows the outcome: it is set on failure and cleared on success.
            Set(Flag.cs_CLOSE, f_CloseFailed);

            if (f_CloseFailed)
                _cptBrut[(int)ComStatCPT.c_fd]++;

            return ((int)_Status);
        }

        //--------------------------------------- Open
        /// <summary>
        /// Ouvre le canal de communication avec un axon
        /// </summary>
        /// <param name="driver_">Un driver est associé à un baudrate (axon = xon, 9600)</param>
        /// <param name="portname_">Port Com à utiliser COMx x=1,...,8</param>
        /// <param name="baudrate_">Vitesse du canal de communication</param>
        /// <returns>Status d'ouverture de port</returns>
        /// \ingroup Communication
        public int Open(string driver_, string portname_, string baudrate_)
        {
            // The status is cleared at the start, so it reports only on this open.
            _Status = __ok__;

            // Allows 15 consecutive timeouts before the com-lost bit is raised.
            Timeout_Cpt = __TIMEOUT_CPTMAX__;

            // check shunt : the SIMULATION driver is set here and no port is touched
            if (driver_.ToUpper().CompareTo("SIMULATION") == 0)
            {
                // The SIMULATION driver is set without touching the port, and IsOpen then reads
                // true.
                DriverMidi = driver_;
                return ((int)_Status);
            }

            // An open port is closed first. If that fails, Open returns with the close bit set and
            // does not try to open.
            if (IsOpen)
            {
                Close();


                if (f_CloseFailed)
                    return ((int)_Status);
            }

            // The receive buffer and its indexes are cleared, so no byte from an earlier session
            // is analysed.
            for (int i = 0; i < _MAXCOUNT_; i++)
            {
                BUFCOM[i] = 0;
            }

            Idx_BufCom = 0;
            Cpt_BufCom = _MAXCOUNT_;
            Idx_Analyse = 0;

            // Evenement lecture au plus tot !!    (anticiper la reception ?)
            // Removed first : an Open that failed left it added, with no Close to remove it
            my_SerialPort.DataReceived -= Reception;
            my_SerialPort.DataReceived += Reception;

            // $--$ 23/09
            PortName = portname_;
            // The driver must be set before the baud rate, because setting the driver loads that
            // driver's default rate, which an explicit rate then overrides (null keeps the default).
            DriverMidi = driver_;
            if (baudrate_ != null)
                BaudRate = baudrate_;

            // A setter failure stops before the port is opened, and its bit is already in the
            // status.
            if (f_BaudRateFailed | f_PortNameFailed | f_ProtocoleFailed)
            {
                return ((int)_Status);
            }

            f_OpenFailed = false;
            try
            {
                my_SerialPort.Open();
            }
            catch
            {
                f_OpenFailed = true;
            }

            // A set open bit means the open failed, and a cleared one means success.
            Set(Flag.cs_OPEN, f_OpenFailed);

            if (f_OpenFailed)
                _cptBrut[(int)ComStatCPT.o_fd]++;

            return (int)_Status;
        }

        /// <summary>
        /// Ouvre le canal de communication avec un axon
        /// </summary>
        /// <param name="driver_">Un driver est associé à un baudrate (axon = xon, 9600)</param>
        /// <param name="portname_">Port Com à utiliser COMx x=1,...,8</param>
        /// <returns>Status d'ouverture de port</returns>
        /// \ingroup Communication
        public int Open(string driver_, string portname_)
        {
            // Passes the rate the port has now, so it overrides the default rate that the driver
            // setter loads inside Open.
            return Open(driver_, portname_, BaudRate);
        }

        /// <summary>
        /// Ouvre le canal de communication avec un axon
        /// La vitesse est associé au type d'appareil
        /// </summary>
        /// <param name="driver_">Un driver est associé à un baudrate (axon = xon, 9600)</param>
        /// <returns>Status d'ouverture de port</returns>
        /// \ingroup Communication
        public int Open(string driver_)
        {
            // null keeps the new driver's default rate, and the port name stays the current one.
            return Open(driver_, PortName, null);
        }

        /// <summary>
        /// Ouvre le canal de communication par defaut associé
        /// au driver et au port par defaut
        /// </summary>
        /// <returns>Status d'ouverture de port</returns>
        /// \ingroup Communication
        public int Open()
        {
            // Reopens with the current driver, port and rate. If the driver is Unknow, the setter
            // rejects that name and Open returns with the protocol bit set.
            return Open(DriverMidi, PortName, BaudRate);
        }

        //--------------------------------------- PortName : ecriture_Set, lecture_Get
        /// <summary>
        /// Commutateur pour Port communication
        /// </summary>
        /// \ingroup Communication
        public string PortName
        {
            get {
                return my_SerialPort.PortName;
            }
            set
            {
                f_PortNameFailed = false;
                try
                {
                    // An exception from the port, such as a name change while it is open, sets the
                    // port-name bit and keeps the old name.
                    my_SerialPort.PortName = value;
                }
                catch
                {
                    f_PortNameFailed = true;
                }

                Set(Flag.cs_PORTNAME, f_PortNameFailed);
            }
        }

        //------------------------------------------- BaudRate : ecriture_Set, lecture_Get

        /// <summary>
        /// Commutateur pour baudrate communication
        /// </summary>
        /// \ingroup Communication
        public string BaudRate
        {
            get
            {
                return my_SerialPort.BaudRate.ToString();
            }
            set
            {
                f_BaudRateFailed = false;

                // The rate can only change while the serial port is closed; otherwise the baudrate
                // bit is set and the rate is kept. The SIMULATION driver touches no port.
                if (!my_SerialPort.IsOpen)
                {
                    int
                        v_uart;
                    // Text that is not an integer fails without touching the port.
                    if (int.TryParse(value, out v_uart) )
                    {
                        try
                        {
                            // The port throws on a rate it refuses, such as zero or a negative
                            // value, which sets the baudrate bit.
                            my_SerialPort.BaudRate = v_uart;
                        }
                        catch
                        {
                            f_BaudRateFailed = true;
                        }
                    }
                    else
                    {
                        f_BaudRateFailed = true;
                    }
                }
                else
                {
                    f_BaudRateFailed = true;
                }

                Set(Flag.cs_BAUDRATE, f_BaudRateFailed);
            }
        }

        //------------------------------------------- TimeOut
        /// <summary>
        /// Timeout
        /// </summary>
        /// \ingroup Communication
        public int TimeOut
        {
            get
            {
                return _Timeout;
            }
            set
            {
                // Values outside 10..30000 ms leave the timeout unchanged and set the over-range
                // bit.
                if (value >= __TIMEOUT_MIN__ & value <= __TIMEOUT_MAX__)
                {
                    // A valid value also clears the over-range bit left by an earlier invalid one.
                    _Timeout = value;
                    Reset(Flag.cs_OVERRANGE);
                }
                else
                {
                    Set(Flag.cs_OVERRANGE, true);
                }
            }
        }

        //------------------------------------------- Reponse
        /// <summary>
        /// Reception de donnée, une chaine de caractère avec les valeurs demandée
        /// </summary>
        /// \ingroup Communication
        public string Reponse
        {
            get
            {
                return RepBrute;
            }
        }

        internal void ReinitRepBrute()
        {
            // Sets the reply text to a placeholder of eight spaces.
            RepBrute = "        ";
        }

        private void SetViewAscii(bool value)
        {
            f_ViewASCII = value;
        }

        private void Set_PtrAsciiViewDisplay(PtrDisplay.TypeDelegate_AsciiViewDisplay _unpointeur)
        {
            DelegateSur_AsciiViewDisplay = _unpointeur;
        }

        #endregion //------------------------------------------- COM_A



        //------------------------------------  COM_B
        #region //------------------------------------------------ COM_B

        //****************************  Methodes
        //------------------------------------ IsOpen
        /// <summary>
        /// Etat de la com : c'est la com ouverte ?
        /// </summary>
        /// <returns>Retourne si le port est ouvert ou ferme</returns>
        /// \ingroup Communication
        public bool
        IsOpen
        {
            get
            {
                // The SIMULATION driver always reads as open, so Send_Internal gets past its open
                // check and then returns with a clear status.
                if (Current_driver == DriverOrProtocol.SIMULATION)
                    return (true);

                return (my_SerialPort.IsOpen);
            }
        }

        //------------------------------------ Emission_Reception
        /// <summary>
        /// Envoi une commande au systeme et attend la reponse
        /// </summary>
        /// <param name="commande_">string ancii contenant des valeurs definît dans le protocole</param>
        /// <returns>Le status: 0, il n'y a aucun soucis, le systeme fonctionne et l'échange a bien fonctionné </returns>
        /// \ingroup Communication
        public int
            Send(string commande_)
        {
            // In MAC23/MAC34 context, text carrying the "~MacExpert" marker is sent as a raw
            // expert frame without the marker; anything else goes through the converter.
            if (f_ContextIsMac)
            {
                if (commande_.Contains("~MacExpert"))
                {
                    commande_ = commande_.Replace("~MacExpert", "");
                    f_SendByMacExpert = true;
                    // The frame goes out as the caller wrote it, with only the framing from
                    // Formattage added, and its reply is kept as received.
                    Send_Internal(commande_);
                }
                else
                {
                    // create mac converter
                    if (!f_MacConverterIsCreate)
                    {
                        // The converter is built on first use only. Later sends reuse its lists
                        // after Init_or_Reinit.
                        Mac23_34Converter();
                    }

                    // Cleared before the conversion. A parse error leaves the converter-error bit,
                    // while each frame sent clears the status again, so only the last frame's
                    // outcome remains.
                    _Status = __ok__;
                    Convert(commande_);
                }
            }
            else
            {
                // Outside MAC context the reply text is cleared first, so a timeout or system
                // error leaves Reponse empty rather than showing the previous reply.
                RepBrute = string.Empty;
                // Both converter flags are cleared, so the reply is handled as a plain one.
                f_SendByMacConverter = false;
                f_SendByMacExpert = false;
                Send_Internal(commande_);
            }
            // In MAC context with several frames, this is the status of the last frame sent, plus
            // the converter bit.
            return (Status);
        }

        /// <summary>
        /// Dialogue avec un axon (Envoi et attente reponse)
        /// </summary>
        /// <param name="commande_">Commande envoyé à l'axon</param>
        /// <param name="retour_">Reponse de l'axon à la commande</param>
        /// <returns>Etat de la communication serie</returns>
        /// \ingroup Communication
        public int Dialog(string commande_, ref string retour_)
        {
            int _status =
                Send(commande_);

            // Read after Send returns, so it holds the final reply, converted when the converter
            // built an answer.
            retour_ = Reponse;

            return _status;
        }

        #endregion //------------------------------------------- COM_B



        //-------------------------------------------  Statistiques
        #region //------------------------------------------------ Statistiques

        private enum
            ComStatCPT
        {
            /// <summary>
            /// Each value indexes _cptBrut. dbg counts late reply signals that Emission_Thread
            /// drops before a write.
            /// </summary>
            TotalSend = __I_TotalSend__,
            Correct = __I_Correct__,
            Failed = __I_Failed__,
            TimeOut = __I_TimeOut__,
            BadLng = __I_BadLng__,
            BadChk = __I_BadChk__,
            e_fd = __I_EmissFailed__,
            o_fd = __I_OpenFailed__,
            c_fd = __I_CloseFailed__,
            r_fd = __I_ReadFailed__,
            dbg  = __I_DBG__,
            /// <summary>
            /// last only fixes the count: Create_Structures sizes the counters from the number of
            /// names, which is 12 including last.
            /// </summary>
            last = 11
        }

        private string[]
            ListeOfCptName;

        /// <summary>
        /// _cptBrut holds one counter per ComStatCPT name. _shortCpt[0] counts good exchanges and
        /// _shortCpt[1] failed ones.
        /// </summary>
        private int[]
            _cptBrut,
            _shortCpt;

        private int
            NbCpt;

        internal string[]
            CptName
        {
            get
            {
                return Enum.GetNames(typeof(ComStatCPT));
            }
        }

        /// <summary>
        /// OkNok and Cpt return the live arrays, not copies, so a caller sees later counts and can
        /// also change them.
        /// </summary>
        internal int[]
            OkNok
        {
            get
            {
                return _shortCpt;
            }
        }

        internal int[]
            Cpt
        {
            get
            {
                return _cptBrut;
            }
        }
        /// <summary>
        /// Methode permettant de remettre à zero les statistiques sur une communication
        /// </summary>
        /// \ingroup Communication_Parametrage_et_Statistique
        internal void
            ResetStatistique()
        {
            RazCpt();
        }

        //********************************* RazCpt
        private void RazCpt()
        {
            // Zeroes every counter and both short counts. The status word is not touched.
            for (int i = 0; i < NbCpt; i++)
            {
                _cptBrut[i] = 0;
            }
            _shortCpt[0] = 0;
            _shortCpt[1] = 0;
        }
        #endregion //----------------------------------------- Statistiques



        //-------------------------------------------  INIT des Globales
        #region //------------------------------------------------ INIT des Globales

        //********************************* Initialisation_des_Globales
        private void Initialisation_des_Globales()
        {
            // Resets flags and indexes only. Create_Structures builds the port and counters, and
            // the constructors call this method first.
            f_RecepIsDone = false;

            Idx_BufCom = 0;
            Cpt_BufCom = _MAXCOUNT_;
            Idx_Analyse = 0;

            // 255 chars is enough for every analyser cap: 16 for MIBL and 230 for the XON
            // analysers.
            Reception_BRUT = new char[_IMAX_MAC23_];
            BUFCOM = new byte[_MAXCOUNT_];

            // $--$ debug
            f_OutputIsUsed = false;

            // Init_protection
            f_SystemError = false;
            f_TimeOutError = false;
            f_TrameEWU = false;
            f_BaudRateFailed = false;
            f_PortNameFailed = false;
            f_ProtocoleFailed = false;
            f_CloseFailed = false;
            f_ContextIsMac = false;

            f_Need_Check_LG_CHK = false;

            // mac converter
            f_MacConverterIsCreate = false;

            // f_Serimer
            f_Serimer__CmdeQ = false;

            // $--$ ascii view
            f_ViewASCII = false;

            f_RecepIsDone = false;

            Timeout_Cpt = __TIMEOUT_CPTMAX__;

            XoffState = 0;
            // The analysers that keep a state all begin by waiting for the ACK byte.
            Etat_Reception = __WAITACK_;

        } // Initialisation_des_Globales

        #endregion //----------------------------  INIT des Globales

        //-------------------------------------------  INIT des Structures
        #region //------------------------------------------------ INIT des Structures

        //********************************* Create_Structures
        private void Create_Structures()
        {
            // conf Statistiques
            ListeOfCptName = Enum.GetNames(typeof(ComStatCPT));
            // The counter count comes from the enum names, so adding a ComStatCPT member adds a
            // counter.
            NbCpt = ListeOfCptName.Length;

            _cptBrut = new int[NbCpt];
            _shortCpt = new int[2];

            // config com by default
            my_SerialPort = new SerialPort("none", _BAUDRATE_, Parity.None, 8, StopBits.One);
            // AutoReset: one Set releases one waiting thread, and the handle then closes again. A
            // Set with no waiter stays pending until the next wait, which is why Emission_Thread
            // clears it before writing.
            ewh_SynchroThread = new EventWaitHandle(false, EventResetMode.AutoReset);

            RazCpt();

            // Default reply timeout of 500 ms until a driver is set.
            _Timeout = __TIMEOUT_DEFAUT__;

            // $--$ init structure (pas le delegate)
            Set_PtrAsciiViewDisplay(PlaceHolder_AsciiViewDisplay);

        }   // Create_Structures

        #endregion //----------------------------  INIT des Structures



        //-------------------------------------------  Com.ASM1
        #region //------------------------------------------------ Com.ASM1

        //****************************                       Code Relatif à la Communication
        //****************************  TX
        //-------------------------------------- Methodes d'émission
        //************************************************** Send_Internal
        private int
            Send_Internal(string data)
        {
            // $--$ reset diag
            _Status = 0;

            // A closed port sets the open bit and an empty reply, and no counter moves.
            if (!IsOpen)
            {
                Set(Flag.cs_OPEN, true);
                RepBrute = string.Empty;
                return (int)_Status;
            }

            // check boucycl
            if (Current_driver == DriverOrProtocol.SIMULATION)
            {
                // SIMULATION returns with a clear status and leaves the reply text as it was.
                return (int)_Status;
            }
            
            // Counts each send that reaches the line, whatever its outcome.
            _cptBrut[(int)ComStatCPT.TotalSend]++;

            // check Serimer Q no quick
            if (Current_driver == DriverOrProtocol.SERIMER && data.Length > 2)
            {
                // For SERIMER the analyser needs to know whether a data frame follows the ACK,
                // which holds when the third command character is Q.
                f_Serimer__CmdeQ = (data[2] == 'Q');
            }

            // Reception indexes and state are reset before sending, so that bytes of the new reply
            // start a new frame.
            Idx_Analyse = 0;
            idx_ReceptionBRUT = 0;
            f_TrameEWU = false;

            Idx_BufCom = 0;
            Etat_Reception = __WAITACK_;

            NbRecepChar = 0;

            // The frame is written and awaited on a new thread while this thread joins it, so the
            // caller stays blocked for the whole exchange.
            SendThread = new Thread(Emission_Thread);
            SendThread.Start(Formattage(data));

            // $--$ Attention ici règle le timeout dur : 10000 ms !!
            if (!SendThread.Join(10000))
            {
                // A worker still running after 10 s turns the exchange into a system error.
                f_SystemError = true;
            }

            // A write failure or the join limit counts as a failed exchange and raises com-lost at
            // once, without the countdown that timeouts use.
            if (f_SystemError)
            {
                f_SystemError = false;
                _cptBrut[(int)ComStatCPT.Failed]++;
                _shortCpt[1]++;  // 1++
                Set(Flag.cs_SYSTEM, true);
                Set(Flag.cs_COMLOST, true);
                Reset(Flag.cs_TIMEOUT);
                Reset(Flag.cs_UNEXPECTED);

                NbRecepChar = 0;
                // With the system bit set this returns at once and leaves the reply text
                // untouched.
                ExtractReponseIfNeeded();
                return ((int)_Status);
            }

            if (f_TimeOutError)
            {
                f_TimeOutError = false;
                _cptBrut[(int)ComStatCPT.Failed]++;
                _shortCpt[1]++;  // 1++
                // Each timeout counts down Timeout_Cpt. The 15th in a row raises com-lost, and an
                // exchange that ends without timeout or system error puts the count back to 15.
                Set(Flag.cs_TIMEOUT, true);
                // $--$ 09/05/10
                Set(Flag.cs_COMLOST, (--Timeout_Cpt <= 0));
                Reset(Flag.cs_SYSTEM);
                Reset(Flag.cs_UNEXPECTED);

                NbRecepChar = 0;
                ExtractReponseIfNeeded();
                return ((int)_Status);
            }

            // An unexpected frame still counts as an exchange, but as a failed one.
            if (f_TrameEWU)
            {
                _cptBrut[(int)ComStatCPT.Failed]++;
                _shortCpt[1]++;  // 1++
            }
            else
            {
                _cptBrut[(int)ComStatCPT.Correct]++;
                _shortCpt[0]++; // 0++
            }

            Reset(Flag.cs_TIMEOUT);
            Reset(Flag.cs_SYSTEM);

            // $--$ 09/05/10
            Timeout_Cpt = __TIMEOUT_CPTMAX__;

            // Taken only from the analyser's flag. Setting it raises the failed bit through Set,
            // and ExtractReponseIfNeeded then keeps the reply text unchanged.
            Set(Flag.cs_UNEXPECTED, f_TrameEWU);

            // $--$ set si reponse
            Set(Flag.cs_REPONSE, NbRecepChar != 0);


            // $--$ 23/12/09 infos
            Recep = Reception_BRUT;

            // $--$ caractère pour acquitter les reponses
            if ((Current_driver == DriverOrProtocol.SM4F) && Is(Flag.cs_REPONSE))
            {
                // SM4F expects an ACK byte from the host after each reply it sends.
                my_SerialPort.Write("\x06");
            }

            // Runs the length and checksum checks and cuts Reponse from the frame.
            ExtractReponseIfNeeded();
            return ((int)_Status);
        }

        /// <summary>
        /// The sum of character codes kept to its low byte; for example "AB" gives 65+66 = 131,
        /// sent as "83".
        /// </summary>
        private int CheckSum(string _theData)
        {
            int _index,
                _CheckSum = 0;
            for (_index = 0; _index < _theData.Length; _index++)
            {
                _CheckSum += _theData[_index];
            }
            return _CheckSum & 0xFF;
        }

        //************************************************** Formattage
        // $--$ vient ajouter aux commandes passé par l'utilisateur 
        // $--$ les octets necessaires à la formation de la trame
        private string
            Formattage(string _AppCmde)
        {
            string
               _UartCmde = string.Empty;
            int
                _Lng = _AppCmde.Length;
            // Every named driver except SIMULATION has a case. Send_Internal returns before this
            // for SIMULATION, and Unknow gets an empty frame.
            switch (Current_driver)
            {
                case DriverOrProtocol.XON:
                case DriverOrProtocol.MIP:
                case DriverOrProtocol.DMAC:
                case DriverOrProtocol.BMAC:
                case DriverOrProtocol.MICROMAC17:
                case DriverOrProtocol.MAC23:
                case DriverOrProtocol.MAC34:
                case DriverOrProtocol.SERIMER:
                case DriverOrProtocol.MACEXPERT:
                case DriverOrProtocol.BOOT:
                case DriverOrProtocol.SM4F:
                    // STX, three length digits, text, two hex checksum digits, ETX: "AB" goes out
                    // as STX "002AB83" ETX.
                    _UartCmde = "\x02" + _Lng.ToString("D3") + _AppCmde + CheckSum(_AppCmde).ToString("X2") + "\x03";
                    break;

                case DriverOrProtocol.MIMU:
                case DriverOrProtocol.MIBL:
                    // MIMU and MIBL take the text followed by a carriage return only.
                    _UartCmde = _AppCmde + "\x0D";
                    break;

                case DriverOrProtocol.DPM8600:
                    if (_AppCmde.IndexOf('=') != -1)
                    {
                        // DPM8600 writes carry '='; plain reads are sent as "=0".
                        _UartCmde = ":" + _AppCmde + ",\r\n";
                    }
                    else
                    {
                        // For example "V1" goes out as ":V1=0,\r\n".
                        _UartCmde = ":" + _AppCmde + "=0,\r\n";
                    }
                    break;
            }
            return (_UartCmde);
        }

        //-------------------------------------- Methodes de reception
        private void ExtractReponseIfNeeded()
        {
            // Nothing is extracted after a system error, a timeout or an unexpected frame, and
            // Reponse keeps whatever it held.
            if (Is(Flag.cs_SYSTEM))
            {
                return;
            }

            if (Is(Flag.cs_TIMEOUT))
            {
                return;
            }

            if (Is(Flag.cs_UNEXPECTED))
            {
                return;
            }

            if (Is(Flag.cs_REPONSE))
            {

                // For framed drivers the three characters after STX are the length in decimal, so
                // "011" gives 11.
                if (f_Need_Check_LG_CHK)
                {

                    // Check LNG
                    int _lng = (Recep[1] - 0x30) * 100 + (Recep[2] - 0x30) * 10 + (Recep[3] - 0x30);
                    // A length of zero, or digits that read as negative, is an error.
                    if (_lng <= 0)
                    {
                        Set(Flag.cs_ERRLNG, true);
                    }

                    // MIP
                    if (RefDriver == CTE_MiCom2022.__MIP505_S1__)
                    {
                        // MIP replies must carry exactly 15 characters.
                        if (_lng != 15)
                        {
                            Set(Flag.cs_ERRLNG, true);
                        }
                    }
                    // MAC23 / MAC34
                    else
                        if (RefDriver == CTE_MiCom2022.__MAC23__ | RefDriver == CTE_MiCom2022.__MAC34__)
                    {
                        // MAC23 and MAC34 replies must have a payload of 11 characters: a two-char
                        // address, a separator and eight hex digits, as sliced below.
                        if (_lng != 11)
                        {
                            Set(Flag.cs_ERRLNG, true);
                        }
                    }
                    else
                        if (_lng > __LG_TRAMEXONXOFF__)
                    {
                        // Other checked drivers accept up to 230 characters, the cap of the XON
                        // analysers.
                        Set(Flag.cs_ERRLNG, true);
                    }

                    // ------------------------- Exit Si Echec
                    if (Is(Flag.cs_ERRLNG))
                    {
                        _cptBrut[(int)ComStatCPT.BadLng]++;
                        return;
                    }

                    // calcul check
                    int
                        My_Chk = 0;
                    // Sums the payload, which starts after STX and the three length digits, and
                    // keeps the low byte, as CheckSum does when sending.
                    for (int i = 0; i < _lng; i++)
                    {
                        My_Chk += Recep[i + 4];
                    }
                    My_Chk &= 0xFF;

                    // get check
                    int
                        _A, _B, _Chk;

                    // The two checksum characters follow the payload at offsets length+4 and
                    // length+5. For a payload of 11 they sit at 15 and 16.
                    _A = Recep[_lng + 4];
                    _B = Recep[_lng + 5];
                    // The checksum digits are read as uppercase hex; 0x37 maps 'A' to 10.
                    _A = (_A <= 0x39) ? (_A - 0x30) : (_A - 0x37);
                    _B = (_B <= 0x39) ? (_B - 0x30) : (_B - 0x37);
                    _Chk = _A * 16 + _B;

                    // compare check
                    if (My_Chk != _Chk)
                    {
                        Set(Flag.cs_ERRCHK, true);
                        _cptBrut[(int)ComStatCPT.BadChk]++;
                        return;
                    }

                }
                else
                {
                    //---------------------  Special MIBL
                    if (RefDriver == CTE_MiCom2022.__MIBL__ && NbRecepChar != 10)
                    {
                        // A MIBL reply must be exactly 10 characters. A MIMU reply must be 8, the
                        // count Analyse_MIMU sets for any non-empty reply.
                        Set(Flag.cs_ERRLNG, true);
                        _cptBrut[(int)ComStatCPT.BadLng]++;
                        return;
                    }

                    //---------------------  Special MIMU
                    if (RefDriver == CTE_MiCom2022.__MIMU__ && NbRecepChar != 8)
                    {
                        Set(Flag.cs_ERRLNG, true);
                        _cptBrut[(int)ComStatCPT.BadLng]++;
                        return;
                    }
                    
                }
            }       // cs_REPONSE

            // Second pass: the reply is cut by reference code. The length and checksum failures
            // above have already returned.
            if (Is(Flag.cs_REPONSE))
            {
                // MIP
                if (RefDriver == CTE_MiCom2022.__MIP505_S1__)
                {
                    // The MIP payload is the 15 characters after STX and the length digits.
                    RepBrute = new string(Recep, 4, 15);
                }
                // MIBL
                if (RefDriver == CTE_MiCom2022.__MIBL__)
                {
                    RepBrute = new string(Recep, 0, NbRecepChar);
                }
                // MIMU
                if (RefDriver == CTE_MiCom2022.__MIMU__)
                {
                    RepBrute = new string(Recep, 0, NbRecepChar);
                }
                else
                    // XON
                    if (RefDriver == CTE_MiCom2022.__XON_BOOT__)
                {
                    // The stored frame is STX, three length digits, payload, two checksum digits
                    // and the ETX byte (the XON end byte is not stored), so NbRecepChar - 7 is the
                    // payload length.
                    RepBrute = new string(Recep, 4, (NbRecepChar - 7));
                }
                else
                        // SM4F
                        if (RefDriver == CTE_MiCom2022.__SM4F__)
                {
                    RepBrute = new string(Recep, 4, (NbRecepChar - 7));
                }
                else
                            // DMAC
                            if (RefDriver == CTE_MiCom2022.__BDU_MAC__)
                {
                    // DMAC, BMAC and MICROMAC17 share this branch through their common reference
                    // code.
                    RepBrute = new string(Recep, 4, (NbRecepChar - 7));
                }
                else
                                // SERIMER
                                if (RefDriver == CTE_MiCom2022.__SERIMER__)
                {
                    // The SERIMER frame ends on ETX, which is not stored, so only 6 characters
                    // surround the payload.
                    RepBrute = new string(Recep, 4, (NbRecepChar - 6));
                }
                else
                                    // MAC23 / MAC34
                                    if (RefDriver == CTE_MiCom2022.__MAC23__ | RefDriver == CTE_MiCom2022.__MAC34__)
                {
                    // explícitement pour "2 long version" :)
                    RepBrute = new string(Recep, 4, (NbRecepChar - 7));

                    if (f_SendByMacConverter)
                    {
                        f_SendByMacConverter = false;
                        // The address is taken from characters 0..1 and the parameter from
                        // characters 3..10.
                        if (MacConvert_BuildReponse(RepBrute.Substring(0, 2), RepBrute.Substring(3, 8)))
                        {
                            // When the converter built an answer, it replaces the raw payload.
                            RepBrute = MacCnv__FinalReponse;
                        }
                    }

                    if (f_SendByMacExpert)
                    {
                        f_SendByMacExpert = false;
                    }
                }
                else
                                        // DPM8600
                                        if (RefDriver == CTE_MiCom2022.__DPM8600__)
                {
                    // DPM8600 keeps the whole line without the LF. A CR before it is part of the
                    // text.
                    RepBrute = new string(Recep, 0, NbRecepChar);
                }
                else
                                                // Mac Expert
                                                if (RefDriver == CTE_MiCom2022.__MACEXPERT__)
                {
                    RepBrute = new string(Recep, 4, (NbRecepChar - 7));
                }
            }
            else
            {
                // Seven spaces stand for an exchange that carried no reply characters.
                RepBrute = "       ";
            }
        }

        //--------------------------------------------- 
        private void Emission_Thread(object _data)
        {
            {
                // $--$ le set truandé : a late signal is dropped before the write, so that a quick
                // reply to this command is not taken for it
                if (ewh_SynchroThread.WaitOne(0))
                {
                    _cptBrut[(int)ComStatCPT.dbg]++;
                }

                try
                {
                    // The write runs on this worker, so the caller waits in Join under its own
                    // hard limit.
                    my_SerialPort.Write((string)_data);
                }
                catch
                {
                    // A write failure sets the system flag, which Send_Internal checks after Join.
                    f_SystemError = true;
                }

                if (f_SystemError)
                {
                    _cptBrut[(int)ComStatCPT.e_fd]++;
                    return;
                }

                // Waits for Reception to signal a complete frame, for at most the driver's timeout
                // in ms.
                if (!ewh_SynchroThread.WaitOne(_Timeout))
                {
                    f_TimeOutError = true;
                    _cptBrut[(int)ComStatCPT.TimeOut] += 1;
                    return;
                }

            }
        }   // Emission_Thread

        //*******************************************************     Reception
        private int bytesRead;

        /// <summary>
        /// Methode permettant la reception des messages envoyés par l'axon
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// \ingroup none
        private void Reception(object sender, SerialDataReceivedEventArgs e)
        {
            // $--$ lit les evenements Char, Eof
            // $--$ attention à la config de my_SerialPort.ReceivedBytesThreshold = 1;

            if (e.EventType == SerialData.Chars)
            {
                SerialPort
                    mosp;

                // $--$ lit techniquement le port par lequel le message est arrivé
                mosp = (SerialPort)sender;

                // Set first, so a failed read adds nothing to the indexes below.
                bytesRead = 0;

                try
                {
                    // Bytes are appended after those already received; Cpt_BufCom is the room left
                    // in BUFCOM.
                    bytesRead = mosp.Read(BUFCOM, Idx_BufCom, Cpt_BufCom);
                }
                catch
                {
                    _cptBrut[(int)ComStatCPT.r_fd]++;
                }

                // Both indexes move by the number of bytes read, which keeps the next read after
                // the bytes already received.
                Idx_BufCom += bytesRead;
                Cpt_BufCom -= bytesRead;

                // $--$ analyse le buffer de reception selon le mode de
                // $--$ selon le Driver/protocole

                DelegateSur_Analyse();

                // $--$ si fin de reception, envoyer le signal en attente
                if (f_RecepIsDone)
                {
                    // Once a frame is complete, the next reply is written from the start of the
                    // buffer.
                    Idx_BufCom = 0;
                    Cpt_BufCom = _MAXCOUNT_;
                    // Releases the waiting worker. A signal with no waiter stays pending, and
                    // Emission_Thread clears it before its next write.
                    ewh_SynchroThread.Set();
                }
            }
        }
        #endregion //----------------------------------------- Com.ASM1


        //----------------------------------------------------------  MAC23
        #region //------------------------------------------------ MAC23

        //###################################################################
        //                          Analyses relatives à la communication

        //********************************* Analyse_DPM8600
        private void
            Analyse_DPM8600()
        {
            bool
                Fin_Trame = false,
                Detect_Fin_Trame;

            byte
                octetLu_;

            // Cleared first, so only an end byte met in this pass signals the worker.
            f_RecepIsDone = false;
            while (!Fin_Trame)
            {

                // Each analyser resumes at Idx_Analyse and stops when it catches up with the bytes
                // read so far, so a frame can arrive over several events.
                octetLu_ = BUFCOM[Idx_Analyse++];
                // True when this byte is the last one read so far. The loop then ends and the next
                // event resumes here.
                Detect_Fin_Trame = (Idx_Analyse == Idx_BufCom);

                // LF	0x 0A
                if (octetLu_ == __LF__)
                {
                    // LF ends the line. A CR sent before it is stored as part of the reply.
                    Fin_Trame = true;
                    f_RecepIsDone = true;

                    // A 0 char marks the end in the buffer, and NbRecepChar carries the length.
                    Reception_BRUT[idx_ReceptionBRUT] = (char)0;
                    NbRecepChar = idx_ReceptionBRUT;

                    idx_ReceptionBRUT = 0;
                    continue;
                }

                // !	0x 21
                if (octetLu_ == __MISTAKE__)
                {
                    // A '!' anywhere marks the reply as unexpected, and the byte is still stored.
                    f_TrameEWU = true;
                }

                // Sauve octet
                Reception_BRUT[idx_ReceptionBRUT++] = (char)octetLu_;
                if (idx_ReceptionBRUT == Reception_BRUT.Length)
                {
                    // When the buffer is full, the last slot is overwritten, so no write goes past
                    // its end.
                    idx_ReceptionBRUT--;
                }

                if (Detect_Fin_Trame)
                {
                    Fin_Trame = true;
                    continue;
                }
            }
        }


        // ************************************************* Analyse_MIBL0505
        private void Analyse_MIBL0505()
        {

            bool
                Fin_Trame = false,
                Detect_Fin_Trame;

            byte
                octetLu_;

            f_RecepIsDone = false;
            while (!Fin_Trame)
            {

                octetLu_ = BUFCOM[Idx_Analyse++];
                Detect_Fin_Trame = (Idx_Analyse == Idx_BufCom);

                // >	0x 3E
                if (octetLu_ == __PROMPT__)
                {
                    Fin_Trame = true;
                    f_RecepIsDone = true;

                    Reception_BRUT[idx_ReceptionBRUT] = (char)0;
                    // A '!' anywhere in the reply marks it as an error, and the reply length is
                    // reported as 0.
                    if (f_TrameEWU)
                    {
                        NbRecepChar = 0;
                    }
                    else
                    {
                        NbRecepChar = idx_ReceptionBRUT;
                    }
                    idx_ReceptionBRUT = 0;
                    continue;
                }

                // !	0x 21
                if (octetLu_ == __MISTAKE__)
                {
                    f_TrameEWU = true;
                }

                // Sauve octet
                Reception_BRUT[idx_ReceptionBRUT++] = (char)octetLu_;
                // MIBL replies are capped at 16 stored characters. Further bytes overwrite the
                // 16th.
                if (idx_ReceptionBRUT == __LG_TRAMEMIBL__)
                        {
                            idx_ReceptionBRUT--;
                        }


                if (Detect_Fin_Trame)
                {
                    Fin_Trame = true;
                    continue;
                }
            }
        }


        //******************************************** Analyse_MIMU
        private void Analyse_MIMU()
        {

            bool
                Fin_Trame = false,
                Detect_Fin_Trame = false;

            byte
                octetLu_ = 0;

            f_RecepIsDone = false;
            while (!Fin_Trame)
            {

                octetLu_ = BUFCOM[Idx_Analyse++];
                Detect_Fin_Trame = (Idx_Analyse == Idx_BufCom);

                // >	0x 3E
                if (octetLu_ == __PROMPT__)
                {
                    Fin_Trame = true;
                    f_RecepIsDone = true;

                    // A space just before the prompt means an empty reply. Otherwise the 8
                    // characters before the prompt are taken as the reply.
                    if (BUFCOM[Idx_Analyse - 2] == __SPACE__)
                    {
                        Reception_BRUT[0] = (char)0;
                        NbRecepChar = 0;
                    }
                    else
                    {
                        // Copies the nine bytes up to and including the prompt, then writes 0 over
                        // the ninth, so "...12345678>" leaves "12345678" as the reply.
                        for (int i = 0; i <= 8; i++)
                        {
                            Reception_BRUT[i] = (char)BUFCOM[Idx_Analyse - 9 + i];
                        }
                        Reception_BRUT[8] = (char)0;
                        NbRecepChar = 8;
                    }

                    // The analysis index returns to 0, together with the write index that
                    // Reception resets once the frame is done.
                    Idx_Analyse = 0;
                    continue;
                }

                // !	0x 21
                if (octetLu_ == __MISTAKE__)
                {
                    f_TrameEWU = true;
                }

                if (Detect_Fin_Trame)
                {
                    Fin_Trame = true;
                    continue;
                }

            }

            // Passes the buffer and the size of the last read to the ASCII view after every pass,
            // whether or not the reply is complete.
            DelegateSur_AsciiViewDisplay(BUFCOM, bytesRead);

        }


        // *************************************** Analyse_ACK_SERIMER
        // SERIMER differs !
        private void Analyse_ACK_SERIMER()
        {

            bool
                Fin_Trame = false,
                octetETX,
                Detect_Fin_Trame = false;

            byte
                octetLu_ = 0;

            f_RecepIsDone = false;
            while (!Fin_Trame)
            {

                octetLu_ = BUFCOM[Idx_Analyse++];
                // For SERIMER the frame ends on ETX. A first byte other than ACK also ends the
                // exchange at once.
                octetETX = (octetLu_ == __ETX__);
                Detect_Fin_Trame = (Idx_Analyse == Idx_BufCom);

                switch (Etat_Reception)
                {
                    // 0x0006 serimer ACK   (pas de Stx)
                    case __WAITACK_: // __WAITACK_

                        if (octetLu_ == __ACK__)
                        {
                            f_TrameEWU = false;
                            _DetailCr = 0;
                            if (f_Serimer__CmdeQ)
                            {
                                // A Q command expects a framed answer after the ACK, so the
                                // analyser waits for STX.
                                Etat_Reception = __WAITSTX_;
                            }
                            else
                            {
                                // An ACK ends a non-Q exchange at once, with no frame.
                                octetETX = true;
                            }
                        }
                        else
                        {
                            f_TrameEWU = true;
                            octetETX = true;

                            // The detail is 1 for a NACK and 2 for any other first byte.
                            _DetailCr = __NAK_for_acq;
                            if (octetLu_ != __NACK__)
                            {
                                _DetailCr = __OTHER_for_acq;
                            }
                        }
                        break;

                    case __WAITSTX_: // __WAITSTX_
                        if (octetLu_ == __STX__) // STX
                        {
                            if (idx_ReceptionBRUT != 0)
                                idx_ReceptionBRUT = 0;

                            Reception_BRUT[idx_ReceptionBRUT++] = (char)__STX__;
                            Etat_Reception = __WAITREP_;
                        }
                        else if (!octetETX)
                        {
                            // Any byte before STX other than ETX marks the frame unexpected and
                            // moves to end waiting.
                            f_TrameEWU = true;
                            _DetailCr |= __OTHER_for_XON;
                            Etat_Reception = __WAITEND_;
                        }
                        break;

                    case __WAITREP_: //  __WAITREP_ rep
                        if (!octetETX)
                        {
                            Reception_BRUT[idx_ReceptionBRUT++] = (char)octetLu_;
                            if (idx_ReceptionBRUT == Reception_BRUT.Length)
                            {
                                idx_ReceptionBRUT--;
                            }
                        }
                        break;

                    case __WAITEND_: //  __WAITEND_
                        f_TrameEWU = true;
                        break;
                }

                if (octetETX)
                {
                    // The end puts the state back to ACK waiting and the analysis index to 0 for
                    // the next exchange.
                    Fin_Trame = true;
                    Etat_Reception = __WAITACK_;

                    Idx_Analyse = 0;
                    f_RecepIsDone = true;

                    Reception_BRUT[idx_ReceptionBRUT] = (char)0;
                    NbRecepChar = idx_ReceptionBRUT;

                    idx_ReceptionBRUT = 0;
                    continue;
                }

                if (Detect_Fin_Trame)
                {
                    Fin_Trame = true;
                    continue;
                }

            }       // while
        }

        // **************************************** Analyse_XOFFETENDU
        private void Analyse_XOFFETENDU()
        {

            bool
                Fin_Trame = false,
                octetETX,
                Detect_Fin_Trame = false;

            byte
                octetLu_;

            f_RecepIsDone = false;
            while (!Fin_Trame)
            {

                octetLu_ = BUFCOM[Idx_Analyse++];
                // XON (26) ends the frame in every state.
                octetETX = (octetLu_ == __XON__); //  axon XON = control("Z;
                Detect_Fin_Trame = (Idx_Analyse == Idx_BufCom);

                switch (Etat_Reception)
                {
                    // 0x0006 XOFF + 0x0006 ACK
                    case __WAITACK_: // __WAITACK_

                        // A new exchange starts with no input state and an empty frame.
                        XoffState = 0;

                        if (idx_ReceptionBRUT != 0)
                        {
                            idx_ReceptionBRUT = 0;
                        }

                        // ACK leads to XOFF waiting. A NACK or an early XON also lead there but
                        // mark the frame unexpected with a detail bit. Any other byte jumps to end
                        // waiting.
                        if (octetLu_ == __ACK__)
                        {
                            f_TrameEWU = false;
                            Etat_Reception = __WAITXOFF_;
                            _DetailCr = 0;
                        }
                        else if (octetLu_ == __NACK__)
                        {
                            f_TrameEWU = true;
                            Etat_Reception = __WAITXOFF_;
                            _DetailCr = __NAK_for_acq;
                        }
                        else if (octetETX)
                        {
                            f_TrameEWU = true;
                            Etat_Reception = __WAITXOFF_;
                            _DetailCr = __XON_for_acq;
                        }
                        else
                        {
                            _DetailCr = __OTHER_for_acq;
                            f_TrameEWU = true;
                            Etat_Reception = __WAITEND_;
                        }
                        break;

                    // +XOFF/XOFFERR
                    case __WAITXOFF_:

                        // XOFFERR, an early XON or a byte without bit 7 marks the frame
                        // unexpected. All four outcomes move on to XON waiting.
                        if (octetLu_ == __XOFFERR__)
                        {
                            f_TrameEWU = true;
                            Etat_Reception = __WAITXON_;
                            _DetailCr |= __XOFFERR;
                        }
                        else if (octetETX)
                        {
                            f_TrameEWU = true;
                            Etat_Reception = __WAITXON_;
                            _DetailCr |= __XON_for_XOFF;
                        }
                        else if ((octetLu_ & _b07_) == _b07_)
                        {
                            // An XOFF with bit 7 set carries the input state; the byte is kept as
                            // sent, for example 0x81 gives X_Etat = 0x81 at the end of the frame.
                            XoffState = octetLu_;
                            Etat_Reception = __WAITXON_;
                        }
                        else
                        {
                            f_TrameEWU = true;
                            Etat_Reception = __WAITXON_;
                            _DetailCr |= __OTHER_for_XOFF;
                        }
                        break;

                    // début reception  XON ou XONERR
                    case __WAITXON_: // __WAITXON_

                        // STX starts the stored frame at 0. Other bytes before it, except XON,
                        // mark the frame unexpected.
                        if (octetLu_ == __STX__)
                        {
                            idx_ReceptionBRUT = 0;
                            Reception_BRUT[idx_ReceptionBRUT++] = (char)__STX__;
                            Etat_Reception = __WAITREP_;
                        }
                        else if (!octetETX)
                        {
                            f_TrameEWU = true;
                            _DetailCr |= __OTHER_for_XON;
                        }
                        break;

                    // reponse
                    case __WAITREP_:

                        if (!octetETX)
                        {
                            Reception_BRUT[idx_ReceptionBRUT++] = (char)octetLu_;

                            // Cap of 230 stored characters. Extra bytes overwrite the last slot.
                            if (idx_ReceptionBRUT == __LG_TRAMEXONXOFF__)
                            {
                                idx_ReceptionBRUT--;
                            }
                        }
                        break;

                    // Wait for END
                    case __WAITEND_: // __WAITEND_
                        // In end waiting, bytes are dropped until XON arrives.
                        break;
                }

                if (octetETX)
                {
                    Fin_Trame = true;
                    Etat_Reception = __WAITACK_;
                    Idx_Analyse = 0;
                    f_RecepIsDone = true;

                    // X_Etat takes this frame's input state, or 0 when no XOFF with bit 7 came,
                    // since the ACK state cleared it.
                    _X_Etat = XoffState;

                    Reception_BRUT[idx_ReceptionBRUT] = (char)0;
                    NbRecepChar = idx_ReceptionBRUT;
                    idx_ReceptionBRUT = 0;
                    continue;
                }

                if (Detect_Fin_Trame)
                {
                    Fin_Trame = true;
                    continue;
                }
            }       // while
        }

        // ************************************************* Analyse_XOFFXON   remplacé par Analyse_XOFFETENDU
        private void Analyse_XOFFXON()// integre mime avec tous les off_xon
        {

            bool
                Fin_Trame = false,
                octetETX,
                Detect_Fin_Trame = false;

            byte
                octetLu_;

            f_RecepIsDone = false;
            while (!Fin_Trame)
            {
                octetLu_ = BUFCOM[Idx_Analyse++];
                octetETX = (octetLu_ == __XON__); //  axon XON = control("Z;
                Detect_Fin_Trame = (Idx_Analyse == Idx_BufCom);

                switch (Etat_Reception)
                {

                    // 0x0006 XOFF + 0x0006 ACK
                    case __WAITACK_: // __WAITACK_

                        if (octetLu_ == __ACK__)
                        {
                            f_TrameEWU = false;
                            Etat_Reception = __WAITXOFF_;
                            _DetailCr = 0;
                        }
                        else if (octetLu_ == __NACK__)
                        {
                            f_TrameEWU = true;
                            Etat_Reception = __WAITXOFF_;
                            _DetailCr = __NAK_for_acq;
                        }
                        else if (octetETX)
                        {
                            f_TrameEWU = true;
                            Etat_Reception = __WAITXOFF_;
                            _DetailCr = __XON_for_acq;
                        }
                        else
                        {
                            _DetailCr = __OTHER_for_acq;
                            f_TrameEWU = true;
                            Etat_Reception = __WAITEND_;
                        }
                        break;

                    // +XOFF
                    case __WAITXOFF_: // __WAITXOFF_
                        // Here the plain XOFF byte (19) is expected, and it carries no input
                        // state.
                        if (octetLu_ == __XOFF__)
                        {
                            Etat_Reception = __WAITXON_;
                        }
                        else if (octetETX)
                        {
                            f_TrameEWU = true;
                            Etat_Reception = __WAITXON_;
                            _DetailCr |= __XON_for_XOFF;
                        }
                        else
                        {
                            f_TrameEWU = true;
                            Etat_Reception = __WAITXON_;
                            _DetailCr |= __OTHER_for_XOFF;
                        }
                        break;

                    // début reception  XON ou XONERR
                    case __WAITXON_: // __WAITXON_

                        if (octetLu_ == __STX__)
                        {
                            idx_ReceptionBRUT = 0;
                            Reception_BRUT[idx_ReceptionBRUT++] = (char)__STX__;
                            Etat_Reception = __WAITREP_;
                        }
                        else if (!octetETX)
                        {
                            f_TrameEWU = true;
                            _DetailCr |= __OTHER_for_XON;

                        }
                        break;

                    // reponse
                    case __WAITREP_:
                        if (!octetETX)
                        {
                            Reception_BRUT[idx_ReceptionBRUT++] = (char)octetLu_;

                            if (idx_ReceptionBRUT == __LG_TRAMEXONXOFF__)
                            {
                                idx_ReceptionBRUT--;
                            }
                        }
                        break;

                    // Wait for END
                    case __WAITEND_:
                        break;
                }

                if (octetETX)
                {
                    // The state is not reset here. Send_Internal puts it back to ACK waiting
                    // before the next send.
                    Fin_Trame = true;
                    f_RecepIsDone = true;

                    // This analyser never writes XoffState, so X_Etat gets the value last left
                    // there.
                    _X_Etat = XoffState;

                    Reception_BRUT[idx_ReceptionBRUT] = (char)0;
                    NbRecepChar = idx_ReceptionBRUT;

                    idx_ReceptionBRUT = 0;
                    continue;
                }

                if (Detect_Fin_Trame)
                {
                    Fin_Trame = true;
                    continue;
                }
            }       // while
        }

        // ********************************************** Analyse_XON_XONERREUR
        private void Analyse_XON_XONERREUR()
        {
            bool
                Fin_Trame = false,
                octetETX,
                Detect_Fin_Trame = false;

            byte
                octetLu_;

            f_RecepIsDone = false;
            while (!Fin_Trame)
            {

                octetLu_ = BUFCOM[Idx_Analyse++];
                // 2021-09   0x00 -> 0x21
                if (octetLu_ == 0)
                {
                    // A NUL byte is handled as '!' and noted with bit 2048 in DetailCr.
                    octetLu_ = __MISTAKE__;
                    _DetailCr |= __NULL_IN_TRAME__;
                }

                // The frame ends on XON or on XONERREUR; the latter also marks the reply as
                // unexpected below.
                octetETX = (octetLu_ == __XON__ || octetLu_ == __XONERREUR__);
                Detect_Fin_Trame = (Idx_Analyse == Idx_BufCom);

                switch (Etat_Reception)
                {
                    // 0x0006 XOFF + 0x0006 ACK
                    case __WAITACK_: // __WAITACK_

                        // Each byte read while waiting for the ACK restarts the stored frame at 0.
                        idx_ReceptionBRUT = 0;

                        if (octetLu_ == __ACK__)
                        {
                            f_TrameEWU = false;
                            Etat_Reception = __WAITXOFF_;
                            _DetailCr = 0;

                        }
                        else if (octetLu_ == __NACK__)
                        {
                            f_TrameEWU = true;
                            Etat_Reception = __WAITXOFF_;
                            _DetailCr = __NAK_for_acq;

                        }
                        else if (octetETX)
                        {
                            f_TrameEWU = true;
                            Etat_Reception = __WAITXOFF_;
                            _DetailCr = __XON_for_acq;

                        }
                        else
                        {
                            _DetailCr = __OTHER_for_acq;
                            f_TrameEWU = true;
                            Etat_Reception = __WAITEND_;
                        }
                        break;

                    // +XOFF
                    case __WAITXOFF_: // __WAITXOFF_

                        // Only the plain XOFF (19) is expected here. No input state is read, so
                        // XoffState is not updated.
                        if (octetLu_ == __XOFF__)
                        {
                            Etat_Reception = __WAITXON_;

                        }
                        else if (octetETX)
                        {
                            f_TrameEWU = true;
                            Etat_Reception = __WAITXON_;
                            _DetailCr |= __XON_for_XOFF;

                        }
                        else
                        {
                            f_TrameEWU = true;
                            Etat_Reception = __WAITXON_;
                            _DetailCr |= __OTHER_for_XOFF;
                        }
                        break;

                    // début reception  XON ou XONERR
                    case __WAITXON_: // __WAITXON_

                        if (octetLu_ == __STX__)
                        {
                            idx_ReceptionBRUT = 0;
                            Reception_BRUT[idx_ReceptionBRUT++] = (char)__STX__;
                            Etat_Reception = __WAITREP_;

                        }
                        else if (!octetETX)
                        {
                            f_TrameEWU = true;
                            _DetailCr |= __OTHER_for_XON;
                        }
                        break;

                    // reponse
                    case __WAITREP_: // __WAITREP_

                        if (!octetETX)
                        {
                            Reception_BRUT[idx_ReceptionBRUT++] = (char)octetLu_;

                            // At the cap the last slot is overwritten, and bit 10 records the
                            // overflow.
                            if (idx_ReceptionBRUT == __LG_TRAMEXONXOFF__)
                            {
                                idx_ReceptionBRUT--;
                                _DetailCr |= __OVERFLOW__; //  *_1024_
                            }
                        }
                        break;

                    // Wait for END
                    case __WAITEND_:
                        // In end waiting every byte marks the frame unexpected until an end byte
                        // arrives.
                        f_TrameEWU = true;
                        break;
                }

                if (octetETX)
                {
                    // $--$ XONERR ?
                    if (octetLu_ == __XONERREUR__) //  XONERR
                    {
                        // XONERREUR (23) still ends the frame, but it adds bit 4096 and the
                        // unexpected flag.
                        f_TrameEWU = true;
                        _DetailCr |= __XONisERREUR__;

                    }
                    Fin_Trame = true;
                    f_RecepIsDone = true;

                    _X_Etat = XoffState;

                    Reception_BRUT[idx_ReceptionBRUT] = (char)0;
                    NbRecepChar = idx_ReceptionBRUT;
                    idx_ReceptionBRUT = 0;
                    continue;
                }

                if (Detect_Fin_Trame)
                {
                    Fin_Trame = true;
                    continue;
                }
            }       // while
        }

        #endregion //----------------------------------------- MAC23
    }
}
