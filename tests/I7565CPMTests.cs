/*
 * xUnit tests of the I7565CPM bindings. Each test opens masters on its own port numbers through
 * Open, adds nodes, drives the calls, and checks return codes and output values. Many calls'
 * return codes are ignored, and only a final tuple is asserted, so each output is captured into
 * locals along the way. Several tests open two ports and expect traffic sent on one to be seen on
 * the other. Dispose runs after every test and shuts down all 256 port numbers, so no master stays
 * open into the next test.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;
using static I7565CPM_Net.I7565CPM;

namespace I7565CPM_Net.Tests;

public class I7565CPMTests : IDisposable
{
    public void Dispose()
    {
        // Ports that were never opened return an error code here, as MasterStartStop shows for a
        // second shutdown, and that code is ignored.
        for (int port = 0; port < 256; port++)
        {
            I7565CPM_ShutdownMaster((byte)port);
        }
    }

    static void Ok(ushort rc)
    {
        Assert.Equal(_00_CPM_NoError, rc);
    }

    static void Open(byte port, params byte[] nodes)
    {
        Ok(I7565CPM_InitMaster(port, 2, 3, 0));
        foreach (byte n in nodes)
        {
            Ok(I7565CPM_AddNode(port, n, 1, 0, 0, 0));
        }
    }

    static byte State(byte port, byte node)
    {
        Ok(I7565CPM_NMTGetState(port, node, out byte state, 0));
        return state;
    }

    [Fact]
    public void EveryDeclarationBinds()
    {
        // PrelinkAll resolves every P/Invoke entry point of the class up front, so a declaration
        // with no matching native export fails this test instead of failing at first use.
        Marshal.PrelinkAll(typeof(I7565CPM));
    }

    [Fact]
    public void ModuleInfo()
    {
        Open(11);
        // Only the firmware-version call's return code goes unchecked. Its output is still
        // expected to equal the library version.
        I7565CPM_GetFirmwareVersion(11, out ushort ver, 0);
        Ok(I7565CPM_GetCANStatus(11, out byte status));
        Assert.Equal((I7565CPM_GetVersion(), 0), (ver, (int)status));
    }

    [Fact]
    public void MasterStartStop()
    {
        Open(21);
        Ok(I7565CPM_SetMasterMode(21, 0, 0));
        Ok(I7565CPM_GetMasterMode(21, out byte mode, 0));
        Assert.Equal(0, mode);
        Ok(I7565CPM_ShutdownMaster(21));
        // A second shutdown of the same port must report that the master is no longer initialised.
        Assert.Equal(_07_CPM_MasterNotInit, I7565CPM_ShutdownMaster(21));
    }

    [Fact]
    public void SlaveNodes()
    {
        byte[] list = new byte[16];
        string eds = Path.GetTempFileName();
        File.WriteAllText(eds, "[DeviceInfo]\n");
        Open(31, 3);
        I7565CPM_ScanNode(31, 1, 8, list, 0);
        Assert.Equal(0xFA, list[0]);
        I7565CPM_AddNode(31, 4, 2, 0, 0, 0);
        Ok(I7565CPM_EDS_Load(31, 5, eds, 0, 0, 0));
        // The temp file is deleted as soon as the EDS is loaded. ErrorPaths shows that loading a
        // missing file fails.
        File.Delete(eds);
        I7565CPM_SDOWriteData(31, 3, 0x2300, 0, 1, list, out _, list, 0);
        I7565CPM_RemoveNode(31, 5, 0);
        I7565CPM_RemoveAndResetNode(31, 3, 0);
        I7565CPM_GetNodeList(31, list, 0);
        // After node 5 and node 3 are removed, node 4 is the only one left. The expected 0x10 has
        // just bit 4 set.
        Assert.Equal(0x10, list[0]);
        // Node 5 is gone, so its COB-ID 0x185 no longer names a PDO.
        Assert.Equal(_27_CPM_COBIDErr, I7565CPM_PDOTxType(31, 0x185, 1, 0));
        I7565CPM_AddNode(31, 3, 2, 0, 0, 0);
        // Node 3 is added again after RemoveAndResetNode. Reading the object written before the
        // reset is expected to abort, and the four abort bytes are returned in list with rlen set
        // to their count.
        Assert.Equal(_25_CPM_Abort, I7565CPM_SDOReadData(31, 3, 0x2300, 0, out uint rlen, list, 0));
        Assert.Equal(new byte[] { 0, 0, 2, 6 }, list[..(int)rlen]);
    }

    [Fact]
    public void Nmt()
    {
        Open(41, 3);
        I7565CPM_AddNode(41, 4, 2, 0, 0, 0);
        I7565CPM_NMTChangeState(41, 3, 2, 0);
        // Node 4 has been added but not yet changed, so it shows 0x7F. Node 3 shows 0x04 after
        // command 2.
        Assert.Equal((0x04, 0x7F), (State(41, 3), State(41, 4)));
        I7565CPM_NMTChangeState(41, 4, 1, 0);
        I7565CPM_NMTChangeState(41, 3, 0x81, 0);
        // Command 0x81 on node 3 is expected to queue a boot-up record for node 3 and return it to
        // 0x7F. Node 4 moves to 0x05 after command 1.
        I7565CPM_GetBootUpNodeAfterAdd(out _, out byte node);
        Assert.Equal((0x7F, 0x05, 3), (State(41, 3), State(41, 4), node));
    }

    [Fact]
    public void Sdo()
    {
        byte[] data = { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, reply = new byte[64];
        Open(51, 5);
        // Nine bytes exceed one CAN frame, yet the read must return them all unchanged.
        I7565CPM_SDOWriteData(51, 5, 0x2500, 1, 9, data, out _, reply, 0);
        I7565CPM_SDOReadData(51, 5, 0x2500, 1, out uint rlen, reply, 0);
        Assert.Equal(data, reply[..(int)rlen]);
        // The arguments 7 and 1 select one byte at offset 7, so the result is data[7], which is 8.
        I7565CPM_SDOReadFile(51, 5, 0x2500, 1, 7, 1, out rlen, reply);
        Assert.Equal(new byte[] { 8 }, reply[..(int)rlen]);
    }

    [Fact]
    public void PdoData()
    {
        byte[] data = new byte[16], isNew = new byte[2];
        Open(61, 5);
        I7565CPM_DynamicPDO(61, 5, 0x185, 1, 1, 0x26000120, 0);
        I7565CPM_SDOWriteData(61, 5, 0x2600, 1, 4, new byte[] { 1, 2, 3, 4 }, out _, data, 0);
        I7565CPM_PDORemote(61, 0x185, out byte len, data, 0);
        I7565CPM_PDORemote_Fast(61, 0x185);
        I7565CPM_GetPDOLastData(61, 0x185, out byte fresh, out _, data, 0);
        I7565CPM_SetPDORemotePolling(61, 1, new ushort[] { 0x285 }, 100, 0);
        I7565CPM_GetMultiPDOData(61, 2, new ushort[] { 0x185, 0x285 }, isNew, new byte[2], data, 0);
        // len and fresh were captured earlier. data[3] comes from GetMultiPDOData, the last call
        // to fill data. isNew is expected to flag only 0x285, the polled PDO.
        Assert.Equal((4, 4, 1, 0, 1), (len, data[3], fresh, isNew[0], isNew[1]));
        I7565CPM_DynamicPDO(61, 5, 0x205, 0, 1, 0x26010018, 0);
        I7565CPM_PDOWrite(61, 0x205, 0, 2, new byte[] { 5, 6 }, 0);
        // The first write fills bytes 0 and 1 and the fast write fills byte 2. The SDO read of the
        // mapped object shows all three in order.
        I7565CPM_PDOWrite_Fast(61, 0x205, 2, 1, new byte[] { 7 });
        I7565CPM_SDOReadData(61, 5, 0x2601, 0, out _, data, 0);
        Assert.Equal(new byte[] { 5, 6, 7 }, data[..3]);
    }

    [Fact]
    public void PdoConfiguration()
    {
        ushort[] ids = new ushort[8];
        uint[] map = { 1, 2, 0 };
        Open(71, 3);
        I7565CPM_InstallPDO(71, 3, 0x1A3, 1, 5, 0);
        I7565CPM_InstallPDO_List(71, 3, 0x1B3, 1, 6, 1, 0, 2, map, 0);
        I7565CPM_GetTxPDOID(71, 3, out byte count, ids, 0);
        I7565CPM_GetRxPDOID(71, 3, out byte rxCount, ids, 0);
        // ids is overwritten by GetRxPDOID, so ids[0] is the first receive PDO, not a transmit
        // one.
        Assert.Equal((6, 4, 0x203), (count, rxCount, ids[0]));
        I7565CPM_DynamicPDO(71, 3, 0x1B3, 1, 3, 7, 0);
        I7565CPM_PDOUseEntry(71, 0x1B3, 5, 0);
        I7565CPM_RemovePDO_List(71, 3, 0x1B3, 4, 0);
        I7565CPM_PDOTxType(71, 0x1B3, 254, 0);
        I7565CPM_PDOEventTimer(71, 0x1B3, 500, 0);
        I7565CPM_ChangePDOID(71, 0x1B3, 0x1C3, 0);
        // The PDO is now looked up only under its new COB-ID 0x1C3. map is reused as output, so
        // map[2] holds entry 3, which DynamicPDO set to 7.
        I7565CPM_GetPDOMapInfo(71, 0x1C3, out ushort no, out byte rxtx, out byte type, out ushort timer, out count, map, 0);
        Assert.Equal((6, 1, 254, 500, 3, 7u), (no, rxtx, type, timer, count, map[2]));
        Ok(I7565CPM_RemovePDO(71, 3, 0x1C3, 0, 0));
        // After RemovePDO the COB-ID is unknown again.
        Assert.Equal(_27_CPM_COBIDErr, I7565CPM_PDOTxType(71, 0x1C3, 1, 0));
    }

    [Fact]
    public void Sync()
    {
        byte[] data = new byte[8];
        ushort[] ids = new ushort[5];
        Open(81, 4);
        I7565CPM_SetSYNC_List(81, 4, 0x81, 0);
        I7565CPM_GetSYNCID(81, 4, out ushort id, 0);
        I7565CPM_InstallPDO_List(81, 4, 0x1A4, 1, 5, 1, 0, 1, new uint[] { 0x28000108 }, 0);
        I7565CPM_SDOWriteData(81, 4, 0x2800, 1, 1, new byte[] { 9 }, out _, data, 0);
        // The SYNC is expected to make node 4 transmit its PDO, so GetPDOLastData returns one
        // fresh byte, 9.
        I7565CPM_SendSYNCMsg(81, 0x81, 10, 7, 0);
        I7565CPM_GetPDOLastData(81, 0x1A4, out byte fresh, out byte len, data, 0);
        I7565CPM_SendSYNCMsg(81, 0x81, 20, 0, 0);
        I7565CPM_GetCyclicSYNCInfo(81, ids, new ushort[5], new uint[5], 0);
        // Both SYNC sends use 0x81. The cyclic table is expected to hold it once, leaving ids[1]
        // at 0.
        Assert.Equal((0x81, 1, 1, 9, 0x81, 0), (id, fresh, len, data[0], ids[0], ids[1]));
    }

    [Fact]
    public void Emcy()
    {
        byte[] data = new byte[8];
        int calls = 0;
        EMCYISR isr = () => calls++;
        Open(91, 3);
        Open(92, 4);
        Ok(I7565CPM_InstallEMCYISR(91, isr));
        // Node 3's EMCY and port 91's PDO 0x183 are both moved to 0x204. One frame that port 92
        // sends on 0x204 is then expected as PDO data and also as an EMCY for node 3, calling isr
        // once.
        I7565CPM_ChangeEMCYID(91, 3, 0x204, 0);
        I7565CPM_ChangePDOID(91, 0x183, 0x204, 0);
        I7565CPM_PDOWrite(92, 0x204, 0, 1, new byte[] { 0x10 }, 0);
        I7565CPM_GetPDOLastData(91, 0x204, out byte heard, out _, data, 0);
        I7565CPM_GetEMCYData(out byte port, out byte node, data);
        I7565CPM_ReadLastEMCY(91, 3, out byte fresh, data, 0);
        I7565CPM_SetEMCY_List(91, 3, 0xA3, 0);
        I7565CPM_GetEMCYID(91, 3, out ushort id, 0);
        Assert.Equal((1, 91, 3, 0x10, 1, 1, 0xA3), (heard, port, node, data[0], fresh, calls, id));
    }

    [Fact]
    public void BootUpAndNmtErrors()
    {
        int boots = 0, errors = 0;
        BOOTISR boot = () => boots++;
        NMTErrISR error = () => errors++;
        Open(101, 3);
        I7565CPM_InstallBootUpISR(101, boot);
        I7565CPM_InstallNMTErrISR(101, error);
        I7565CPM_AddNode(101, 4, 3, 0, 0, 0);
        I7565CPM_GetBootUpNodeAfterAdd(out byte port, out byte node);
        Assert.Equal((101, 4, 1), (port, node, boots));
        I7565CPM_NMTHeartbeat(101, 3, 200, 100, 0);
        Ok(I7565CPM_GetNMTError(out port, out node, out byte mode));
        // The heartbeat call is expected to raise one heartbeat-event NMT error for node 3 and
        // call the error handler once.
        Assert.Equal((101, 3, CPM_Heartbeat_Event, 1), (port, node, mode, errors));
        I7565CPM_RemoveBootUpISR(101);
        I7565CPM_InitMaster(102, 3, 3, 0);
        // The boot-up handler was removed, so boots stays at 1. Port 101 is expected to record
        // 102's boot-up as node 3, and reading again finds the queue empty.
        I7565CPM_MasterSendBootupMsg(102, 0);
        Ok(I7565CPM_GetBootUpNodeAfterAdd(out port, out node));
        Assert.Equal((101, 3, 1), (port, node, boots));
        Assert.Equal(_15_CPM_DataEmpty, I7565CPM_GetBootUpNodeAfterAdd(out port, out node));
    }

    [Fact]
    public void SlaveMode()
    {
        byte[] data = new byte[8], written = new byte[8];
        ushort id = 0;
        // Port 112 answers as a slave. These handlers reply to port 111's requests from inside the
        // events, and received stores the COB-ID and data into the captured id and written.
        ReadSDOISR read = () => I7565CPM_ResponseMasterSDO(112, 0, 0x3000, 7, 1, new byte[] { 42 });
        WriteSDOISR write = () => I7565CPM_ResponseMasterSDO(112, 1, 0x3000, 7, 1, new byte[] { 6 });
        RemotePDOISR remote = () => I7565CPM_ResponseMasterPDO(112, 0x185, 1, new byte[] { 9 });
        RxPDOISR received = () => I7565CPM_GetMasterRxPDOEvent(out _, out id, out _, written);
        Open(111, 5);
        I7565CPM_InitMaster(112, 5, 3, 0);
        I7565CPM_SetMasterMode(112, 0, 0);
        I7565CPM_InstallReadSDOISR(112, read);
        I7565CPM_InstallWriteSDOISR(112, write);
        I7565CPM_InstallRemotePDOISR(112, remote);
        I7565CPM_InstallRxPDOISR(112, received);
        I7565CPM_SDOReadData(111, 5, 0x3000, 7, out _, data, 0);
        I7565CPM_GetMasterReadSDOEvent(out byte port, out id, out byte sub);
        Assert.Equal((112, 0x3000, 7, 42), (port, id, sub, data[0]));
        // The write handler answers with response type 1 instead of 0, which port 111 sees as an
        // abort with reply byte 6.
        Assert.Equal(_25_CPM_Abort, I7565CPM_SDOWriteData(111, 5, 0x3000, 7, 1, new byte[] { 3 }, out _, data, 0));
        I7565CPM_GetMasterWriteSDOEvent(out port, out id, out sub, out byte len, written);
        Assert.Equal((1, 3, 6), (len, written[0], data[0]));
        I7565CPM_PDORemote(111, 0x185, out len, data, 0);
        I7565CPM_GetMasterRemotePDOEvent(out port, out id);
        Assert.Equal((0x185, 1, 9), (id, len, data[0]));
        I7565CPM_PDOWrite(111, 0x205, 0, 1, data, 0);
        // id and written were set by the RxPDOISR handler during PDOWrite, not by a call in this
        // method.
        Assert.Equal((0x205, 9), (id, written[0]));
        I7565CPM_RemoveReadSDOISR(112);
        // With no read handler left, port 112 never answers, so the read times out.
        Assert.Equal(_35_CPM_Timeout, I7565CPM_SDOReadData(111, 5, 0x3000, 7, out _, data, 0));
    }

    [Fact]
    public void ErrorPaths()
    {
        byte[] data = new byte[16];
        string eds = Path.GetTempFileName();
        Open(52, 3);
        Assert.Equal(_09_CPM_NodeErr, I7565CPM_NMTGetState(52, 4, out _, 0));
        Assert.Equal(_10_CPM_NodeExist, I7565CPM_AddNode(52, 3, 1, 0, 0, 0));
        // GetTempFileName creates an empty file, which is a format error. Once it is deleted, the
        // load error is returned instead.
        Assert.Equal(_51_CPM_EDSFormatErr, I7565CPM_EDS_Load(52, 4, eds, 0, 0, 0));
        File.Delete(eds);
        Assert.Equal(_50_CPM_LoadEDSErr, I7565CPM_EDS_Load(52, 4, eds, 0, 0, 0));
        Assert.Equal(_27_CPM_COBIDErr, I7565CPM_PDOWrite(52, 0x183, 0, 1, data, 0));
        Assert.Equal(_28_CPM_PDOInstErr, I7565CPM_InstallPDO(52, 3, 0x183, 1, 5, 0));
        Assert.Equal(_32_CPM_PDOEntryErr, I7565CPM_DynamicPDO(52, 3, 0x183, 1, 9, 0, 0));
        // Offset 4 plus length 5 gives 9 bytes, one more than a CAN frame's 8 data bytes.
        Assert.Equal(_26_CPM_PDOLenErr, I7565CPM_PDOWrite(52, 0x203, 4, 5, data, 0));
        for (ushort id = 0x81; id <= 0x85; id++)
        {
            Ok(I7565CPM_SendSYNCMsg(52, id, 10, 0, 0));
        }
        // Five cyclic SYNC COB-IDs fill the table, so a sixth one is refused.
        Assert.Equal(_34_CPM_CycFullErr, I7565CPM_SendSYNCMsg(52, 0x86, 10, 0, 0));
    }
}
