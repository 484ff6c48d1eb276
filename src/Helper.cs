using System;
using System.Runtime.InteropServices;

namespace VELLENO.WIN._002
{
    public class Helper
    {
        /// <summary>
        /// Path of the native module that all imports below bind to, relative to the program's
        /// folder. The module is loaded on the first call.
        /// </summary>
        private const string MC_DLL = @"RefDll\RDMC_A600.dll";


        /*Start the RD Server here. Should be called at the time of service startup. Ideally we should call the init() only. and rest of the functions will be invoked by the init() based on the next_action parameter.*/
        [DllImport(MC_DLL, CharSet = CharSet.None, ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int Start_RDservice();

        /*Attach and make the device ready*/
        [DllImport(MC_DLL, CharSet = CharSet.None, ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int attach_device();

        /*Detach the device*/
        [DllImport(MC_DLL, CharSet = CharSet.None, ExactSpelling = false, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern int detach_device();

        /// <summary>
        /// The argument is a device model name at the one call site, not a path.
        /// </summary>
        [DllImport(MC_DLL,SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal extern static int  Initialize_process(string dllPath);

        /*dllPath: Dll versions external to the RD Service*/
        /*next_action: 
         * 	1 : All init is successful, no other special action is needed.
         * 	
         * 	-1 : Ini_xml file cannot open. So, the request to Auth Service cannot proceed.
         * 		    For the current session, device will be detached and rd service process will be stopped.
         * 	
         * 	-5 : Error - Device was not detected during the Program invoked or during init process.
                 So, the request to Auth Service cannot proceed. Hence recovery is not possible.
                 If the application returns -5, then press the A600 button again to invoke the RD Service program.  		
         * 		If the application returns -5 more than 3 times, then we need to detach device and exit the process
         * 		until the device is attached again during system startup or when ever the application is launched.
         * 	
         * 	-10 : Error - Device Attach failed. Program will detach device and process and not process any further request.
         * 		      device can be tried after some time or after device is removed again.	
         * 	
         * 	2 : "No_Key_Rotation" : DB1 last accesses > 2 days, or doesnt_exist, no beeps, no screen. No key rotation needed.
         * 	
         * 	3 : "PERF_KEY_ROTATION" : This device is trying to register or re-register <code>after first rotation</code>.
         * 		      init() code detects a special situation here. If it the first rotation, then
                      if this value is returned, then MC indicates that the code should stop key rotation
                      at the first state and can quit with rebooting device.
         * 	
         * 	4 : "KEY_ROTATION": Do Key_Rotation with the next_action parameter =  "NULL"
         * 	
         * 	5 : "SOFTWARE_UPDATE" : Do Software_Update with the next_action parameter =  "NULL"
         * 	
         * 	6 : "UIDAI_CERT_UPDATE" : Do UIDAI_Cert_Update with the next_action parameter =  "NULL"
         */
        [DllImport(MC_DLL, EntryPoint = "Init",SetLastError = true, CallingConvention = CallingConvention.Cdecl)]        
        internal static extern int Init([Out] IntPtr nextAction);

        /// <summary>
        /// Both pointers must point to caller-owned buffers of at least 100 bytes.
        /// </summary>
        [DllImport(MC_DLL,SetLastError = true, CallingConvention = CallingConvention.Cdecl)]  
        internal static extern int Key_Rotation([Out] IntPtr nextAction, [Out] IntPtr nextRotation);

        [DllImport(MC_DLL, EntryPoint = "Software_Update", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int Software_Update([Out] IntPtr nextAction);

        [DllImport(MC_DLL, EntryPoint = "uidai_cert_update", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int uidai_cert_update([Out] IntPtr nextAction);

        [DllImport(MC_DLL,SetLastError = true, CallingConvention = CallingConvention.Cdecl)]  
        internal static extern int uidai_cert_update_status(string nextAction);
        [DllImport(MC_DLL, EntryPoint = "uidai_cert_force_update", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int uidai_cert_force_update([Out] IntPtr nextAction);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /*Windows' check of a file's own signature, with the generic verify action*/
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// True when the file's hash still matches its signature and the signature is trusted. A
        /// file changed after signing fails here, though its signer certificate still reads the same.
        /// </summary>
        internal static bool VerifyFileSignature(string fileName)
        {
            WinTrustFileInfo fileInfo = new WinTrustFileInfo { cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = fileName };
            IntPtr pFile = Marshal.AllocHGlobal(fileInfo.cbStruct);
            Marshal.StructureToPtr(fileInfo, pFile, false);
            try
            {
                // UI choice 2 shows no UI; union choice 1 names a file.
                WinTrustData data = new WinTrustData { cbStruct = Marshal.SizeOf(typeof(WinTrustData)), dwUIChoice = 2, dwUnionChoice = 1, pFile = pFile };
                return WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), ref data) == 0;
            }
            finally
            {
                Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
