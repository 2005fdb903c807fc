using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.IO.Ports;

namespace IQComm {
	/// <summary>
	/// IQCommunication class.<br/>
	/// provides all kinds of IQInterPro IQInterface module communication method.<br/>
	/// </summary>
	public sealed class IQCommunication {
        public const string Version="v1.1.0.6";
		
        /// <summary>
        /// type of relation between command and communication channel
        /// </summary>
		private class IQCommandInfo {
			public IQCommChannel Channel;
			public byte Command;
			
			public List<byte> RspData;
			public IQCommException CommExc;
			public bool AwaitRsp;
		}
		
		/// <summary>
		/// Is iq communicator connected to iq interpro/iqmaster (IQ COMMUNICATION NODE version) 
		/// </summary>
		public bool IsConnected { get {
				lock(SyncObj) {
					return commIface!=null && commIface.IsConnected;
				}
			}
		}
		
		private string connectionName = "no connection";
		/// <summary>
		/// Connection name returned by connect method
		/// </summary>
		public string ConnectionName {get {
				if (!IsConnected) return "no connection";
				return connectionName;
			}
		}
		
		/// <summary>
		/// iq communicator synchronisation object
		/// </summary>
        private Object SyncObj=new Object();
		private IQCommIface commIface;
		
		#region settings
		IQCommSettings settings;
		
		/// <summary>
		/// default interval between statuses checking calls
		/// </summary>
		public int StatusTimerTickMS {get {
				return settings.StatusTimerTickMS;
			}
		}
		
		/// <summary>
		/// default value for failed iq request timeout
		/// </summary>
		public int RequestTimeoutMS {get {
				return settings.RequestTimeoutMS;
			}
		}
		
		#endregion
		
		IQCommandInfo comInfo=new IQCommandInfo();
		
		public IQCommunication(IQCommIface _commIface, IQCommSettings _settings) {
			SetConfig(_commIface,_settings);
		}
		
		/// <summary>
		/// Sets interface and settings objects. Can not be done during open communication
		/// </summary>
		/// <param name="_commIface">Interface to iqInterPro module</param>
		/// <param name="_settings">Settings object</param>
		public void SetConfig(IQCommIface _commIface, IQCommSettings _settings) {
			// Disconnect runs before taking SyncObj, which it takes itself.
			if (IsConnected) Disconnect();
			lock(SyncObj) {
				if (_commIface==null || _settings==null) throw new ArgumentNullException();
				commIface=_commIface;
				// A clone is kept so later changes by the caller, and the temporary SendRetry swap
				// in Connect, do not touch the caller's object.
				settings=(IQCommSettings)_settings.Clone();
			}
		}
		
		#region public methods
		
		/// <summary>
		/// connect to board. Read the iq operation mode parameter to synchronize communication with board
		/// </summary>
		public string Connect() {
			// Reading the operation mode parameter serves as the connection test; any exception
			// from it fails the connect.
			return Connect(()=>{readIQCommPar(IQPar.IQParIQIOperMode);return true;});
		}
		
		/// <summary>
		/// connect to board using the given connection test action
		/// </summary>
		public string Connect(Func<bool> tryConnectAction) {
			lock(SyncObj) {
				if (IsConnected) return connectionName;
				int oldSendRetry=settings.SendRetry;
				try {
					// Connect uses its own retry count; the finally restores the normal count even
					// if the connect throws.
					settings.SendRetry=settings.ConnectSendRetry;
					return connectionName=commIface.connect(tryConnectAction,new MessageReceivedHandler(messageReceivedHandler));
				} finally {
					settings.SendRetry=oldSendRetry;
				}
			}
		}//Connect
		
		/// <summary>
		/// disconnect from the board if connection is valid
		/// </summary>
		public void Disconnect() {
			lock(SyncObj) {
				if (IsConnected) {
					commIface.disconnect();
				}
			}
		}
		
		/// <summary>
		/// send command (data vector) to iq interpro/iqmaster and read response as data vector, and error code
		/// </summary>
		/// <param name="channel"></param>
		/// <param name="command"></param>
		public List<byte> SendRecvCommand(IQCommChannel channel, IQCommand command, List<byte> data, out ushort errorCode) {
			return SendRecvCommand(channel, (byte)command, data, out errorCode);
		}
		
		/// <summary>
		/// send command (data vector) to iq interpro/iqmaster and read response as data vector, and error code
		/// </summary>
		/// <param name="channel"></param>
		/// <param name="command"></param>
		public List<byte> SendRecvCommand(IQCommChannel channel, byte command, List<byte> data, out ushort errorCode) {
			errorCode=0;
			// The length byte carries data.Count+2, so 253 data bytes is the most that still fits
			// in one byte.
			if (data.Count>253) throw new IQCommException("send bytes number is too large");
			List<byte> sendData=new List<byte>();
			// Frame layout: length, channel ORed with checksum, command, data; the length counts
			// channel and command bytes too.
			sendData.Add((byte)(data.Count+2));
			sendData.Add((byte)channel);
			sendData.Add(command);
			sendData.AddRange(data);
			// The checksum is computed with the channel byte still holding only its top two bits,
			// so it must be ORed in last; the low six bits of the channel must be zero.
			sendData[1]=(byte)(sendData[1] | get6bitChecksum(sendData));
			// send-receive with (tries+1) times
			lock(SyncObj) {
				if (!IsConnected) throw new IQCommException("No Communication with iqInterface");
				int tries;
				for (tries=0;;) {
					// comInfo is set up and the frame sent while holding its lock, so a reply
					// cannot be handled before AwaitRsp is true.
					lock(comInfo) {
						comInfo.Channel=channel;
						comInfo.Command=command;
						
						comInfo.CommExc=null;
						comInfo.RspData=null;
						comInfo.AwaitRsp=true;
						
						commIface.send(sendData);
						
						while(comInfo.AwaitRsp && Monitor.Wait(comInfo,settings.CommTimeoutMS));
						
						// AwaitRsp is cleared only by the handler after a complete answer or an
						// error response, so reaching here means the exchange finished.
						if (!comInfo.AwaitRsp) {
							if (comInfo.CommExc!=null) {
								errorCode=comInfo.CommExc.ErrCode;
								throw comInfo.CommExc;
							}
							return comInfo.RspData;
						}
						
						// Clearing AwaitRsp makes a late reply to this attempt get dropped by the
						// handler instead of completing the next one.
						comInfo.AwaitRsp=false;
						// With SendRetry = 2 the frame is sent up to 3 times before timing out.
						if (tries<settings.SendRetry) {
							tries++;
						} else {
							// A checksum, channel or command mismatch seen on the last attempt is
							// reported in place of the plain timeout.
							if (comInfo.CommExc!=null) throw comInfo.CommExc;
							throw new IQCommException("iq communication send/receive timeout");
						}
					}
				}
			}//lock
			
		}//SendRecvCommand


		/// <summary>
		/// Runs on the receive path; checksum, channel or command mismatches only record an
		/// exception and keep waiting, so a later good reply can still complete the call.
		/// </summary>
		void messageReceivedHandler(List<byte> message) {
			// The low six bits of the second byte carry the checksum; the top two are the channel
			// or zero for an error.
			byte cs=(byte)(message[1] & 0x3f);
			if (cs!=get6bitChecksum(message)) {
				lock(comInfo) {
					if (comInfo.AwaitRsp) {
						comInfo.CommExc=new IQCommException("response checksum error");
					}
				}
				return; //skip CRC-error message
			}

			//message have good checksum
			lock(comInfo) {
			    if (!comInfo.AwaitRsp) return;
			    if (message.Count<3) {
			        comInfo.CommExc=new IQCommException("Wrong response length");
			    } else if ((message[1] & 0xc0)==0x00) {
			        //error response
			        string errMsg="";
			        // Error responses carry a big-endian code in bytes 3 and 4, e.g. 0x15 0x01
			        // gives 0x1501.
			        ushort errCode=(ushort)(((message[3]<<8) & 0xff00)+message[4]);
			        if (IQCommErrorCodes.description.ContainsKey(errCode)) errMsg+=IQCommErrorCodes.description[errCode];
			        comInfo.CommExc=new IQCommException(errCode,"IQ comm error 0x"+String.Format("{0:X04}",errCode)+" ("+errMsg+")");
			        comInfo.AwaitRsp=false;
			        Monitor.Pulse(comInfo);
			    } else if ((message[1] & 0xc0)!=(byte)(comInfo.Channel)) {
			        comInfo.CommExc=new IQCommException("iq comm channel is not confirmed within response");
			    } else if (message[2]!=(comInfo.Command | 0x80)) {
			        comInfo.CommExc=new IQCommException("iq command is not confirmed within response");
			    } else {
			        //all tests are well
			        comInfo.RspData=message.Count>3?message.GetRange(3,message.Count-3):new List<byte>();
			        comInfo.AwaitRsp=false;
			        Monitor.Pulse(comInfo);
			    }
			}//lock comInfoinfo
		}

        //compute 6-bit number calculation as described in datasheet
        byte get6bitChecksum(List<byte> data) {
        	// Starts from a fixed seed and folds in the channel bits and every byte after the
        	// channel; the length byte itself is not included.
        	byte CS_6=0x52;
            CS_6^=(byte)(data[1]&0xc0);//calculate the first character
		    byte i=2;//start calculation from the 3-rd character
            // data[0]-1 bytes follow the channel byte: the command plus the data bytes.
            for (byte j=(byte)(data[0]-1);j>0;j--) {
		    	CS_6^=data[i];
		        i++;
            }
			byte PDW=(byte)(CS_6^(byte)(CS_6<<4));//try calculate in uint8
			PDW=(byte)(PDW^(byte)(PDW>>2));
			byte PDM=(byte)(CS_6^(byte)(CS_6>>1));
			// Packs two bits of PDW and four of PDM into a six-bit value so it can be ORed into
			// the channel byte's low bits.
			byte PCRC=(byte)((byte)(PDW & 0x30) | (byte)((PDM & 0x40)>>3) | (byte)((PDM & 0x10)>>2) | (byte)((PDM & 0x04)>>1) | (byte)(PDM & 0x01));//assemble CRC[5:0]
			return PCRC;
        }//get6bitChecksum
		#endregion
		
		//////////////////////////////////////PWR
		public void switchIolinkPower(bool isOn) {
			ushort errorCode=0;
			// Reads the current state byte first so only bit 7 changes when writing it back.
			List<byte> result=SendRecvCommand(IQCommChannel.IQInterface, (byte)0x7f,
				new List<byte>() {0x02,0x02,0xff},
				out errorCode);
			
			// Bit 7 of the state byte is the IO-Link power switch.
			if (isOn) result[0]=(byte)(result[0] | 0x80);//switch on IOL power
			else result[0]=(byte)(result[0] & 0x7f);//switch off IOL power
		
			SendRecvCommand(IQCommChannel.IQInterface, (byte)0x7f,
				new List<byte>() {0x01, 0x02, 0xff, result[0]},
				out errorCode);
		}

        //return IOL power state
		public bool isIolinkPowerOn() {
			ushort errorCode=0;
			List<byte> result=SendRecvCommand(IQCommChannel.IQInterface,(byte)0x7f,
				new List<byte>() {0x02,0x02,0xff},
				out errorCode);
			return (byte)(result[0] & 0x80)==0x80;
		}//isIolinkPowerOn

		//////////////////////////////////////iq config parameters
		public void writeIQCommPar(IQPar number, List<byte> data) {
            List<byte> sendData = new List<byte>();
            sendData.Add((byte)number);
            sendData.AddRange(data);
            ushort errorCode = 0;
			try {
				SendRecvCommand(IQCommChannel.IOLink,IQCommand.WriteIQPar,sendData, out errorCode);
			} catch (Exception ex) {
				// The outer message names the parameter; errorCode stays 0 unless the device
				// returned an error response.
				throw new IQCommException(errorCode,number.ToString()+" can not be written, "+ex.Message);
			}
		}

		public List<byte> readIQCommPar(IQPar number) {
			List<byte> sendData = new List<byte>();
			sendData.Add((byte)number);
			ushort errorCode = 0;
			try {
				return SendRecvCommand(IQCommChannel.IOLink,IQCommand.ReadIQPar,sendData, out errorCode);
			} catch (Exception ex) {
				throw new IQCommException(errorCode,number.ToString()+" can not be read, "+ex.Message);
			}
		}
		
		//////////////////////////////////////direct operations
		
		//write direct mode octet for communication with M-Sequences
		public void writeDirectMode(List<byte> data, out ushort errorCode) {
			SendRecvCommand(IQCommChannel.IOLink,IQCommand.WriteDM,data, out errorCode);
		}//writeDirectMode
		
		//get direct mode octet for communication with M-Sequences
		public List<byte> readDirectMode(out ushort errorCode) {
			return SendRecvCommand(IQCommChannel.IOLink, IQCommand.ReadDM, new List<byte>(), out errorCode);
		}//readDirectMode
		
		//get device serial number
		public ulong readSerialNumber() {
		 	// Bytes 2 to 9 of the product info hold the serial number most significant byte first;
		 	// reversing them suits BitConverter on little-endian hosts.
		 	List<byte> serialNumberData=readIQCommPar(IQPar.IQParProductInfo).GetRange(2,8);
			serialNumberData.Reverse();
			return BitConverter.ToUInt64(serialNumberData.ToArray(),0);
		}

		//////////////////////////////////////IO-Link master operations
		
		//get the master status
		public IQMstStatus getMstStatus(List<byte> pdIn, out ushort errorCode) {
			IQMstStatus status=new IQMstStatus();
			if (pdIn==null) throw new IQCommException("process data input list is null");
			
			byte statusData;
			List<byte> recvData=SendRecvCommand(IQCommChannel.IOLink,IQCommand.GetMstStatus,new List<byte>(),out errorCode);
			// The first reply byte is the status flags; the rest is the process data input copied
			// into the caller's list.
			statusData=recvData[0]; recvData.RemoveAt(0);
			pdIn.Clear();
			pdIn.AddRange(recvData);
			
			
			// Bits 0 to 2 give the state, bits 3 to 7 the single flags.
			status.state=(IQMstState)(statusData & 0x07);
			status.isPDOutInvalid=(statusData & 0x08)==0x08;
			status.isPDInInvalid=(statusData & 0x10)==0x10;
			status.isEvent=(statusData & 0x20)==0x20;
			status.isODActive=(statusData & 0x40)==0x40;
			status.isNewPDOutSet=(statusData & 0x80)==0x80;
			
			return status;
		}//getStatus
		
		/// <summary>
		/// set process data out. 
		/// </summary>
		/// <param name="pdOut">data</param>
		/// <param name="errorCode">error code</param>
		public void setPDOut(List<byte> pdOut, out ushort errorCode) {
			SendRecvCommand(IQCommChannel.IOLink,IQCommand.SetPDOut,pdOut,out errorCode);
		}//setPDOut
		
		//change master operation mode
		public void setOperMode(IQMstMode mode, out ushort errorCode) {
			List<byte> data=new List<byte>();
			data.Insert(0,(byte)mode);
			SendRecvCommand(IQCommChannel.IOLink,IQCommand.SetOperMode,data, out errorCode);
		}

		//////////////////////////////////////index mechanism
		
		//on request data write
		public void startODWrite(ushort index, byte subIndex, List<byte> data, out ushort errorCode) {
			List<byte> sendData=new List<byte>();
			// Index goes low byte first, then high byte, then subindex, e.g. 0x0102 is sent as
			// 0x02 0x01.
			sendData.Add((byte)(index & 0x00ff));
			sendData.Add((byte)((index & 0xff00)>>8));
			sendData.Add(subIndex);
			sendData.AddRange(data);
			SendRecvCommand(IQCommChannel.IOLink,IQCommand.ODWriteReq,sendData, out errorCode);
		}
		
		public void getODWriteResponse(out ushort errorCode) {
			List<byte> recvData=SendRecvCommand(IQCommChannel.IOLink,IQCommand.ODWriteRsp,new List<byte>(), out errorCode);
			string errMessage="";
			// This overwrites errorCode from SendRecvCommand; a first byte of 0 means success.
			ParseODErrRsp(recvData, out errMessage, out errorCode);
			if (errorCode!=0) throw new IQCommException(errorCode, errMessage);
		}
		
		//on request data read
		public void startODRead(ushort index, byte subIndex, out ushort errorCode) {
			List<byte> data=new List<byte>();
			data.Insert(0,(byte)(index & 0x00ff));
			data.Insert(1,(byte)((index & 0xff00)>>8));
			data.Insert(2,subIndex);
			SendRecvCommand(IQCommChannel.IOLink,IQCommand.ODReadReq,data, out errorCode);
		}
		
		public List<byte> getODReadResponse(out ushort errorCode) {
			List<byte> recvData=SendRecvCommand(IQCommChannel.IOLink, IQCommand.ODReadRsp, new List<byte>(), out errorCode);
			string errMessage="";
			ParseODErrRsp(recvData, out errMessage, out errorCode);
			if (errorCode!=0) throw new IQCommException(errorCode, errMessage);
			// Only reached on success, where the first byte is the zero marker.
			recvData.RemoveAt(0);//remove the byte marking successful operation
			return recvData;
		}//getODReadResponse

		//////////////////////////////////////event mechanism
		
		//get IO-Link events
		public IOLEvent readEvent(out ushort errorCode) {
			List<byte> recvData=SendRecvCommand(IQCommChannel.IOLink,IQCommand.GetEvent,new List<byte>(),out errorCode);
			IOLEvent evt=new IOLEvent();
			evt.parse(recvData);
			
			return evt;
		}//readEvent
		
		private void ParseODErrRsp(List<byte> recvData, out string errMessage, out ushort errorCode) {
			errorCode=0;
			errMessage="";
			if (recvData[0]!=0x00) {
				// A non-zero first byte starts a big-endian ISDU error code, e.g. 0x80 0x11 gives
				// 0x8011.
				errorCode=(ushort)(((recvData[0]<<8) & 0xff00)+ recvData[1]);
				if (IOLinkErrorCodes.description.ContainsKey(errorCode)) errMessage+=IOLinkErrorCodes.description[errorCode];
				errMessage="IO-Link ISDU error 0x"+String.Format("{0:X04}",errorCode)+" ("+errMessage+")";
			}
		}//ParseODErrRsp

		//////////////////////////////////////IO-Link device operations
		//get the device status
		public IQDevStatus getDevStatus(List<byte> pdOut, out ushort errorCode) {
			IQDevStatus status=new IQDevStatus();
			if (pdOut==null) throw new IQCommException("process data input list is null");
			
			byte statusData;
			List<byte> recvData=SendRecvCommand(IQCommChannel.IOLink,IQCommand.GetDevStatus,new List<byte>(),out errorCode);
			statusData=recvData[0]; recvData.RemoveAt(0);
			pdOut.Clear();
			pdOut.AddRange(recvData);
			
			status.state=(IQDevState)(statusData & 0x07);
			status.isPDOutInvalid=(statusData & 0x08)==0x08;
			status.isPDInInvalid=(statusData & 0x10)==0x10;
			status.isEvent=(statusData & 0x20)==0x20;
			status.isODReq=(statusData & 0x40)==0x40;
			status.isNewPDInSet=(statusData & 0x80)==0x80;
			
			return status;
		}//getStatus
		
		
		//IsInvalid - F - if the local PDin is valid
		//IsInvalid - T - if the local PDin is invalid
		public void setPDIn(bool IsInvalid, List<byte> pdIn, out ushort errorCode) {
			List<byte> data=new List<byte>(pdIn);
			// The leading byte flags the process data input as invalid (1) or valid (0).
			data.Insert(0,(byte)(IsInvalid? 0x01 : 0x00));
			SendRecvCommand(IQCommChannel.IOLink,IQCommand.SetPDIn,data,out errorCode);
		}//setPDIn

		//////////////////////////////////////index mechanism
		
		//get ISDU request data
		public IQODRequest getODRequest(out ushort errorCode) {
			List<byte> recvData=SendRecvCommand(IQCommChannel.IOLink,IQCommand.GetODReq, new List<byte>(), out errorCode);
			IQODRequest req=new IQODRequest();
			req.Type=(IQODReqType)recvData[0];
			// The index arrives low byte first, e.g. 0x02 0x01 gives 0x0102.
			req.Index=(ushort)((recvData[2]<<8)+recvData[1]);
			req.SubIndex=recvData[3];
			recvData.RemoveRange(0,4);
			// Only error request types carry a two-byte big-endian error code before the data.
			if (req.Type==IQODReqType.WriteErr || req.Type==IQODReqType.ReadErr) {
				req.Error=(ushort)((recvData[0]<<8)+recvData[1]);
				recvData.RemoveRange(0,2);
			}
			req.Data=recvData;
			
			return req;
		}//getODRequest
		
		//send IO-Link events
		public void sendEvent(IOLEvent Event, out ushort errorCode) {
			SendRecvCommand(IQCommChannel.IOLink,IQCommand.SendEvent,Event.pack(),out errorCode);
		}//sendEvent

		//////////////////////////////////////ISDU storage for IO-Link device
		
		//add ISDU structure to storage
		public void addISDU(List<byte> isdu) {
			ushort errorCode=0;
			try {
				SendRecvCommand(IQCommChannel.IOLink,IQCommand.AddISDU,isdu, out errorCode);
			} catch (Exception ex) {
				throw new IQCommException(errorCode, "Can not add ISDU, "+ex.Message);
			}
		}//addISDU
		
		//get ISDU structure as vector from storage
		public List<byte> GetISDU(ushort address) {
			ushort errorCode=0;
			List<byte> data=new List<byte>();
			data.Add((byte)(address & 0x00ff));
			data.Add((byte)((address >> 8) & 0x00ff));
			try {
				return SendRecvCommand(IQCommChannel.IOLink,IQCommand.GetISDU,data, out errorCode);
			} catch (Exception ex) {
				throw new IQCommException(errorCode, "Can not add ISDU, "+ex.Message);
			}
		}//GetISDU
		
		//set ISDU value
		public void SetISDUValue(ushort index, byte subindex, List<byte> value) {
			ushort errorCode=0;
			List<byte> data=new List<byte>();
			data.Add((byte)(index & 0x00ff));
			data.Add((byte)((index >> 8) & 0x00ff));
			data.Add(subindex);
			
			data.AddRange(value);
			
			try {
				SendRecvCommand(IQCommChannel.IOLink,IQCommand.SetISDUVal,data, out errorCode);
			} catch (Exception ex) {
				string errMessage="";
				// A known IO-Link code is reported by its description; otherwise the inner message
				// is kept.
				if (IOLinkErrorCodes.description.ContainsKey(errorCode)) errMessage="IO-Link ISDU error 0x"+String.Format("{0:X04}",errorCode)+" ("+IOLinkErrorCodes.description[errorCode]+")";
				else errMessage=ex.Message;
				throw new IQCommException(errorCode, "Can not set ISDU data, "+errMessage);
			}
		}//SetISDUValue
		
		//get ISDU value
		public List<byte> GetISDUValue(ushort index, byte subindex) {
			ushort errorCode=0;
			List<byte> data=new List<byte>();
			data.Add((byte)(index & 0x00ff));
			data.Add((byte)((index >> 8) & 0x00ff));
			data.Add(subindex);
			
			try {
				return SendRecvCommand(IQCommChannel.IOLink,IQCommand.GetISDUVal,data, out errorCode);
			} catch (Exception ex) {
				string errMessage="";
				if (IOLinkErrorCodes.description.ContainsKey(errorCode)) errMessage="IO-Link ISDU error 0x"+String.Format("{0:X04}",errorCode)+" ("+IOLinkErrorCodes.description[errorCode]+")";
				else errMessage=ex.Message;
				
				throw new IQCommException(errorCode, "Can not get ISDU data, "+errMessage);
			}
		}//GetISDUValue
		
		//delete all ISDU structures from storage
		public void removeAllISDU() {
			ushort errorCode=0;
			try {
				SendRecvCommand(IQCommChannel.IOLink,IQCommand.RemoveAllISDU,new List<byte>(), out errorCode);
			} catch (Exception ex) {
				throw new IQCommException(errorCode, "Can not remove all ISDU, "+ex.Message);
			}
		}//removeAllISDU
	}//class IQCommunication
}
