/*
 * Runs as a Windows service, or as a console program when no service of that name is registered,
 * that polls a SQL Server table for alarm rows and forwards each new row to Nimbus as a
 * pipe-delimited line. Main chooses install, uninstall, service or console mode. The service and
 * console paths both start FactoryTalk2Nimbus.Run on its own thread. Run reads the INI file,
 * starts a NimbusThread TCP listener when that export method is chosen, and calls
 * UpdateFromDatabase once per scan interval until IsRunning is cleared. Each poll turns returned
 * rows into cEventObject entries and passes new ones to AppendNewAlarmEvent, which sends them over
 * the accepted TCP stream, appends them to a file, or calls a Nimbus DLL. Settings and shared
 * state are static fields of FactoryTalk2Nimbus; netstream is set and cleared by the listener
 * thread and written by the polling thread.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Text;
using System.IO;
using System.Data.SqlClient;
using System.Net.Sockets;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace nsFactoryTalk2Nimbus
{
    public partial class FactoryTalk2NimbusService : ServiceBase
    {
        private System.ComponentModel.Container components = null;
        private Thread RunThread;

        /// <summary>
        /// Service wrapper whose OnStart and OnStop only start and stop the static Run loop.
        /// AutoLog is off, so the base class writes no start or stop entries of its own; CanStop
        /// and CanShutdown make the service control manager call OnStop and OnShutdown.
        /// </summary>
        public FactoryTalk2NimbusService()
        {
            this.AutoLog = false;
            this.CanStop = true;
            this.CanShutdown = true;

            InitializeComponent();

        }
        private void InitializeComponent()
        {
            // 
            //service
            // 
            components = new System.ComponentModel.Container();
            this.ServiceName = FactoryTalk2Nimbus.ApplicationName;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

      
        /// <summary>
        /// called when the service is started
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            // The event log object must exist before anything calls AppEventLog.WriteEntry. It
            // uses the service name as its source and is only created here, so console mode never
            // writes to the Windows event log.
            FactoryTalk2Nimbus.AppEventLog = new EventLog("Application", ".", this.ServiceName);

            // Start returns as soon as the worker thread is launched, so OnStart reports back to
            // the service control manager without waiting for the first database poll.
            Start();
            FactoryTalk2Nimbus.AppEventLog.WriteEntry(FactoryTalk2Nimbus.ApplicationName + " was started", EventLogEntryType.Information);
            FactoryTalk2Nimbus.SysLog.Write("{0} was started as a Service", FactoryTalk2Nimbus.ApplicationName);
        }



        public void Start()
        {
            // Run loops until IsRunning is false, so it needs its own thread; the calling thread
            // must stay free for service callbacks or for the console ReadLine.
            RunThread = new Thread(FactoryTalk2Nimbus.Run);
            RunThread.Start();
        }

        protected override void OnStop()
        {
            FactoryTalk2Nimbus.SysLog.Write("{0} is stopping (running as Service)", FactoryTalk2Nimbus.ApplicationName);
            FactoryTalk2Nimbus.AppEventLog.WriteEntry(FactoryTalk2Nimbus.ApplicationName + " is stopping", EventLogEntryType.Information);

            // Blocks until Run has finished its current scan and has shut down the TCP listener,
            // so the "stopped" lines below are written only after all work has ended.
            Stop();

            FactoryTalk2Nimbus.SysLog.Write("{0} was stopped (was run as Service)", FactoryTalk2Nimbus.ApplicationName);
            FactoryTalk2Nimbus.SysLog.Write("");
        }

        protected override void OnShutdown()
        {
            FactoryTalk2Nimbus.SysLog.Write("{0} is stopping  due to system shutdown (running as Service)", FactoryTalk2Nimbus.ApplicationName);

            try
            {
                FactoryTalk2Nimbus.AppEventLog.WriteEntry(FactoryTalk2Nimbus.ApplicationName + " is stopping due to system shutdown", EventLogEntryType.Information);
            }
            catch
            {
                // in case app is in readonly fs  
            }

            // Same blocking wait as in OnStop. Each event log write around it is in its own try,
            // so a failed write cannot keep Stop from running.
            Stop();

            try
            {
                FactoryTalk2Nimbus.AppEventLog.WriteEntry(FactoryTalk2Nimbus.ApplicationName + " was stopped due to system shutdown", EventLogEntryType.Information);
            }
            catch
            {
                // in case app is in readonly fs  
            }

            FactoryTalk2Nimbus.SysLog.Write("{0} was stopped due to system shutdown (was run as Service)", FactoryTalk2Nimbus.ApplicationName);
            FactoryTalk2Nimbus.SysLog.Write("");
        }

        public void Stop()
        {
            // Clearing IsRunning makes Run leave its 250 ms sleep loop. Run then sets
            // RunHasStopped as its last step, and this method polls that flag every 20 ms. If Run
            // was never started, RunHasStopped never becomes true and this loop does not return.
            FactoryTalk2Nimbus.IsRunning = false;
            while (!FactoryTalk2Nimbus.RunHasStopped)
            {
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// Wraps the advapi32 service control manager calls that Main uses to register, remove and
    /// detect this program as a Windows service.
    /// </summary>
    internal class ServiceHelpStuff
    {
        #region unmanaged

        // Various Constants
        private const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        private const int SERVICE_DEMAND_START = 0x00000003;
        private const int SERVICE_ERROR_NORMAL = 0x00000001;
        private const int STANDARD_RIGHTS_REQUIRED = 0xF0000;
        private const int SERVICE_QUERY_CONFIG = 0x00000001;
        private const int SERVICE_CHANGE_CONFIG = 0x00000002;
        private const int SERVICE_QUERY_STATUS = 0x00000004;
        private const int SERVICE_ENUMERATE_DEPENDENTS = 0x00000008;
        private const int SERVICE_START = 0x00000010;
        private const int SERVICE_STOP = 0x00000020;
        private const int SERVICE_PAUSE_CONTINUE = 0x00000040;
        private const int SERVICE_INTERROGATE = 0x00000080;
        private const int SERVICE_USER_DEFINED_CONTROL = 0x00000100;
        private const int SERVICE_DELETE = 0x00010000;
        private const Int32 SC_MANAGER_CONNECT = 0x00001;
        private const Int32 SC_MANAGER_CREATE_SERVICE = 0x00002;
        private const Int32 SC_MANAGER_ENUMERATE_SERVICE = 0x00004;
        private const Int32 SC_MANAGER_LOCK = 0x00008;
        private const Int32 SC_MANAGER_QUERY_LOCK_STATUS = 0x00010;
        private const Int32 SC_MANAGER_MODIFY_BOOT_CONFIG = 0x00020;
        private const int SERVICE_CONFIG_DESCRIPTION = 0x00000001;
        private const int SC_MANAGER_ALL_ACCESS = 0x000F003F;
        private const int SERVICE_ALL_ACCESS = 0xF01FF;
        /// <summary>
        /// Passed to CreateService, so the installed service starts automatically at boot.
        /// </summary>
        private const int SERVICE_AUTO_START = 2;

        // A structure to use as a parameter for the 2K/XP specific function ChangeServiceConfig2 call
        public struct SERVICE_DESCRIPTION { public string lpDescription; }

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2", SetLastError = true)]
        public static extern int ChangeServiceDescription(IntPtr hService, int dwInfoLevel,
            [MarshalAs(UnmanagedType.Struct)] ref SERVICE_DESCRIPTION lpInfo);

        // This method opens the SCM database.

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr OpenSCManager(string lpMachineName, string lpSCDB, int dwDesiredAccess);

        // This method creates our service.
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern IntPtr CreateService(IntPtr SC_HANDLE, string lpSvcName, string lpDisplayName,
        int dwDesiredAccess, int dwServiceType, int dwStartType, int dwErrorControl, string lpPathName,
        string lpLoadOrderGroup, int lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

        // This method closes the service handle.

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern void CloseServiceHandle(IntPtr SCHANDLE);

        // This method starts the service.
        [DllImport("advapi32.dll", SetLastError = true)]

        public static extern int StartService(IntPtr SVHANDLE, int dwNumServiceArgs, string lpServiceArgVectors);

        // This method gets a handle on the service whose status we want to change.

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr SCHANDLE, string lpSvcName, int dwDesiredAccess);

        // This method deletes the service.
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int DeleteService(IntPtr SVHANDLE);

        /// <summary>
        /// Used with module handle 0 to get the full path of the running executable, which becomes
        /// the service's binary path.
        /// </summary>
        [DllImport("kernel32")]
        public static extern int GetModuleFileName(int iHandle, StringBuilder lpFilePath, int iFilePathLength);
        #endregion

        /// <summary>
        /// Registers the running executable as an own-process, auto-start service. The account
        /// arguments are null, so the service control manager runs it as LocalSystem. The manager
        /// handle is closed in the finally block on every path, including the two throws.
        /// </summary>
        public static void InstallService(string svcName, string svcDispName, string svcUserName, string svcPassword)
        {
            StringBuilder lpFileName = new StringBuilder(255);
            // The path is truncated if it is longer than 255 characters.
            GetModuleFileName(0, lpFileName, 255);
            string sFileName = lpFileName.ToString();

            IntPtr sc_handle = IntPtr.Zero;
            try
            {
                sc_handle = OpenSCManager(null, null, SC_MANAGER_CREATE_SERVICE);

                // A zero handle means the manager could not be opened with create rights, which
                // usually needs administrator rights; this is reported by the throw in the else
                // branch.
                if (sc_handle.ToInt32() != 0)
                {
                    IntPtr sv_handle = CreateService(sc_handle, svcName, svcDispName,
                        SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL,
                        sFileName, null, 0, null, null, null);

                    // CreateService returns zero when the call fails, for example when a service
                    // with this name already exists. The finally block still closes the manager
                    // handle.
                    if (sv_handle.ToInt32() == 0)
                    {
                        throw new Exception("Could not install service");
                    }

                    // Create description fields and pass a reference to the method
                    SERVICE_DESCRIPTION serviceDesc = new SERVICE_DESCRIPTION();
                    serviceDesc.lpDescription = "Alarms from FactoryTalk to Nimbus Service";
                    // The return value is not checked. If setting the description fails, the
                    // service is still installed.
                    ChangeServiceDescription(sv_handle, SERVICE_CONFIG_DESCRIPTION, ref serviceDesc);
                    CloseServiceHandle(sv_handle);
                }
                else
                {
                    throw new Exception("Could not open control manager");
                }
            }

            finally
            {
                if (sc_handle != System.IntPtr.Zero)
                {
                    CloseServiceHandle(sc_handle);
                }
            }
        }

        /// <summary>
        /// Removes the service by name. Each exit path closes the handles it has opened before it
        /// throws. DeleteService only marks the service for deletion; the service control manager
        /// removes it once it is stopped and no handles to it remain open.
        /// </summary>
        public static void UnInstallService(string svcName)
        {
            IntPtr scman = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scman.ToInt32() == 0)
            {
                throw new Exception("Could not uninstall service");
            }

            IntPtr service = OpenService(scman, svcName, SERVICE_DELETE);
            if (service.ToInt32() == 0)
            {
                CloseServiceHandle(scman);
                throw new Exception("Could not uninstall service");
            }
            int retVal = DeleteService(service);
            // The service handle is closed before the result is checked, so it is released whether
            // or not the delete succeeded.
            CloseServiceHandle(service);
            if (retVal == 0)
            {
                CloseServiceHandle(scman);
                throw new Exception("Could not uninstall service");
            }
            CloseServiceHandle(scman);
        }

        /// <summary>
        /// True only when a service with this name can be opened. Full manager access is requested,
        /// so without enough rights this returns false and Main falls back to console mode.
        /// </summary>
        public static bool IsServiceInstalled(string svcName)
        {
            bool ret = false;
            IntPtr scman = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scman.ToInt32() != 0)
            {
                IntPtr service = OpenService(scman, svcName, SERVICE_QUERY_CONFIG);
                if (service.ToInt32() != 0)
                {
                    ret = true;
                    CloseServiceHandle(service);
                }
            }
            CloseServiceHandle(scman);
            return ret;
        }
    }

    /// <summary>
    /// Status codes put in the first field of each outgoing message, and the values that the INI
    /// key ExportMethod selects from.
    /// </summary>
    public class Nimbus
    {
        /// <summary>
        /// Internal value for "nothing to send"; AppendNewAlarmEvent drops events that carry it.
        /// </summary>
        public const int STATUS_NONE = -1;
        public const int STATUS_INACTIVE = 0;
        public const int STATUS_ACTIVE = 1;
        public const int STATUS_ACKED = 2;

        public const int EXPORTMETHOD_TCPSOCKET = 0;			//  Nimbus to connect as a tcpip client using the port number defined by iNimbusPort
        public const int EXPORTMETHOD_GENERICFILE = 1;			//  Tab delimited messages to Nimbus using a Generic File
        public const int EXPORTMETHOD_DLLCALL_NIMBUS2 = 2;		//  Call Nimbus 2 DLL
        public const int EXPORTMETHOD_DLLCALL_NIMBUS3 = 3;		//  Call Nimbus 3 DLL
    }

    /// <summary>
    /// TCP server used when ExportMethod is 0. Nimbus connects as a client, and the accepted stream
    /// is published in FactoryTalk2Nimbus.netstream for AppendNewAlarmEvent to write to.
    /// bPleaseExit and bHasExited are the stop handshake with FactoryTalk2Nimbus.Run: that thread
    /// sets the first flag, and this thread sets the second flag when it leaves Run.
    /// </summary>
    public class NimbusThread
    {
        public const int MAX_PACKET_SIZE = 16384;

        public TcpListener listener = null;
        public TcpClient tcpclient = null;
        public bool bPleaseExit = false;
        public bool bHasExited = false;

        public class Framer
        {
            //  Function: nextToken
            //  Purpose:  Grabs a delimited packet from a stream
            public static byte[] NextToken(Stream sInput, byte[] bDelimiter)
            {
                int nNext;
                // Returns null only when the stream ends before any byte is read. A stream that
                // ends partway through a token returns the bytes collected so far, without a
                // delimiter.
                if ((nNext = sInput.ReadByte()) == -1) return null;
                MemoryStream mStream = new MemoryStream();
                do
                {
                    mStream.WriteByte((byte)nNext);
                    // The buffer is copied after each byte so the end can be checked against the
                    // delimiter. For input "ab\n" with delimiter "\n", the third byte matches and
                    // {'a','b'} is returned.
                    byte[] bData = mStream.ToArray();

                    if (EndsWith(bData, bDelimiter))
                    {
                        // Strips the delimiter from the end, so the caller only gets the payload.
                        int nLength = bData.Length - bDelimiter.Length;
                        byte[] bNewData = new byte[nLength];
                        Array.Copy(bData, 0, bNewData, 0, nLength);
                        return bNewData;
                    }
                } while ((nNext = sInput.ReadByte()) != -1);

                return mStream.ToArray();
            }


            //Function to verify that a particular 
            //byte array has final bytes that
            //match another smaller array called the suffix
            private static bool EndsWith(byte[] bValue, byte[] bSuffix)
            {
                //value is too small
                if (bValue.Length < bSuffix.Length) return false;
                // Compares from the last byte backwards. For value {1,2,10} and suffix {10}, i=1
                // compares bValue[2] with bSuffix[0]. An empty suffix always matches.
                for (int i = 1; i <= bSuffix.Length; i++)
                {
                    if (bValue[bValue.Length - i] != bSuffix[bSuffix.Length - i]) return false;
                }
                return true;
            }
        }

        public void Run()
        {
            // Inbound lines are framed on a single ASCII newline. The acknowledgement written back
            // is that same byte.
            Encoding eEncoding = Encoding.GetEncoding("ascii");
            byte[] bDelimiter = eEncoding.GetBytes("\n");

            try
            {
                // The listener is created once, on port iNimbusPort, on all local addresses. A
                // later call reuses it.
                if (listener == null)
                {
                    // Create and start listener socket
                    listener = new TcpListener(System.Net.IPAddress.Any, FactoryTalk2Nimbus.iNimbusPort);
                    FactoryTalk2Nimbus.SysLog.Write("Listening for Nimbus connection attempts at port " + FactoryTalk2Nimbus.iNimbusPort.ToString());
                }
                listener.Start();
            }
            catch (SocketException ex)
            {
                // If the port cannot be opened, the thread idles here until asked to exit. The
                // accept loop below is then skipped, because bPleaseExit is already true.
                FactoryTalk2Nimbus.SysLog.Write("Could not set Nimbus socket in listening mode (" + ex.Message + ")");
                while (!bPleaseExit)
                {
                    Thread.Sleep(100);
                }
            }

            // Serves one client at a time. After a client disconnects or an error occurs, the
            // connection is closed and the loop goes back to accepting.
            while (!bPleaseExit)
            {
                try
                {
                    // Waiting for a connection...
                    tcpclient = listener.AcceptTcpClient();
                    // Publishing the stream here is what lets the polling thread send alarms.
                    // Until a client connects, netstream stays null.
                    FactoryTalk2Nimbus.netstream = tcpclient.GetStream();
                    FactoryTalk2Nimbus.SysLog.Write("Nimbus {0} connected using TCP", tcpclient.Client.RemoteEndPoint.ToString());

                    String sResponse;

                    // Nimbus messages received here are only acknowledged and otherwise ignored;
                    // the data that matters flows the other way through netstream.
                    while (!bPleaseExit)
                    {
                        // Read data from the network socket.
                        sResponse = eEncoding.GetString(Framer.NextToken(FactoryTalk2Nimbus.netstream, bDelimiter));
                        if (sResponse == null)
                        {
                            break;
                        }

                        // Return ack
                        FactoryTalk2Nimbus.netstream.WriteByte(bDelimiter[0]);
                        sResponse = null;
                    }
                }
                catch
                {
                }
                // Any failure in the try, including listener.Stop() during shutdown interrupting
                // AcceptTcpClient, ends up here. The current connection is closed before the loop
                // condition is checked again.
                CloseConnection();
            }

            // Last cleanup before bHasExited is set. FactoryTalk2Nimbus.Run waits on that flag
            // before it reports that it has stopped.
            CloseConnection();
            FactoryTalk2Nimbus.SysLog.Write("Closed Nimbus Server listen socket");
            bHasExited = true;
        }


        /// <summary>
        /// Called by this thread and by FactoryTalk2Nimbus.Run during shutdown. Closing the stream
        /// from the other thread makes a blocked read here fail, which ends the inner loop.
        /// Clearing netstream makes later sends from AppendNewAlarmEvent fail and be logged,
        /// instead of writing to a closed client.
        /// </summary>
        public void CloseConnection()
        {
            try
            {
                if (FactoryTalk2Nimbus.netstream != null)
                {
                    FactoryTalk2Nimbus.netstream.Close();
                    FactoryTalk2Nimbus.netstream = null;
                    FactoryTalk2Nimbus.SysLog.Write("Nimbus disconnected");
                }

                if (tcpclient != null)
                {
                    tcpclient.Close();
                    tcpclient = null;
                }
            }
            catch (Exception ex)
            {
                FactoryTalk2Nimbus.SysLog.Write("Failed to close sockets (" + ex.Message + ")");
            }

        }
    }

    //class which takes care of our sysloging
    public class SysLogClass
    {
        /// <summary>
        /// Not read by Write, which builds its path from FactoryTalk2Nimbus.sRunPath.
        /// </summary>
        public string sFilePath;

        public SysLogClass()
        {

        }

        // The polling thread and the TCP thread both log, so one write at a time opens the file.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Write(String sFormat, params object[] pArg)
        {
            // The line gets only the time of day; the date is in the file name, and the date is
            // added in front for console output.
            String sLine = String.Format("{0:HH:mm:ss}",
                    System.DateTime.Now) + " " + String.Format(sFormat, pArg);

            string logFile;
            // One file per local calendar day, named yyyyMMdd.Log, in a Logfiles folder next to
            // the executable. The file is opened and closed on every call, so no handle is held
            // between writes.
            logFile = FactoryTalk2Nimbus.sRunPath + @"Logfiles\";
            logFile += string.Format("{0:yyyyMMdd}",
                    System.DateTime.Now);
            logFile += ".Log";

            try
            {
                // Creating a directory that already exists does nothing. Any failure here is
                // ignored, and the append below then fails and is ignored as well.
                System.IO.Directory.CreateDirectory(FactoryTalk2Nimbus.sRunPath + @"Logfiles\");
            }
            catch
            {

            }
            Console.WriteLine(String.Format("{0:yyyy-MM-dd}",
                System.DateTime.Now) + " " + sLine);

            try
            {
                StreamWriter sw = File.AppendText(logFile);
                // An empty format string writes a separator line. Callers use SysLog.Write("") to
                // mark the end of a run.
                if (sFormat.Length == 0)
                {
                    sw.WriteLine("------------------------------------------------------------------------------------------------------------------------");
                }
                else
                {
                    sw.WriteLine(sLine);
                }

                sw.Close();
            }
            catch
            {

            }
        }
    }

    public class FactoryTalk2Nimbus
    {
        #region global variables
        //hardcoded name 
        public const string ApplicationName = "FactoryTalk2Nimbus";

        /// <summary>
        /// Loop flag for Run. Run sets it true on entry and Stop sets it false.
        /// </summary>
        public static bool IsRunning;
        /// <summary>
        /// Set only at the very end of Run. Stop spins on it.
        /// </summary>
        public static bool RunHasStopped = false;

        //object to write to file
        public static SysLogClass SysLog = new SysLogClass();

        //bool to indicate if the last log to application log showed that there where no connection to database
        public static bool bSQLUpdateIsInErrorCondition = false;
        /// <summary>
        /// Like bSQLUpdateIsInErrorCondition, but for failing to open the connection. A long outage
        /// is logged once, and the next successful open clears the flag.
        /// </summary>
        public static bool bSQLConnectionIsInErrorCondition = false;

        //object to write to windows eventlog
        public static System.Diagnostics.EventLog AppEventLog;

        //the path the exe is running from, set before Main and OnStart log their first lines

        public static string sRunPath = Path.GetDirectoryName(typeof(FactoryTalk2Nimbus).Assembly.Location) + Path.DirectorySeparatorChar;
        /// <summary>
        /// Full path of FactoryTalk2Nimbus.INI. Run sets it before the first setting is read.
        /// </summary>
        public static string sIniFile = "";

        //just a list of all the alarms in the system
		public static Dictionary<string, cEventObject> EventObjects = new Dictionary<string, cEventObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Port the TCP listener binds to. INI key Nimbus/NimbusPort, default 14000.
        /// </summary>
        public static int iNimbusPort = 0;
        /// <summary>
        /// Appended unchanged as the last field of every outgoing message.
        /// </summary>
        public static int iSystemType = 0;
        public static int iSQLScanRate = 5000; // SQL Check Rate for new alarms

        public static int iSQLCommandTimeout = 15000; // SQL Command Timeout


        /// <summary>
        /// Selects the delivery path in Run and AppendNewAlarmEvent. Values outside 0 to 3 stop
        /// polling.
        /// </summary>
        public static int iExportMethod;

        public static string sGenericFile;
        private static NimbusThread nimbusthread = null;
        /// <summary>
        /// Shared between threads: NimbusThread sets and clears it, and AppendNewAlarmEvent writes
        /// to it.
        /// </summary>
        public static NetworkStream netstream = null;

        public static String sSQLConnectionString = "";
        public static string sSQLTable = "";
        /// <summary>
        /// Column names for the six text fields of each message, from INI keys T0 to T5. An empty
        /// name yields an empty field.
        /// </summary>
        public static string[] sField = new string[6];

        public static int iMaxQueuedEvents;
        /// <summary>
        /// Lower bound for the next query, in UTC. It only moves forward, to the newest timestamp
        /// of an event that was added.
        /// </summary>
        public static DateTime dtLastPollTime;

        #endregion // global variables

        #region native dll calls
        /// <summary>
        /// Win32 INI reader. The buffer passed in is filled with the value and a terminating null
        /// character.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW",
           SetLastError = true,
           CharSet = CharSet.Unicode, ExactSpelling = true,
           CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPrivateProfileString(
           string lpAppName,
           string lpKeyName,
           string lpDefault,
           string lpReturnString,
           int nSize,
           string lpFilename);

        [DllImport("Kernel32.DLL", EntryPoint = "GetPrivateProfileIntW",
           SetLastError = true,
           CharSet = CharSet.Unicode, ExactSpelling = true,
           CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPrivateProfileInt(
        string lpAppName,
        string lpKeyName,
        int nDefault,
        string lpFileName);

        /// <summary>
        /// Both Nimbus DLL entry points are resolved on first call, so a missing DLL only matters
        /// when its export method is used. The exception it throws is caught and logged in
        /// AppendNewAlarmEvent.
        /// </summary>
        [DllImport("Nimbus2.DLL", EntryPoint = "SetCommandEntry",
           SetLastError = true,
           CharSet = CharSet.Ansi, ExactSpelling = true,
           CallingConvention = CallingConvention.StdCall)]
        private static extern int SetCommandEntryNimbus2(
        string szCommand, int iCommandQueue);

        [DllImport("Nimbus3.DLL", EntryPoint = "SetCommandEntry",
           SetLastError = true,
           CharSet = CharSet.Ansi, ExactSpelling = true,
           CallingConvention = CallingConvention.StdCall)]
        private static extern int SetCommandEntryNimbus3(
        string szCommand, int iCommandQueue);


        #endregion

        #region code
        /// <summary>
        /// Reads up to 1024 characters and keeps the text before the first null character, which
        /// drops the padding left in the buffer.
        /// </summary>
        private static string GetIniFileString(string sCategory, string sKey, string sDefault, string sIniFile)
        {
            string sTemp = new String(' ', 1024);
            GetPrivateProfileString(sCategory, sKey, sDefault, sTemp, 1024, sIniFile);
            return sTemp.Split('\0')[0];
        }

        /// <summary>
        /// Reads the value as a string so that it can be parsed. If the value is present but not a
        /// number, TryParse sets 0, not iDefault. For example, "abc" gives 0 and a missing key
        /// gives the default.
        /// </summary>
        private static int GetIniFileInt(string sCategory, string sKey, int iDefault, string sIniFile)
        {
            int iTemp = iDefault;
            int.TryParse(GetIniFileString(sCategory, sKey, iTemp.ToString(), sIniFile), out iTemp);
            return iTemp;
        }

        //only plain (optionally schema qualified or bracketed) table names may be put into the query
        private static bool IsValidTableName(string sName)
        {
            // Only letters, digits, underscore, dot and square brackets may pass, because the name
            // is pasted into the SQL text. "dbo.[Alarms]" passes; "dbo.[Alarm Events]" fails on
            // the space. An empty name returns true, but Run rejects empty names before it calls
            // this.
            foreach (char c in sName)
            {
                if (!(char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '[' || c == ']'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Worker loop. It loads settings, starts the TCP listener if that export method is chosen,
        /// then polls the database every iSQLScanRate milliseconds until Stop clears IsRunning.
        /// After the loop it shuts down the listener and sets RunHasStopped last, because Stop
        /// waits on that flag.
        /// </summary>
        public static void Run()
        {
            int iDelay;
            bool bFirstUpdate = true;
            bool bStopAtError = false;

            IsRunning = true;

            System.Reflection.Module singleModule = System.Reflection.Assembly.GetExecutingAssembly().GetModules(false)[0];
            // Cuts the module file name off its full path, which leaves the folder with a trailing
            // separator; for example, C:\x\app.exe becomes C:\x\. Log files and the INI file are
            // looked up in this folder.
            sRunPath = singleModule.FullyQualifiedName.Substring(0,
                singleModule.FullyQualifiedName.Length - singleModule.Name.Length);
            sIniFile = sRunPath + @"FactoryTalk2Nimbus.INI";

            SysLog.Write("FactoryTalk2Nimbus is starting, using {0}", sIniFile);

            iNimbusPort = GetPrivateProfileInt("Nimbus", "NimbusPort", 14000, sIniFile);
            sGenericFile = GetIniFileString("Nimbus", "GenericFile", "", sIniFile);
            iExportMethod = GetPrivateProfileInt("Nimbus", "ExportMethod", Nimbus.EXPORTMETHOD_DLLCALL_NIMBUS2, sIniFile);
            iSystemType = GetPrivateProfileInt("Nimbus", "SystemType", 0, sIniFile);

            for (int i = 0; i < 6; i++)
            {
                // The current entry is passed as the default. On the first run it is null, and
                // GetPrivateProfileString then returns an empty string for a missing key.
                sField[i] = GetIniFileString("Nimbus", "T" + i.ToString(), sField[i], sIniFile);
            }

            // Starts polling PreStartPollTime minutes in the past, so rows written shortly before
            // startup are sent too. With 10, the first query returns rows from the last 10
            // minutes; with the default 0, it returns rows from now on.
            dtLastPollTime = DateTime.Now.AddMinutes(-GetIniFileInt("SQL", "PreStartPollTime", 0, sIniFile)).ToUniversalTime();
            iSQLScanRate = GetPrivateProfileInt("SQL", "SQLScanRate", 5000, sIniFile);
            // Scan interval in milliseconds, at least 1000.
            if (iSQLScanRate < 1000) { iSQLScanRate = 1000; }
            iSQLCommandTimeout = GetPrivateProfileInt("SQL", "SQLCommandTimeout", 15000, sIniFile);
            // Stored in milliseconds, at least 1000, and converted to whole seconds when the
            // command is built.
            if (iSQLCommandTimeout < 1000) { iSQLCommandTimeout = 1000; }

            sSQLConnectionString = GetIniFileString("SQL", "SQLConnectionString", "", sIniFile);
            if (sSQLConnectionString == "")
            {
                SysLog.Write("SQL Connection string is missing!");
                // Configuration errors do not end the thread. The loop below keeps running without
                // polling, so the service stays stoppable and the error stays in the log.
                bStopAtError = true;
            }
            sSQLTable = GetIniFileString("SQL", "SQLTable", "", sIniFile);
            if (sSQLTable == "")
            {
                SysLog.Write("SQL Table string is missing!");
                bStopAtError = true;
            }
            else if (!IsValidTableName(sSQLTable))
            {
                SysLog.Write("SQL Table name is invalid!");
                bStopAtError = true;
            }
            iMaxQueuedEvents = GetPrivateProfileInt("SQL", "MaxQueuedEvents", 100, sIniFile);

            switch (iExportMethod)
            {
                case Nimbus.EXPORTMETHOD_TCPSOCKET:
                    nimbusthread = new NimbusThread();
                    // The listener runs on its own thread because AcceptTcpClient and stream reads
                    // block.
                    new Thread(nimbusthread.Run).Start();
                    break;
                case Nimbus.EXPORTMETHOD_GENERICFILE:
                    break;
                case Nimbus.EXPORTMETHOD_DLLCALL_NIMBUS2:
                    break;
                case Nimbus.EXPORTMETHOD_DLLCALL_NIMBUS3:
                    break;
                default:
                    SysLog.Write("Unknown connection method");
                    bStopAtError = true;
                    break;
            }

            while (IsRunning)
            {
                if (!bStopAtError)
                {
                    UpdateFromDatabase(bFirstUpdate);
                    bFirstUpdate = false;
                }

                // Sleeps in 250 ms steps so that a stop request is noticed within about 250 ms.
                // With a scan rate of 1100, the steps give 850, 600, 350, 100, then -150, so the
                // wait is 5 sleeps, about 1250 ms.
                iDelay = iSQLScanRate;
                do
                {
                    Thread.Sleep(250);
                    iDelay -= 250;
                } while (iDelay > 0 && IsRunning);
            }

            // Shutdown order matters. The flag ends the loops, Stop on the listener unblocks
            // AcceptTcpClient, CloseConnection unblocks a pending read, and then this thread waits
            // for the listener thread to confirm it has left.
            if (iExportMethod == Nimbus.EXPORTMETHOD_TCPSOCKET)
            {
                nimbusthread.bPleaseExit = true;
                nimbusthread.listener.Stop();
                nimbusthread.CloseConnection();
                while (!nimbusthread.bHasExited) { Thread.Sleep(50); }
            }
            RunHasStopped = true;
        }


        //function to just simply update all the Alarms connected to this object from the database table/view
        private static void UpdateFromDatabase(bool bFirstUpdate)
        {
            //create connection
            SqlConnection oSqlConnection = null;
            // A new connection is opened and closed on every scan, so nothing is held between
            // polls. An error is logged once per run of failures through the two error flags.
            SqlCommand oSqlCommand = null;


            oSqlConnection = new SqlConnection();
            if (oSqlConnection != null)
            {
                //initiate and open connection
                try
                {
                    oSqlConnection.ConnectionString = sSQLConnectionString;
                    oSqlConnection.Open();

                    //create command
                    oSqlCommand = new SqlCommand();
                    oSqlCommand.Connection = oSqlConnection;
                    bSQLConnectionIsInErrorCondition = false;
                }
                catch (System.Exception e)
                {
                    if (!bSQLConnectionIsInErrorCondition)
                    {
                        SysLog.Write("SQL Export can't open connection, error: {0}",
                         e.Message);
                        bSQLConnectionIsInErrorCondition = true;
                    }
                }
                                               
                if (oSqlCommand != null)
                {
					//create sql statement selecting all events changed since the last poll
					oSqlCommand.CommandText = "SELECT * FROM " + sSQLTable + " WHERE (TicksTimeStamp >= @LastPollTime) ORDER BY TicksTimeStamp;";
					// The poll time is sent as a FILETIME value, which counts 100 ns ticks since
					// 1601 UTC, to match the bigint TicksTimeStamp column. cEventObject reads that
					// column back with FromFileTimeUtc. Because the comparison is >= and rows come
					// back in timestamp order, the newest row already sent is returned again on
					// the next scan, and the dictionary check below filters it out.
					oSqlCommand.Parameters.Add("@LastPollTime", System.Data.SqlDbType.BigInt).Value = dtLastPollTime.ToFileTimeUtc();

                    // Whole seconds, by integer division: 15000 gives 15 and 1500 gives 1.
                    oSqlCommand.CommandTimeout = iSQLCommandTimeout / 1000;

                    try
                    {
                        oSqlCommand.ExecuteNonQuery();
                        SqlDataReader sqlDataReader = oSqlCommand.ExecuteReader();

                        while (sqlDataReader.Read())
                        {
							String sEventID = sqlDataReader["EventID"].ToString();
							cEventObject Event;

							// An event ID already in EventObjects is never sent again. The entry
							// is removed when the row's stored timestamp is older than the poll
							// time, here or after the scan, which lets the dictionary shrink over time.
							if (EventObjects.TryGetValue(sEventID, out Event))
							{
							// This event has been updated before

								//Remove event if its time stamp is older than the last poll time
								if (Event.dtTicksTimeStamp < dtLastPollTime)
								{
									EventObjects.Remove(sEventID);
								}
							}
							else
							{
								//Add new event
								Event = new cEventObject(sqlDataReader);
								// The event is recorded even when AppendNewAlarmEvent sends
								// nothing because its status is STATUS_NONE, so later reads of the
								// same row do not send it either.
								AppendNewAlarmEvent(Event);
								EventObjects.Add(sEventID, Event);
								// Update last poll time if this event has a newer time stamp
								if (dtLastPollTime < Event.dtTicksTimeStamp)
								{
									// For example, if a scan returns new events A at time t1 and B
									// at a later time t2, both are sent and the poll time becomes
									// t2. The cleanup below then removes A, and the next scan
									// returns only B and rows newer than t2. B is found in the
									// dictionary and is not sent again.
									dtLastPollTime = Event.dtTicksTimeStamp;
								}
							}
                        }

                        sqlDataReader.Close();
                        // Rows older than the poll time are never returned again, so their entries go.
                        foreach (String sOldEventID in EventObjects.Where(e => e.Value.dtTicksTimeStamp < dtLastPollTime).Select(e => e.Key).ToList())
                        {
                            EventObjects.Remove(sOldEventID);
                        }
                        // Any exception in the query or in reading the rows, including one thrown
                        // by the cEventObject constructor, ends this scan. Rows read before the
                        // failure have already been sent, and the poll time has already been
                        // advanced past them.
                        bSQLUpdateIsInErrorCondition = false;                      
                    }
                    catch (Exception e)
                    {
                        if (!bSQLUpdateIsInErrorCondition)
                        {
                            SysLog.Write("SQL Database update cannot execute query '{0}' {1}", 
                                oSqlCommand.CommandText, e.Message);
                            bSQLUpdateIsInErrorCondition = true;
                        }
                    }
                }
                // Runs whether or not the open succeeded. Closing a connection that never opened
                // does nothing.
                oSqlConnection.Close();
                oSqlCommand = null;
                oSqlConnection = null;
            }
        }

        private static void Main(string[] saArgs)
        {
            // Option letters are compared in upper case, so /i and -u work too. Install and
            // uninstall only print a result and exit without starting the worker.
            if (saArgs.Length > 0)
            {
                if (saArgs[0].ToUpper() == @"/I" || saArgs[0].ToUpper() == @"-I")
                {
                    try
                    {
                        ServiceHelpStuff.InstallService(ApplicationName, "FactoryTalk to Nimbus", "", "");
                        Console.WriteLine(ApplicationName + " installerades som tjänst");
                    }
                    catch (System.Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                    return;
                }
                else if (saArgs[0].ToUpper() == @"/U" || saArgs[0].ToUpper() == @"-U")
                {
                    try
                    {
                        ServiceHelpStuff.UnInstallService(ApplicationName);
                        Console.WriteLine(ApplicationName + " avinstallerades som tjänst");
                    }
                    catch (System.Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                    return;
                }
            }

            // skip try/catch since ServiceBase.Run will deal with exceptions itself 
            if (ServiceHelpStuff.IsServiceInstalled(ApplicationName))
            {
                //running as service
                SysLog.Write("{0} is running as service", ApplicationName);
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new FactoryTalk2NimbusService() };
                // Hands control to the service control manager, which calls OnStart and OnStop.
                // The call returns when the service ends.
                ServiceBase.Run(ServicesToRun);
            }
            else
            {
                FactoryTalk2NimbusService MyService = new FactoryTalk2NimbusService();

                //running in console mode
                SysLog.Write("FactoryTalk2Nimbus is starting as normal application in console mode");
                // Console mode runs the same Run loop through the service class. Pressing Enter
                // calls Stop, which waits for Run to finish.
                MyService.Start();
                Console.WriteLine("Press Enter to exit FactoryTalk2Nimbus");
                Console.ReadLine();
                SysLog.Write("FactoryTalk2Nimbus is stopping (running as application in console mode)");
                MyService.Stop();
                SysLog.Write("FactoryTalk2Nimbus was stopped (was run as application in console mode)");
                SysLog.Write("");
            }
        }

        private static void AppendNewAlarmEvent(cEventObject Event)
        {
 			// Only rows whose ChangeMask produced an active, inactive or acknowledged status are
 			// forwarded.
 			if(Event.Status == Nimbus.STATUS_NONE)
			{
				//Don't send if still unknown
				return;
			}

            String sFTMessage;

            try
            {
                // Fields are status, UTC date, UTC time, T0 to T5, and system type. For example,
                // status 1 at 14:05:09 UTC, T0 "Pump1", the other fields empty and system type 0
                // give "1|<date>|14:05:09|Pump1|||||0".
                sFTMessage = String.Format("{0}|{1:yyyy-MM-dd}|{2:HH:mm:ss}|{3}|{4}|{5}|{6}|{7}|{8}|{9}",
                                Event.Status, Event.dtTicksTimeStamp, Event.dtTicksTimeStamp,
                                Event.T[0], Event.T[1], Event.T[2], Event.T[3], Event.T[4], Event.T[5],
                                iSystemType);
                Console.WriteLine("Alarm to Nimbus: {0}", sFTMessage);
            }
            catch (System.Exception e)
            {
                SysLog.Write("Failed to create Nimbus message, Tag: {0}, Status: {1}, Error: {2}",
                                Event.T[0], Event.Status, e.Message);
                return;
            }

            switch (iExportMethod)
            {
                case Nimbus.EXPORTMETHOD_TCPSOCKET:
                    try
                    {
                        sFTMessage = sFTMessage + "\n";
                        // Encoded in the system's default ANSI code page and newline-terminated,
                        // matching the line framing used on this socket. With no client connected,
                        // netstream is null and the write ends in the catch below, which logs it;
                        // the message is not queued.
                        byte[] LineBytes = System.Text.Encoding.Default.GetBytes(sFTMessage);
                        netstream.Write(LineBytes, 0, LineBytes.Length);
                        SysLog.Write("Sent message to Nimbus using TCP, Tag: {0}, Status: {1}",
                                Event.T[0], Event.Status);
                    }
                    catch (System.Exception e)
                    {
                        SysLog.Write("Failed to send Nimbus message, Tag: {0}, Status: {1}, Error: {2}",
                                Event.T[0], Event.Status, e.Message);
                    }
                    break;
                case Nimbus.EXPORTMETHOD_GENERICFILE:
                    try
                    {
                        // The file is opened in append mode for every message and closed right
                        // away. The line goes out without a prefix.
                        StreamWriter oFile = new StreamWriter(sGenericFile, true, System.Text.Encoding.Default);
                        oFile.WriteLine(sFTMessage);
                        oFile.Close();
                        SysLog.Write("Wrote message to Nimbus using Generic File, Tag: {0}, Status: {1}",
                                Event.T[0], Event.Status);
                    }
                    catch (System.Exception e)
                    {
                        SysLog.Write("Failed to create Nimbus Generic File, Tag: {0}, Status: {1}, Error: {2}",
                                Event.T[0], Event.Status, e.Message);
                    }
                    break;
                case Nimbus.EXPORTMETHOD_DLLCALL_NIMBUS2:
                    try
                    {
                        // Nimbus 2 messages carry the prefix "TA:" and go to command queue 0. The
                        // int result of the call is not checked.
                        sFTMessage = "TA:" + sFTMessage;
                        SetCommandEntryNimbus2(sFTMessage, 0);
                        SysLog.Write("Send message to Nimbus 2 using DLL call, Tag: {0}, Status: {1}",
                                Event.T[0], Event.Status);
                    }
                    catch (System.Exception e)
                    {
                        SysLog.Write("Failed to send event to Nimbus2.DLL, Tag: {0}, Status: {1}, Error: {2}",
                                Event.T[0], Event.Status, e.Message);
                    }
                    break;
                case Nimbus.EXPORTMETHOD_DLLCALL_NIMBUS3:
                    try
                    {
                        // Same message with a fixed prefix, sent to Nimbus 3 queue 0.
                        sFTMessage = "SA:1þþþþþþþ" + sFTMessage;
                        SetCommandEntryNimbus3(sFTMessage, 0);
                        SysLog.Write("Send message to Nimbus 3 using DLL call, Tag: {0}, Status: {1}",
                                Event.T[0], Event.Status);
                    }
                    catch (System.Exception e)
                    {
                        SysLog.Write("Failed to send event to Nimbus3.DLL, Tag: {0}, Status: {1}, Error: {2}",
                                Event.T[0], Event.Status, e.Message);
                    }
                    break;
            }
        }

        #endregion
    }

    /// <summary>
    /// One alarm row turned into the values that go into a Nimbus message. Instances are kept in
    /// EventObjects, keyed by EventID, to suppress resends.
    /// </summary>
    public class cEventObject
    {
        public int Status;
        public DateTime dtTicksTimeStamp;
        public string[] T = new string[6];

        public cEventObject(SqlDataReader sqlDataReader)
        {
            for (int i = 0; i < 6; i++)
            {
                try
                {
                    // An empty column name gives an empty field. A column name that is not in the
                    // row throws inside the try and also gives an empty field. A database NULL
                    // becomes an empty string through ToString.
                    if (FactoryTalk2Nimbus.sField[i] != "")
                    {
                        if (sqlDataReader[FactoryTalk2Nimbus.sField[i]] != null)
                        {
                            T[i] = sqlDataReader[FactoryTalk2Nimbus.sField[i]].ToString();
                        }
                    }
                    else
                    {
                        T[i] = "";
                    }
                }
                catch
                {
                    T[i] = "";
                }
            }
            
            Status = Nimbus.STATUS_NONE;
            try
            {
                // Bit 1 of ChangeMask means the active state changed and bit 2 means the
                // acknowledged state changed. The active check runs second, so it wins. Mask 3
                // with Active true gives STATUS_ACTIVE even if Acked is true. Mask 2 with Acked
                // false gives STATUS_NONE, which is not sent. Missing columns or unexpected types
                // also give STATUS_NONE.
                int iChangeMask = (int)sqlDataReader["ChangeMask"];
                if ((iChangeMask & 2) != 0) // acknowledged state changed
                {
                    Status =  ((bool)sqlDataReader["Acked"] ? Nimbus.STATUS_ACKED : Nimbus.STATUS_NONE);
                }
                if ((iChangeMask & 1) != 0) // active state changed
                {
                    Status = ((bool)sqlDataReader["Active"] ? Nimbus.STATUS_ACTIVE : Nimbus.STATUS_INACTIVE);
                }
            }
            catch (Exception)
            {
                Status = Nimbus.STATUS_NONE;
            }
            // Unlike the fields above, this line is outside any try. A missing or NULL timestamp
            // throws out of the constructor and ends the scan in UpdateFromDatabase. The result
            // has Kind Utc, so the message date and time are in UTC.
            dtTicksTimeStamp = DateTime.FromFileTimeUtc((long)sqlDataReader["TicksTimeStamp"]);
        }
    }
}
