/*
 * Maps 16-bit IO-Link error codes to readable text, which IQCommunication uses to build the
 * messages of the exceptions it throws.
 */
using System.Collections.Generic;

namespace IQComm {
	/// <summary>
	/// Error codes returned in communications with masterio-link module and iqmaster
	/// </summary>
	public static class IOLinkErrorCodes {
		/// <summary>
		/// Each key is a code whose high byte is the first response byte. ParseODErrRsp computes
		/// recvData[0]&lt;&lt;8 plus recvData[1], so the bytes 0x80 0x11 give 0x8011, "index not
		/// available". Callers check ContainsKey first. An unknown code leaves the text empty in
		/// ParseODErrRsp, or falls back to the caught exception's message in SetISDUValue and
		/// GetISDUValue.
		/// </summary>
		public static Dictionary<ushort, string> description = new Dictionary<ushort, string> {
			{(ushort)0x1000,"io-link communication error"},
			{(ushort)0x1100,"io-link ISDU error / timeout"},
			
			{(ushort)0x5600,"master – ISDU checksum error"},
			{(ushort)0x5700,"master – ISDU illegal service primitive"},
			
			{(ushort)0x7E00,"index and/or subindex discrepancy in start and get ISDU services response"},
			{(ushort)0x7F00,"on-request data write access in process"},
			{(ushort)0x7F01,"on-request data read access in process"},
			
			{(ushort)0x8000,"device application error – no details"},
			{(ushort)0x8011,"index not available"},
			{(ushort)0x8012,"subindex not available"},
			{(ushort)0x8020,"service temporarily not available"},
			{(ushort)0x8021,"service temporarily not available - local control"},
			{(ushort)0x8022,"service temporarily not available – Device control"},
			{(ushort)0x8023,"access denied"},
			{(ushort)0x8030,"parameter value out of range"},
			{(ushort)0x8031,"parameter value above limit"},
			{(ushort)0x8032,"parameter value below limit"},
			{(ushort)0x8033,"parameter length overrun"},
			{(ushort)0x8034,"parameter length underrun"},
			{(ushort)0x8035,"function not available"},
			{(ushort)0x8036,"function temporarily unavailable"},
			{(ushort)0x8040,"invalid parameter set"},
			{(ushort)0x8041,"inconsistent parameter set"},
			{(ushort)0x8082,"application not ready"},
			{(ushort)0x8100,"vendor specific no details"}
		};
	}
}//IOLinkErrorCodes
