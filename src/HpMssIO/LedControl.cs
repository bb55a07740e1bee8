using HpMssDriver;

namespace HpMssIO
{
    // Drives the front panel lights through the light driver. Each light has a blue and a red
    // element: bit 0 lights blue, bit 1 lights red, bit 2 blinks the lit element once a second.
    public static class LedControl
    {
        public enum State { Off, On, BlueOn, RedOn, Blink1000ms }

        private const int SystemLedRegister = 0;
        private const int BrightnessRegister = 5;

        private static Device _device;
        // The health light's state as Start found it, restored by ResetSystemLed.
        private static byte _systemLedAtStart;

        // Opens the light driver for the given family; throws when the device refuses it.
        public static void Start(SystemFamily systemFamily)
        {
            _device = Device.Open(systemFamily.ToString());
            _systemLedAtStart = _device.Read(SystemLedRegister);
        }

        // Closes the light driver; does nothing if it was never opened.
        public static void Stop()
        {
            if (_device == null) return;
            _device.Close();
            _device = null;
        }

        public static void SetSystemLed(State state)
        {
            _device.Write(SystemLedRegister, Encode(state));
        }

        public static void ResetSystemLed()
        {
            _device.Write(SystemLedRegister, _systemLedAtStart);
        }

        // Disk lights are numbered 1 to 4.
        public static void SetDiskLed(int disk, State state)
        {
            _device.Write(disk, Encode(state));
        }

        // Brightness from 0 to 9.
        public static void SetBrightness(int level)
        {
            _device.Write(BrightnessRegister, (byte)level);
        }

        private static byte Encode(State state)
        {
            switch (state)
            {
                case State.On:
                case State.BlueOn:
                    return 1;
                case State.RedOn:
                    return 2;
                case State.Blink1000ms:
                    return 5;
                default:
                    return 0;
            }
        }
    }
}
