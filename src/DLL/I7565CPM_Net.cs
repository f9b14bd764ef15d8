/*
 * Exposes the native I7565CPM.dll to .NET through one static class of P/Invoke declarations, plus
 * the numeric status codes and event values used with them. Most calls start from a port number,
 * such as initialising a master, managing nodes, or moving SDO, PDO, SYNC and EMCY data. Many
 * calls return a ushort status. A second group has no port argument and instead reports the port
 * and details of an event through out parameters. Handlers are registered with the Install*ISR
 * functions and unregistered with the matching Remove*ISR functions, one of each per port.
 */
using System;
using System.Runtime.InteropServices;

namespace I7565CPM_Net
{

    /// <summary>
    /// Has no instance state and nothing to construct; all entry points are static extern, so each
    /// call goes straight through the marshaler into the DLL.
    /// </summary>
    public class I7565CPM
    {
        /* Error Code */
        public const int _00_CPM_NoError = 0x00;
        /// <summary>
        /// Each constant's name carries its decimal value after the leading underscore, while the
        /// value is written in hex, so the two must agree. For example, _35_CPM_Timeout is 0x23,
        /// which is 35. The constants are int but the functions return ushort, so a comparison such
        /// as result == _35_CPM_Timeout promotes the ushort to int and compares the numbers.
        /// </summary>
        public const int _02_CPM_OpenComErr = 0x02;
        public const int _03_CPM_ComPortErr = 0x03;
        public const int _04_CPM_MasterFull = 0x04;
        public const int _05_CPM_ConfigErr = 0x05;
        public const int _06_CPM_MasterInitErr = 0x06;
        public const int _07_CPM_MasterNotInit = 0x07;
        public const int _08_CPM_ListenMode = 0x08;
        public const int _09_CPM_NodeErr = 0x09;
        public const int _10_CPM_NodeExist = 0x0a;
        public const int _12_CPM_TxBusy = 0x0c;
        public const int _13_CPM_UnknowCmd = 0x0d;
        public const int _14_CPM_CmdReceErr = 0x0e;
        public const int _15_CPM_DataEmpty = 0x0f;
        public const int _16_CPM_MemAllocErr = 0x10;
        public const int _17_CPM_SendCycMsgErr = 0x11;
        public const int _18_CPM_StatusErr = 0x12;
        public const int _20_CPM_SetGuardErr = 0x14;
        public const int _21_CPM_SetHbeatErr = 0x15;
        public const int _22_CPM_SegLenErr = 0x16;
        public const int _23_CPM_SegToggleErr = 0x17;
        public const int _24_CPM_SegWriteErr = 0x18;
        public const int _25_CPM_Abort = 0x19;
        public const int _26_CPM_PDOLenErr = 0x1a;
        public const int _27_CPM_COBIDErr = 0x1b;
        public const int _28_CPM_PDOInstErr = 0x1c;
        public const int _29_CPM_PDODynaErr = 0x1d;
        public const int _30_CPM_PDONumErr = 0x1e;
        public const int _31_CPM_PDOSetErr = 0x1f;
        public const int _32_CPM_PDOEntryErr = 0x20;
        public const int _33_CPM_SetCobIdErr = 0x21;
        public const int _34_CPM_CycFullErr = 0x22;
        public const int _35_CPM_Timeout = 0x23;
        public const int _36_CPM_DataLenErr = 0x24;
        public const int _38_CPM_SendLose = 0x26;
        public const int _39_CPM_SendCmdErr = 0x27;
        public const int _40_CPM_Wait = 0x28;
        public const int _41_CPM_Processing = 0x29;
        public const int _50_CPM_LoadEDSErr = 0x32;
        public const int _51_CPM_EDSFormatErr = 0x33;

        /// <summary>
        /// These two values form their own small set and reuse numbers from the error codes (0x02
        /// is also _02_CPM_OpenComErr). Compare them only against values known to carry an event
        /// kind, never against a returned status.
        /// </summary>
        public const int CPM_Node_Guarding_Event = 0x01;
        public const int CPM_Heartbeat_Event = 0x02;

        /// <summary>
        /// Only the DLL name is given, so the default marshaling settings apply: ANSI character
        /// set, the platform's default calling convention, and no SetLastError capture. The DLL
        /// must be found by the normal Windows DLL search when the first call is made.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetVersion();

        /// <summary>
        /// An out byte makes the marshaler pass a pointer to a managed local, and the value is
        /// copied back after the call returns.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetCANStatus(byte ComPort, out byte bStatus);

        /// <summary>
        /// Returns void, so unlike its neighbours it gives the caller no status to check.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern void I7565CPM_SetFunctionTimeout(byte ComPort, uint FunTimeout);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_InitMaster(byte ComPort, byte Node, byte BaudRate, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_ShutdownMaster(byte ComPort);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_MasterSendBootupMsg(byte ComPort, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_SetMasterMode(byte ComPort, byte Mode, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetMasterMode(byte ComPort, out byte Mode, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetFirmwareVersion(byte ComPort, out ushort Fir_Ver, byte BlockMode);

        /// <summary>
        /// LPStr makes the marshaler convert FilePath to a null-terminated ANSI string. Characters
        /// outside the current ANSI code page are not kept as written.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_EDS_Load(byte ComPort, byte Node, [MarshalAs(UnmanagedType.LPStr)] string FilePath, ushort DelayTime, ushort ResTimeout, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_AddNode(byte ComPort, byte Node, byte AddMode, ushort DelayTime, ushort ResTimeout, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_RemoveNode(byte ComPort, byte Node, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_RemoveAndResetNode(byte ComPort, byte Node, byte BlockMode);

        /// <summary>
        /// NodeList is passed as a bare pointer with no length argument, so the caller must
        /// allocate it large enough for whatever the DLL writes. [In, Out] copies any written bytes
        /// back into the managed array. The same sizing rule applies to every array parameter in
        /// this class.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_ScanNode(byte ComPort, byte S_Node, byte E_Node, [In, Out] byte[] NodeList, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetNodeList(byte ComPort, [In, Out] byte[] NodeList, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_NMTChangeState(byte ComPort, byte Node, byte State, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_NMTGetState(byte ComPort, byte Node, out byte State, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_NMTGuarding(byte ComPort, byte Node, ushort GuardTime, byte LiftTime, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_NMTHeartbeat(byte ComPort, byte Node, ushort ProduceTime, ushort ConsumeTime, byte BlockMode);

        /// <summary>
        /// RDLen reports how many bytes were read. Only the first RDLen bytes of RData hold the
        /// result, and RData must already be big enough to receive them.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_SDOReadData(byte ComPort, byte Node, ushort Index, byte SubIndex, out uint RDLen, [In, Out] byte[] RData, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_SDOReadFile(byte ComPort, byte Node, ushort Index, byte SubIndex, uint Start, uint Len, out uint RDLen, [In, Out] byte[] RData);

        /// <summary>
        /// TDLen is the only size the DLL gets for TData, so it must not exceed TData.Length. The
        /// reply comes back through RDLen and RData in the same way as in I7565CPM_SDOReadData.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_SDOWriteData(byte ComPort, byte Node, ushort Index, byte SubIndex, uint TDLen, [In, Out] byte[] TData, out ushort RDLen, [In, Out] byte[] RData, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_SDOAbortTransmit(byte ComPort, byte Node, ushort Index, byte SubIndex, uint TData, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_PDOWrite(byte ComPort, ushort Cobid, byte Offset, byte DLen, [In, Out] byte[] Data, byte BlockMode);

        /// <summary>
        /// Same arguments as I7565CPM_PDOWrite except BlockMode. The same holds for
        /// I7565CPM_PDORemote_Fast, which also drops the DLen and Data outputs.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_PDOWrite_Fast(byte ComPort, ushort Cobid, byte Offset, byte DLen, [In, Out] byte[] Data);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_PDORemote(byte ComPort, ushort Cobid, out byte DLen, [In, Out] byte[] Data, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_PDORemote_Fast(byte ComPort, ushort Cobid);

        /// <summary>
        /// PDOCnt is the only count passed with Cobid, so Cobid must hold at least PDOCnt entries.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_SetPDORemotePolling(byte ComPort, byte PDOCnt, [In, Out] ushort[] Cobid, ushort Polling_Time, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetPDOLastData(byte ComPort, ushort Cobid, out byte IsNew, out byte DLen, [In, Out] byte[] Data, byte BlockMode);

        /// <summary>
        /// PDOCnt is the only count given for four arrays. Cobid, IsNew and DLen each need at least
        /// PDOCnt elements, and Data must be large enough for every PDO payload the DLL copies into
        /// it.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetMultiPDOData(byte ComPort, byte PDOCnt, [In, Out] ushort[] Cobid, [In, Out] byte[] IsNew, [In, Out] byte[] DLen, [In, Out] byte[] Data, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetRxPDOID(byte ComPort, byte Node, out byte PDO_Cnt, [In, Out] ushort[] Id_List, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetTxPDOID(byte ComPort, byte Node, out byte PDO_Cnt, [In, Out] ushort[] Id_List, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_InstallPDO(byte ComPort, byte Node, ushort Cobid, byte RxTx, ushort PDO_No, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_DynamicPDO(byte ComPort, byte Node, ushort Cobid, byte RxTx, byte Entry, uint EntryData, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_RemovePDO(byte ComPort, byte Node, ushort Cobid, byte Entry, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_ChangePDOID(byte ComPort, ushort Old_Cobid, ushort New_Cobid, byte BlockMode);

        /// <summary>
        /// The scalar results come back through out parameters. Map_Data is caller-allocated, and
        /// Entry_Cnt reports how many of its elements were filled.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetPDOMapInfo(byte ComPort, ushort Cobid, out ushort PDONo, out byte RxTx, out byte Tx_Type, out ushort Event_Timer, out byte Entry_Cnt, [In, Out] uint[] Map_Data, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_InstallPDO_List(byte ComPort, byte Node, ushort Cobid, byte RxTx, ushort PDO_No, byte Tx_Type, ushort Event_Timer, byte EntryUse, [In, Out] uint[] EntryData, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_RemovePDO_List(byte ComPort, byte Node, ushort Cobid, byte Entry, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_PDOUseEntry(byte ComPort, ushort Cobid, byte Entry, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_PDOTxType(byte ComPort, ushort Cobid, byte Tx_Type, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_PDOEventTimer(byte ComPort, ushort Cobid, ushort Timer, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_ChangeSYNCID(byte ComPort, byte Node, ushort Cobid, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_SetSYNC_List(byte ComPort, byte Node, ushort Cobid, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetSYNCID(byte ComPort, byte Node, out ushort Cobid, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_SendSYNCMsg(byte ComPort, ushort Cobid, ushort Timer, uint Times, byte BlockMode);

        /// <summary>
        /// None of the three arrays has a count argument, so the number of entries written is
        /// decided entirely by the DLL. Allocate all three arrays to that capacity.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetCyclicSYNCInfo(byte ComPort, [In, Out] ushort[] Cobid, [In, Out] ushort[] Timer, [In, Out] uint[] Times, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_ChangeEMCYID(byte ComPort, byte Node, ushort Cobid, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_SetEMCY_List(byte ComPort, byte Node, ushort Cobid, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetEMCYID(byte ComPort, byte Node, out ushort Cobid, byte BlockMode);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_ReadLastEMCY(byte ComPort, byte Node, out byte IsNew, [In, Out] byte[] Data, byte BlockMode);

        /// <summary>
        /// ComPort is an out parameter here and in the other Get* functions that follow. These
        /// functions are not aimed at one port; they report which port and node the data came from.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetBootUpNodeAfterAdd(out byte ComPort, out byte Node);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetEMCYData(out byte ComPort, out byte Node, [In, Out] byte[] Data);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetNMTError(out byte ComPort, out byte Node, out byte NMTErrMode);

        /// <summary>
        /// Native code keeps only a function pointer created from My_BOOTISR. The caller must hold
        /// a reference to the delegate instance for as long as it stays installed, or the garbage
        /// collector may reclaim it. The same holds for every Install*ISR call.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_InstallBootUpISR(byte ComPort, BOOTISR My_BOOTISR);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_RemoveBootUpISR(byte ComPort);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_InstallEMCYISR(byte ComPort, EMCYISR My_EMCYISR);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_RemoveEMCYISR(byte ComPort);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_InstallNMTErrISR(byte ComPort, NMTErrISR My_NMTErrISR);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_RemoveNMTErrISR(byte ComPort);

        /// <summary>
        /// The out parameters tell which port and which Index and SubIndex the event concerns.
        /// These are the values to pass back to I7565CPM_ResponseMasterSDO when answering.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetMasterReadSDOEvent(out byte ComPort, out ushort Index, out byte SubIndex);

        /// <summary>
        /// WLen reports how many bytes of WData were filled. WData must be pre-sized by the caller.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetMasterWriteSDOEvent(out byte ComPort, out ushort Index, out byte SubIndex, out byte WLen, [In, Out] byte[] WData);

        /// <summary>
        /// Len is the only size passed for Data, so it must not exceed Data.Length.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_ResponseMasterSDO(byte ComPort, byte ResType, ushort Index, byte SubIndex, byte Len, [In, Out] byte[] Data);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetMasterRemotePDOEvent(out byte ComPort, out ushort CobId);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_GetMasterRxPDOEvent(out byte ComPort, out ushort CobId, out byte WLen, [In, Out] byte[] WData);

        /// <summary>
        /// Len is the only size passed for Data, so it must not exceed Data.Length.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_ResponseMasterPDO(byte ComPort, ushort CobId, byte Len, [In, Out] byte[] Data);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_InstallReadSDOISR(byte ComPort, ReadSDOISR My_ReadSDOISR);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_RemoveReadSDOISR(byte ComPort);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_InstallWriteSDOISR(byte ComPort, WriteSDOISR My_WriteSDOISR);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_RemoveWriteSDOISR(byte ComPort);

        /// <summary>
        /// The parameter type is Delegate, not RxPDOISR, so the compiler accepts any delegate type
        /// here. Pass an RxPDOISR instance so the native callback has the expected no-argument void
        /// signature. I7565CPM_InstallRemotePDOISR follows the same pattern with RemotePDOISR.
        /// </summary>
        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_InstallRxPDOISR(byte ComPort, Delegate RxPDOISR);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_RemoveRxPDOISR(byte ComPort);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_InstallRemotePDOISR(byte ComPort, Delegate RemotePDOISR);

        [DllImport("I7565CPM.dll")]
        public static extern ushort I7565CPM_RemoveRemotePDOISR(byte ComPort);

        /// <summary>
        /// Every callback type here takes no arguments and returns nothing, so a handler receives
        /// no event data directly. It has to call the out-parameter Get* functions above to learn
        /// the port, node and payload.
        /// </summary>
        public delegate void BOOTISR();

        public delegate void EMCYISR();

        public delegate void NMTErrISR();

        public delegate void ReadSDOISR();

        public delegate void RemotePDOISR();

        public delegate void RxPDOISR();

        public delegate void WriteSDOISR();
    }
}
