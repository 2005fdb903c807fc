/*
 * Unit tests pin down how the IQComm data, event, flash-address and product-info types turn
 * between text, numbers and raw bytes. Each test sets its input through a property or parse call,
 * then reads the derived fields back. The expected byte arrays put multi-byte numbers most
 * significant byte first.
 */
using System.Collections.Generic;
using IQComm;
using Xunit;

namespace IQTool.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Each row sets StringData and checks both the bytes and the text read back. For example,
        /// arr "26:43" holds decimal bytes 26 = 0x1A and 43 = 0x2B, and int16 -2 becomes two's
        /// complement 0xFF 0xFE.
        /// </summary>
        [Theory]
        [InlineData(IOLDataType.hexar, "1A:2B", new byte[] { 0x1A, 0x2B })]
        [InlineData(IOLDataType.arr, "26:43", new byte[] { 0x1A, 0x2B })]
        [InlineData(IOLDataType.hex, "0x1A2B", new byte[] { 0x1A, 0x2B })]
        [InlineData(IOLDataType.str, "AB", new byte[] { 0x41, 0x42 })]
        [InlineData(IOLDataType.bin, "00010010:11111111", new byte[] { 0x12, 0xFF })]
        [InlineData(IOLDataType.Bool, "True", new byte[] { 0xFF })]
        [InlineData(IOLDataType.int8, "-2", new byte[] { 0xFE })]
        [InlineData(IOLDataType.uint8, "200", new byte[] { 200 })]
        [InlineData(IOLDataType.int16, "-2", new byte[] { 0xFF, 0xFE })]
        [InlineData(IOLDataType.uint16, "4660", new byte[] { 0x12, 0x34 })]
        [InlineData(IOLDataType.int32, "-2", new byte[] { 0xFF, 0xFF, 0xFF, 0xFE })]
        [InlineData(IOLDataType.uint32, "305419896", new byte[] { 0x12, 0x34, 0x56, 0x78 })]
        [InlineData(IOLDataType.int64, "-2", new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFE })]
        [InlineData(IOLDataType.uint64, "1", new byte[] { 0, 0, 0, 0, 0, 0, 0, 1 })]
        public void DataStringsConvertBothWays(IOLDataType type, string text, byte[] bytes)
        {
            IOLData data = new IOLData { Type = type, StringData = text };
            Assert.False(data.IsError);
            Assert.Equal(bytes, data.HexArrData);
            Assert.Equal(text, data.StringData);
        }

        [Fact]
        public void BadTextAndOverlongValuesSetTheErrorFlag()
        {
            // "300" does not fit uint8, so IsError is raised while HexArrData keeps the byte 7
            // from the earlier "7".
            IOLData data = new IOLData { Type = IOLDataType.uint8, StringData = "7" };
            data.StringData = "300";
            Assert.True(data.IsError);
            Assert.Equal(new List<byte> { 7 }, data.HexArrData);

            // With FixedByteLength 4, a two-byte value is right-aligned behind leading zeros, and
            // five bytes are refused with the length held at four.
            IOLData fixedData = new IOLData { FixedByteLength = 4 };
            fixedData.UInt16Data = 0x1234;
            Assert.Equal(new List<byte> { 0, 0, 0x12, 0x34 }, fixedData.HexArrData);
            fixedData.SetDataFromString(IOLDataType.hexar, "1:2:3:4:5");
            Assert.True(fixedData.IsError);
            Assert.Equal(4, fixedData.HexArrData.Count);
        }

        [Fact]
        public void TextShorterThanTheFixedLengthIsPaddedAtTheEnd()
        {
            // Text is padded with zero bytes at the end, yet StringData reads back without them.
            IOLData data = new IOLData { FixedByteLength = 4, Type = IOLDataType.str, StringData = "AB" };
            Assert.Equal(new List<byte> { 0x41, 0x42, 0, 0 }, data.HexArrData);
            Assert.Equal("AB", data.StringData);
        }

        [Fact]
        public void EventParsedThenPackedGivesTheSameBytes()
        {
            // The last two bytes give Code 0x1234, high byte first. The first byte 0xEC must yield
            // the instance, source, type and mode, and pack must rebuild all three bytes.
            List<byte> bytes = new List<byte> { 0xEC, 0x12, 0x34 };
            IOLEvent evt = new IOLEvent();
            evt.parse(bytes);
            Assert.Equal(IOLEventInstance.Application, evt.Instance);
            Assert.Equal(IOLEventSource.Local, evt.Source);
            Assert.Equal(IOLEventType.Warning, evt.Type);
            Assert.Equal(IOLEventMode.Appears, evt.Mode);
            Assert.Equal(0x1234, evt.Code);
            Assert.Equal(bytes, evt.pack());
        }

        [Fact]
        public void FlashAddressFields()
        {
            // The expected values fit block bits from bit 10, two buffer bits at bit 8 and the low
            // byte: 1<<10 + 2<<8 = 0x600. Likewise 0x12345 splits into byte 0x45, buffer 0x123 & 3
            // = 3 and block 0x123 >> 2 = 0x48.
            Assert.Equal(0x00000600u, new FlashAddress(1, 2, 0).FullAddr);
            FlashAddress addr = new FlashAddress(0x00012345);
            Assert.Equal(0x48u, addr.BlockAddr);
            Assert.Equal(3u, addr.BufferAddr);
            Assert.Equal(0x45u, addr.ByteAddr);
        }

        [Fact]
        public void ProductInfoFields()
        {
            // Bytes 2 and 1 form revision "2.1", bytes six to nine form the serial number high
            // byte first, and the last two characters form the customer number.
            IQProductInfo info = new IQProductInfo(new List<byte> { 2, 1, 0, 0, 0, 0, 0x01, 0x02, 0x03, 0x04, 0x12, 1, (byte)'A', (byte)'7' });
            Assert.Equal("2.1", info.HardwareRevision);
            Assert.Equal(0x01020304UL, info.SerialNumber);
            Assert.True(info.USB && info.Master && info.Trigger);
            Assert.False(info.RS232 || info.Ethernet || info.Device || info.Monitor);
            Assert.Equal("A7", info.CustomerNumber);
        }
    }
}
