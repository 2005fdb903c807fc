/*
 * Splits a flat firmware image into the flash layout the bootloader writes: 96 blocks, each of 4
 * buffers of 16 pages of 16 bytes. The constructor slices the bytes into FlashBlock objects, and
 * UpdateBytes rebuilds the flat list from the buffers and recalculates each block's CRC. The
 * static helpers read header fields at fixed offsets of a raw image: boot version at 0–3,
 * application version at 4–7, customer number at 8–9 and the magic sequence from 10.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IQTool
{
    public class FlashData
    {
        /// <summary>
        /// checkBinMagicNumbers compares these 16 bytes with the image at offset 10.
        /// </summary>
        public static readonly byte[] BinMagicNumbers = {0xFA, 0x77, 0x5B, 0x91, 0xCB, 0xAA, 0x82, 0x71, 0xD1, 0xAB, 0x0A, 0x5A, 0x6B, 0xD2, 0xFE, 0x10};

        public static readonly int FLASH_DATA_PAGE_SIZE_AS_BYTES = 16;
        public static readonly int FLASH_DATA_BUFFER_SIZE_AS_PAGES = 16;
        public static readonly int FLASH_DATA_BUFFER_SIZE_AS_BYTES = FLASH_DATA_BUFFER_SIZE_AS_PAGES * FLASH_DATA_PAGE_SIZE_AS_BYTES;
        public static readonly int FLASH_BLOCK_SIZE_AS_BUFFERS = 4;
        public static readonly int FLASH_MEMORY_MAX_SIZE_AS_BLOCKS = 96;
        /// <summary>
        /// 96 blocks × 4 buffers × 256 bytes (16 pages × 16 bytes) = 98304 bytes, the image size
        /// the constructor needs.
        /// </summary>
        public static readonly int MaxHexByteSize = FLASH_MEMORY_MAX_SIZE_AS_BLOCKS * FLASH_BLOCK_SIZE_AS_BUFFERS * FLASH_DATA_BUFFER_SIZE_AS_BYTES;

        public List<byte> Bytes;
        public FlashBlock[] Blocks = new FlashBlock[FLASH_MEMORY_MAX_SIZE_AS_BLOCKS];
        public FlashAddress LastByteAddr = new FlashAddress();

        /// <summary>
        /// bytes must hold at least MaxHexByteSize bytes, or GetRange throws; maxAddr is only
        /// stored in LastByteAddr and plays no part in the slicing.
        /// </summary>
        public FlashData(byte[] bytes, uint maxAddr)
        {
            Bytes = new List<byte>(bytes);
            LastByteAddr.FullAddr = maxAddr;

            for (byte blockNum = 0; blockNum < FLASH_MEMORY_MAX_SIZE_AS_BLOCKS; blockNum++)
            {
                // Each block gets 1024 consecutive bytes: block 2, for example, covers offsets
                // 2048 to 3071.
                Blocks[blockNum] = new FlashBlock(Bytes.GetRange(blockNum * FLASH_BLOCK_SIZE_AS_BUFFERS * FLASH_DATA_BUFFER_SIZE_AS_BYTES, FLASH_BLOCK_SIZE_AS_BUFFERS * FLASH_DATA_BUFFER_SIZE_AS_BYTES), blockNum);
            }
        }

        /// <summary>
        /// Bytes is rebuilt in block order and buffer order, and each block's CRC is calculated
        /// after its buffers have been appended.
        /// </summary>
        public void UpdateBytes()
        {
            Bytes = new List<byte>();
            foreach (var block in Blocks)
            {
                foreach (var buffer in block.Buffers)
                {
                    Bytes.AddRange(buffer.Data);
                }

                block.calcBlockCRC();
            }
        }

        public static byte[] getBootVersion(byte[] bytes)
        {
            return new List<byte>(bytes).GetRange(0, 4).ToArray();
        }

        public static byte[] getApplVersion(byte[] bytes)
        {
            return new List<byte>(bytes).GetRange(4, 4).ToArray();
        }

        public static byte[] getCustomerNumber(byte[] bytes)
        {
            return new List<byte>(bytes).GetRange(8, 2).ToArray();
        }

        /// <summary>
        /// An image shorter than 26 bytes makes GetRange throw instead of returning false.
        /// </summary>
        public static bool checkBinMagicNumbers(byte[] bytes)
        {
            return new List<byte>(bytes).GetRange(10, BinMagicNumbers.Length).SequenceEqual(BinMagicNumbers);
        }
    }
}
