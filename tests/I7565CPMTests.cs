using System.IO;
using Xunit;

namespace I7565CPM_Net.Tests
{
    public class I7565CPMTests
    {
        static void Open(byte port, params byte[] nodes)
        {
            Assert.Equal(0, I7565CPM.I7565CPM_InitMaster(port, 0, 3, 0));
            foreach (byte n in nodes)
            {
                Assert.Equal(0, I7565CPM.I7565CPM_AddNode(port, n, 1, 0, 0, 0));
            }
        }

        [Fact]
        public void ModuleInfo()
        {
            Open(11);
            I7565CPM.I7565CPM_SetFunctionTimeout(11, 500);
            Assert.NotEqual(0, I7565CPM.I7565CPM_GetVersion());
            Assert.Equal(0, I7565CPM.I7565CPM_GetFirmwareVersion(11, out ushort ver, 0));
            Assert.NotEqual(0, ver);
            Assert.Equal(0, I7565CPM.I7565CPM_GetCANStatus(11, out byte status));
            Assert.Equal(0, status);
            I7565CPM.I7565CPM_ShutdownMaster(11);
            Assert.Equal(I7565CPM._07_CPM_MasterNotInit, I7565CPM.I7565CPM_GetCANStatus(11, out status));
        }

        [Fact]
        public void MasterStartStop()
        {
            Assert.Equal(I7565CPM._05_CPM_ConfigErr, I7565CPM.I7565CPM_InitMaster(21, 0, 8, 0));
            Assert.Equal(I7565CPM._05_CPM_ConfigErr, I7565CPM.I7565CPM_InitMaster(21, 128, 3, 0));
            Open(21);
            Assert.Equal(I7565CPM._06_CPM_MasterInitErr, I7565CPM.I7565CPM_InitMaster(21, 0, 3, 0));
            Assert.Equal(0, I7565CPM.I7565CPM_GetMasterMode(21, out byte mode, 0));
            Assert.Equal(1, mode);
            Assert.Equal(0, I7565CPM.I7565CPM_SetMasterMode(21, 0, 0));
            I7565CPM.I7565CPM_GetMasterMode(21, out mode, 0);
            Assert.Equal(0, mode);
            Assert.Equal(0, I7565CPM.I7565CPM_MasterSendBootupMsg(21, 0));
            Assert.Equal(0, I7565CPM.I7565CPM_ShutdownMaster(21));
            Assert.Equal(I7565CPM._07_CPM_MasterNotInit, I7565CPM.I7565CPM_ShutdownMaster(21));
        }

        [Fact]
        public void SlaveNodes()
        {
            byte[] list = new byte[16], reply = new byte[64];
            Assert.Equal(0, I7565CPM.I7565CPM_InitMaster(31, 2, 3, 0));
            Assert.Equal(0, I7565CPM.I7565CPM_ScanNode(31, 1, 8, list, 0));
            Assert.Equal(0xFA, list[0]);
            Assert.Equal(1, list[1]);
            Assert.Equal(I7565CPM._09_CPM_NodeErr, I7565CPM.I7565CPM_ScanNode(31, 9, 8, list, 0));
            Assert.Equal(I7565CPM._09_CPM_NodeErr, I7565CPM.I7565CPM_AddNode(31, 2, 1, 0, 0, 0));
            Assert.Equal(0, I7565CPM.I7565CPM_AddNode(31, 3, 1, 0, 0, 0));
            Assert.Equal(0, I7565CPM.I7565CPM_AddNode(31, 4, 2, 0, 0, 0));
            Assert.Equal(0, I7565CPM.I7565CPM_AddNode(31, 5, 3, 0, 0, 0));
            Assert.Equal(I7565CPM._10_CPM_NodeExist, I7565CPM.I7565CPM_AddNode(31, 3, 1, 0, 0, 0));

            string eds = Path.GetTempFileName();
            File.WriteAllText(eds, "[FileInfo]\nFileName=x.eds\n");
            Assert.Equal(I7565CPM._51_CPM_EDSFormatErr, I7565CPM.I7565CPM_EDS_Load(31, 6, eds, 0, 0, 0));
            File.WriteAllText(eds, "[DeviceInfo]\nVendorName=x\n");
            Assert.Equal(0, I7565CPM.I7565CPM_EDS_Load(31, 6, eds, 0, 0, 0));
            File.Delete(eds);
            Assert.Equal(I7565CPM._50_CPM_LoadEDSErr, I7565CPM.I7565CPM_EDS_Load(31, 7, eds, 0, 0, 0));

            Assert.Equal(0, I7565CPM.I7565CPM_GetNodeList(31, list, 0));
            Assert.Equal(0x78, list[0]);
            Assert.Equal(0, I7565CPM.I7565CPM_RemoveNode(31, 4, 0));
            Assert.Equal(I7565CPM._09_CPM_NodeErr, I7565CPM.I7565CPM_RemoveNode(31, 4, 0));
            I7565CPM.I7565CPM_SDOWriteData(31, 3, 0x2000, 0, 1, new byte[] { 7 }, out ushort wlen, reply, 0);
            Assert.Equal(0, I7565CPM.I7565CPM_RemoveAndResetNode(31, 3, 0));
            I7565CPM.I7565CPM_GetNodeList(31, list, 0);
            Assert.Equal(0x60, list[0]);
            I7565CPM.I7565CPM_AddNode(31, 3, 1, 0, 0, 0);
            Assert.Equal(I7565CPM._25_CPM_Abort, I7565CPM.I7565CPM_SDOReadData(31, 3, 0x2000, 0, out uint rlen, reply, 0));
            I7565CPM.I7565CPM_ShutdownMaster(31);
        }

        [Fact]
        public void Nmt()
        {
            Open(41, 3);
            Assert.Equal(0, I7565CPM.I7565CPM_AddNode(41, 4, 2, 0, 0, 0));
            Assert.Equal(0, I7565CPM.I7565CPM_NMTGetState(41, 4, out byte state, 0));
            Assert.Equal(0x7F, state);
            Assert.Equal(0, I7565CPM.I7565CPM_NMTChangeState(41, 4, 1, 0));
            I7565CPM.I7565CPM_NMTGetState(41, 4, out state, 0);
            Assert.Equal(0x05, state);
            Assert.Equal(0, I7565CPM.I7565CPM_NMTChangeState(41, 3, 2, 0));
            I7565CPM.I7565CPM_NMTGetState(41, 3, out state, 0);
            Assert.Equal(0x04, state);
            Assert.Equal(0, I7565CPM.I7565CPM_NMTChangeState(41, 3, 0x80, 0));
            I7565CPM.I7565CPM_NMTGetState(41, 3, out state, 0);
            Assert.Equal(0x7F, state);
            Assert.Equal(I7565CPM._18_CPM_StatusErr, I7565CPM.I7565CPM_NMTChangeState(41, 3, 3, 0));
            Assert.Equal(I7565CPM._09_CPM_NodeErr, I7565CPM.I7565CPM_NMTGetState(41, 9, out state, 0));
            Assert.Equal(0, I7565CPM.I7565CPM_NMTGuarding(41, 3, 100, 3, 0));
            Assert.Equal(0, I7565CPM.I7565CPM_NMTHeartbeat(41, 3, 100, 200, 0));
            I7565CPM.I7565CPM_ShutdownMaster(41);
        }

        [Fact]
        public void Sdo()
        {
            byte[] data = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, reply = new byte[64];
            Open(51, 5);
            Assert.Equal(0, I7565CPM.I7565CPM_SDOWriteData(51, 5, 0x2100, 1, 10, data, out ushort wlen, reply, 0));
            Assert.Equal(0, wlen);
            Assert.Equal(0, I7565CPM.I7565CPM_SDOReadData(51, 5, 0x2100, 1, out uint rlen, reply, 0));
            Assert.Equal(data, reply[..(int)rlen]);
            Assert.Equal(0, I7565CPM.I7565CPM_SDOReadFile(51, 5, 0x2100, 1, 8, 4, out rlen, reply));
            Assert.Equal(new byte[] { 9, 10 }, reply[..(int)rlen]);
            Assert.Equal(I7565CPM._36_CPM_DataLenErr, I7565CPM.I7565CPM_SDOWriteData(51, 5, 0x2100, 2, 0, data, out wlen, reply, 0));
            Assert.Equal(I7565CPM._25_CPM_Abort, I7565CPM.I7565CPM_SDOReadData(51, 5, 0x2100, 2, out rlen, reply, 0));
            Assert.Equal(new byte[] { 0, 0, 2, 6 }, reply[..(int)rlen]);
            Assert.Equal(0, I7565CPM.I7565CPM_SDOAbortTransmit(51, 5, 0x2100, 1, 0x08000000, 0));
            Assert.Equal(I7565CPM._09_CPM_NodeErr, I7565CPM.I7565CPM_SDOReadData(51, 6, 0x2100, 1, out rlen, reply, 0));
            I7565CPM.I7565CPM_ShutdownMaster(51);
        }
    }
}
