/*
 * Flashes firmware onto a serially connected device through a native helper library, and exchanges
 * short request/reply commands with the device through CommanderCOM. DownloadAsync queues
 * DownloadDevice on the thread pool. DownloadDevice then starts a 500 ms timer whose handler polls
 * the helper's byte counters, updates PercentDone and raises the progress, finish and error
 * events. Each command method parses a port number out of COMPort, opens its own CommanderCOM at
 * 9600 baud and sends one Command with address 1. Except for ResetDevice, each one also reads one
 * reply and closes the port. GetDeviceInfo decodes its reply into fields that the read-only
 * properties expose, and date and time values travel as BCD bytes via hex2bcd and bcd2hex.
 */
using System;
using System.Runtime.InteropServices;
using BRADEDEX.Communication;
using System.Timers;
using System.Threading;
using System.Runtime.CompilerServices;

namespace BRADEDEX.Download
{
    /// <summary>
    /// No port stays open between calls, since every command method opens and closes its own
    /// connection, so COMPort can be changed between calls. During a download the timer handler
    /// runs on a timer thread and writes the progress field from there.
    /// </summary>
    public class ExpressG2
    {
        /// <summary>
        /// NoDevice is the starting value, and only GetDeviceInfo replaces it, from the second
        /// reply byte.
        /// </summary>
        public enum DeviceType
        {
            Express_G2 = 0x00,
            Express_G2_BE = 0x01,
            Express_G2_Test = 0x02,
            Express_G2_Recovery = 0x03,
            FUN_G2 = 0x05,
            NoDevice = 0xFF,

        };

        /// <summary>
        /// Mirrors the Win32 SYSTEM_INFO layout field for field, so GetNativeSystemInfo can fill it
        /// by reference. Only wProcessorArchitecture is read. The IntPtr and UIntPtr fields make
        /// the struct's size follow the process's pointer width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        };

        /// <summary>
        /// Unlike GetSystemInfo, this reports the machine's own architecture even for a process
        /// running under WOW64.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);
        
        /// <summary>
        /// Win32 codes for wProcessorArchitecture, matched in GetPlatform's switch.
        /// </summary>
        internal const ushort PROCESSOR_ARCHITECTURE_INTEL = 0;
        internal const ushort PROCESSOR_ARCHITECTURE_IA64 = 6;
        internal const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;
        internal const ushort PROCESSOR_ARCHITECTURE_UNKNOWN = 0xffff;

        /// <summary>
        /// Decides which helper library's entry points are called. Any value other than X86,
        /// Unknown included, goes to the 64-bit entry points.
        /// </summary>
        enum Platform { X86, X64, Unknown };

        /// <summary>
        /// Entry points of the 32-bit flashing helper. Baud rate, firmware path and port name are
        /// passed as strings, and DownloadDevice treats any nonzero return as failure.
        /// GetWrittenBytes and GetTotalBytes are polled by the timer handler to compute progress.
        /// </summary>
        [DllImport("HCS08SPrg32.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 Download(string baudrate, string s19file, string comport);

        [DllImport("HCS08SPrg32.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 GetWrittenBytes();

        [DllImport("HCS08SPrg32.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 GetTotalBytes();
                                                                           
        /// <summary>
        /// 64-bit counterparts with the same signatures. P/Invoke loads a library on the first call
        /// into it, so only the library matching platform is ever loaded.
        /// </summary>
        [DllImport("HCS08SPrg64.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 Download64(string baudrate, string s19file, string comport);

        [DllImport("HCS08SPrg64.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 GetWrittenBytes64();

        [DllImport("HCS08SPrg64.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 GetTotalBytes64();

        /// <summary>
        /// Firmware path handed unchanged to the helper. It is set through FirmwareFile or the
        /// two-argument constructor.
        /// </summary>
        private String _s_s19file;
        /// <summary>
        /// Port name such as "COM7". The helper receives it as is, while the command methods strip
        /// "COM" and parse the rest, so "COM7" becomes port number 7. Any other non-numeric text
        /// makes Convert.ToInt32 throw.
        /// </summary>
        private String _s_comport;
        /// <summary>
        /// Speed used by the native flashing helper. Command traffic uses _i_baudrate_rs232
        /// instead.
        /// </summary>
        private int _i_baudrate_bootloader =  115200;
        /// <summary>
        /// Speed for every CommanderCOM connection the command methods open.
        /// </summary>
        private Int32 _i_baudrate_rs232 = 9600;
        /// <summary>
        /// Written by the timer handler on a timer thread and read through PercentDone.
        /// DownloadDevice resets it to 0 at the start of each run.
        /// </summary>
        private int _i_percentdone = 0;
        /// <summary>
        /// Null until the first download. Each DownloadDevice call replaces it with a new timer.
        /// </summary>
        private System.Timers.Timer _tmr_downloadstate = null;
        
        /// <summary>
        /// Filled only by a GetDeviceInfo call whose reply passes its checks. The string fields
        /// stay null until then, and a rejected call leaves the earlier values untouched.
        /// </summary>
        private String _s_CurrentCountry = null;
        private String _s_SoftwareVersion = null;
        private Boolean _b_RaceActive = false;
        private String _s_TestVersion = null;
        private String _s_HardwareVersion = null;
        private String _s_Serialnumber = null;

        /// <summary>
        /// Changes only in GetDeviceInfo, and only after the reply's status and length checks pass.
        /// </summary>
        private DeviceType _o_DeviceType = DeviceType.NoDevice;
        /// <summary>
        /// Set by both constructors from the process's bitness and the machine's architecture.
        /// </summary>
        private Platform platform;

        /// <summary>
        /// Whole percent from the last timer tick. It is refreshed every 500 ms while a download
        /// runs.
        /// </summary>
        public Int32 PercentDone
        {
            get
            {
                return _i_percentdone;
            }
        }

        /// <summary>
        /// Each command method reads this at call time, so a new value takes effect on the next
        /// call.
        /// </summary>
        public String COMPort
        {
            set
            {
                _s_comport = value;
            }
            get
            {
                return _s_comport;
            }
        }

        /// <summary>
        /// Read when DownloadDevice calls the helper, so it must be set before DownloadAsync.
        /// </summary>
        public String FirmwareFile
        {
            set
            {
                _s_s19file = value;
            }
            get
            {
                return _s_s19file;
            }
        }

        /// <summary>
        /// Two characters taken from reply bytes 14 and 15.
        /// </summary>
        public String CurrentCountry
        {
            get
            {
                return _s_CurrentCountry;
            }
        }

        /// <summary>
        /// Four characters taken from reply bytes 8 to 11.
        /// </summary>
        public String SoftwareVersion
        {
            get
            {
                return _s_SoftwareVersion;
            }
        }

        /// <summary>
        /// True when reply byte 16 was nonzero.
        /// </summary>
        public Boolean RaceActive
        {
            get
            {
                return _b_RaceActive;
            }
        }

        /// <summary>
        /// A single character taken from reply byte 12.
        /// </summary>
        public String TestVersion
        {
            get
            {
                return _s_TestVersion;
            }
        }

        /// <summary>
        /// Reply byte 13 formatted as two uppercase hex digits, so 0x1A gives "1A".
        /// </summary>
        public String HardwareVersion
        {
            get
            {
                return _s_HardwareVersion;
            }
        }

        public ExpressG2.DeviceType G2DeviceType
        {
            get
            {
                return _o_DeviceType;
            }
        }

        /// <summary>
        /// Six characters from reply bytes 2 to 7, each byte converted to one char.
        /// </summary>
        public String Serialnumber
        {
            get { return _s_Serialnumber; }
        }

        /// <summary>
        /// Returns the same field as RaceActive.
        /// </summary>
        public Boolean ActiceRace
        {
            get { return _b_RaceActive; }
        }

        /// <summary>
        /// Each event is raised on the thread that detects its condition. DownloadStateChanged and
        /// DownloadFinished come from a timer thread, DownloadError from the thread-pool thread
        /// running DownloadDevice, so UI handlers must marshal back themselves.
        /// </summary>
        public event EventHandler DownloadFinished;
        public event EventHandler DownloadStateChanged;
        public event EventHandler DownloadError;
                
        /// <summary>
        /// Only stores the port name and firmware path; nothing is opened here.
        /// </summary>
        public ExpressG2(String COMPort, String FirmwareFile)
        {
            // Setzen der Variablen
            _s_comport = COMPort;
            _s_s19file = FirmwareFile;
            platform = GetPlatform();
        }
        
        /// <summary>
        /// Leaves COMPort and FirmwareFile null. Both must be set before any command or download,
        /// because the command methods call Replace on the port name.
        /// </summary>
        public ExpressG2()
        {
            platform = GetPlatform();
        }

        /// <summary>
        /// A 32-bit process is X86, since it can load only the 32-bit helper. Otherwise uses
        /// GetNativeSystemInfo, which reports the architecture of the machine. IA64 falls
        /// through to Unknown.
        /// </summary>
        static Platform GetPlatform()
        {
            if (!Environment.Is64BitProcess)
            {
                return Platform.X86;
            }
            // Zero-initialised struct that the native call fills in place.
            SYSTEM_INFO si = new SYSTEM_INFO();
            GetNativeSystemInfo(ref si);

            switch (si.wProcessorArchitecture)
            {
                case PROCESSOR_ARCHITECTURE_INTEL:
                    return Platform.X86;
                case PROCESSOR_ARCHITECTURE_AMD64:
                    return Platform.X64;
                case PROCESSOR_ARCHITECTURE_UNKNOWN:
                default:
                    return Platform.Unknown;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. The progress timer starts before the blocking helper call,
        /// so polling overlaps the flash. A result of zero returns true and leaves the timer
        /// running, and the timer handler stops it once progress reaches 99. WaitCallbackMethod
        /// ignores the return value, so callers see the outcome only through the events.
        /// </summary>
        private Boolean DownloadDevice()
        {
            // Reset so the timer handler's change test compares against 0 for this run, not
            // against the previous run's final value.
            _i_percentdone = 0;
            // AutoReset keeps it firing every 500 ms until the handler or the error branch below
            // disables it.
            _tmr_downloadstate = new System.Timers.Timer(500);
            _tmr_downloadstate.AutoReset = true;
            _tmr_downloadstate.Elapsed += new ElapsedEventHandler(_tmr_downloadstate_Elapsed);
            _tmr_downloadstate.Enabled = true;
            Int32 result;

            if (platform == Platform.X86)
            {
                // The baud rate goes over as a decimal string, so 115200 becomes "115200".
                result = ExpressG2.Download(Convert.ToString(_i_baudrate_bootloader), _s_s19file, _s_comport);
                
            }
            else
            {
                result = ExpressG2.Download64(Convert.ToString(_i_baudrate_bootloader), _s_s19file, _s_comport);
            }
            
            // The timer is disabled before DownloadError is raised, so progress polling stops once
            // failure is known.
            if (result != 0)
            {
                _tmr_downloadstate.Enabled = false;
                if (DownloadError != null)
                {
                    DownloadError(this, new System.EventArgs());
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the total and written byte counts and converts them to whole percent.
        /// DownloadStateChanged is raised only when the percentage differs from the previous tick.
        /// Once the value reaches 99 or more, the timer is disabled and DownloadFinished is raised.
        /// A tick that reads a total of zero changes nothing.
        /// </summary>
        private void _tmr_downloadstate_Elapsed(object sender, ElapsedEventArgs e)
        {
            Int32 totalbytes;
            Int32 bytes;

            // Both counters come from the same library the download call used, chosen the same way
            // by platform.
            if (platform == Platform.X86)
            {
                totalbytes = ExpressG2.GetTotalBytes();
            }
            else
            {
                totalbytes = ExpressG2.GetTotalBytes64();   
            }

            if (platform == Platform.X86)
            {
                bytes = ExpressG2.GetWrittenBytes();
            }
            else
            {
                bytes = ExpressG2.GetWrittenBytes64();
            }

            // Kept so a change can be detected after recomputing.
            int oldpercent = _i_percentdone;
            if (totalbytes != 0) // Sicherheitsabfrage um nicht durch 0 teilen zu müssen :)
            {
                // Example: a total of 20000 and 5000 written give 100.0 / 20000 * 5000 = 25.0,
                // stored as 25. The cast truncates, so 19999 of 20000 gives 99.995 and then 99.
                _i_percentdone = (int)((100.0 / totalbytes) * bytes);
                // Das Staus hat sich verändert, also Event an Control feuern
                if (_i_percentdone != oldpercent)
                {
                    if (DownloadStateChanged != null)
                    {
                        DownloadStateChanged(this, new System.EventArgs());
                    }
                }
                // Because of the truncation above, finishing is tested at 99 rather than 100. For
                // example, 19999 of 20000 bytes already ends polling and raises DownloadFinished.
                if (_i_percentdone >= 99)
                {
                    // Timer beenden, wenn wir fertig sind!
                    _tmr_downloadstate.Enabled = false;
                    if (DownloadFinished != null)
                    {
                        DownloadFinished(this, new System.EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// Returns true at once, whatever happens later, and reports the outcome only through the
        /// three events. The false passed as state is never read by WaitCallbackMethod.
        /// </summary>
        public bool DownloadAsync()
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(WaitCallbackMethod), false);
            return true;
        }

        // This thread procedure performs the task.
        private void WaitCallbackMethod(Object data)
        {
            // The Boolean result is discarded; DownloadDevice has already raised DownloadError on
            // failure.
            DownloadDevice();
        }

        /// <summary>
        /// Sends a request with two zero data bytes and waits for one reply. Returns false when the
        /// port cannot be opened, sending fails, receiving throws, no reply arrives, or the reply's
        /// status or length is rejected. Only an accepted reply is decoded into the cached fields,
        /// and the port is closed on every path.
        /// </summary>
        public Boolean GetDeviceInfo()
        {
            // Port number parsed from the name, so "COM7" gives 7.
            CommanderCOM Commander_COM = new CommanderCOM((byte)Convert.ToInt32(_s_comport.Replace("COM", "")), _i_baudrate_rs232);
            Command m_GetDeviceData = new Command {CommandAddress = 1, StartDelemiter = Command.StartDelemiters.A_COMMAND, CommandCode = 0x01, CommandData = new byte[0x02]};

            Command m_Response;
            if (Commander_COM.Open())
            {
                if (Commander_COM.SendCommand(m_GetDeviceData) == false)
                {
                    Commander_COM.Close();
                    return false;
                }
                
                try
                {
                    // Only this receive is wrapped in a try block. Any exception closes the port
                    // and returns false.
                    m_Response = Commander_COM.ReceiveCommand();
                }
                catch
                {
                    Commander_COM.Close();
                    return false;
                }

                if (m_Response != null)
                {
                    // Status byte 0 and exactly 21 data bytes are both required, which keeps
                    // indices up to 16 in range. Bytes 17 to 20 are not read.
                    if (m_Response.CommandData[0] == 0x00 && m_Response.CommandData.Length == 21)
                    {
                        // Only the codes 0x00, 0x02 and 0x05 are mapped. Every other code yields
                        // NoDevice.
                        switch (m_Response.CommandData[1])
                        {
                            case 0x00:
                                this._o_DeviceType = DeviceType.Express_G2;
                                break;
                            case 0x02:
                                this._o_DeviceType = DeviceType.Express_G2_Test;
                                break;
                            case 0x05:
                                this._o_DeviceType = DeviceType.FUN_G2;
                                break;
                            default:
                                this._o_DeviceType = DeviceType.NoDevice;
                                break;
                        }
                        
                        // Seriennummer (6 Zeichen)
                        this._s_Serialnumber = String.Empty;
                        // Each byte becomes one char, so ASCII digits arrive as the same digits.
                        for (int i = 2; i < 8; i++)
                        {
                            this._s_Serialnumber += Convert.ToChar(m_Response.CommandData[i]);
                        }

                        // Software Version (4 Zeichen)
                        this._s_SoftwareVersion = String.Empty;
                        for (int i = 8; i < 12; i++)
                        {
                            this._s_SoftwareVersion += Convert.ToChar(m_Response.CommandData[i]);
                        }

                        // Test Version
                        this._s_TestVersion = String.Empty;
                        this._s_TestVersion += Convert.ToChar(m_Response.CommandData[12]);

                        // Hardware Version
                        this._s_HardwareVersion = String.Empty;
                        // Formatted as hex, unlike the other fields, which are copied byte for
                        // byte as characters.
                        this._s_HardwareVersion += String.Format("{0:X2}", m_Response.CommandData[13]);

                        // Länderkennung
                        this._s_CurrentCountry = String.Empty;
                        for (int i = 14; i < 16; i++)
                        {
                            this._s_CurrentCountry += Convert.ToChar(m_Response.CommandData[i]);
                        }

                        // Rennen aktiv
                        if (m_Response.CommandData[16] == 0x00)
                        {
                            this._b_RaceActive = false;
                        }
                        else
                        {
                            this._b_RaceActive = true;
                        }
                        
                    }
                    else
                    {
                        Commander_COM.Close();
                        return false;
                    }
                }
                else
                {
                    Commander_COM.Close();
                    return false;
                }
                // Success path; the failure branches above close the port before returning.
                Commander_COM.Close();
                return true;
            }
            // Close is also called when Open returned false.
            Commander_COM.Close();
            return false;
        }

        /// <summary>
        /// Sends seven data bytes: a mode byte (0x01 when FacoryReset is true, otherwise 0x00),
        /// then the local year, month, day, hour, minute and second in BCD. Returns true only when
        /// the reply's first byte is zero. A null reply throws inside the try block and becomes
        /// false, but an exception from ReceiveCommand itself is not caught here.
        /// </summary>
        public Boolean SetUpdateDate(Boolean FacoryReset)
        {
            CommanderCOM Commander_COM = new CommanderCOM((byte)Convert.ToInt32(_s_comport.Replace("COM", "")), _i_baudrate_rs232);
            Command m_SetUpdateDate = new Command {CommandAddress = 1, StartDelemiter = Command.StartDelemiters.A_COMMAND, CommandCode = 0x02};

            if (FacoryReset == false)
            {
                // The year is cut to its last two digits before conversion. For example, a year
                // ending in 47 gives "47", then byte 47, then 0x47.
                m_SetUpdateDate.CommandData = new byte[0x07]{
														   0x00,
														   hex2bcd(Convert.ToByte(Convert.ToString(System.DateTime.Now.Year).Remove(0,2))),   
														   hex2bcd((byte)System.DateTime.Now.Month),
														   hex2bcd((byte)System.DateTime.Now.Day),
														   hex2bcd((byte)System.DateTime.Now.Hour),
														   hex2bcd((byte)System.DateTime.Now.Minute),
														   hex2bcd((byte)System.DateTime.Now.Second)
														   };
            }
            else
            {
                m_SetUpdateDate.CommandData = new byte[0x07]{
														   0x01,
														   hex2bcd(Convert.ToByte(Convert.ToString(System.DateTime.Now.Year).Remove(0,2))),   
														   hex2bcd((byte)System.DateTime.Now.Month),
														   hex2bcd((byte)System.DateTime.Now.Day),
														   hex2bcd((byte)System.DateTime.Now.Hour),
														   hex2bcd((byte)System.DateTime.Now.Minute),
														   hex2bcd((byte)System.DateTime.Now.Second)
														   };
            }
            if (Commander_COM.Open())
            {
                if (Commander_COM.SendCommand(m_SetUpdateDate) == false)
                {
                    Commander_COM.Close();
                    return false;
                }
                
                Command Response = Commander_COM.ReceiveCommand();
                // The port is released straight after the reply is read, before the status check.
                Commander_COM.Close();
                try
                {
                    // Only a reply whose status byte is zero counts as success.
                    if (Response.CommandData[0] == 0x00)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
                finally
                {
                    Commander_COM.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// Sends six BCD bytes of the current local time with the year advanced by ten, so a year
        /// ending in 47 is sent as 0x57. Unlike SetUpdateDate, there is no leading mode byte.
        /// Success means a reply whose first byte is zero.
        /// </summary>
        public Boolean SetSeviceDate()
        {
            CommanderCOM Commander_COM = new CommanderCOM((byte)Convert.ToInt32(_s_comport.Replace("COM", "")), _i_baudrate_rs232);
            Command m_SetServiceDate = new Command {CommandAddress = 1, StartDelemiter = Command.StartDelemiters.A_COMMAND, CommandCode = 0x06};
            // A year ending in 95 plus ten leaves "05" after Remove, which becomes 0x05.
            m_SetServiceDate.CommandData = new byte[0x06]{
														   hex2bcd(Convert.ToByte(Convert.ToString(System.DateTime.Now.Year + 10).Remove(0, 2))),   
														   hex2bcd((byte)System.DateTime.Now.Month),
														   hex2bcd((byte)System.DateTime.Now.Day),
														   hex2bcd((byte)System.DateTime.Now.Hour),
														   hex2bcd((byte)System.DateTime.Now.Minute),
														   hex2bcd((byte)System.DateTime.Now.Second)
														   };

            if (Commander_COM.Open())
            {
                if (Commander_COM.SendCommand(m_SetServiceDate) == false)
                {
                    Commander_COM.Close();
                    return false;
                }
                
                Command Response = Commander_COM.ReceiveCommand();
                Commander_COM.Close();
                try
                {
                    if (Response.CommandData[0] == 0x00)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
                finally
                {
                    Commander_COM.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// Same six-byte BCD layout as SetSeviceDate, but with the current year unchanged. Unlike
        /// the two date setters, there is no finally block, so the port is closed once after the
        /// reply is read.
        /// </summary>
        public Boolean SetRTCTime()
        {
            CommanderCOM Commander_COM = new CommanderCOM((byte)Convert.ToInt32(_s_comport.Replace("COM", "")), _i_baudrate_rs232);
            Command m_SetRTCTime = new Command {CommandAddress = 1, StartDelemiter = Command.StartDelemiters.A_COMMAND, CommandCode = 13};
            m_SetRTCTime.CommandData = new byte[0x06]{
														   hex2bcd(Convert.ToByte(Convert.ToString(System.DateTime.Now.Year).Remove(0, 2))),   
														   hex2bcd((byte)System.DateTime.Now.Month),
														   hex2bcd((byte)System.DateTime.Now.Day),
														   hex2bcd((byte)System.DateTime.Now.Hour),
														   hex2bcd((byte)System.DateTime.Now.Minute),
														   hex2bcd((byte)System.DateTime.Now.Second)
														   };

            if (Commander_COM.Open())
            {
                if (Commander_COM.SendCommand(m_SetRTCTime) == false)
                {
                    Commander_COM.Close();
                    return false;
                }
                
                // A null reply throws inside the following try block and is reported as false.
                Command Response = Commander_COM.ReceiveCommand();
                Commander_COM.Close();
                try
                {
                    if (Response.CommandData[0] == 0x00)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// The first data byte is 1 when Start is true and 0 otherwise, and the second byte is
        /// always zero. Success means a reply whose first byte is zero.
        /// </summary>
        public Boolean RTCCalibration(Boolean Start)
        {
            CommanderCOM Commander_COM = new CommanderCOM((byte)Convert.ToInt32(_s_comport.Replace("COM", "")), _i_baudrate_rs232);
            Command m_RTCCalibration = new Command {CommandAddress = 1, StartDelemiter = Command.StartDelemiters.A_COMMAND, CommandCode = 10};
            if (Start == true)
            {
                m_RTCCalibration.CommandData = new byte[0x02]{
														   0x01,
														   0x00
														   };
            }
            else
            {
                m_RTCCalibration.CommandData = new byte[0x02]{
														   0x00,
														   0x00
														   };
            }
            if (Commander_COM.Open())
            {
                if (Commander_COM.SendCommand(m_RTCCalibration) == false)
                {
                    Commander_COM.Close();
                    return false;
                }
                
                Command Response = Commander_COM.ReceiveCommand();
                Commander_COM.Close();
                try
                {
                    if (Response.CommandData[0] == 0x00)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends two zero data bytes and reports only whether the reply's first byte is zero.
        /// </summary>
        public Boolean SetTestReady()
        {
            CommanderCOM Commander_COM = new CommanderCOM((byte)Convert.ToInt32(_s_comport.Replace("COM", "")), _i_baudrate_rs232);
            Command m_SetTestReady = new Command {CommandAddress = 1, StartDelemiter = Command.StartDelemiters.A_COMMAND, CommandCode = 21};
            m_SetTestReady.CommandData = new byte[0x02]{
														   0x00,
														   0x00
														   };

            if (Commander_COM.Open())
            {
                if (Commander_COM.SendCommand(m_SetTestReady) == false)
                {
                    Commander_COM.Close();
                    return false;
                }
                
                Command Response = Commander_COM.ReceiveCommand();
                Commander_COM.Close();
                try
                {
                    if (Response.CommandData[0] == 0x00)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Same exchange shape as SetTestReady with a different command code. Only the reply's
        /// status byte is checked, and no further reply data is read.
        /// </summary>
        public Boolean TestMemory()
        {
            CommanderCOM Commander_COM = new CommanderCOM((byte)Convert.ToInt32(_s_comport.Replace("COM", "")), _i_baudrate_rs232);
            Command m_TestMemory = new Command {CommandAddress = 1, StartDelemiter = Command.StartDelemiters.A_COMMAND, CommandCode = 16};
            m_TestMemory.CommandData = new byte[0x02]{
														   0x00,
														   0x00
														   };

            if (Commander_COM.Open())
            {
                if (Commander_COM.SendCommand(m_TestMemory) == false)
                {
                    Commander_COM.Close();
                    return false;
                }
                
                Command Response = Commander_COM.ReceiveCommand();
                Commander_COM.Close();
                try
                {
                    if (Response.CommandData[0] == 0x00)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Forces the serial number to exactly six characters before sending. Longer values keep
        /// their first six, and shorter ones get leading '0', so "123" is sent as "000123". Each
        /// character is cast to a byte, keeping the low 8 bits of its UTF-16 code. HWVersion
        /// follows as the seventh byte. A null Serialnumber throws before the port is opened.
        /// </summary>
        public Boolean SetDeviceData(String Serialnumber, Byte HWVersion)
        {
            CommanderCOM Commander_COM = new CommanderCOM((byte)Convert.ToInt32(_s_comport.Replace("COM", "")), _i_baudrate_rs232);
            Command m_SetDeviceData = new Command {CommandAddress = 1, StartDelemiter = Command.StartDelemiters.A_COMMAND, CommandCode = 20};
            // Length is checked here, after the port number has already been parsed.
            if (Serialnumber.Length > 6)
            {
                Serialnumber = Serialnumber.Remove(6, (Serialnumber.Length - 6));
            }
            else if (Serialnumber.Length < 6)
            {
                Serialnumber = Serialnumber.PadLeft(6, '0');
            }
            m_SetDeviceData.CommandData = new byte[0x07]{
														   (byte)Serialnumber[0],
														   (byte)Serialnumber[1],
														   (byte)Serialnumber[2],
														   (byte)Serialnumber[3],
														   (byte)Serialnumber[4],
														   (byte)Serialnumber[5],
														   HWVersion
														   };

            if (Commander_COM.Open())
            {
                if (Commander_COM.SendCommand(m_SetDeviceData) == false)
                {
                    Commander_COM.Close();
                    return false;
                }
                
                Command Response = Commander_COM.ReceiveCommand();
                Commander_COM.Close();
                try
                {
                    if (Response.CommandData[0] == 0x00)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// CalibValue is sent unchanged as the first data byte, followed by a zero byte. Success
        /// means a reply whose first byte is zero.
        /// </summary>
        public Boolean SetRTCCalibration(Byte CalibValue)
        {
            CommanderCOM Commander_COM = new CommanderCOM((byte)Convert.ToInt32(_s_comport.Replace("COM", "")), _i_baudrate_rs232);
            Command m_SetRTCCalibration = new Command {CommandAddress = 1, StartDelemiter = Command.StartDelemiters.A_COMMAND, CommandCode = 11};
            m_SetRTCCalibration.CommandData = new byte[0x02]{
														   CalibValue,
														   0x00
														   };

            if (Commander_COM.Open())
            {
                if (Commander_COM.SendCommand(m_SetRTCCalibration) == false)
                {
                    Commander_COM.Close();
                    return false;
                }
                
                Command Response = Commander_COM.ReceiveCommand();
                Commander_COM.Close();
                try
                {
                    if (Response.CommandData[0] == 0x00)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns DateTime.MinValue when the port cannot be opened, sending fails, no reply
        /// arrives or its status byte is nonzero. Callers therefore test against MinValue to detect
        /// failure.
        /// </summary>
        public DateTime GetUpdateDate()
        {
            CommanderCOM Commander_COM = new CommanderCOM((byte)Convert.ToInt32(_s_comport.Replace("COM", "")), _i_baudrate_rs232);
            Command m_GetUpdateDate = new Command {CommandAddress = 1, StartDelemiter = Command.StartDelemiters.A_COMMAND, CommandCode = 3};
            m_GetUpdateDate.CommandData = new byte[0x02];
			
            if (Commander_COM.Open())
            {
                if (Commander_COM.SendCommand(m_GetUpdateDate) == false)
                {
                    Commander_COM.Close();
                    return DateTime.MinValue;
                }
                
                Command Response = Commander_COM.ReceiveCommand();
                Commander_COM.Close();
                // Short-circuit evaluation checks for a null reply before the status byte is
                // indexed.
                if (Response != null && Response.CommandData[0] == 0x00)
                {
                    // Bytes 1 to 6 hold year, month, day, hour, minute and second in BCD. The
                    // two-digit year is taken in this century. Invalid fields make the
                    // constructor throw, and the exception is passed to the caller.
                    return new DateTime(2000 + bcd2hex(Response.CommandData[1]), bcd2hex(Response.CommandData[2]), bcd2hex(Response.CommandData[3]), bcd2hex(Response.CommandData[4]), bcd2hex(Response.CommandData[5]), bcd2hex(Response.CommandData[6]));
                }
                else
                {
                    return DateTime.MinValue;
                }
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Sends the request and closes the port without reading a reply, so true only means the
        /// send succeeded. The first data byte is 1 when SendResponse is false and 0 when it is
        /// true. RebootTime is passed unchanged as the second byte.
        /// </summary>
        public Boolean ResetDevice(Boolean SendResponse, byte RebootTime)
        {
            CommanderCOM Commander_COM = new CommanderCOM((byte)Convert.ToInt32(_s_comport.Replace("COM", "")), _i_baudrate_rs232);
            Command m_ResetDevice = new Command {CommandAddress = 1, StartDelemiter = Command.StartDelemiters.A_COMMAND, CommandCode = 8};
            if (SendResponse == false)
            {
                m_ResetDevice.CommandData = new byte[0x02]{
														   0x01,
														   RebootTime
														   };
            }
            else
            {
                m_ResetDevice.CommandData = new byte[0x02]{
														   0x00,
														   RebootTime
														   };
            }
            if (Commander_COM.Open())
            {
                if (Commander_COM.SendCommand(m_ResetDevice) == false)
                {
                    Commander_COM.Close();
                    return false;
                }
                Commander_COM.Close();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Packs 0 to 99 as two decimal digits, tens in the high nibble: 59 gives (5 &lt;&lt; 4) +
        /// 9 = 0x59. Values above 99 give no valid BCD, so 123 yields 0xC3.
        /// </summary>
        private byte hex2bcd(byte b)
        {
            return (byte)(((b / 10) << 4) + b % 10);
        }

        /// <summary>
        /// Inverse of hex2bcd: 0x59 gives 5 * 10 + 9 = 59. Nibbles above 9 are not rejected, so
        /// 0x1F yields 25.
        /// </summary>
        private byte bcd2hex(byte b)
        {
            return (byte)((((b & 0xF0) >> 4) * 10) + (b & 0x0F));
        }
    }
}
