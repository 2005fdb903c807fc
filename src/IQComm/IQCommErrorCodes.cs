/*
 * Maps 16-bit error codes that the interface module sends in error responses to readable text.
 * IQCommunication's messageReceivedHandler looks them up.
 */
using System.Collections.Generic;

namespace IQComm {
	/// <summary>
	/// Error codes returned in communication response to iq main controller by iq interpro modules
	/// </summary>
	public static class IQCommErrorCodes {
		/// <summary>
		/// messageReceivedHandler uses this table when bits 6-7 of message[1] are zero. It builds
		/// the code from message[3] as the high byte and message[4] as the low byte. For example,
		/// 0x15 0x03 gives 0x1503 and the text "IQ comm error 0x1503 (iq parameter value out of
		/// range)". An unknown code produces empty parentheses. The code travels on
		/// IQCommException.ErrCode and reaches SendRecvCommand's errorCode out parameter. Different
		/// keys may share the same text, as 0x1602 and 0x1702 do.
		/// </summary>
		public static Dictionary<ushort, string> description = new Dictionary<ushort, string> {
			{(ushort)0x1201,"RS232 interbyte timeout"},
			{(ushort)0x1202,"SSP interbyte timeout"},
			{(ushort)0x1203,"checksum error"},
			{(ushort)0x1204,"unknown knight rider command"},
			{(ushort)0x1205,"illegal knight rider command data"},
			{(ushort)0x1206,"iq communication channel (device) is not supported"},
			{(ushort)0x1301,"bootloader error (no details)"},
			{(ushort)0x1401,"fast download answer interbyte timeout (1 msec)"},
			{(ushort)0x1402,"fast download answer in process"},
			{(ushort)0x1501,"iq parameter does not exist"},
			{(ushort)0x1502,"iq parameter access denied"},
			{(ushort)0x1503,"iq parameter value out of range"},
			{(ushort)0x1601,"master appl state conflict"},
			{(ushort)0x1602,"wrong data length"},
			{(ushort)0x1603,"no such master iq command"},
			{(ushort)0x1701,"device appl state conflict"},
			{(ushort)0x1702,"wrong data length"},
			{(ushort)0x1703,"no such device iq command"},
			{(ushort)0x1704,"ISDU internal error"},
			{(ushort)0x1705,"ISDU does not exist"},
			{(ushort)0x1706,"ISDU is locked"},
			{(ushort)0x1707,"ISDU access denied"},
			{(ushort)0x1708,"ISDU subindex is not available"},
			{(ushort)0x1709,"ISDU value out of range"},
			{(ushort)0x170a,"ISDU length underrun"},
			{(ushort)0x170b,"ISDU length overrun"},
			{(ushort)0x170c,"ISDU value underrun"},
			{(ushort)0x170d,"ISDU value overrun"},
			{(ushort)0x170e,"ISDU is unavaliable"},
			{(ushort)0x170f,"ISDU is temporary unavaliable"},
			{(ushort)0x1710,"ISDU inconsistent set"},
			{(ushort)0x1801,"service mode common test error"},
			{(ushort)0x1802,"no such service mode command"},
			{(ushort)0x1803,"wrong RAM/ROM address"},
			{(ushort)0x1804,"ZMD access error"}
		};
	}//IQCommErrorCodes
}
