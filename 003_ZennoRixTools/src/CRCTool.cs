namespace ZennoRix.Tools
{
    // Table-driven CRC calculator. CRC_CCITT: width 16, polynomial 0x1021, initial 0xFFFF, not reflected,
    // no final XOR. CRC11: width 11, polynomial 0x385, initial 0x01A, not reflected, no final XOR.
    // Init with any other code keeps the current parameters (CRC-CCITT after construction).
    public class CRCTool
    {
        public enum CRCCode { CRC_CCITT, CRC11 }

        static readonly CRCTool Ccitt = new CRCTool();

        int order;
        ulong polynom, crcinit, crcmask;
        ulong[] crctab = new ulong[256];

        public CRCTool()
        {
            SetParameters(16, 0x1021, 0xFFFF);
        }

        public void Init(CRCCode a_code)
        {
            switch (a_code)
            {
                case CRCCode.CRC_CCITT: SetParameters(16, 0x1021, 0xFFFF); break;
                case CRCCode.CRC11: SetParameters(11, 0x385, 0x01A); break;
            }
        }

        void SetParameters(int a_order, ulong a_polynom, ulong a_init)
        {
            order = a_order;
            polynom = a_polynom;
            crcinit = a_init;
            crcmask = (1UL << order) - 1;
            ulong topbit = 1UL << (order - 1);
            for (int i = 0; i < 256; i++)
            {
                ulong crc = (ulong)i << (order - 8);
                for (int j = 0; j < 8; j++)
                    crc = (crc & topbit) != 0 ? (crc << 1) ^ polynom : crc << 1;
                crctab[i] = crc & crcmask;
            }
        }

        public ulong crctablefast(byte[] p, int len)
        {
            return crctablefast(p, 0, len);
        }

        public ulong crctablefast(byte[] p, int offset, int len)
        {
            ulong crc = crcinit;
            for (int i = offset; i < offset + len; i++)
                crc = ((crc << 8) ^ crctab[((crc >> (order - 8)) ^ p[i]) & 0xFF]) & crcmask;
            return crc;
        }

        // Always CRC-CCITT, whatever Init chose. A frame followed by its own CRC, high byte first, gives 0.
        public ushort CalcCRCITT(byte[] p)
        {
            return CalcCRCITT(p, 0, p.Length);
        }

        public ushort CalcCRCITT(byte[] p, int offset, int len)
        {
            return (ushort)Ccitt.crctablefast(p, offset, len);
        }
    }
}
