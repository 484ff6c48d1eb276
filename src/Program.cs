/*
 * Runs a single-instance background program that drives a fingerprint device through the native
 * module imported by Helper. Main checks the Windows version, takes a named mutex and verifies the
 * Authenticode signatures of its two executables and of the modules under RefDll. Only then does
 * it start DoWork on its own thread. DoWork initializes the native module and starts a WMI watcher
 * that attaches or detaches the device when a matching hardware id appears or disappears. It may
 * then enter ProcessMC, an endless loop that calls Init and follows the returned action strings
 * through key rotation, software updates and certificate updates. Tray balloons tell the user
 * about each condition that needs action, and the long waits go through the shared waitHandle.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;

namespace VELLENO.WIN._002
{
    class Program
    {
        /// <summary>
        /// Shared by DoWork, ProcessMC and DetachDeviceAndTryAgain, and reassigned before most
        /// waits. DetachDeviceAndTryAgain can also run on a WMI callback thread through
        /// AttachNewDevice, so this field is reached from more than one thread.
        /// </summary>
        private static EventWaitHandle waitHandle;
        /// <summary>
        /// Set only when no other instance holds the name. It is kept in a static field so its
        /// handle, and with it the mutex name, stays open for the life of the process, which is
        /// what a later OpenExisting call finds.
        /// </summary>
        private static Mutex mutex;

        /// <summary>
        /// Detects another instance by opening the named mutex; success means it exists. Any
        /// exception from OpenExisting, not only the one for a missing name, leads to creating the
        /// mutex and returning false.
        /// </summary>
        private static bool IsAlreadyRunning()
        {
            try
            {
                Mutex.OpenExisting("VELLENO.WIN.002");
            }
            catch (Exception ex)
            {
                Console.Write(ex.Message + " " + ex.StackTrace);
                // initiallyOwned true makes the calling thread the owner, and the open handle is
                // what keeps later launches out.
                mutex = new Mutex(true, "VELLENO.WIN.002");
                return false;
            }
            return true;
        }

        static void Main(string[] args)
        {
            // A failed read gives Version 0.0 from GetOSVersion, whose Major of 0 is below 10, so
            // the unsupported balloon shows and Main returns before taking the mutex.
            Version sysVersion = GetOSVersion();

            if (sysVersion == null || sysVersion.Major < 10)
            {
                NotifyUserForOSNotSupported();
                return;
            }

            // A second launch exits here, before any signature check or device work, and leaves
            // the device to the running instance.
            if (IsAlreadyRunning())
            {
                Application.Exit();
                return;
            }
            // Relative paths used later, such as last_acces_time_file in AttachNewDevice and
            // ProcessMC, resolve against the program's folder and not against the launcher's
            // working directory.
            Environment.CurrentDirectory = Application.StartupPath;
            log.Debug("Inside OnStart method");
            bool bVerify = false;
            // Both executables must pass ValidateAssembly before any native module is touched. A
            // failure logs and returns with no worker thread started, so the process ends.
            bVerify = ValidateAssembly(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "VELLENO.WIN.002.exe"));
            if (!bVerify)
            {
                log.Error("Exe sign check failed.");
                Application.Exit();
                return;
            }
            bVerify = ValidateAssembly(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "SERVICE.VELLENO.WIN.002.exe"));
            if (!bVerify)
            {
                log.Error("Service sign check failed.");
                Application.Exit();
                return;
            }
            Thread t;
            // VerifyDll checks the listed modules under RefDll first, so the native module behind
            // Helper is loaded only after its signature has passed. A new Thread is foreground by
            // default, so the process keeps running after Main returns.
            if (VerifyDll())
            {
                t = new Thread(DoWork);
                t.Start();               
            }
        }


        /// <summary>
        /// Takes the product version of the system's kernel32.dll as the Windows version. For
        /// example, a product version of 10.0.19041 yields Version 10.0.19041. myVersion is set to
        /// 0.0 before the read, so any exception returns 0.0.
        /// </summary>
        private static Version GetOSVersion()
        {
            Version myVersion = null;

            try
            {
                myVersion = new Version();
                FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "kernel32.dll"));
                myVersion = new Version(myFileVersionInfo.ProductMajorPart, myFileVersionInfo.ProductMinorPart, myFileVersionInfo.ProductBuildPart);
            }
            catch (Exception) { }
            return myVersion;
        }

        private static ILog log = LogManager.GetLogger(typeof(Program));
        /// <summary>
        /// Vendor and product id strings that both watcher handlers compare with the tokens parsed
        /// from a device's HardwareID. The == comparison is exact and case-sensitive.
        /// </summary>
        private static string aVid = "28ED";
        private static string aPid = "1024";
        private static bool isRDRunning = false;
        
        /// <summary>
        /// Listens for Win32_PnPEntity creation and deletion through two WMI event watchers that
        /// the constructor starts. The WQL WITHIN 2 clause makes WMI poll every 2 seconds, so an
        /// event can arrive up to that late. The handlers run on threads of the management library,
        /// not on the thread that built the watcher.
        /// </summary>
        public class HardwareWatcher : IDisposable
        {
            public ManagementEventWatcher DeviceArrivedWatcher;
            public ManagementEventWatcher DeviceRemovedWatcher;

            public class HardwareEvent : EventArgs
            {
                public string vid { get; set; }
                public string pid { get; set; }
                public Guid guid { get; set; }
                public string instancePath { get; set; }
            }

            public HardwareWatcher()
            {
                DeviceArrivedWatcher = new ManagementEventWatcher();
                DeviceArrivedWatcher.EventArrived += new EventArrivedEventHandler(DeviceArrivedWatcher_EventArrived);
                DeviceArrivedWatcher.Query = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'");
                DeviceArrivedWatcher.Start();


                DeviceRemovedWatcher = new ManagementEventWatcher();
                DeviceRemovedWatcher.EventArrived += new EventArrivedEventHandler(DeviceRemovedWatcher_EventArrived);
                DeviceRemovedWatcher.Query = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'");
                DeviceRemovedWatcher.Start();
            }

            /// <summary>
            /// Detaches the device when the removed entity's ids match aVid and aPid, and ignores
            /// every other device. A malformed id, such as VID as the last token, raises
            /// IndexOutOfRangeException inside the try, and that exception is only logged.
            /// </summary>
            private void DeviceRemovedWatcher_EventArrived(object sender, EventArrivedEventArgs e)
            {
                try
                {
                    ManagementBaseObject q = ((ManagementBaseObject)(e.NewEvent["TargetInstance"]));

                    if (q == null || q["HardwareID"] == null)
                    {
                        return;
                    }
                    // The HardwareID array is joined with | and split on \, |, & and _. For
                    // USB\VID_ABCD&PID_0001&REV_0100 the tokens are USB, VID, ABCD, PID, 0001, REV
                    // and 0100. The token after the first VID gives ABCD, and the token after the
                    // first PID gives 0001.
                    string hardwareId = string.Join("|", (string[])q["HardwareID"]);
                    string[] hardwareIdArray = hardwareId.Split(new string[] { "\\" , "|" , "&" , "_" }, StringSplitOptions.None);
                    // IndexOf finds only the first VID and the first PID. When either is missing,
                    // its value stays empty, so the device does not match.
                    int vidIdx = Array.IndexOf(hardwareIdArray, "VID");
                    int pidIdx = Array.IndexOf(hardwareIdArray, "PID");
                    string pid = "";
                    string vid = "";
                    if (vidIdx > -1)
                    {
                        vid = hardwareIdArray[vidIdx + 1];
                    }
                    if (pidIdx > -1)
                    {
                        pid = hardwareIdArray[pidIdx + 1];
                    }
                    if (aVid == vid && aPid == pid)
                    {
                        Program.ProcessDetach();
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message);
                }
            }

            /// <summary>
            /// Attaches a matching device. Depending on the attach status, it then retries, runs
            /// the action chain of AttachNewDevice or detaches again. The whole chain runs on this
            /// event thread, including its sleeps.
            /// </summary>
            private void DeviceArrivedWatcher_EventArrived(object sender, EventArrivedEventArgs e)
            {
                try
                {
                    ManagementBaseObject q = ((ManagementBaseObject)(e.NewEvent["TargetInstance"]));

                    if (q == null || q["HardwareID"] == null)
                    {
                        return;
                    }
                    string hardwareId = string.Join("|", (string[])q["HardwareID"]);
                    string[] hardwareIdArray = hardwareId.Split(new string[] {"\\", "|", "&", "_"}, StringSplitOptions.None);
                    int vidIdx = Array.IndexOf(hardwareIdArray, "VID");
                    int pidIdx = Array.IndexOf(hardwareIdArray, "PID");
                    string pid = "";
                    string vid = "";
                    if (vidIdx > -1)
                    {
                        vid = hardwareIdArray[vidIdx + 1];
                    }
                    if (pidIdx > -1)
                    {
                        pid = hardwareIdArray[pidIdx + 1];
                    }
                    string devDesc = string.Empty;
                    try
                    {
                        devDesc = q["Description"].ToString();
                    }
                    catch(Exception ex)
                    {
                        log.Error(ex.Message);
                    }

                    if (aVid == vid && aPid == pid)
                    {
                        int attachStatus = -5;
                        try
                        {
                            attachStatus = Program.ProcessAttach();
                            // if device failed to attach, wait for 25 secs and try attaching. Max retry for 5 times.
                            if (attachStatus == -1)
                            {
                                // Status -1 triggers up to five more attempts, 5 seconds apart, so
                                // the retry adds at most 25 seconds. The first result other than
                                // -1 ends it.
                                for (int i = 0; i < 5; i++)
                                {
                                    Thread.Sleep(5000);
                                    attachStatus = Program.ProcessAttach();
                                    if (attachStatus != -1)
                                        break;
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            log.Error(ex.Message);
                        }

                        // -10 comes either from attach_device itself or from ProcessAttach when
                        // the native call throws. Either way the chain starts at KEY_ROTATION.
                        if (attachStatus == -10)
                        {
                            AttachNewDevice("KEY_ROTATION");
                        }

                        //detach if attach is not successful, as RD Service wont work.
                        if (attachStatus == -1)
                        {
                            attachStatus = Program.ProcessDetach();                            
                        }                        
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message);
                }
            }

            // Returns false if we want to stop RD service
            public bool AttachNewDevice(string nextAction)
            {
                // Follows the action strings returned by the native calls until one ends the
                // chain. Example: KEY_ROTATION calls DoKeyRotation; if that returns
                // NO_ACTION_NECESSARY and last_acces_time_file exists, the action becomes
                // DO_NOTHING, the loop ends and true is returned. DO_SOFTWARE_UPDATE,
                // DEVICE_NOT_REGISTERED and any unknown string return false. That includes the
                // empty string that a failed native call yields.
                bool bContinue = true;
                while (nextAction != "DO_NOTHING")
                {
                    switch (nextAction)
                    {
                        case "KEY_ROTATION":
                            nextAction = DoKeyRotation();
                            break;
                        // The RETRY variants pause 5 seconds and repeat the same native step. A
                        // step that keeps returning its RETRY string loops here with no limit.
                        case "KEY_ROTATION_RETRY":
                            Thread.Sleep(5000);
                            nextAction = DoKeyRotation();
                            break;
                        case "SOFTWARE_UPDATE":
                            nextAction = DoSoftwareUpdate();
                            break;
                        case "SOFTWARE_UPDATE_RETRY":
                            Thread.Sleep(5000);
                            nextAction = DoSoftwareUpdate();
                            break;
                        case "UIDAI_CERT_UPDATE":
                            nextAction = DoUIDAICertUpdate();
                            break;
                        case "UIDAI_CERT_UPDATE_RETRY":
                            Thread.Sleep(5000);
                            nextAction = DoUIDAICertUpdate();
                            break;
                        case "DO_SOFTWARE_UPDATE":
                            InstructUserForDoSWUpdate();
                            bContinue = false;
                            break;
                        case "DEVICE_NOT_REGISTERED":
                            NotifyUserDeviceNotRegd();
                            TimeSpan t = TimeSpan.FromMinutes(15);
                            // This blocks the WMI callback thread for 15 minutes.
                            DetachDeviceAndTryAgain(t);
                            bContinue = false;
                            break;
                        // Unlike ProcessMC, this branch runs no forced certificate update and does
                        // not wait. A missing last_acces_time_file, looked up in the current
                        // directory, sends the chain back to key rotation.
                        case "NO_ACTION_NECESSARY":
                            nextAction = "DO_NOTHING";
                            if (!File.Exists(@"last_acces_time_file"))
                            {
                               nextAction = "KEY_ROTATION";
                            }
                            break;
                        default:
                            // invalid action
                            log.Info("Next action is null, stopping RD Service.");
                            bContinue = false;
                            break;
                    }
                    // if bContinue is false stop RD Service
                    if (!bContinue)
                        break;
                }
                return bContinue;
            }

            #region IDisposable Support
            /// <summary>
            /// Disposes both WMI watchers. Only the public Dispose calls this, and it passes true.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    DeviceArrivedWatcher.Dispose();
                    DeviceRemovedWatcher.Dispose();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            #endregion
        }

        // The new Event thread entry point
        public static void DoWork() 
        {
            // initRes selects the startup path. -1 waits 5 seconds and ends the thread. -5 and -10
            // retry StartRDServer, detach unless it also returned -1 or -5, then wait 5 seconds
            // and end. Any other value starts the RD server and enters ProcessMC only for 0.
            int initRes = -1;
            int rdServerResult = -1;
            // A DllNotFoundException, or any other failure inside InitializeProcess, shows up as
            // -5, its default, and takes the -5 branch.
            initRes = InitializeProcess();
            // Created before the time zone wait, so device arrival and removal are handled during
            // every wait that follows.
            var watch = new HardwareWatcher();

            // A wrong time zone delays startup once by 300000 ms, which is five minutes. The zone
            // is not checked again afterwards.
            if(!CheckTimeZone())
            {
                // Wait for 5 mins to give User a chance to correct the Time Zone
                try
                {
                    waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
                    waitHandle.Reset();
                    waitHandle.WaitOne(300000);
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }

            if (initRes == -1)
            {
                try
                {
                    waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
                    waitHandle.Reset();
                    waitHandle.WaitOne(5000);
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }
            else if (initRes == -5)
            {
                //Try again to Start rd server
                rdServerResult = StartRDServer();
                // A second result of -1 or -5 leaves the device as it is; any other result
                // detaches it before the 5-second wait.
                if(rdServerResult != -1 && rdServerResult != -5)
                {
                    ProcessDetach();
                }
                try
                {
                    waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
                    waitHandle.Reset();
                    waitHandle.WaitOne(5000);
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }
            else if(initRes == -10)
            {
                //Try again to Start rd server
                rdServerResult = StartRDServer();
                if (rdServerResult != -1 && rdServerResult != -5)
                {
                    ProcessDetach();
                }
                try
                {
                    waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
                    waitHandle.Reset();
                    waitHandle.WaitOne(5000);
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }
            else
            {
                // Returns without waiting when the server start reports -1 or -5. Otherwise
                // initRes 0 hands the thread to ProcessMC, and any other value parks it for
                // 86400000 ms, which is 24 hours, after which DoWork ends.
                rdServerResult = StartRDServer();
                if (rdServerResult == -1 || rdServerResult == -5)
                {
                    return;
                }
                else
                {
                    try
                    {
                        // waitHandle is assigned before ProcessMC runs.
                        // DetachDeviceAndTryAgain waits on it.
                        waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
                        if (initRes == 0)
                        {                            
                            ProcessMC();
                        }
                        else
                        {
                            waitHandle.Reset();
                            waitHandle.WaitOne(86400000);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Passes a fixed name to the native Initialize_process and returns its code unchanged. It
        /// returns -5 when the call throws, for example when the module cannot be loaded.
        /// </summary>
        public static int InitializeProcess()
        {
            log.Debug("Inside InitializeProcess method");
            int nextAction = -5;
            try
            {
                nextAction = Helper.Initialize_process("Aratek_A600");
                log.Info("Return from Initialize_process : " + nextAction);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
            return nextAction;
        }

        /// <summary>
        /// Follows the same pattern as InitializeProcess: the native code on success, and -5 on an
        /// exception, which DoWork's checks treat like a native -5.
        /// </summary>
        public static int StartRDServer()
        {
            int nextAction = -5;
            try
            {
                nextAction = Helper.Start_RDservice();
                log.Info("Return from Start_RDservice : " + nextAction);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
            return nextAction;
        }

        /// <summary>
        /// The only return statement is in the DO_SOFTWARE_UPDATE case. The outer loop calls Init
        /// and handles the actions that go straight back to Init. The inner loop follows the
        /// remaining action strings until a case sets restartInit. After a successful run it waits
        /// 24 hours and then calls Init again, so initialization repeats for as long as the thread
        /// lives.
        /// </summary>
        public static void ProcessMC()
        {
            for (; ; )
            {
                // Thread's event loop
                string nextAction = string.Empty; //next_action value recd from Init()
                // Init writes its action as a null-terminated ANSI string into this 100-byte
                // unmanaged buffer, so the text and its terminator must fit in 100 bytes. The
                // buffer is freed in finally on every path, including the continue after an
                // exception, and a new one is allocated on each pass.
                IntPtr next_a = Marshal.AllocHGlobal(100);
                try
                {
                    Helper.Init(next_a);
                    nextAction = Marshal.PtrToStringAnsi(next_a);
                    log.Info("Next action Return from Init : " + nextAction);
                }
                catch (Exception ex)
                {
                    // An exception retries Init at once, without the 5-second pause that
                    // INIT_RETRY uses.
                    log.Error(ex.Message); // log the errors
                    //Continue to retry
                    continue;
                }
                finally
                {
                    Marshal.FreeHGlobal(next_a);
                }

                // These two actions return straight to Init. INIT_RETRY does so after 5 seconds;
                // TIME_STAMP_SYNC does so after a balloon, a detach and a 10-minute wait.
                if(nextAction == "INIT_RETRY")
                {
                    Thread.Sleep(5000);
                    continue;
                }
                else if (nextAction == "TIME_STAMP_SYNC")
                {
                    InstructUserToUpdateTime();
                    TimeSpan t = TimeSpan.FromMinutes(10);
                    DetachDeviceAndTryAgain(t);
                    //Notify User to update the system time and wait for few minutes

                    continue;
                }
                // The event loop - depending on next_action, find the next action.
                // process next action
                bool restartInit = false;
                while (!restartInit)
                {
                    // Do event processing, see what the next action should be
                    switch (nextAction)
                    {
                        case "KEY_ROTATION":
                            nextAction = DoKeyRotation();
                            break;
                        case "KEY_ROTATION_RETRY":
                            Thread.Sleep(5000);
                            nextAction = DoKeyRotation();
                            break;
                        case "SOFTWARE_UPDATE":
                            nextAction = DoSoftwareUpdate();
                            break;
                        case "SOFTWARE_UPDATE_RETRY":
                            Thread.Sleep(5000);
                            nextAction = DoSoftwareUpdate();
                            break;
                        case "UIDAI_CERT_UPDATE":
                            nextAction = DoUIDAICertUpdate();
                            break;
                        case "UIDAI_CERT_UPDATE_RETRY":
                            Thread.Sleep(5000);
                            nextAction = DoUIDAICertUpdate();
                            break;
                        // return leaves ProcessMC, and therefore DoWork, ending the worker thread
                        // after the update balloon and the service stop.
                        case "DO_SOFTWARE_UPDATE":
                            InstructUserForDoSWUpdate();
                            return; // exit from event loop
                        case "DEVICE_NOT_REGISTERED":
                            NotifyUserDeviceNotRegd();
                            TimeSpan t = TimeSpan.FromMinutes(15);
                            // After the detach and the 15-minute wait, restartInit sends control
                            // back to the outer loop and a new Init call.
                            DetachDeviceAndTryAgain(t);
                            //Process RD service again
                            restartInit = true;
                            break;
                        case "NO_ACTION_NECESSARY":
                            // Calls the forced certificate update repeatedly, 5 seconds apart,
                            // until it returns 0. The continue inside this switch restarts the
                            // enclosing while loop, and because nextAction is set back, this same
                            // case runs again.
                            int forceUpdateStatus = DoUIDAICertForceUpdate();
                            if (forceUpdateStatus != 0)
                            {                                
                                nextAction = "NO_ACTION_NECESSARY";
                                Thread.Sleep(5000);
                                continue;
                            }
                            // When the access file is present, a success balloon shows, then a
                            // 24-hour wait on a fresh handle runs before Init is called again.
                            // Without the file the chain moves to key rotation, and it comes back
                            // here only through the action strings that key rotation returns.
                            if (System.IO.File.Exists(@"last_acces_time_file"))
                            {
                                NotifyUserForRDSSuccess();
                                waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
                                waitHandle.Reset();
                                waitHandle.WaitOne(86400000);
                                restartInit = true;
                                break;
                            }
                            nextAction = "KEY_ROTATION";
                            break;
                        default:
                            // invalid action
                            log.Info("Next action is null, stopping RD Service.");
                            // An unknown or empty action, such as the empty string a failed Do
                            // call returns, restarts at Init with no delay.
                            restartInit = true;
                            break;
                    }
                } // end-of-event-loop
            }
        }

        /// <summary>
        /// Asks the named Windows service to stop and waits up to timeoutMilliseconds for the
        /// Stopped state. Every exception is swallowed, so the caller gets no result either way.
        /// The controller is disposed in finally.
        /// </summary>
        public static void StopService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch
            {
            }
            finally
            {
                service.Dispose();
            }
        }
        // Returns -1 if the attach device failed
        public static int ProcessAttach()
        {
            // -10 marks an exception from attach_device; other values come straight from the
            // native call. -1 is the failure that the arrival handler retries.
            int rStatus = -10;
            try
            {
                rStatus = Helper.attach_device();
                log.Info("Return from attach_device : " + rStatus);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
            return rStatus;
        }
        // Returns -1 if the detach device failed
        public static int ProcessDetach()
        {
            // Uses the same scheme as ProcessAttach: the native status, or -10 when detach_device
            // throws.
            int rStatus = -10;
            try
            {
                rStatus = Helper.detach_device();
                log.Info("Return from detach_device : " + rStatus);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
            return rStatus;
        }

        public static string DoKeyRotation()
        {
            string next_Action = string.Empty;

            // Key_Rotation gets two 100-byte buffers, and only the first is read back as the next
            // action. The method returns string.Empty when the call throws, which both dispatchers
            // send to their default case.
            IntPtr next_a = Marshal.AllocHGlobal(100);
            IntPtr next_b = Marshal.AllocHGlobal(100);

            try
            {
                Helper.Key_Rotation(next_a, next_b);
                next_Action = Marshal.PtrToStringAnsi(next_a);
                log.Info("Next action Return from Key_Rotation : " + next_Action);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(next_a);
                Marshal.FreeHGlobal(next_b);
            }
            return next_Action;
        }

        public static string DoSoftwareUpdate()
        {
            // This is the one-buffer form of DoKeyRotation for Software_Update, with the same
            // 100-byte limit and the same empty string on an exception.
            IntPtr next_a = Marshal.AllocHGlobal(100);
            string next_Action = string.Empty;


            try
            {
                Helper.Software_Update(next_a);
                next_Action = Marshal.PtrToStringAnsi(next_a);
                log.Info("Next action Return from Software_Update : " + next_Action);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(next_a);
            }
            return next_Action;
        }

        public static string DoUIDAICertUpdate()
        {
            // Works the same way as DoSoftwareUpdate, but for uidai_cert_update; the action string
            // it returns feeds the same dispatchers.
            IntPtr next_a = Marshal.AllocHGlobal(100);
            string cert_Action = string.Empty;
            try
            {
                Helper.uidai_cert_update(next_a);
                cert_Action = Marshal.PtrToStringAnsi(next_a);
                log.Info("Next action Return from uidai_cert_update : " + cert_Action);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(next_a);
            }
            return cert_Action;
        }
        public static int DoUIDAICertForceUpdate()
        {
            // Returns the native status, not the action string; the string in the buffer is only
            // logged. ProcessMC treats 0 as done.
            IntPtr next_a = Marshal.AllocHGlobal(100);
            string cert_Action = string.Empty;
            int forceUpdateStatus = -10;
            try
            {
                // forceUpdateStatus stays -10 on an exception. ProcessMC then treats it as nonzero
                // and retries.
                forceUpdateStatus = Helper.uidai_cert_force_update(next_a);
                cert_Action = Marshal.PtrToStringAnsi(next_a);
                log.Info("Next action Return from uidai_cert_force_update : " + cert_Action);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(next_a);
            }
            return forceUpdateStatus;
        }

        /// <summary>
        /// Checks each listed module under RefDll in a fixed order and stops at the first failure.
        /// Later modules are then not checked and Main starts no worker thread. Each check may wait
        /// on online revocation retrieval, bounded by the one-minute timeout that ValidateAssembly
        /// sets. The module Helper imports is checked last.
        /// </summary>
        public static bool VerifyDll()
        {
            bool bVerify = false;
            string root = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "RefDll");
            bVerify = ValidateAssembly(Path.Combine(root, "ini_parser.dll"));
            if(!bVerify)
            {
                return false;
            }
            bVerify = ValidateAssembly(Path.Combine(root, "libcurl.dll"));
            if (!bVerify)
            {
                return false;
            }
            bVerify = ValidateAssembly(Path.Combine(root, "libeay32.dll"));
            if (!bVerify)
            {
                return false;
            }
            bVerify = ValidateAssembly(Path.Combine(root, "libiconv.dll"));
            if (!bVerify)
            {
                return false;
            }
            bVerify = ValidateAssembly(Path.Combine(root, "libxml2.dll"));
            if (!bVerify)
            {
                return false;
            }
            bVerify = ValidateAssembly(Path.Combine(root, "libopenjp2.dll"));
            if (!bVerify)
            {
                return false;
            }
            bVerify = ValidateAssembly(Path.Combine(root, "opj_Compress.dll"));
            if (!bVerify)
            {
                return false;
            }

            bVerify = ValidateAssembly(Path.Combine(root, "log4net.dll"));
            if (!bVerify)
            {
                return false;
            }
            bVerify = ValidateAssembly(Path.Combine(root, "openjp2.dll"));
            if (!bVerify)
            {
                return false;
            }

            bVerify = ValidateAssembly(Path.Combine(root, "pthreadVSE2.dll"));
            if (!bVerify)
            {
                return false;
            }
            bVerify = ValidateAssembly(Path.Combine(root, "AraNFIQ.dll"));
            if (!bVerify)
            {
                return false;
            }
            bVerify = ValidateAssembly(Path.Combine(root, "AraTrustFinger.dll"));
            if (!bVerify)
            {
                return false;
            }
            bVerify = ValidateAssembly(Path.Combine(root, "AraWSQ.dll"));
            if (!bVerify)
            {
                return false;
            }
            bVerify = ValidateAssembly(Path.Combine(root, "ssleay32.dll"));
            if (!bVerify)
            {
                return false;
            }
            bVerify = ValidateAssembly(Path.Combine(root, "BT_Hmac.dll"));
            if (!bVerify)
            {
                return false;
            }
            bVerify = ValidateAssembly(Path.Combine(root, "zlog.dll"));
            if (!bVerify)
            {
                return false;
            }
            bVerify = ValidateAssembly(Path.Combine(root, "zlog.dll"));
            if (!bVerify)
            {
                return false;
            }
            bVerify = ValidateAssembly(Path.Combine(root, "ImgFormatConvert.dll"));
            if (!bVerify)
            {
                return false;
            }
            bVerify = ValidateAssembly(Path.Combine(root, "RDMC_A600.dll"));
            if (!bVerify)
            {
                return false;
            }
            log.Info("Aratek A400 dll sign check completed successfully.");
            bVerify = true;
            return bVerify;
        }

        /// <summary>
        /// Accepts a file only if its own signature is intact and trusted, its signer's issuer
        /// contains one of the two issuer substrings and its subject contains the expected subject
        /// substring. The chain must also build with online revocation checks. Any exception
        /// returns false.
        /// </summary>
        public static bool ValidateAssembly(string assemblyName)
        {
            bool bStatus = false;
            try {
                // CreateFromSignedFile reads the signer certificate from the file's Authenticode
                // signature, and an unsigned file throws, which the catch turns into false.
                // Reading the certificate alone does not check the file's hash, which is why
                // VerifyFileSignature runs as well.
                X509Certificate cert = X509Certificate.CreateFromSignedFile(assemblyName);
                X509Certificate2 cert2 = new X509Certificate2(cert);
                X509Chain ch = new X509Chain();
                // Revocation is checked online for every certificate in the chain, and each URL
                // retrieval may take up to one minute (0 h, 1 min, 0 s). NoFlag lets no chain
                // error pass.
                ch.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                ch.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                ch.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0);
                ch.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                string ca = "comodo";
                string suba = "ixveren";
                // Issuer and subject are compared as lower-cased distinguished-name substrings. An
                // issuer containing either of the two issuer substrings, together with a subject
                // containing suba, passes. Anything else returns false without building the chain
                // and without a log entry.
                if ((cert2.IssuerName.Name.ToString().ToLower().Contains(ca)
                      && cert2.SubjectName.Name.ToString().ToLower().Contains(suba))
                    || (cert2.IssuerName.Name.ToString().ToLower().Contains("sectigo")
                      && cert2.SubjectName.Name.ToString().ToLower().Contains(suba)))
                {
                    // && short-circuits, so VerifyFileSignature runs only after the chain has
                    // built. A chain that builds under NoFlag has no status entries, so when only
                    // the file signature fails, nothing is logged.
                    if (ch.Build(cert2) && Helper.VerifyFileSignature(assemblyName))
                    {
                        bStatus = true;
                    }
                    else
                    {
                        foreach (X509ChainStatus status in ch.ChainStatus)
                        {
                            log.Error(assemblyName + " : " + status.StatusInformation);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
            return bStatus;
        }

        /// <summary>
        /// Points the user at DownloadSW\Installer.zip under the program folder; the file's
        /// existence is not checked. It then asks the service with the fixed name to stop within 10
        /// seconds, and StopService hides any failure.
        /// </summary>
        public static void InstructUserForDoSWUpdate()
        {
            try
            {
                string fPath = System.IO.Path.Combine(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "DownloadSW"), "Installer.zip");
                NotifyIcon downloadNotifyIcon = new NotifyIcon();
                // The icon must be visible before ShowBalloonTip, or the balloon is not shown. The
                // calling threads run no message loop, so BalloonTipClosed may never fire: the icon
                // is disposed once the balloon's time has passed.
                downloadNotifyIcon.Visible = true;
                downloadNotifyIcon.Icon = SystemIcons.Information;
                downloadNotifyIcon.ShowBalloonTip(30000, "Software Update", "Please uninstall the RD Service software (VELLENO.WIN.002) and install it from the following path " + fPath, ToolTipIcon.Info);
                downloadNotifyIcon.BalloonTipClosed += (sender, e) =>
                {
                    var thisIcon = (NotifyIcon)sender;
                    thisIcon.Visible = false;
                    thisIcon.Dispose();
                };
                Task.Delay(30000).ContinueWith(task => downloadNotifyIcon.Dispose());
                StopService("Ixveren Aratek A600 RD Service", 10000);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Shown for TIME_STAMP_SYNC; ProcessMC then detaches and waits 10 minutes before calling
        /// Init again. The icon is disposed 30 seconds later by a thread-pool continuation.
        /// </summary>
        public static void InstructUserToUpdateTime()
        {
            try
            {
                NotifyIcon notifyIcon = new NotifyIcon();
                notifyIcon.Visible = true;
                notifyIcon.Icon = SystemIcons.Information;
                notifyIcon.ShowBalloonTip(30000, "System Time Update", "Please update the system time and wait for few minutes...", ToolTipIcon.Info);
                notifyIcon.BalloonTipClosed += (sender, e) =>
                {
                    var thisIcon = (NotifyIcon)sender;
                    thisIcon.Visible = false;
                    thisIcon.Dispose();
                };
                Task.Delay(30000).ContinueWith(task => notifyIcon.Dispose());
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Shown by ProcessMC each time the forced certificate update succeeds and the access file
        /// exists, so once per 24-hour cycle. The icon is disposed after 60 seconds.
        /// </summary>
        public static void NotifyUserForRDSSuccess()
        {
            try
            {
                NotifyIcon notifyIcon = new NotifyIcon();
                notifyIcon.Visible = true;
                notifyIcon.Icon = SystemIcons.Information;
                notifyIcon.ShowBalloonTip(60000, "Ixveren Aratek A600 RD Service", "RD Service started successfully.", ToolTipIcon.Info);
                notifyIcon.BalloonTipClosed += (sender, e) =>
                {
                    var thisIcon = (NotifyIcon)sender;
                    thisIcon.Visible = false;
                    thisIcon.Dispose();
                };
                Task.Delay(60000).ContinueWith(task => notifyIcon.Dispose());
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Called from Main before any other setup when the Windows major version is below 10.
        /// </summary>
        public static void NotifyUserForOSNotSupported()
        {
            try
            {
                NotifyIcon notifyIcon = new NotifyIcon();
                notifyIcon.Visible = true;
                notifyIcon.Icon = SystemIcons.Information;
                notifyIcon.ShowBalloonTip(60000, "Ixveren Aratek A600 RD Service", "The RD Service is supported on Windows 10 and above. The RD Service does not support the installed Windows version.", ToolTipIcon.Info);
                notifyIcon.BalloonTipClosed += (sender, e) =>
                {
                    var thisIcon = (NotifyIcon)sender;
                    thisIcon.Visible = false;
                    thisIcon.Dispose();
                };
                Task.Delay(60000).ContinueWith(task => notifyIcon.Dispose());
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Nothing signals waitHandle, so the full waitTime always elapses. The handle is created
        /// here when DoWork has not assigned it yet.
        /// </summary>
        public static void DetachDeviceAndTryAgain(TimeSpan waitTime)
        {
            //First detach the device, then wait for the given time
            ProcessDetach();
            if (waitHandle == null)
            {
                waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            }
            // Reset clears any signaled state left on the ManualReset handle by an earlier use, so
            // WaitOne does not return at once.
            waitHandle.Reset();
            waitHandle.WaitOne(waitTime);
        }

        /// <summary>
        /// Shown for DEVICE_NOT_REGISTERED, in both AttachNewDevice and ProcessMC, right before the
        /// 15-minute detach and wait.
        /// </summary>
        public static void NotifyUserDeviceNotRegd()
        {
            try
            {
                NotifyIcon notifyIcon = new NotifyIcon();
                notifyIcon.Visible = true;
                notifyIcon.Icon = SystemIcons.Information;
                notifyIcon.ShowBalloonTip(30000, "Ixveren Aratek A600 RD Service", "Devcie is not registered. Please Contact Ixveren Support Team.", ToolTipIcon.Info);
                notifyIcon.BalloonTipClosed += (sender, e) =>
                {
                    var thisIcon = (NotifyIcon)sender;
                    thisIcon.Visible = false;
                    thisIcon.Dispose();
                };                
                Task.Delay(30000).ContinueWith(task => notifyIcon.Dispose());
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Accepts the zone when its daylight-time name contains India, compared case-sensitively.
        /// Any other zone shows the balloon and returns false, which makes DoWork wait five
        /// minutes.
        /// </summary>
        public static bool CheckTimeZone()
        {
            TimeZone d = TimeZone.CurrentTimeZone;
            if (!d.DaylightName.Contains("India"))
            {
                NotifyUserForTimeZone();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses the Error icon, unlike the other balloons, and is disposed 60 seconds later.
        /// </summary>
        public static void NotifyUserForTimeZone()
        {
            try
            {
                NotifyIcon notifyIcon = new NotifyIcon();
                notifyIcon.Visible = true;
                notifyIcon.Icon = SystemIcons.Information;
                notifyIcon.ShowBalloonTip(60000, "Ixveren Aratek A600 RD Service", "Time Zone is not correct, change the Time Zone to IST", ToolTipIcon.Error);
                notifyIcon.BalloonTipClosed += (sender, e) =>
                {
                    var thisIcon = (NotifyIcon)sender;
                    thisIcon.Visible = false;
                    thisIcon.Dispose();
                };
                Task.Delay(60000).ContinueWith(task => notifyIcon.Dispose());
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Adds cert\cert.crt from the program folder to the local machine's trusted root store.
        /// Opening that store for writing needs administrative rights. Without them, or if the file
        /// is missing, the exception is only logged and the store stays as it was.
        /// </summary>
        public static void ImportCert()
        {
            try
            {
                string certs = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "cert");
                string cFile = Path.Combine(certs, "cert.crt");
                X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(new X509Certificate2(X509Certificate.CreateFromCertFile(cFile)));
                store.Close();
                log.Info("Certificate import is successful");
            }
            catch (Exception ex)
            {
                log.Error("Certificate import failed. Error : " + ex.Message);
            }

        }
    }
}
