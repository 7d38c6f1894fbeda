// Replacement for NModbus4, which is not served here: the error a slave's exception response raises.
using System;

namespace Modbus
{
    public class SlaveException : Exception
    {
        public SlaveException(string message) : base(message)
        {
        }
    }
}
