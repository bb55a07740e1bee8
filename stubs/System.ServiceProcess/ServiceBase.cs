// Stand-in for Windows' service control manager and the .NET Framework's ServiceBase (Mono's
// lacks the private Initialize(bool) and commandCallbackEx that services reflect on). Run starts
// each service, then reads control requests from standard input, one a line: stop, shutdown or
// a PowerBroadcastStatus name. Each goes through the service's commandCallbackEx, as Windows
// delivers it; the end of input is taken as stop.
using System;
using System.ComponentModel;

namespace System.ServiceProcess
{
    public enum PowerBroadcastStatus
    {
        Suspend = 4,
        ResumeCritical = 6,
        ResumeAutomatic = 18
    }

    public class ServiceBase : Component
    {
        private const int ControlStop = 1;
        private const int ControlShutdown = 5;
        private const int ControlPowerEvent = 0xD;

        private delegate int ServiceControlCallbackEx(int command, int eventType, IntPtr eventData, IntPtr eventContext);

        private ServiceControlCallbackEx commandCallbackEx;

        public string ServiceName { get; set; }
        public bool CanHandlePowerEvent { get; set; }
        public bool CanShutdown { get; set; }

        protected virtual void OnStart(string[] args) { }
        protected virtual void OnStop() { }
        protected virtual void OnShutdown() { }
        protected virtual bool OnPowerEvent(PowerBroadcastStatus powerStatus) { return true; }

        public static void Run(ServiceBase[] services)
        {
            foreach (ServiceBase service in services)
            {
                service.Initialize(false);
                service.OnStart(new string[0]);
            }
            bool running = true;
            while (running)
            {
                string line = Console.ReadLine();
                string request = line == null ? "stop" : line.Trim();
                int command = ControlPowerEvent;
                PowerBroadcastStatus status = 0;
                if (request == "stop") command = ControlStop;
                else if (request == "shutdown") command = ControlShutdown;
                else if (!Enum.TryParse(request, out status))
                {
                    Console.WriteLine("Unknown control request: {0}", request);
                    continue;
                }
                running = command == ControlPowerEvent;
                foreach (ServiceBase service in services)
                    service.commandCallbackEx(command, (int)status, IntPtr.Zero, IntPtr.Zero);
            }
        }

        private void Initialize(bool multipleServices)
        {
            if (commandCallbackEx == null)
                commandCallbackEx = ServiceCommandCallbackEx;
        }

        private int ServiceCommandCallbackEx(int command, int eventType, IntPtr eventData, IntPtr eventContext)
        {
            switch (command)
            {
                case ControlStop:
                    OnStop();
                    break;
                case ControlShutdown:
                    if (CanShutdown) OnShutdown();
                    break;
                case ControlPowerEvent:
                    if (CanHandlePowerEvent) OnPowerEvent((PowerBroadcastStatus)eventType);
                    break;
            }
            return 0;
        }
    }
}
