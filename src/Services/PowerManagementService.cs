using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace lornenix.Services
{
    /// <summary>
    /// Keeps the Windows machine awake while the print-server process is running,
    /// and can check and change the active scheme's lid-close action.
    /// </summary>
    public class PowerManagementService
    {
        // esFlags for SetThreadExecutionState. Combining ES_CONTINUOUS with the
        // state flags makes the request persist until it is cleared (or the
        // process exits) - the documented way to hold an execution state.
        private const uint ES_CONTINUOUS       = 0x80000000;
        /// <summary>
        /// Only system idle sleep is held off; without ES_DISPLAY_REQUIRED the screen may still
        /// turn off.
        /// </summary>
        private const uint ES_SYSTEM_REQUIRED  = 0x00000001;
        /// <summary>
        /// Away mode lets a sleep request leave the machine running; some systems refuse it, which
        /// is why PreventSleep has a fallback.
        /// </summary>
        private const uint ES_AWAYMODE_REQUIRED = 0x00000040;

        private readonly Action<string> _logger;

        public PowerManagementService(Action<string> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Ask Windows to stay awake while the print server is running.
        /// </summary>
        public void PreventSleep()
        {
            // Try away mode first; if the OS refuses it, retry with the base flags only.
            if (SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_AWAYMODE_REQUIRED) == 0)
            {
                // SetThreadExecutionState returns 0 when it rejects the flags, so a 0 from the
                // first call means away mode was refused.
                SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
            }

            _logger("[POWER] Keep-awake on - Windows will not sleep while the server is running");
        }

        /// <summary>
        /// Release the request (best effort, called when the server stops or
        /// the window closes). The process exiting would clear it anyway.
        /// </summary>
        public void RestoreSleep()
        {
            // The execution state belongs to the calling thread, so this clears the request only
            // when run on the thread that called PreventSleep.
            SetThreadExecutionState(ES_CONTINUOUS);
            _logger("[POWER] Keep-awake off - normal sleep behaviour restored");
        }

        /// <summary>
        /// True when the machine has a lid AND the active scheme is set to do
        /// something when it is closed (sleep, hibernate or shut down).
        /// False on a machine with no lid switch.
        /// </summary>
        public bool LidCloseWouldStopServer()
        {
            try
            {
                // A failed capabilities call is treated like a machine with no lid, so no
                // lid-close question is raised.
                if (!GetPwrCapabilities(out SystemPowerCapabilities caps) || !caps.LidPresent)
                {
                    return false;
                }

                var (acAction, dcAction) = ReadLidCloseActions();
                // Index 0 is 'Do nothing' on either power source; any other value on AC or battery
                // counts as an action that stops the machine.
                return acAction != 0 || dcAction != 0;
            }
            catch (Exception ex)
            {
                _logger($"[POWER] Could not read lid-close policy: {ex.Message}");
                // A read failure gets the same answer as a lidless machine.
                return false;
            }
        }

        /// <summary>
        /// Set the lid-close action to 'Do nothing' on both AC and DC for the
        /// active scheme. Returns true on success and false when the user
        /// declines the UAC prompt (or powercfg fails).
        /// </summary>
        public bool TryDisableLidCloseSleep()
        {
            try
            {
                // Verb "runas" raises the UAC prompt only with UseShellExecute true; one elevated
                // cmd runs all three powercfg commands after a single prompt. The final /setactive
                // re-applies the scheme so the new indexes take effect.
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c powercfg /setacvalueindex scheme_current sub_buttons lidaction 0 "
                              + "& powercfg /setdcvalueindex scheme_current sub_buttons lidaction 0 "
                              + "& powercfg /setactive scheme_current",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (var process = Process.Start(psi))
                {
                    if (process == null)
                    {
                        // With shell execute, Process.Start can return null when no new process is
                        // started.
                        return false;
                    }

                    // The wait is capped at 30 s (30000 ms); on timeout the call returns false
                    // without reading the policy.
                    if (!process.WaitForExit(30000))
                    {
                        _logger("[POWER] powercfg did not finish in time");
                        return false;
                    }

                    // Success is judged by re-reading the policy, because cmd's exit code reflects
                    // only the last '&' command.
                    var (acAction, dcAction) = ReadLidCloseActions();
                    bool disabled = acAction == 0 && dcAction == 0;
                    _logger(disabled
                        ? "[POWER] Lid-close action set to 'Do nothing' (AC + battery)"
                        : "[POWER] powercfg ran but the lid-close policy is still active");
                    return disabled;
                }
            }
            catch (Win32Exception)
            {
                // Process.Start throws Win32Exception when the elevation prompt is cancelled.
                _logger("[POWER] Administrator permission declined - lid-close policy unchanged");
                return false;
            }
            catch (Exception ex)
            {
                _logger($"[POWER] Failed to change lid-close policy: {ex.Message}");
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Win32 surface
        // ------------------------------------------------------------------

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// These Power* functions return a Win32 error code; 0 means success, and every caller
        /// checks for that.
        /// </summary>
        [DllImport("powrprof.dll")]
        private static extern uint PowerGetActiveScheme(IntPtr userRootPowerKey, out IntPtr activePolicyGuid);

        [DllImport("powrprof.dll")]
        private static extern uint PowerReadACValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid,
                                                         ref Guid subGroupGuid, ref Guid powerSettingGuid,
                                                         out uint valueIndex);

        [DllImport("powrprof.dll")]
        private static extern uint PowerReadDCValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid,
                                                         ref Guid subGroupGuid, ref Guid powerSettingGuid,
                                                         out uint valueIndex);

        [DllImport("powrprof.dll")]
        private static extern bool GetPwrCapabilities(out SystemPowerCapabilities capabilities);

        /// <summary>
        /// Frees the GUID buffer that PowerGetActiveScheme allocates.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr mem);

        /// <summary>
        /// Mirrors BATTERY_REPORTING_SCALE; field order and types must match so that BatteryScale
        /// takes the native size.
        /// </summary>
        private struct BatteryReportingScale
        {
            public uint Granularity;
            public uint Capacity;
        }

        /// <summary>
        /// SYSTEM_POWER_CAPABILITIES from winnt.h.
        /// </summary>
        private struct SystemPowerCapabilities
        {
            /// <summary>
            /// Each BOOLEAN is one byte, hence U1. Field order and count must match the native
            /// struct, or LidPresent and every later field are read from the wrong offset.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)] public bool PowerButtonPresent;
            [MarshalAs(UnmanagedType.U1)] public bool SleepButtonPresent;
            [MarshalAs(UnmanagedType.U1)] public bool LidPresent;
            [MarshalAs(UnmanagedType.U1)] public bool SystemS1;
            [MarshalAs(UnmanagedType.U1)] public bool SystemS2;
            [MarshalAs(UnmanagedType.U1)] public bool SystemS3;
            [MarshalAs(UnmanagedType.U1)] public bool SystemS4;
            [MarshalAs(UnmanagedType.U1)] public bool SystemS5;
            [MarshalAs(UnmanagedType.U1)] public bool HiberFilePresent;
            [MarshalAs(UnmanagedType.U1)] public bool FullWake;
            [MarshalAs(UnmanagedType.U1)] public bool VideoDimPresent;
            [MarshalAs(UnmanagedType.U1)] public bool ApmPresent;
            [MarshalAs(UnmanagedType.U1)] public bool UpsPresent;
            [MarshalAs(UnmanagedType.U1)] public bool ThermalControl;
            [MarshalAs(UnmanagedType.U1)] public bool ProcessorThrottle;
            public byte ProcessorMinThrottle;
            public byte ProcessorMaxThrottle;
            [MarshalAs(UnmanagedType.U1)] public bool FastSystemS4;
            [MarshalAs(UnmanagedType.U1)] public bool Hiberboot;
            [MarshalAs(UnmanagedType.U1)] public bool WakeAlarmPresent;
            [MarshalAs(UnmanagedType.U1)] public bool AoAc;
            [MarshalAs(UnmanagedType.U1)] public bool DiskSpinDown;
            public byte HiberFileType;
            [MarshalAs(UnmanagedType.U1)] public bool AoAcConnectivitySupported;

            /// <summary>
            /// Fixed six bytes keep the fields after Spare3 at their native offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] Spare3;

            [MarshalAs(UnmanagedType.U1)] public bool SystemBatteriesPresent;
            [MarshalAs(UnmanagedType.U1)] public bool BatteriesAreShortTerm;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public BatteryReportingScale[] BatteryScale;

            /// <summary>
            /// These native fields are power-state enums, marshalled as 32-bit ints.
            /// </summary>
            public int AcOnLineWake;
            public int SoftLidWake;
            public int RtcWake;
            public int MinDeviceWakeState;
            public int DefaultLowLatencyWake;
        }

        // GUID_SYSTEM_BUTTON_SUBGROUP / GUID_LIDCLOSE_ACTION
        private static Guid _subgroupButtons = new Guid("4f971e89-eebd-4455-a8de-9e59040e7347");
        /// <summary>
        /// Both GUIDs are non-readonly because they are passed by ref, which C# does not allow for
        /// static readonly fields outside a constructor.
        /// </summary>
        private static Guid _lidCloseAction   = new Guid("5ca83367-6e45-459f-a27b-476b1d01c936");

        /// <summary>AC and DC lid-close action indexes on the active scheme.</summary>
        private static (uint acAction, uint dcAction) ReadLidCloseActions()
        {
            // IntPtr.Zero reads from the system power store; on success schemePtr owns a buffer
            // that must be freed with LocalFree.
            uint status = PowerGetActiveScheme(IntPtr.Zero, out IntPtr schemePtr);
            if (status != 0 || schemePtr == IntPtr.Zero)
            {
                throw new InvalidOperationException($"PowerGetActiveScheme failed ({status})");
            }

            try
            {
                // The GUID is copied out before the finally block frees its buffer.
                Guid scheme = Marshal.PtrToStructure<Guid>(schemePtr);
                if (PowerReadACValueIndex(IntPtr.Zero, ref scheme, ref _subgroupButtons, ref _lidCloseAction,
                                          out uint ac) != 0)
                {
                    throw new InvalidOperationException("PowerReadACValueIndex failed");
                }
                if (PowerReadDCValueIndex(IntPtr.Zero, ref scheme, ref _subgroupButtons, ref _lidCloseAction,
                                          out uint dc) != 0)
                {
                    throw new InvalidOperationException("PowerReadDCValueIndex failed");
                }
                return (ac, dc);
            }
            finally
            {
                // Runs on both the return and the throw paths, so the buffer is freed exactly
                // once.
                LocalFree(schemePtr);
            }
        }
    }
}
