using System;

namespace I7565CPM_Net.Example
{
    class Program
    {
        static void Main()
        {
            const byte Port = 1, Node = 5;
            byte[] list = new byte[16];
            Console.WriteLine("GetVersion: 0x{0:X4}", I7565CPM.I7565CPM_GetVersion());
            Console.WriteLine("InitMaster(COM{0}, 125 kbit/s): {1}", Port, I7565CPM.I7565CPM_InitMaster(Port, 0, 3, 0));

            ushort rc = I7565CPM.I7565CPM_ScanNode(Port, 1, 8, list, 0);
            Console.Write("ScanNode(1..8): {0}, nodes:", rc);
            for (int n = 1; n <= 8; n++)
            {
                if ((list[n / 8] & (1 << (n % 8))) != 0)
                {
                    Console.Write(" " + n);
                }
            }
            Console.WriteLine();

            Console.WriteLine("AddNode({0}, auto): {1}", Node, I7565CPM.I7565CPM_AddNode(Port, Node, 1, 0, 0, 0));
            Console.WriteLine("NMTChangeState(start): {0}", I7565CPM.I7565CPM_NMTChangeState(Port, Node, 1, 0));
            rc = I7565CPM.I7565CPM_NMTGetState(Port, Node, out byte state, 0);
            Console.WriteLine("NMTGetState: {0}, state 0x{1:X2}", rc, state);

            byte[] data = BitConverter.GetBytes(0x12345678u), reply = new byte[64];
            rc = I7565CPM.I7565CPM_SDOWriteData(Port, Node, 0x2000, 1, 4, data, out ushort wlen, reply, 0);
            Console.WriteLine("SDOWriteData(0x2000.1, 0x12345678): {0}", rc);
            rc = I7565CPM.I7565CPM_SDOReadData(Port, Node, 0x2000, 1, out uint rlen, reply, 0);
            Console.WriteLine("SDOReadData(0x2000.1): {0}, {1} bytes, 0x{2:X8}", rc, rlen, BitConverter.ToUInt32(reply, 0));
            rc = I7565CPM.I7565CPM_SDOReadData(Port, Node, 0x2001, 0, out rlen, reply, 0);
            Console.WriteLine("SDOReadData(0x2001.0): {0}, {1} bytes, abort code 0x{2:X8}", rc, rlen, BitConverter.ToUInt32(reply, 0));

            Console.WriteLine("ShutdownMaster: {0}", I7565CPM.I7565CPM_ShutdownMaster(Port));
        }
    }
}
