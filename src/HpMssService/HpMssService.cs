using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.ComponentModel.Design;
using System.Management;
using System.Threading;
using Microsoft.Win32;
using Microsoft.WindowsServerSolutions.Common;
using Microsoft.WindowsServerSolutions.Common.ProviderFramework;
using Microsoft.WindowsServerSolutions.Storage;
using HpMssIO;
using Diagnostics;

namespace HpMssService
{
    // CA1001: Uses IContainer interface instead of Dispose method.
    // CA2213: False alert from the code analysis tool, InitializeService() calls InitializeComponent() that is defining the components property.
    // CA1063: The public Dispose method provided by the base class is sufficient to clean up the ressources.
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "components")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    public partial class HpMssService : ServiceBase
    {
        internal class SystemInfo
        {
            private SystemFamily _systemFamily;
            private bool _isValidated;

            public SystemFamily SystemFamily
            {
                get { return _systemFamily; }
                set { _systemFamily = value; }
            }

            public bool IsValidated
            {
                get { return _isValidated; }
                set { _isValidated = value; }
            }

            public SystemInfo() 
            { 
                _systemFamily = SystemFamily.Undefined;
                _isValidated = false;
            }

            public SystemInfo(SystemFamily systemFamily, bool isValidated)
            {
                _systemFamily = systemFamily;
                _isValidated = isValidated;
            }
        }

        public enum HardwareDetectionMode
        {
            Auto,
            ForceHPEX48x,
            ForceAcerH340
        }

        // Collection of all disks in the system.
        private ThreadSafeReadOnlyObservableCollection<Disk> _disks;
        // Storage manager.
        private StorageManager _storageManager;
        // Lock used to serialize the handling of power events.
        private object _powerEventLock = new object();
        // Delegate the service callback method.
        private Delegate _forwardServiceCallback;
        // Indicates if the service has been suspended.
        private bool _serviceSuspended = false;
        // Determines if service auto-detects hardware or simulates a particular hardware type.
        private HardwareDetectionMode _hardwareDetectionMode;
        // System information.
        private SystemInfo _systemInfo;
        // List of Disk object in ascending order of their position.
        private Disk[] _diskByPosition = new Disk[4];
        // Signaled when the storage monitoring has been stopped.
        private AutoResetEvent _storageMonitoringStoppedEvent = new AutoResetEvent(false);
        // Signals that monitoring has been started.
        private bool _monitoringStarted;

        public HpMssService() 
        {
            // Set synchronous notification of power events. On resume,
            // it is necessary to first wait for disk detection by the
            // file system before reclaiming the HP SIM VGA hardware.

            SetSynchronousPowerEventNotifications();
            
            InitializeComponent();

            // Initialize parameters used when the service is stopped or receives power events.
            CanHandlePowerEvent = true;
            CanShutdown = true;

            WindowsServerSolutionsEnvironment.Initialize();

            // Read the HardwareDetectionMode parameter from the service configuration file.
            if (!Enum.TryParse(ConfigurationManager.AppSettings["HardwareDetectionMode"], out _hardwareDetectionMode))
            {
                _hardwareDetectionMode = HardwareDetectionMode.Auto;
            }
            if (_hardwareDetectionMode != HardwareDetectionMode.Auto)
                Log.WriteFormat(Log.Level.Info, "HardwareDetectionMode is set to {0}.", _hardwareDetectionMode);
        }

        // Explicit run from the command line.
        public void Run(string[] args)
        {
            OnStart(args);
        }

        protected override void OnStart(string[] args) 
        {
            // Detection runs on every start. If the hardware is unsupported, OnStart returns
            // without starting monitoring, and StopMonitoring later returns early because
            // _monitoringStarted stays false.
            _systemInfo = GetSystemInfo(_hardwareDetectionMode);
            switch (_systemInfo.SystemFamily)
            {
                case SystemFamily.HPEX48x:
                case SystemFamily.AcerH340:
                    Log.Write("Service starting.", Log.Level.Info);
                    StartMonitoring();
                    break;
                default:
                    return;
            }
        }

        protected override void OnStop()
        {
            Log.Write("Service stopping.", Log.Level.Info);
            StopMonitoring();
        }

        protected override void OnShutdown()
        {
            Log.Write("System shutdown, service stopping.", Log.Level.Info);
            StopMonitoring();
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // Monitor: other thread runs StopStorageMonitoring.
            lock (_powerEventLock)
            {
                switch (powerStatus)
                {
                    // Handling a critical suspend: no power awarness, the system reboots on resume.
                    case PowerBroadcastStatus.ResumeCritical:
                        Log.Write("System is resuming from critical suspend state.", Log.Level.Info);
                        // Shutdown monitoring.
                        StopMonitoring();
                        // Start monitoring, on supported hardware only, as OnStart does.
                        if (_systemInfo.SystemFamily != SystemFamily.Undefined)
                            StartMonitoring();
                        _serviceSuspended = false;
                        break;

                    // Handling a system resume event (from manual wake or power awarness).
                    case PowerBroadcastStatus.ResumeAutomatic:
                        // Only restarts monitoring if this service handled the matching Suspend,
                        // so that an unpaired ResumeAutomatic does not start monitoring twice.
                        if (_serviceSuspended)
                        {
                            Log.Write("System is resuming from suspend state.", Log.Level.Info);
                            // Resume monitoring.
                            _serviceSuspended = false;
                            StartMonitoring();
                        }
                        break;

                    // Handling a suspend event.
                    case PowerBroadcastStatus.Suspend:
                        Log.Write("System is being suspended.", Log.Level.Info);
                        // Shutdown monitoring.
                        StopMonitoring();
                        // Indicate suspension in process, on supported hardware only, so that
                        // resume does not start monitoring that OnStart did not start.
                        _serviceSuspended = _systemInfo.SystemFamily != SystemFamily.Undefined;
                        break;
                }
            }

            return base.OnPowerEvent(powerStatus);
        }

        // Starts health and storage monitoring.
        private void StartMonitoring()
        {
            try
            {
                // The order matters: the LED controller must be started before health and storage
                // monitoring write to any LED. The flag is set only after all three steps succeed.
                LedControl.Start(_systemInfo.SystemFamily);
                StartHealthMonitoring();
                StartStorageMonitoring();
                _monitoringStarted = true;
            }
            catch (Exception e)
            {
                Log.Write(e, Log.Level.Error);
                // Rethrowing with "throw e" resets the stack trace, but the original exception has
                // already been logged with its full trace.
                throw e;
            }
        }

        // Stops health and storage monitoring.
        private void StopMonitoring()
        {
            try
            {
                // No shutdown required if the monitoring has not been started.
                if (!_monitoringStarted) 
                    return;

                // Shutdown storage monitoring in a seperate thread because it involves some 
                // callbacks and require mutex synchronization accross threads.
                // Wait until shutdown is completed.
                ThreadPool.QueueUserWorkItem(StopStorageMonitoring);
                // The wait is capped at 5 seconds. If the pool thread takes longer, health
                // monitoring and LedControl.Stop continue anyway, possibly while disk LEDs are
                // still being reset.
                _storageMonitoringStoppedEvent.WaitOne(5000);

                // Shutdown health monitoring.
                StopHealthMonitoring();
                LedControl.Stop();
                _monitoringStarted = false;
            }
            catch (Exception e)
            {
                Log.Write(e, Log.Level.Error);
                throw(e);
            }
        }

        // Starts monitoring the health of the system on appropriate events, e.g., fan failure.
        private void StartHealthMonitoring()
        {
            Log.Write("Health monitoring starting.", Log.Level.Info);

            // If LedBrightnessLevel is specified as an appSetting in the service's 
            // configuration file, use it to set the brightness of LEDs.
            int brightnessLevel;
            if (int.TryParse(ConfigurationManager.AppSettings["LedBrightnessLevel"], out brightnessLevel))
            {
                // Only values from 0 to 9 are applied. An out-of-range value is logged and the
                // existing brightness is left unchanged; a missing or non-numeric value is ignored
                // silently.
                if (0 <= brightnessLevel && brightnessLevel <= 9)
                {
                    LedControl.SetBrightness(brightnessLevel);
                    Log.WriteFormat(Log.Level.Verbose, "LED brightness set to {0}.", brightnessLevel);
                }
                else
                {
                    Log.WriteFormat(Log.Level.Info, "Invalid value {0} specified for \"LedBrightnessLevel\" in configuration file. Valid values are from 0 to 9.", brightnessLevel);
                }
            }

            // Set the system LED to On.
            LedControl.SetSystemLed(LedControl.State.On);
        }

        // Stops monitoring the health of the system on appropriate events, e.g., fan failure.
        private void StopHealthMonitoring()
        {
            LedControl.ResetSystemLed();
            Log.Write("Health monitoring stopped.", Log.Level.Info);
        }

        // Starts monitoring the disks' status attached to the system.
        private void StartStorageMonitoring()
        {
            Log.Write("Storage monitoring starting.", Log.Level.Info);

            try
            {
                // Any failure while connecting or listing disks is logged and swallowed, so the
                // service keeps running with only the system LED managed.
                _storageManager = new StorageManager();
                _storageManager.Connect();
                _disks = _storageManager.Disks;
                // The handler is attached before the existing disks are walked, so that a disk
                // added during the walk is not missed. AddDisk may see such a disk twice; the
                // second call simply overwrites the same slot.
                _disks.CollectionChanged += DiskCollectionChanged;
                foreach (Disk disk in _disks)
                {
                    AddDisk(disk);
                }
            }
            catch (Exception e)
            {
                Log.Write(e, Log.Level.Error);
            }
        }

        // Stops monitoring the disks' status attached to the system.
        private void StopStorageMonitoring(object state)
        {
            if (_disks != null)
            {
                _disks.CollectionChanged -= DiskCollectionChanged;
                foreach (Disk disk in _disks)
                {
                    disk.PropertyChanged -= DiskPropertyChanged;
                }
            }

            // Storage manager may generate at least one disk status change event on its disposal.
            // Give some time to this event to expire before reseting LEDs at the end of this method.
            Thread.Sleep(100);
            if (_storageManager != null)
            {
                _storageManager.Dispose();
            }

            // Positions here are 1 to 4, matching the LedControl numbering. Internal slot indices
            // are 0 to 3.
            for (int diskPosition = 1; diskPosition <= 4; diskPosition++)
            {
                LedControl.SetDiskLed(diskPosition, LedControl.State.Off);
            }

            Log.Write("Storage monitoring stopped.", Log.Level.Info);
            _storageMonitoringStoppedEvent.Set();
        }

        // Checks the disk position and registers to its events.
        private void AddDisk(Disk disk)
        {
            // The status handler is attached even when no slot is found, so that a later status
            // change can still retry slot lookup in DiskPropertyChanged.
            disk.PropertyChanged += DiskPropertyChanged;
            int diskPosition = GetDiskPosition(disk);
            if (diskPosition == -1) return;
            _diskByPosition[diskPosition] = disk;
            LedControl.State diskLedState = SetDiskLed(diskPosition, disk.CurrentStatus);
            Log.WriteFormat(Log.Level.Verbose, "Disk added in slot {0}: status = {1}, LED = {2}, disk = {3}", diskPosition + 1, disk.CurrentStatus, diskLedState, disk.FriendlyName);
        }

        // Unregisters from the disk's events.
        private void RemoveDisk(Disk disk)
        {
            disk.PropertyChanged -= DiskPropertyChanged;
            int diskPosition = FindDiskPosition(disk);
            if (diskPosition == -1) return;
            // The LED is turned off before the slot is cleared, because SetDiskLed only needs the
            // index and the log line still reports the old slot.
            LedControl.State diskLedState = SetDiskLed(diskPosition, DiskStatus.Missing);
            _diskByPosition[diskPosition] = null;
            Log.WriteFormat(Log.Level.Verbose, "Disk removed from slot {0}: status = {1}, LED = {2}, disk = {3}", diskPosition + 1, disk.CurrentStatus, diskLedState, disk.FriendlyName);
        }

        // Handles redundancy change events.
        private void DiskPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentStatus")
            {
                Disk disk = (Disk)sender;
                // To handle the case where DiskCollectionChanged was processed
                // before this callback, try to get the disk position several times 
                // in case the disk was not initialized yet.
                int diskPosition = FindDiskPosition(disk);
                if (diskPosition == -1)
                {
                    // If the disk is not yet registered, its slot is resolved through WMI and the
                    // registry, then cached so later events can use the fast lookup.
                    diskPosition = GetDiskPosition(disk);
                    if (diskPosition == -1) return;
                    _diskByPosition[diskPosition] = disk;
                }
                LedControl.State diskLedState = SetDiskLed(diskPosition, disk.CurrentStatus);
                Log.WriteFormat(Log.Level.Verbose, "Disk status changed in slot {0}: status = {1}, LED = {2}, disk = {3}", diskPosition + 1, disk.CurrentStatus, diskLedState, disk.FriendlyName);
            }
        }

        // Handles storage collection change events.
        private void DiskCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Removals are handled before additions, so a replace event that reuses a slot ends
            // with the new disk in that slot and its LED lit.
            if (e.OldItems != null)
            {
                foreach (Disk disk in e.OldItems)
                {
                    RemoveDisk(disk);
                }
            }
            if (e.NewItems != null)
            {
                foreach (Disk disk in e.NewItems)
                {
                    AddDisk(disk);
                }
            }
        }

        // Sets a disk LED according to disk status.
        private LedControl.State SetDiskLed(int diskPosition, DiskStatus diskStatus)
        {
            // Converts the 0-based slot to the 1-based LED number used by LedControl. A value of
            // -1 is never sent to the hardware.
            if (diskPosition == -1) return LedControl.State.Off;

            LedControl.State diskLedState;

            // Healthy and fault-tolerant disks show steady on. Unhealthy, unsupported and ignored
            // disks blink. Missing disks and any unlisted status show off.
            switch (diskStatus)
            {
                case DiskStatus.Healthy:
                    diskLedState = LedControl.State.On;
                    break;
                case DiskStatus.Unhealthy:
                    diskLedState = LedControl.State.Blink1000ms;
                    break;
                case DiskStatus.Missing:
                    diskLedState = LedControl.State.Off;
                    break;
                case DiskStatus.FaultTolerant:
                    diskLedState = LedControl.State.On;
                    break;
                case DiskStatus.Unsupported:
                    diskLedState = LedControl.State.Blink1000ms;
                    break;
                case DiskStatus.Ignored:
                    diskLedState = LedControl.State.Blink1000ms;
                    break;
                default:
                    diskLedState = LedControl.State.Off;
                    break;
            }

            LedControl.SetDiskLed(diskPosition + 1, diskLedState);

            return diskLedState;
        }

        // Returns the disk LED position [0..3].
        private int GetDiskPosition(Disk disk)
        {
            long diskSignature = GetDiskSignature(disk.DiskGuid);
            string devicePnpDeviceId = null;
            // WMI matches disks by their 32-bit MBR signature, which is why the GUID is reduced to
            // its first four bytes. Every matching drive is tried until one has an internal slot.
            using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(String.Format("SELECT PNPDeviceID FROM Win32_DiskDrive WHERE Signature = {0}", diskSignature)))
            using (ManagementObjectCollection managementObjects = managementObjectSearcher.Get())
            {
                foreach (ManagementObject managementObject in managementObjects)
                {
                    devicePnpDeviceId = managementObject["PNPDeviceID"].ToString();
                    managementObject.Dispose();
                    int diskPosition;
                    if ((diskPosition = GetDiskLocation(devicePnpDeviceId)) > -1)
                        return diskPosition;
                }
            }

            Log.WriteFormat(Log.Level.Info, "Disk position not found for device: {0}", devicePnpDeviceId);
            return -1;
        }

        // Returns the disk LED position [0..3].
        private int GetDiskLocation(string pnpDeviceId)
        {
            RegistryKey diskDeviceKey = null;
            object diskLocationObject = null;
            int diskLocation = -1;
            
            // Read the LocationInformation property of the disk.
            diskDeviceKey = Registry.LocalMachine.OpenSubKey(String.Format("SYSTEM\\CurrentControlSet\\Enum\\{0}", pnpDeviceId));
            if (diskDeviceKey == null) return -1;
            diskLocationObject = diskDeviceKey.GetValue("LocationInformation");
            // A missing value leaves the location at -1. A non-numeric value also yields -1.
            if ((diskLocationObject != null) && (!int.TryParse(diskLocationObject.ToString(), out diskLocation)))
            {
                diskLocation = -1;
            }
            diskDeviceKey.Dispose();

            // Validate the location to ensure the disk is internal.
            if (diskLocation >= 0 && diskLocation <= 3)
            {
                return diskLocation;
            }

            // Disk location not found.
            return -1;
        }

        // Returns the position of a registered disk [0..3].
        private int FindDiskPosition(Disk disk)
        {
            for (int diskPosition = 0; diskPosition < _diskByPosition.Length; diskPosition++)
            {
                if ((_diskByPosition[diskPosition] != null) && 
                    (disk.DiskGuid == _diskByPosition[diskPosition].DiskGuid))
                {
                    return diskPosition;
                }
            }

            return -1;
        }
        
        // Converts the signature from the 16 byte little endian representation to an unsigned 32 bits integer.
        private long GetDiskSignature(Guid diskGuid)
        {
            byte[] diskGuidBytes = diskGuid.ToByteArray();
            long diskSignature = 0;
            for (int i=0; i<4; i++)
            {
                // Builds the value little-endian from the first four bytes of the GUID. For
                // example, bytes 0x78 0x56 0x34 0x12 give 0x12345678. A long is used so the
                // unsigned 32-bit range fits without going negative.
                diskSignature += diskGuidBytes[i] * (long)Math.Pow(256, i);
            }
            return diskSignature;
        }

        // Gets the platform attributes of the system.
        internal static SystemInfo GetSystemInfo(HardwareDetectionMode hardwareDetectionMode)
        {
            string systemManufacturer;
            string systemProductName;
            string systemFamilyName;
            // A forced mode applies even when WMI returns no rows or fails.
            SystemInfo systemInfo = new SystemInfo(
                hardwareDetectionMode == HardwareDetectionMode.ForceHPEX48x ? SystemFamily.HPEX48x :
                hardwareDetectionMode == HardwareDetectionMode.ForceAcerH340 ? SystemFamily.AcerH340 : SystemFamily.Undefined, false);

            try
            {
                ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\WMI", "SELECT SystemManufacturer, SystemProductName, SystemFamily FROM MS_SystemInformation");
                foreach (ManagementObject managementObject in managementObjectSearcher.Get())
                {
                    systemManufacturer = managementObject["SystemManufacturer"].ToString();
                    systemProductName = managementObject["SystemProductName"].ToString();
                    systemFamilyName = managementObject["SystemFamily"].ToString();

                    // This placeholder family string is treated as empty, so a model with an unset
                    // family value cannot match a family-specific rule.
                    if (systemFamilyName == "To Be Filled By O.E.M.")
                    {
                        systemFamilyName = "";
                    }

                    // Forced modes return a SystemInfo with IsValidated false whatever WMI
                    // reports. Auto mode validates only the listed manufacturer, product and
                    // family combinations.
                    switch (hardwareDetectionMode)
                    {
                        case HardwareDetectionMode.Auto:
                            if (systemManufacturer == "HP")
                            {
                                if ((systemProductName == "MediaSmart Server" && (systemFamilyName.ToUpper() == "EX48X" || systemFamilyName.ToUpper() == "EX49X")) ||
                                    (systemProductName == "Data Vault" && systemFamilyName == "X3xx") ||
                                    (systemProductName == "StorageWorks Data Vault" && systemFamilyName == "X510"))
                                {
                                    systemInfo = new SystemInfo(SystemFamily.HPEX48x, true);
                                }
                            }
                            else if (systemManufacturer == "Acer")
                            {
                                if (systemProductName == "Aspire easyStore H340")
                                {
                                    systemInfo = new SystemInfo(SystemFamily.AcerH340, true);
                                }
                            }
                            else if (systemManufacturer == "LENOVO")
                            {
                                if (systemProductName == "YangTianW130S")
                                {
                                    systemInfo = new SystemInfo(SystemFamily.AcerH340, true);
                                }
                            }
                            break;
                        case HardwareDetectionMode.ForceHPEX48x:
                            systemInfo = new SystemInfo(SystemFamily.HPEX48x, false);
                            break;
                        case HardwareDetectionMode.ForceAcerH340:
                            systemInfo = new SystemInfo(SystemFamily.AcerH340, false);
                            break;                                
                        default:
                            break;
                    }

                    if (systemInfo.SystemFamily == SystemFamily.Undefined)
                    {
                        Log.WriteFormat(Log.Level.Warning, "This hardware is not supported: {0} {1} {2}.", systemManufacturer, systemProductName, systemFamilyName);
                    }
                    else
                    {
                        Log.WriteFormat(Log.Level.Verbose, "Hardware detected: {0} {1} {2}. Using {3} driver family.", systemManufacturer, systemProductName, systemFamilyName, systemInfo.SystemFamily);
                    }
                }
            }
            catch
            {
                Log.Write("The hardware type cannot be determined. An error occured while getting system information from WMI.", Log.Level.Error);
            }

            return systemInfo;
        }

        // Rerouted OnPowerEvent in the case of a synchronous notification.
        // This will avoid 20+ seconds of waiting for the HDD to be detected after a resume.
        
        // Changes the method invoked on power events from SCM
        // so it returns after the power event has been fully handled.
        private void SetSynchronousPowerEventNotifications()
        {
            // 1. Tell base class ServiceBase to setup for power event access
            MethodInfo serviceBaseInitializeFn = typeof(System.ServiceProcess.ServiceBase).GetMethod(
                "Initialize",
                BindingFlags.NonPublic | BindingFlags.Instance);
            // Reflection into ServiceBase internals: Initialize(false) must run before
            // commandCallbackEx is read, so that the field already holds the handler being
            // replaced. If these private names are absent, GetMethod or GetField returns null and
            // construction throws.
            serviceBaseInitializeFn.Invoke(this, new object[] { false });
            // 2. Get reference to the object member containing the callback delegate 
            FieldInfo forwardServiceCallbackDelegateRef = typeof(ServiceBase).GetField(
                "commandCallbackEx",
                BindingFlags.NonPublic | BindingFlags.Instance);
            // The original handler is kept so that every control code other than power events is
            // still forwarded to ServiceBase unchanged.
            _forwardServiceCallback = (Delegate)forwardServiceCallbackDelegateRef.GetValue(this);
            // 3. Create a delegate to serviceCallbackEx which follows the
            //    synchronous pattern (does not signal the threadpool and returns
            //    only when the power event has been handled).
            Delegate serviceCallbackEx = Delegate.CreateDelegate(
                _forwardServiceCallback.GetType(),
                this,
                "ServiceCallbackEx");
            // 4. Override the delegate in base to support synchronous callbacks
            forwardServiceCallbackDelegateRef.SetValue(this, serviceCallbackEx);
        }

        // Version of ServiceBase.ServiceCallbackEx without threadpool signaling for power events.
        // Only treats the handling of events - other messages and logic remain the same.
        private int ServiceCallbackEx(
            int command,
            int eventType,
            IntPtr eventData,
            IntPtr eventContext)
        {
            if (command == 0xd)  // SERVICE_CONTROL_POWEREVENT
            {
                bool fhandled = OnPowerEvent((PowerBroadcastStatus)eventType);
                // Power events are answered on the calling thread, so the control manager waits
                // until OnPowerEvent, and with it StopMonitoring or StartMonitoring, has finished.
                // Returning false from OnPowerEvent denies the broadcast.
                return fhandled ? 0 : unchecked((int)0x424D5144);  // BROADCAST_QUERY_DENY
            }
            else
            {
                // DynamicInvoke boxes the arguments and returns the int result that the base
                // handler produced.
                return (int)_forwardServiceCallback.DynamicInvoke(command, eventType, eventData, eventContext);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
