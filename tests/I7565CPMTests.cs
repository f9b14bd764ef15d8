using System.IO;
using Xunit;

namespace I7565CPM_Net.Tests
{
    public class I7565CPMTests
    {
        static void Ok(ushort rc)
        {
            Assert.Equal(0, rc);
        }

        static void Open(byte port, params byte[] nodes)
        {
            Ok(I7565CPM.I7565CPM_InitMaster(port, 2, 3, 0));
            foreach (byte n in nodes)
            {
                Ok(I7565CPM.I7565CPM_AddNode(port, n, 1, 0, 0, 0));
            }
        }

        static byte State(byte port, byte node)
        {
            Ok(I7565CPM.I7565CPM_NMTGetState(port, node, out byte state, 0));
            return state;
        }

        [Fact]
        public void ModuleInfo()
        {
            Open(11);
            I7565CPM.I7565CPM_SetFunctionTimeout(11, 500);
            Ok(I7565CPM.I7565CPM_GetFirmwareVersion(11, out ushort ver, 0));
            Assert.Equal(I7565CPM.I7565CPM_GetVersion(), ver);
            Ok(I7565CPM.I7565CPM_GetCANStatus(11, out byte status));
            Assert.Equal(0, status);
            I7565CPM.I7565CPM_ShutdownMaster(11);
        }

        [Fact]
        public void MasterStartStop()
        {
            Open(21);
            Ok(I7565CPM.I7565CPM_SetMasterMode(21, 0, 0));
            Ok(I7565CPM.I7565CPM_GetMasterMode(21, out byte mode, 0));
            Assert.Equal(0, mode);
            Ok(I7565CPM.I7565CPM_MasterSendBootupMsg(21, 0));
            Ok(I7565CPM.I7565CPM_ShutdownMaster(21));
            Assert.Equal(I7565CPM._07_CPM_MasterNotInit, I7565CPM.I7565CPM_ShutdownMaster(21));
        }

        [Fact]
        public void SlaveNodes()
        {
            byte[] list = new byte[16];
            string eds = Path.GetTempFileName();
            File.WriteAllText(eds, "[DeviceInfo]\n");
            Open(31, 3);
            Ok(I7565CPM.I7565CPM_ScanNode(31, 1, 8, list, 0));
            Assert.Equal(0xFA, list[0]);
            Ok(I7565CPM.I7565CPM_AddNode(31, 4, 2, 0, 0, 0));
            Ok(I7565CPM.I7565CPM_AddNode(31, 5, 3, 0, 0, 0));
            Ok(I7565CPM.I7565CPM_EDS_Load(31, 6, eds, 0, 0, 0));
            Ok(I7565CPM.I7565CPM_RemoveNode(31, 5, 0));
            I7565CPM.I7565CPM_SDOWriteData(31, 3, 0x2300, 0, 1, list, out ushort wlen, list, 0);
            Ok(I7565CPM.I7565CPM_RemoveAndResetNode(31, 3, 0));
            Ok(I7565CPM.I7565CPM_GetNodeList(31, list, 0));
            Assert.Equal(0x50, list[0]);
            Ok(I7565CPM.I7565CPM_AddNode(31, 3, 2, 0, 0, 0));
            Assert.Equal(I7565CPM._25_CPM_Abort, I7565CPM.I7565CPM_SDOReadData(31, 3, 0x2300, 0, out uint rlen, list, 0));
            I7565CPM.I7565CPM_ShutdownMaster(31);
        }

        [Fact]
        public void Nmt()
        {
            Open(41, 3);
            Ok(I7565CPM.I7565CPM_AddNode(41, 4, 2, 0, 0, 0));
            Assert.Equal((0x05, 0x7F), (State(41, 3), State(41, 4)));
            Ok(I7565CPM.I7565CPM_NMTChangeState(41, 3, 2, 0));
            Ok(I7565CPM.I7565CPM_NMTChangeState(41, 4, 1, 0));
            Assert.Equal((0x04, 0x05), (State(41, 3), State(41, 4)));
            Ok(I7565CPM.I7565CPM_NMTChangeState(41, 3, 0x80, 0));
            Assert.Equal(0x7F, State(41, 3));
            Assert.Equal(I7565CPM._18_CPM_StatusErr, I7565CPM.I7565CPM_NMTChangeState(41, 3, 3, 0));
            Ok(I7565CPM.I7565CPM_NMTGuarding(41, 3, 100, 3, 0));
            Ok(I7565CPM.I7565CPM_NMTHeartbeat(41, 3, 100, 200, 0));
            I7565CPM.I7565CPM_ShutdownMaster(41);
        }

        [Fact]
        public void Sdo()
        {
            byte[] data = { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, reply = new byte[64];
            Open(51, 5);
            Ok(I7565CPM.I7565CPM_SDOWriteData(51, 5, 0x2500, 1, 9, data, out ushort wlen, reply, 0));
            Ok(I7565CPM.I7565CPM_SDOReadData(51, 5, 0x2500, 1, out uint rlen, reply, 0));
            Assert.Equal(data, reply[..(int)rlen]);
            Ok(I7565CPM.I7565CPM_SDOReadFile(51, 5, 0x2500, 1, 7, 4, out rlen, reply));
            Assert.Equal(new byte[] { 8, 9 }, reply[..(int)rlen]);
            Ok(I7565CPM.I7565CPM_SDOAbortTransmit(51, 5, 0x2500, 1, 0x08000000, 0));
            Assert.Equal(I7565CPM._25_CPM_Abort, I7565CPM.I7565CPM_SDOReadData(51, 5, 0x2500, 2, out rlen, reply, 0));
            Assert.Equal(new byte[] { 0, 0, 2, 6 }, reply[..(int)rlen]);
            I7565CPM.I7565CPM_ShutdownMaster(51);
        }

        [Fact]
        public void NodeAndSdoErrors()
        {
            byte[] data = new byte[16];
            string eds = Path.GetTempFileName();
            Assert.Equal(I7565CPM._07_CPM_MasterNotInit, I7565CPM.I7565CPM_GetNodeList(52, data, 0));
            Open(52, 3);
            Assert.Equal(I7565CPM._06_CPM_MasterInitErr, I7565CPM.I7565CPM_InitMaster(52, 2, 3, 0));
            Assert.Equal(I7565CPM._09_CPM_NodeErr, I7565CPM.I7565CPM_AddNode(52, 2, 1, 0, 0, 0));
            Assert.Equal(I7565CPM._09_CPM_NodeErr, I7565CPM.I7565CPM_NMTGetState(52, 4, out byte state, 0));
            Assert.Equal(I7565CPM._10_CPM_NodeExist, I7565CPM.I7565CPM_AddNode(52, 3, 1, 0, 0, 0));
            Assert.Equal(I7565CPM._36_CPM_DataLenErr, I7565CPM.I7565CPM_SDOWriteData(52, 3, 0x2500, 0, 0, data, out ushort wlen, data, 0));
            Assert.Equal(I7565CPM._51_CPM_EDSFormatErr, I7565CPM.I7565CPM_EDS_Load(52, 4, eds, 0, 0, 0));
            File.Delete(eds);
            Assert.Equal(I7565CPM._50_CPM_LoadEDSErr, I7565CPM.I7565CPM_EDS_Load(52, 4, eds, 0, 0, 0));
            I7565CPM.I7565CPM_ShutdownMaster(52);
        }

        [Fact]
        public void PdoData()
        {
            byte[] data = new byte[16], isNew = new byte[2], lens = new byte[2];
            ushort[] ids = { 0x185, 0x285 };
            Open(61, 5);
            I7565CPM.I7565CPM_DynamicPDO(61, 5, 0x185, 1, 1, 0x26000120, 0);
            I7565CPM.I7565CPM_SDOWriteData(61, 5, 0x2600, 1, 4, new byte[] { 1, 2, 3, 4 }, out ushort wlen, data, 0);
            Ok(I7565CPM.I7565CPM_PDORemote(61, 0x185, out byte len, data, 0));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, data[..len]);
            Ok(I7565CPM.I7565CPM_PDORemote_Fast(61, 0x185));
            Ok(I7565CPM.I7565CPM_GetPDOLastData(61, 0x185, out byte fresh, out len, data, 0));
            I7565CPM.I7565CPM_GetPDOLastData(61, 0x185, out byte again, out len, data, 0);
            Assert.Equal((1, 0), (fresh, again));
            Ok(I7565CPM.I7565CPM_SetPDORemotePolling(61, 2, ids, 100, 0));
            Ok(I7565CPM.I7565CPM_GetMultiPDOData(61, 2, ids, isNew, lens, data, 0));
            Assert.Equal(new byte[] { 1, 1, 4, 0 }, new[] { isNew[0], isNew[1], lens[0], lens[1] });
            I7565CPM.I7565CPM_DynamicPDO(61, 5, 0x205, 0, 1, 0x26010018, 0);
            Ok(I7565CPM.I7565CPM_PDOWrite(61, 0x205, 0, 2, new byte[] { 5, 6 }, 0));
            Ok(I7565CPM.I7565CPM_PDOWrite_Fast(61, 0x205, 2, 1, new byte[] { 7 }));
            I7565CPM.I7565CPM_SDOReadData(61, 5, 0x2601, 0, out uint rlen, data, 0);
            Assert.Equal(new byte[] { 5, 6, 7 }, data[..(int)rlen]);
            I7565CPM.I7565CPM_ShutdownMaster(61);
        }

        [Fact]
        public void PdoConfiguration()
        {
            ushort[] ids = new ushort[8];
            uint[] map = { 0x20000108, 0x20000210, 0, 0, 0, 0, 0, 0 };
            Open(71, 3);
            Ok(I7565CPM.I7565CPM_InstallPDO(71, 3, 0x1A3, 1, 5, 0));
            Ok(I7565CPM.I7565CPM_InstallPDO_List(71, 3, 0x1B3, 1, 6, 1, 0, 2, map, 0));
            Ok(I7565CPM.I7565CPM_GetTxPDOID(71, 3, out byte count, ids, 0));
            Assert.Equal(new ushort[] { 0x183, 0x283, 0x383, 0x483, 0x1A3, 0x1B3 }, ids[..count]);
            Ok(I7565CPM.I7565CPM_GetRxPDOID(71, 3, out count, ids, 0));
            Assert.Equal(new ushort[] { 0x203, 0x303, 0x403, 0x503 }, ids[..count]);
            Ok(I7565CPM.I7565CPM_DynamicPDO(71, 3, 0x1B3, 1, 3, 0x20000308, 0));
            Ok(I7565CPM.I7565CPM_PDOUseEntry(71, 0x1B3, 5, 0));
            Ok(I7565CPM.I7565CPM_RemovePDO_List(71, 3, 0x1B3, 4, 0));
            Ok(I7565CPM.I7565CPM_PDOTxType(71, 0x1B3, 254, 0));
            Ok(I7565CPM.I7565CPM_PDOEventTimer(71, 0x1B3, 500, 0));
            Ok(I7565CPM.I7565CPM_ChangePDOID(71, 0x1B3, 0x1C3, 0));
            Ok(I7565CPM.I7565CPM_GetPDOMapInfo(71, 0x1C3, out ushort no, out byte rxtx, out byte type, out ushort timer, out count, map, 0));
            Assert.Equal((6, 1, 254, 500, 3, 0x20000308u), (no, rxtx, type, timer, count, map[2]));
            Ok(I7565CPM.I7565CPM_RemovePDO(71, 3, 0x1C3, 0, 0));
            Assert.Equal(I7565CPM._27_CPM_COBIDErr, I7565CPM.I7565CPM_PDOTxType(71, 0x1C3, 1, 0));
            I7565CPM.I7565CPM_ShutdownMaster(71);
        }

        [Fact]
        public void Sync()
        {
            byte[] data = new byte[8];
            ushort[] ids = new ushort[5], timers = new ushort[5];
            Open(81, 4, 6);
            Ok(I7565CPM.I7565CPM_ChangeSYNCID(81, 6, 0x90, 0));
            Ok(I7565CPM.I7565CPM_SetSYNC_List(81, 4, 0x81, 0));
            Ok(I7565CPM.I7565CPM_GetSYNCID(81, 4, out ushort id, 0));
            Assert.Equal(0x81, id);
            I7565CPM.I7565CPM_InstallPDO_List(81, 4, 0x1A4, 1, 5, 1, 0, 1, new uint[] { 0x28000108 }, 0);
            I7565CPM.I7565CPM_InstallPDO_List(81, 6, 0x1A6, 1, 5, 1, 0, 1, new uint[] { 0x28000108 }, 0);
            I7565CPM.I7565CPM_SDOWriteData(81, 4, 0x2800, 1, 1, new byte[] { 9 }, out ushort wlen, data, 0);
            Ok(I7565CPM.I7565CPM_SendSYNCMsg(81, 0x81, 0, 0, 0));
            I7565CPM.I7565CPM_GetPDOLastData(81, 0x1A4, out byte fresh, out byte len, data, 0);
            Assert.Equal((1, 1, 9), (fresh, len, data[0]));
            I7565CPM.I7565CPM_GetPDOLastData(81, 0x1A6, out fresh, out len, data, 0);
            Assert.Equal(0, fresh);
            Ok(I7565CPM.I7565CPM_SendSYNCMsg(81, 0x81, 10, 7, 0));
            Ok(I7565CPM.I7565CPM_SendSYNCMsg(81, 0x82, 10, 0, 0));
            Ok(I7565CPM.I7565CPM_SendSYNCMsg(81, 0x81, 20, 0, 0));
            Ok(I7565CPM.I7565CPM_GetCyclicSYNCInfo(81, ids, timers, new uint[5], 0));
            Assert.Equal(new ushort[] { 0x81, 0x82, 0, 20, 10, 0 }, new[] { ids[0], ids[1], ids[2], timers[0], timers[1], timers[2] });
            I7565CPM.I7565CPM_ShutdownMaster(81);
        }

        [Fact]
        public void PdoAndSyncErrors()
        {
            byte[] data = new byte[8];
            Open(82, 3);
            Assert.Equal(I7565CPM._27_CPM_COBIDErr, I7565CPM.I7565CPM_PDOWrite(82, 0x183, 0, 1, data, 0));
            Assert.Equal(I7565CPM._27_CPM_COBIDErr, I7565CPM.I7565CPM_PDORemote(82, 0x203, out byte len, data, 0));
            Assert.Equal(I7565CPM._27_CPM_COBIDErr, I7565CPM.I7565CPM_ChangePDOID(82, 0x183, 0x283, 0));
            Assert.Equal(I7565CPM._28_CPM_PDOInstErr, I7565CPM.I7565CPM_InstallPDO(82, 3, 0x183, 1, 5, 0));
            Assert.Equal(I7565CPM._32_CPM_PDOEntryErr, I7565CPM.I7565CPM_InstallPDO_List(82, 3, 0x1A3, 1, 6, 1, 0, 9, new uint[9], 0));
            Assert.Equal(I7565CPM._32_CPM_PDOEntryErr, I7565CPM.I7565CPM_DynamicPDO(82, 3, 0x183, 1, 9, 0, 0));
            Assert.Equal(I7565CPM._26_CPM_PDOLenErr, I7565CPM.I7565CPM_PDOWrite(82, 0x203, 4, 5, data, 0));
            Assert.Equal(I7565CPM._33_CPM_SetCobIdErr, I7565CPM.I7565CPM_ChangeSYNCID(82, 3, 0x800, 0));
            for (ushort i = 1; i <= 5; i++)
            {
                Ok(I7565CPM.I7565CPM_SendSYNCMsg(82, (ushort)(0x80 + i), 10, 0, 0));
            }
            Assert.Equal(I7565CPM._34_CPM_CycFullErr, I7565CPM.I7565CPM_SendSYNCMsg(82, 0x86, 10, 0, 0));
            I7565CPM.I7565CPM_ShutdownMaster(82);
        }
    }
}
