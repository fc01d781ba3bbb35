// Stand-in for the Windows service manager (System.ServiceProcess), whose Mono version throws
// NotImplementedException. A service exists when its key is under
// HKLM\SYSTEM\CurrentControlSet\Services; it is taken as running until this controller stops it.
using System;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController
    {
        private readonly string _name;
        private ServiceControllerStatus _status = ServiceControllerStatus.Running;

        public ServiceController(string name)
        {
            _name = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                CheckExists();
                return _status;
            }
        }

        public void Refresh()
        {
            CheckExists();
        }

        public void Stop()
        {
            if (Status != ServiceControllerStatus.Running)
                throw new InvalidOperationException(string.Format("Cannot stop {0}: it is not running", _name));
            // Only this object's field changes. No service on the machine stops, and a new
            // controller for the same name reports Running again, unlike Windows.
            _status = ServiceControllerStatus.Stopped;
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException(string.Format("Cannot start {0}: it is already running", _name));
            _status = ServiceControllerStatus.Running;
        }

        private void CheckExists()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + _name))
            {
                if (key == null)
                    throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'", _name));
            }
        }
    }
}
