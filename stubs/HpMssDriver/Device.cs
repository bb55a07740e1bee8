// Stand-in for the front panel light hardware and its kernel driver (HpMssDriver.sys).
// A register file opened for a system family: registers 0 (health light) and 1 to 4 (disk
// bays) hold bit 0 blue, bit 1 red, bit 2 blink; register 5 holds the brightness (0 to 9).
// The registers keep their state like hardware, and each change is printed.
using System;

namespace HpMssDriver
{
    public class Device
    {
        // Power-on state: health light blue blinking, bay lights off, brightness 9.
        private static readonly byte[] _registers = { 5, 0, 0, 0, 0, 9 };
        private bool _closed;

        public static Device Open(string systemFamily)
        {
            if (systemFamily != "HPEX48x" && systemFamily != "AcerH340")
                throw new InvalidOperationException("No light device for the system family " + systemFamily + ".");
            return new Device();
        }

        public byte Read(int register)
        {
            lock (_registers)
            {
                if (_closed) throw new ObjectDisposedException("Device");
                return _registers[register];
            }
        }

        public void Write(int register, byte value)
        {
            lock (_registers)
            {
                if (_closed) throw new ObjectDisposedException("Device");
                if (_registers[register] == value) return;
                _registers[register] = value;
                if (register == 5)
                {
                    Console.WriteLine("Brightness: {0}", value);
                    return;
                }
                string colour = (value & 3) == 3 ? "blue and red" : (value & 1) != 0 ? "blue" : (value & 2) != 0 ? "red" : "off";
                Console.WriteLine("{0} light: {1}{2}", register == 0 ? "Health" : "Disk " + register, colour, (value & 4) != 0 && (value & 3) != 0 ? ", blinking" : "");
            }
        }

        public void Close()
        {
            _closed = true;
        }
    }
}
