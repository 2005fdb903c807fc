/*
 * Drives a device's bootloader through IQCommunication. BootAction connects, enters the
 * bootloader, initialises SF mode, runs the caller's action and then resets the device and waits.
 * updateFirmware first checks the device serial number over its own connection, then writes all
 * blocks inside BootAction and optionally inverts the boot flag. Each block is erased, sent page
 * by page, written buffer by buffer with address and CRC, and then verified. Every command writes
 * its error code into the shared iqCommErrCode field.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace IQTool
{
    using System;
    using IQComm;

    public class IQBoot
    {
        public const int UpgradeCodeLength = 22;
        /// <summary>
        /// Equals the block count, since updateFirmware calls incUpdateProgress once per written
        /// block.
        /// </summary>
        public static readonly int UpdateProgressSize = FlashData.FLASH_MEMORY_MAX_SIZE_AS_BLOCKS;
        public const int IllegalIQCommandDataErrCode = 0x1205;
        public const int ChNotSupportedErrCode = 0x1206;

        private const int DelayAfterReset = 1000;

        IQCommunication iqcomm;
        UInt16 iqCommErrCode;

        public IQBoot(IQCommunication _iqcomm)
        {
            iqcomm = _iqcomm;
        }

        /// <summary>
        /// An exception from any step propagates, and the later steps, including the reset, do not
        /// run.
        /// </summary>
        public void BootAction(IQCommChannel ch, Action action)
        {
            iqcomm.Connect(connectAction);
            enterBootLoader(ch);
            initSFMode(ch);
            action();
            resetIQI(ch);
        }

        public void updateFirmware(IQCommChannel ch, byte[] bytes, bool UpdateBootloader, Action incUpdateProgress)
        {
            var fdata = new FlashData(bytes, (uint) FlashData.MaxHexByteSize);

            iqcomm.Connect(connectAction);
            // An answer shorter than eight bytes makes ToUInt64 throw, which is reported as "wrong
            // serial number", and a zero value is refused before any flashing starts.
            var SN = iqcomm.readIQCommPar(IQPar.IQParProductInfo);
            SN.Reverse();
            ulong serialNumber;
            try
            {
                serialNumber = BitConverter.ToUInt64(SN.ToArray(), 0);
            }
            catch
            {
                throw new Exception("wrong serial number");
            }
            if (serialNumber == 0)
            {
                throw new Exception("empty serial number");
            }
            // Disconnects so that BootAction can open its own connection.
            iqcomm.Disconnect();

            BootAction(ch, () =>
                                {
                                    foreach (var block in fdata.Blocks)
                                        {
                                    writeFlashBlock(ch, block);
                                    incUpdateProgress();
                                        }

                                    // The boot flag is inverted only after every block has been
                                    // written, and before the reset.
                                    if (UpdateBootloader)
                                    {
                                        invertBootFlag(ch);
                                    }
                                }
                );
        }

        public void upgradeDevice(IQCommChannel ch, List<byte> upgradeCode)
        {
            BootAction(ch, () =>
                                {
                                    try 
                                {
                                    iqcomm.SendRecvCommand(ch, IQCommCmds.cmdIQInfoUpgradeModes, upgradeCode, out iqCommErrCode);
                                }
                                catch(IQCommException e)
                                {
                                    // Only the illegal-data code resets the device before the
                                    // error is turned into ArgumentException; other errors are
                                    // rethrown without a reset.
                                    if (e.ErrCode == IQBoot.IllegalIQCommandDataErrCode)
                                    {
                                        resetIQI(ch);
                                        throw new ArgumentException("wrong upgrade code");
                                    }
                                    throw e;
                                }
                                }
                );
        }

        private bool connectAction()
        {
            iqcomm.readIQCommPar(IQPar.IQParIQIOperMode);
            return true;
        }

        private void enterBootLoader(IQCommChannel ch)
        {
            iqcomm.SendRecvCommand(ch, IQCommCmds.cmdIQInfoEnterBootLoader, new List<byte>(), out iqCommErrCode);
        }

        private void initSFMode(IQCommChannel ch)
        {
            iqcomm.SendRecvCommand(ch, IQCommCmds.cmdIQInfoInitSFMode, new List<byte>(), out iqCommErrCode);
        }

        private void eraseFlashBlock(IQCommChannel ch, byte blockNum)
        {
            // The request is the block number followed by a zero byte.
            iqcomm.SendRecvCommand(ch, IQCommCmds.cmdIQInfoEraseFlashBlock, new List<byte> {blockNum, 0x00}, out iqCommErrCode);
        }

        private void verifyFlashBlock(IQCommChannel ch, byte blockNum)
        {
            iqcomm.SendRecvCommand(ch, IQCommCmds.cmdIQInfoVerifyFlashBlock, new List<byte> {blockNum, 0x00}, out iqCommErrCode);
        }

        public void writeFlashBlock(IQCommChannel ch, FlashBlock block)
        {
            eraseFlashBlock(ch, block.Number);

            foreach (var buffer in block.Buffers)
            {
                // i runs 0, 16, …, 240, giving page numbers 0 to 15: at i = 32, page 2 carries
                // buffer bytes 32 to 47.
                for (int i = 0; i < FlashData.FLASH_DATA_BUFFER_SIZE_AS_BYTES; i += FlashData.FLASH_DATA_PAGE_SIZE_AS_BYTES)
                {
                    // GetRange returns a new list, so the page number inserted by sendFlashPage
                    // does not alter the buffer's data.
                    sendFlashPage(ch, (byte)(i / FlashData.FLASH_DATA_PAGE_SIZE_AS_BYTES), buffer.Data.GetRange(i, FlashData.FLASH_DATA_PAGE_SIZE_AS_BYTES));
                }

                writeFlashBuffer(ch, buffer.Addr.FullAddr, buffer.CRC);
            }

            verifyFlashBlock(ch, block.Number);
        }

        private void sendFlashPage(IQCommChannel ch, byte pageNum, List<byte> data)
        {
            data.Insert(0, pageNum);
            iqcomm.SendRecvCommand(ch, IQCommCmds.cmdIQInfoSendFlashPage, data, out iqCommErrCode);
        }

        private void writeFlashBuffer(IQCommChannel ch, uint addr, ushort CRC)
        {
            var writeBufRequestData = new List<byte>();

            // Layout: a zero byte, the 4-byte address, the 2-byte CRC, then 10 zero bytes, 17
            // bytes in all, the same size as a page request; BitConverter uses the machine's byte
            // order.
            writeBufRequestData.Add(0);
            writeBufRequestData.AddRange(BitConverter.GetBytes(addr));
            writeBufRequestData.AddRange(BitConverter.GetBytes(CRC));
            writeBufRequestData.AddRange(new byte[10]);

            iqcomm.SendRecvCommand(ch, IQCommCmds.cmdIQInfoWriteFlashBuffer, writeBufRequestData, out iqCommErrCode);
        }

        private void invertBootFlag(IQCommChannel ch)
        {
            iqcomm.SendRecvCommand(ch, IQCommCmds.cmdIQInfoInvertBootFlag, new List<byte>(), out iqCommErrCode);
        }

        private void resetIQI(IQCommChannel ch)
        {
            iqcomm.SendRecvCommand(ch, IQCommCmds.cmdIQInfoReset, new List<byte>(), out iqCommErrCode);
            // Blocks the calling thread for DelayAfterReset milliseconds before returning.
            Thread.Sleep(DelayAfterReset);
        }
    }
}
