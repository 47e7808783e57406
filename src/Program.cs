/*
 * Shows a translated warning when the most recent firmware update, as recorded in the registry,
 * ended with status 6 or 7. Main calls MDACheck, which first loads the three message strings from
 * mtlanguage.ini for the current culture. It then walks every device known to SetupAPI and takes
 * an identifier from the hardware ID of the first Firmware-class device it can query. That
 * identifier names a subkey under HARDWARE\UEFI\ESRT, and that subkey's LastAttemptStatus value
 * decides whether the message box appears. Device handles are freed in finally blocks, and Win32
 * failures become ApplicationException through CheckError.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Globalization;
using System.Text;

namespace MDACheck
{
    /// <summary>
    /// Static class holding the P/Invoke declarations, the shared language state and the startup
    /// flow; every member is static, so the state is shared for the whole process.
    /// </summary>
    static class Program
    {

        #region definitions
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, out SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr handle);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet, [In] ref SP_DEVINFO_DATA deviceInfoData, [In] ref SP_PROPCHANGE_PARAMS classInstallParams, uint ClassInstallParamsSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW([In] ref Guid ClassGuid, [MarshalAs(UnmanagedType.LPWStr)] String Enumerator, IntPtr parent, UInt32 flags);
        private static Guid ComPort = new Guid("4d36e978-e325-11ce-bfc1-08002be10318");
        private static Guid USB = new Guid("36fc9e60-c465-11cf-8056-444553540000");
        private static Guid Sensor = new Guid("5175d334-c371-4806-b3ba-71fd53c9258d");
        private static Guid Net = new Guid("4D36E972-E325-11CE-BFC1-08002BE10318");
        private static Guid CDROM = new Guid("4D36E965-E325-11CE-BFC1-08002BE10318");
        private static Guid DiskDrive = new Guid("4D36E967-E325-11CE-BFC1-08002BE10318");
        private static Guid Display = new Guid("4D36E968-E325-11CE-BFC1-08002BE10318");
        private static Guid FDC = new Guid("4D36E969-E325-11CE-BFC1-08002BE10318");
        private static Guid FloppyDisk = new Guid("4D36E980-E325-11CE-BFC1-08002BE10318");
        private static Guid HDC = new Guid("4D36E96A-E325-11CE-BFC1-08002BE10318");
        private static Guid HIDClass = new Guid("745A17A0-74D3-11D0-B6FE-00A0C90F57DA");
        private static Guid IEEE1394 = new Guid("6BDD1FC1-810F-11D0-BEC7-08002BE2092F");
        private static Guid Image = new Guid("6BDD1FC6-810F-11D0-BEC7-08002BE2092F");
        private static Guid Keyboard = new Guid("4D36E96B-E325-11CE-BFC1-08002BE10318");
        private static Guid Modem = new Guid("4D36E96D-E325-11CE-BFC1-08002BE10318");
        private static Guid Mouse = new Guid("4D36E96F-E325-11CE-BFC1-08002BE10318");
        private static Guid Media = new Guid("4D36E96C-E325-11CE-BFC1-08002BE10318");
        private static Guid Ports = new Guid("4D36E978-E325-11CE-BFC1-08002BE10318");
        private static Guid SCSIAdapter = new Guid("4D36E97B-E325-11CE-BFC1-08002BE10318");
        /// <summary>
        /// Class GUID that GetID compares against each enumerated device to pick the device whose
        /// hardware ID supplies the ESRT key name.
        /// </summary>
        private static Guid Firmware = new Guid("f2e7dd72-6468-4e36-b6f1-6488f42c1b52");

        private static String VID = null;
        private static String PID = null;
        private static String Device = null;
        #endregion

        private const uint DIGCF_DEFAULT = 0x00000001;
        private const uint DIGCF_PRESENT = 0x00000002;
        private const uint DIGCF_ALLCLASSES = 0x00000004;
        private const uint DIGCF_PROFILE = 0x00000008;
        private const uint DIGCF_DEVICEINTERFACE = 0x00000010;
        private const uint ERROR_INVALID_DATA = 0x0000000D, ERROR_NO_MORE_ITEMS = 0x00000103, ERROR_ELEMENT_NOT_FOUND = 0x00000490;
        private const uint DIF_PROPERTYCHANGE = 0x00000012;
        private const int CR_SUCCESS = 0x00000000;
        private const int DeviceFailed = 0x00;
        private const int DeviceDisabled = 0x01;
        private const int DeviceStopping = 0x02;
        private const int DeviceRunning = 0X03;
        private const int DeviceProblem = 0X04;
        private const int DN_HAS_PROBLEM = 0x00000400;
        private const int CM_PROB_DISABLED = 0x00000016;
        private const int DN_PRIVATE_PROBLEM = 0x00008000;
        private const int DN_STARTED = 0x00000008;
        private const int CM_LOCATE_DEVNODE_NORMAL = 0x00000000;
        
        /// <summary>
        /// Header at the start of SP_PROPCHANGE_PARAMS; with sequential layout its fields sit in
        /// declaration order, as the native header does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_CLASSINSTALL_HEADER
        {
            public UInt32 cbSize;
            public UInt32 InstallFunction;
        }

        /// <summary>
        /// Flag values for the Scope field of SP_PROPCHANGE_PARAMS: 1, 2 and 4.
        /// </summary>
        internal enum Scopes
        {
            Global = 0x00000001,
            ConfigSpecific = 0x00000002,
            ConfigGeneral = 0x00000004
        }

        /// <summary>
        /// Property codes passed as the Property argument of SetupDiGetDeviceRegistryPropertyW;
        /// this file reads only SPDRP_HARDWAREID (1).
        /// </summary>
        public enum SPDRP
        {
            SPDRP_DEVICEDESC = (0x00000000),
            SPDRP_HARDWAREID = (0x00000001),
            SPDRP_COMPATIBLEIDS = (0x00000002),
            SPDRP_UNUSED0 = (0x00000003),
            SPDRP_SERVICE = (0x00000004),
            SPDRP_UNUSED1 = (0x00000005),
            SPDRP_UNUSED2 = (0x00000006),
            SPDRP_CLASS = (0x00000007),
            SPDRP_CLASSGUID = (0x00000008),
            SPDRP_DRIVER = (0x00000009),
            SPDRP_CONFIGFLAGS = (0x0000000A),
            SPDRP_MFG = (0x0000000B),
            SPDRP_FRIENDLYNAME = (0x0000000C),
            SPDRP_LOCATION_INFORMATION = (0x0000000D),
            SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = (0x0000000E),
            SPDRP_CAPABILITIES = (0x0000000F),
            SPDRP_UI_NUMBER = (0x00000010),
            SPDRP_UPPERFILTERS = (0x00000011),
            SPDRP_LOWERFILTERS = (0x00000012),
            SPDRP_BUSTYPEGUID = (0x00000013),
            SPDRP_LEGACYBUSTYPE = (0x00000014),
            SPDRP_BUSNUMBER = (0x00000015),
            SPDRP_ENUMERATOR_NAME = (0x00000016),
            SPDRP_SECURITY = (0x00000017),
            SPDRP_SECURITY_SDS = (0x00000018),
            SPDRP_DEVTYPE = (0x00000019),
            SPDRP_EXCLUSIVE = (0x0000001A),
            SPDRP_CHARACTERISTICS = (0x0000001B),
            SPDRP_ADDRESS = (0x0000001C),
            SPDRP_UI_NUMBER_DESC_FORMAT = (0X0000001D),
            SPDRP_DEVICE_POWER_DATA = (0x0000001E),
            SPDRP_REMOVAL_POLICY = (0x0000001F),
            SPDRP_REMOVAL_POLICY_HW_DEFAULT = (0x00000020),
            SPDRP_REMOVAL_POLICY_OVERRIDE = (0x00000021),
            SPDRP_INSTALL_STATE = (0x00000022),
            SPDRP_LOCATION_PATHS = (0x00000023)
        }

        /// <summary>
        /// Per-device record filled by SetupDiEnumDeviceInfo; classGuid selects devices in the
        /// loops and devInst is passed to CM_Get_DevNode_Status. cbSize must hold the struct's
        /// marshaled size before it is handed to SetupAPI.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public UInt32 cbSize;
            public Guid classGuid;
            public UInt32 devInst;
            public IntPtr reserved;
        }

        /// <summary>
        /// State values count up from Enable = 1, so Disable is 2, PropChange 3, Start 4 and Stop
        /// 5.
        /// </summary>
        internal enum StateChangeAction
        {
            Enable = 1,
            Disable,
            PropChange,
            Start,
            Stop
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SP_PROPCHANGE_PARAMS
        {
            /// <summary>
            /// cbSize, InstallFunction = DIF_PROPERTYCHANGE
            /// </summary>
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            /// <summary>
            /// Enable, Disable, PropsChange, Start, or Stop
            /// </summary>
            public UInt32 StateChange;
            /// <summary>
            /// Global, ConfigSpecific, ConfigGeneral
            /// </summary>
            public UInt32 Scope;
            /// <summary>
            /// Hardware Profile to use.  0 = Current
            /// </summary>
            public UInt32 HwProfile;
        }

        //Read
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern Boolean SetupDiGetDeviceRegistryPropertyW(
        IntPtr DeviceInfoSet,
        [In]
        ref SP_DEVINFO_DATA DeviceInfoData,
        UInt32 Property,
        out UInt32 PropertyRegDataType,
        IntPtr PropertyBuffer,
        UInt32 PropertyBufferSize,
        [In, Out]
        ref UInt32 RequiredSize);

        /// <summary>
        /// Returns a CONFIGRET code, and the callers treat only CR_SUCCESS (0) as success. On
        /// success it fills the status flags and the problem number for the devnode.
        /// </summary>
        [DllImport("SetupApi.dll", SetLastError = true)]
        private static extern Int32 CM_Get_DevNode_Status(
            ref Int32 pulStatus,
            ref Int32 pulProblemNumber,
            UInt32 dnDevInst,
            int ulFlags);

        [DllImport("User32.dll")]
        private static extern int SendMessage(
        int hWnd,        // handle to destination window
        int Msg,         // message
        int wParam,      // first message parameter
        ref COPYDATASTRUCT lParam // second message parameter
        );

        [DllImport("user32.dll")]
        private static extern int FindWindow(string lpClassName, string lpWindowName);

        [StructLayout(LayoutKind.Sequential)]
        [Serializable]
        public struct COPYDATASTRUCT
        {
            public int dwData;
            public int cbData;
            public uint lpData;
        }

        [DllImport("cfgmgr32.dll", SetLastError = false)]
        public static extern UInt32 CM_Locate_DevNode(ref UInt32 DevInst,
            String pDeviceID, UInt32 Flags);

        [DllImport("cfgmgr32.dll", SetLastError = true)]
        public static extern UInt32 CM_Reenumerate_DevNode(UInt32 DevInst, UInt32 Flags);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern Int32 GetPrivateProfileString(
           string section,
            string key,
            string def,
            StringBuilder retStr,
            Int32 bufferSize,
            string filePath);

        /// <summary>
        /// Full path of mtlanguage.ini, rebuilt on each Translation call from the directory of the
        /// running executable.
        /// </summary>
        static string path;


        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(
            string section,
            string key,
            string val,
            string filePath);

        /// <summary>
        /// Windows Forms needs a single-threaded apartment for MessageBox and the other UI calls.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Visual styles and the text-rendering default must be set before any window or
            // message box is created, or the second call throws.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
 
            MDACheck();
        }

        /// <summary>
        /// Runs the whole check. LoadLanguage must come first because the message is built from
        /// str1–str3, which stay null until then.
        /// </summary>
        private static void MDACheck()
        {
            // Stays 0 unless the registry value is found, and 0 never shows the message.
            int status = 0;

            LoadLanguage();

            // Message layout: str1, a blank line, then str2 and str3 on separate lines. Any key
            // missing from the ini file appears as the text "null".
            string message = str1 + Environment.NewLine + Environment.NewLine + str2 + Environment.NewLine + str3;

            // Null when no Firmware-class device yields a usable hardware ID. Concatenating null
            // adds nothing, so the lookup then opens the ESRT key itself.
            string ID = GetID();

            // OpenSubKey returns null when the key is absent, which leaves status at 0.
            var Esrt = Registry.LocalMachine.OpenSubKey("HARDWARE\\UEFI\\ESRT\\" + ID);

            if (Esrt != null)
            {
                var LastAttemptStatus = Esrt.GetValue("LastAttemptStatus");

                if (LastAttemptStatus != null)
                {
                    // Convert.ToInt32 accepts the boxed registry value, for example an Int32 from
                    // a DWORD value, and throws if the value cannot be converted.
                    status = Convert.ToInt32(LastAttemptStatus);
                }
            }

            if (status == 6 || status == 7)
            {
                MessageBox.Show(message);
            }

        }

        /// <summary>
        /// Reduces the current culture name to one of the ini section names and then reads the
        /// three message keys from that section. The tests run in order and use substring matching,
        /// so the first match wins. For example, "en-gb" contains "en" and maps to "en-us", while a
        /// culture matching none of them also falls back to "en-us".
        /// </summary>
        private static void LoadLanguage()
        {
            lang = CultureInfo.CurrentCulture.Name.ToLower();
            if (lang.Contains("en"))
            lang = "en-us";
            else if (lang.Contains("es"))
            lang = "es";
            else if (lang.Contains("de"))
            lang = "de";
            else if (lang.Contains("it"))
            lang = "it";
            else if (lang.Contains("ja"))
            lang = "ja";
            else if (lang.Contains("ko"))
            lang = "ko";
            else if (lang.Contains("zh-cn"))
            lang = "zh-cn";
            else if (lang.Contains("zh-tw"))
            lang = "zh-tw";
            else if (lang.Contains("fr-fr") || lang.Contains("zh-fr"))
            lang = "fr-fr";
            else if (lang.Contains("fr-ca") || lang.Contains("zh-ca"))
            lang = "fr-ca";
            else if (lang.Contains("pt-br") || lang.Contains("zh-br"))
            lang = "pt-br";
            else if (lang.Contains("pt-pt") || lang.Contains("zh-pt"))
            lang = "pt-pt";
            else if (lang.Contains("tr-tr") || lang.Contains("zh-tr"))
            lang = "tr-tr";
            else if (lang.Contains("th-th") || lang.Contains("zh-th"))
            lang = "th-th";
            else if (lang.Contains("vi-vn") || lang.Contains("zh-vn"))
            lang = "vi-vn";
            else if (lang.Contains("ru"))
            lang = "ru";
            else
            lang = "en-us";

            // Must run after lang is set, because Translation reads the section named by lang.
            str1 = Translation("_MDA1");
            str2 = Translation("_MDA2");
            str3 = Translation("_MDA3");
        }

        /// <summary>
        /// Shared output buffer for GetPrivateProfileString. Each Translation call overwrites it,
        /// and ToString returns a separate string, so earlier results are unaffected.
        /// </summary>
        static StringBuilder outStr = new StringBuilder(255);
        /// <summary>
        /// Text returned by Translation when the section or key is not in the ini file.
        /// </summary>
        static String Default = "null";
        /// <summary>
        /// Character count passed as the buffer size; the API keeps room for the terminator, so a
        /// value holds at most 254 characters.
        /// </summary>
        static int Size = 255;
        /// <summary>
        /// Section name used by Translation; LoadLanguage replaces it before any lookup.
        /// </summary>
        static string lang = "en-US";
        static string str1;
        static string str2;
        static string str3;

        /// <summary>
        /// Reads key from section lang of mtlanguage.ini beside the executable and returns the
        /// text, or "null" when it is missing. Example: with lang "de" and key "_MDA1", the value
        /// under [de] _MDA1= is returned.
        /// </summary>
        public static string Translation(string key)
        {
            path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\mtlanguage.ini";
            GetPrivateProfileString(lang, key, Default, outStr, Size, path);
            return outStr.ToString();
        }

        /// <summary>
        /// Lists every device in every class and returns an identifier from the first
        /// Firmware-class device whose hardware ID can be read and whose devnode status query
        /// succeeds. It returns null when the list ends without such a device, and it throws
        /// through CheckError on any other enumeration error.
        /// </summary>
        private static string GetID()
        {
            Guid classGuid = Guid.Empty;
            IntPtr info = IntPtr.Zero;
            try
            {
                // An empty class GUID together with DIGCF_ALLCLASSES asks for devices of all
                // classes rather than one class.
                info = SetupDiGetClassDevsW(ref classGuid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                // SetupDiGetClassDevs reports failure with a handle value of -1, so CheckError
                // then turns the last Win32 error into an exception.
                if (info == new IntPtr(-1))
                    CheckError("SetupDiGetClassDevs");

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                // SetupAPI rejects an SP_DEVINFO_DATA whose cbSize does not match the marshaled
                // struct size.
                devdata.cbSize = (UInt32)Marshal.SizeOf(devdata);

                // No upper bound: the loop ends only by a return or an exception, and it moves to
                // the next index after each device.
                for (uint i = 0; ; i++)
                {
                    // The last Win32 error is read only when the call fails: it tells the end of
                    // the list from other errors.
                    if (!SetupDiEnumDeviceInfo(info, i, out devdata))
                    {
                        if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        {
                            // Reaching the end of the list normally means no matching firmware
                            // device exists.
                            return null;
                        }
                        CheckError("SetupDiEnumDeviceInfo");
                    }

                    // Devices of any other class are skipped without reading their properties.
                    if (devdata.classGuid == Firmware)
                    {
                        String value = null;
                        try
                        {
                            // Any exception while reading the property, such as a hardware ID
                            // longer than the 512-byte buffer, is swallowed and treated like a
                            // missing ID.
                            value = GetStringPropertyForDevice(info, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        }
                        catch
                        {
                        }

                        if (value != null)
                        {
                            int status = 0;
                            int problem = 0;

                            if (CM_Get_DevNode_Status(ref status, ref problem, devdata.devInst, 0) == CR_SUCCESS)
                            {
                                // Takes the 38 characters that start at index 9 of the hardware ID
                                // text. An ID shorter than 47 characters makes Substring throw
                                // ArgumentOutOfRangeException, which this method does not catch.
                                return value.Substring(9, 38);
                            }
                        }
                    }
                }
            }
            finally
            {
                // The device list is released on every path out of the loop, including a return or
                // an exception.
                if (info != IntPtr.Zero)
                {
                    SetupDiDestroyDeviceInfoList(info);
                }
            }
        }

        private static int GetDevice()
        {
            Guid classGuid = Guid.Empty;
            IntPtr info = IntPtr.Zero;
            int value;
            try
            {
                info = SetupDiGetClassDevsW(ref classGuid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (UInt32)Marshal.SizeOf(devdata);

                for (uint i = 0; ; i++)
                {
                    SetupDiEnumDeviceInfo(info, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        return 99;
                    }
                    CheckError("SetupDiEnumDeviceInfo");
                    
                    if (devdata.classGuid == Net)
                    {
                        String value1 = null;
                        try
                        {
                            value1 = GetStringPropertyForDevice(info, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        }
                        catch
                        {
                        }

                        if (value1 != null)
                        {
                            if (value1.Contains("PCI\\VEN_8086&DEV_15B7") || value1.Contains("PCI\\VEN_8086&DEV_15B8"))
                            {
                            int status = new Int32();
                            int problem = new Int32();

                                if (CM_Get_DevNode_Status(ref status, ref problem, devdata.devInst, 0) == CR_SUCCESS)
                            {
                            SetupDiRemoveDevice(info, ref devdata);
                                    value = 999;
                                return value;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (info != IntPtr.Zero)
                {
                    SetupDiDestroyDeviceInfoList(info);
                }
            }

        }

        /// <summary>
        /// Throws when the error code is nonzero and does nothing when it is 0. Passing lasterror
        /// uses that code; leaving it at -1 reads Marshal.GetLastWin32Error instead. Example:
        /// GetStringPropertyForDevice passes 0 after a successful read, so nothing is thrown.
        /// </summary>
        private static void CheckError(String message, Int32 lasterror = -1)
        {
            Int32 err = (lasterror == -1) ? Marshal.GetLastWin32Error() : lasterror;
            if (err != 0)
            {
                // The message text is the same for every caller, and only the code and the message
                // argument differ.
                throw new ApplicationException(String.Format("Error disabling hardware device (Code {0}): {1}", err, message));
            }
        }

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern Boolean SetupDiChangeState(
        IntPtr deviceInfoSet,
        [In] ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern Boolean SetupDiRemoveDevice(
        IntPtr deviceInfoSet,
        [In] ref SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// Reads one registry property of a device into a fixed 512-byte unmanaged buffer and
        /// decodes the bytes as UTF-16. It returns null when the call fails with ERROR_INVALID_DATA
        /// and throws through CheckError on any other failure.
        /// </summary>
        private static String GetStringPropertyForDevice(IntPtr info, SP_DEVINFO_DATA devdata, UInt32 propId)
        {
            UInt32 proptype, proplen;
            IntPtr propbuf = IntPtr.Zero;
            try
            {
                // Fixed capacity: a property needing more than 512 bytes makes the call fail, and
                // CheckError then throws.
                const UInt32 size = 512;
                propbuf = Marshal.AllocHGlobal((int)size);
                proplen = 0;
                // The call sets proplen to the size the property needs; that many bytes are copied
                // out, at most the buffer's size.
                bool read = SetupDiGetDeviceRegistryPropertyW(info, ref devdata, propId, out proptype, propbuf, size, ref proplen);
                // Min keeps the copy inside the unmanaged buffer when the required size exceeds
                // it. Example: a 100-byte hardware ID copies 100 bytes, which decode to 50 UTF-16
                // characters including any embedded null terminators.
                Byte[] buffer = new Byte[Math.Min(proplen, size)];
                Marshal.Copy(propbuf, buffer, 0, buffer.Length);

                // The last error is read only when the call fails, and after the copy, so the copy
                // must stay free of calls that change it.
                int lasterror = read ? 0 : Marshal.GetLastWin32Error();
                if (lasterror == ERROR_INVALID_DATA)
                {
                    return null;
                }

                CheckError("SetupDiGetDeviceProperty", lasterror);
                // The decoded string keeps those null characters; callers only search it or take a
                // substring, so they remain in the text.
                return Encoding.Unicode.GetString(buffer);
            }
            finally
            {
                // The unmanaged buffer is freed on every path, including the early null return and
                // a thrown exception.
                if (propbuf != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(propbuf);
                }
            }
        }

        /// <summary>
        /// Finds the root devnode and asks Configuration Manager to enumerate it again. It returns
        /// 0 on success, -1 if the root cannot be located and -2 if re-enumeration fails.
        /// </summary>
        private static int ScanForHardwareChanges()
        {
            UInt32 rootID = 0;
            // A null device ID with CM_LOCATE_DEVNODE_NORMAL locates the root of the device tree.
            var result = CM_Locate_DevNode(ref rootID, null, CM_LOCATE_DEVNODE_NORMAL);
            if (result != 0)
                return -1;
            result = CM_Reenumerate_DevNode(rootID, 0);
            if (result != 0)
                return -2;

            return 0;
        }
    }
}
