/*
 * Models flash addresses and data blocks and computes CRC-16 checksums over them. FlashAddress
 * packs byte, buffer and block numbers into one 32-bit value through ULong32Union's named bit
 * fields. FlashBlock cuts a byte list into fixed-size buffers and gives each buffer an address
 * whose byte part is 0. It then computes a CRC for each buffer and one for the whole block.
 */
using System.Collections.Generic;

namespace IQTool {
	/// <summary>
	/// 32bit vector with two different bit interpretations 
	/// </summary>
	public class FlashAddress : ULong32Union {
		
		/// <summary>
		/// Fields fill from bit 0 upward in list order: Byte_Addr takes bits 0-7, Buffer_Addr bits
		/// 8-9 and Block_Addr bits 10-31. Block 3, buffer 1, byte 5 give FullAddr 0xD05.
		/// </summary>
		public FlashAddress() : base(new List<BitField>(){new BitField("Byte_Addr",8), new BitField("Buffer_Addr",2), new BitField("Block_Addr",22)}) {}
		
		public FlashAddress(uint fullAddr) : this() {FullAddr=fullAddr;}
		
		public FlashAddress(uint blockAddr, uint bufferAddr, uint byteAddr) : this() {
			BlockAddr=blockAddr;
			BufferAddr=bufferAddr;
			ByteAddr=byteAddr;
		}
		
		public uint FullAddr {
			get {return Ulval;}
			set {Ulval=value;}
		}
		
		public uint ByteAddr {
			get {return getBitField("Byte_Addr");}
			set {setBitField("Byte_Addr", value);}
		}
		
		public uint BufferAddr {
			get {return getBitField("Buffer_Addr");}
			set {setBitField("Buffer_Addr", value);}
		}
		
		public uint BlockAddr {
			get {return getBitField("Block_Addr");}
			set {setBitField("Block_Addr", value);}
		}
	}
	
	public class FlashBuffer {
		public FlashAddress Addr;
		public ushort CRC;
		public List<byte> Data;
	}
	
	public class FlashBlock {
		public FlashBuffer[] Buffers = new FlashBuffer[FlashData.FLASH_BLOCK_SIZE_AS_BUFFERS];
		public ushort CRC;
		public byte Number;
		
		public FlashBlock(List<byte> lbytes, byte number) {
			Number=number;
			for (int i=0;i<FlashData.FLASH_BLOCK_SIZE_AS_BUFFERS;i++) {
				Buffers[i]=new FlashBuffer();
				// GetRange throws when lbytes holds fewer than FLASH_BLOCK_SIZE_AS_BUFFERS times
				// FLASH_DATA_BUFFER_SIZE_AS_BYTES bytes.
				Buffers[i].Data=lbytes.GetRange(i*FlashData.FLASH_DATA_BUFFER_SIZE_AS_BYTES, FlashData.FLASH_DATA_BUFFER_SIZE_AS_BYTES);
				// The buffer index goes into the 2-bit Buffer_Addr field, so an index above 3
				// keeps only its low two bits.
				Buffers[i].Addr=new FlashAddress((uint)Number, (ushort)i, 0);
			}		
			calcBlockCRC();
		}
		
		public void calcBlockCRC() {
			ushort crc=0;
			foreach (FlashBuffer buf in Buffers) {
				calcBufferCRC(buf);
				// The block CRC runs a single register over every buffer's data in order rather
				// than combining the buffer CRCs. Call this method again after any Data changes.
				foreach(byte data in buf.Data) crc=calcCRC16(crc, data, 0x8005);
			}
			CRC=crc;
		}
		
		//16 bit CRC
		static ushort calcCRC16(ushort uiCRC, byte ucByte, ushort uiPoly) {
			byte ucDataBitMask;
			byte ucMSBFlag;
			// Data bits enter the register MSB first, and the polynomial is XORed in whenever a 1
			// leaves bit 15. Starting from 0, the bytes 0x12 0x34 simply yield 0x1234, because no
			// 1 has left the register yet.
			for(ucDataBitMask=0x80; ucDataBitMask!= 0; ucDataBitMask>>=1) {
				//get MSB first for test
				if ((uiCRC & 0x8000)!=0) ucMSBFlag=1; else ucMSBFlag=0;
				uiCRC <<= 1;      // shift left one bit (MSB to LSB as CRC is msb to lsb)
				//stick data msb to lsb
				if ((ucByte & ucDataBitMask)!=0) uiCRC|=0x0001;
				if (ucMSBFlag!=0) uiCRC^=uiPoly;
			}
			return uiCRC;
		}//calcCRC16
		
		static void calcBufferCRC(FlashBuffer buffer) {
			ushort crc=0;
			foreach(byte data in buffer.Data) crc=calcCRC16(crc, data, 0x8005);
			buffer.CRC=crc;
		}//calcBufferCRC
	}
}
