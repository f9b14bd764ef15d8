/*
 * Runs one session on master port 1 and prints each call's return code. It opens the master, scans
 * nodes 1 to 8 and adds node 5. It starts node 5 and reads back its NMT state, writes and reads
 * object 0x2000 subindex 1 over SDO, reads 0x2001 subindex 0, then shuts the master down.
 */
using System;
using static I7565CPM_Net.I7565CPM;

namespace I7565CPM_Net.Example;

class Program
{
    static void Main()
    {
        // data holds 0x12345678 in little-endian byte order. reply is shared by all three SDO
        // calls, so each read overwrites what the write left there.
        byte[] list = new byte[16], data = { 0x78, 0x56, 0x34, 0x12 }, reply = new byte[64];
        Console.WriteLine($"InitMaster COM1, 125 kbit/s: {I7565CPM_InitMaster(1, 0, 3, 0)}");
        // The node list is printed with its second byte first, so the two bytes read as one
        // hexadecimal number.
        Console.WriteLine($"ScanNode 1..8: {I7565CPM_ScanNode(1, 1, 8, list, 0)}, NodeList 0x{list[1]:X2}{list[0]:X2}");
        Console.WriteLine($"AddNode 5, auto: {I7565CPM_AddNode(1, 5, 1, 0, 0, 0)}");
        Console.WriteLine($"NMTChangeState 5, start: {I7565CPM_NMTChangeState(1, 5, 1, 0)}");
        Console.WriteLine($"NMTGetState 5: {I7565CPM_NMTGetState(1, 5, out byte state, 0)}, state 0x{state:X2}");
        Console.WriteLine($"SDOWriteData 0x2000.1 = 0x12345678: {I7565CPM_SDOWriteData(1, 5, 0x2000, 1, 4, data, out _, reply, 0)}");
        // BitConverter.ToUInt32 reads the first four bytes of reply in host byte order. On a
        // little-endian host it prints 0x12345678 if the written value comes back unchanged.
        Console.WriteLine($"SDOReadData 0x2000.1: {I7565CPM_SDOReadData(1, 5, 0x2000, 1, out uint len, reply, 0)}, {len} bytes, 0x{BitConverter.ToUInt32(reply):X8}");
        Console.WriteLine($"SDOReadData 0x2001.0: {I7565CPM_SDOReadData(1, 5, 0x2001, 0, out len, reply, 0)}, {len} bytes, 0x{BitConverter.ToUInt32(reply):X8}");
        Console.WriteLine($"ShutdownMaster: {I7565CPM_ShutdownMaster(1)}");
    }
}
