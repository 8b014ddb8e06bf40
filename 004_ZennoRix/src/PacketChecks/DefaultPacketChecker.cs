/*
 * Implements IPacketChecker without changing any data. prepare returns the buffer it was given.
 * parse accepts any buffer of at least eight bytes and returns it, and otherwise returns null.
 */
using System.Runtime.CompilerServices;
using ZennoRix.Communication;
using ZennoRix.Devices;

namespace PacketChecks {
    internal class DefaultPacketChecker : IPacketChecker {
        private object devDescr;

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public DefaultPacketChecker(DevDescr devDescr) {
            this.devDescr = devDescr;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] prepare(byte[] buff) {
            return buff;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] parse(byte[] buff) {
            // A 7-byte buffer gives null, while an 8-byte one is returned as is, with its content
            // never examined.
            if (buff.Length < 8) {
                return null;
            }
            return buff;
        }
    }
}
