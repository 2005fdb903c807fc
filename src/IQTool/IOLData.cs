/*
 * Keeps one parameter value as a byte list and converts it between typed values, parse strings and
 * display strings. SetDataFromString parses text into a typed object and hands it to SetData,
 * which encodes it as bytes and enforces the fixed length. GetData and GetDataString decode the
 * same bytes back. Every conversion first clears isError and sets it again on failure, so the flag
 * only describes the latest call. Nothing in the class raises Changed by itself, so callers must
 * call OnChanged after they change a value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace IQTool
{
    /// <summary>
    /// Numeric values are stored most significant byte first, and text is stored one byte per
    /// character. The Type field picks which conversion StringData and ToString use.
    /// </summary>
    public class IOLData
    {
        public IOLDataType Type { get { return type; } set { type = value; } }
        /// <summary>
        /// Reads and writes in the format chosen by Type, so setting Type changes how the same
        /// bytes are shown without touching them.
        /// </summary>
        public string StringData { get { return GetDataString(type); } set { SetDataFromString(type, value); } }
        public List<byte> HexArrData { get { return (List<byte>)GetData(IOLDataType.hexar); } set { SetData(IOLDataType.hexar, value); } }
        /// <summary>
        /// Needs exactly 2 stored bytes; with any other count GetData returns null and this
        /// unboxing cast throws outside any try block.
        /// </summary>
        public UInt16 UInt16Data { get { return (UInt16)GetData(IOLDataType.uint16); } set { SetData(IOLDataType.uint16, value); } }
        public byte ByteData { get { return (byte)GetData(IOLDataType.uint8); } set { SetData(IOLDataType.uint8, value); } }

        /// <summary>
        /// Zero means any length is accepted; otherwise SetData pads shorter values with leading
        /// zeros (trailing ones for text) and rejects longer ones.
        /// </summary>
        public int FixedByteLength { get { return fixedByteLength; } set { fixedByteLength = value; } }
        public bool IsError { get { return isError; } }

        /// <summary>
        /// Never null: SetData only assigns a checked non-null list, and SetDataFromString assigns
        /// a new empty list.
        /// </summary>
        List<byte> data = new List<byte>();
        bool isError = false;
        int fixedByteLength = 0;
        IOLDataType type;
        public override string ToString()
        {
            return StringData;
        }

        public event Action Changed;
        
        public void OnChanged()
        {
            if(Changed != null)
                Changed();
        }

        /// <summary>
        /// On any failure the old bytes are kept and only isError is set; data is replaced only
        /// once the new value passes the length check.
        /// </summary>
        public void SetData(IOLDataType type, object Data)
        {
            isError = false;
            List<byte> newdata = new List<byte>();
            try  
            {
                switch (type)
                {
                    case IOLDataType.hexar:
                    case IOLDataType.arr:
                    case IOLDataType.hex:
                        // The caller's list object itself is stored, and the padding below inserts
                        // into that same list.
                        newdata = (List<byte>)Data;
                        break;
                    case IOLDataType.str:
                        string str = (string)Data;
                        for (int i = 0; i < str.Length; i++)
                        {
                            char c = str[i];
                            // Each character keeps only its low byte, so characters above 255 lose
                            // their upper bits.
                            newdata.Add((byte)c);
                        }
                        break;
                    case IOLDataType.bin:
                        newdata = ((BitArray)Data).ToByteArray();
                        break;
                    case IOLDataType.Bool:
                        newdata.Add(((bool)Data) ? (byte)0xFF : (byte)0x00);
                        break;
                    case IOLDataType.uint8:
                        newdata.Add((byte)Data);
                        break;
                    case IOLDataType.int8:
                        newdata.Add((byte)(sbyte)Data);
                        break;
                    case IOLDataType.uint16:
                        // BitConverter output is reversed to get most significant byte first, as
                        // on a little-endian platform 0x1234 becomes [0x12, 0x34].
                        newdata.AddRange(BitConverter.GetBytes((ushort)Data).Reverse());
                        break;
                    case IOLDataType.int16:
                        newdata.AddRange(BitConverter.GetBytes((short)Data).Reverse());
                        break;
                    case IOLDataType.uint32:
                        newdata.AddRange(BitConverter.GetBytes((uint)Data).Reverse());
                        break;
                    case IOLDataType.int32:
                        newdata.AddRange(BitConverter.GetBytes((int)Data).Reverse());
                        break;
                    case IOLDataType.uint64:
                        newdata.AddRange(BitConverter.GetBytes((ulong)Data).Reverse());
                        break;
                    case IOLDataType.int64:
                        newdata.AddRange(BitConverter.GetBytes((long)Data).Reverse());
                        break;
                }

                // Example with fixedByteLength 4 and uint16 0x1234: [0x12, 0x34] gains two leading
                // zeros and becomes [0x00, 0x00, 0x12, 0x34], which still decodes to the same
                // number. Text gets its zeros at the end, since decoding stops at the first zero.
                if (fixedByteLength != 0 && newdata.Count < fixedByteLength)
                {
                    int padCount = fixedByteLength - newdata.Count;
                    for (int i = 0; i < padCount; i++)
                    {
                        newdata.Insert(type == IOLDataType.str ? newdata.Count : 0, 0);
                    }
                }
                // Only values longer than the fixed length can get here after padding, e.g. a
                // 5-byte array when 4 is fixed.
                if (newdata == null || (fixedByteLength != 0 && newdata.Count != fixedByteLength))
                {
                    isError = true;
                    return;
                }

                data = newdata;

            }
            catch
            {
                isError = true;
            }

        }

        public void SetDataFromString(IOLDataType type, String DataString)
        {
            isError = false;
            // An empty string clears the value whatever the type or fixed length, and it is not
            // padded.
            if (DataString == "")
            {
                data = new List<byte>();
                return;
            }

            object objData = null;
            try
            {
                
                switch (type)
                {
                    case IOLDataType.hexar:
                    case IOLDataType.arr:
                    case IOLDataType.hex:
                        // Here hex means one run of two-digit hex pairs, while hexar and arr take
                        // colon-separated hex or decimal bytes.
                        objData = StringToByteList(DataString, type);
                        break;
                    case IOLDataType.bin:
                        objData = StringToBitArray(DataString);
                        break;
                    case IOLDataType.str:
                        objData = DataString;
                        break;
                    case IOLDataType.Bool:
                        objData = bool.Parse(DataString);
                        break;
                    case IOLDataType.int8:
                        objData = sbyte.Parse(DataString);
                        break;
                    case IOLDataType.uint8:
                        objData = byte.Parse(DataString);
                        break;
                    case IOLDataType.int16:
                        objData = Int16.Parse(DataString);
                        break;
                    case IOLDataType.uint16:
                        objData = UInt16.Parse(DataString);
                        break;
                    case IOLDataType.int32:
                        objData = Int32.Parse(DataString);
                        break;
                    case IOLDataType.uint32:
                        objData = UInt32.Parse(DataString);
                        break;
                    case IOLDataType.int64:
                        objData = Int64.Parse(DataString);
                        break;
                    case IOLDataType.uint64:
                        objData = UInt64.Parse(DataString);
                        break;
                }
            }
            catch
            {
                // objData stays null here. SetData clears isError again, so the final error state
                // comes from how SetData handles the null value.
                this.isError = true;
            }
            SetData(type, objData);
        }

        public object GetData(IOLDataType type)
        {
            // A size mismatch returns null before isError is touched, so the flag keeps its
            // earlier value.
            if (!IsTypeToGet(type))
                return null;
            isError = false;
            List<byte> tmp;
            try  
            {
                switch (type)
                {
                    case IOLDataType.hexar:
                    case IOLDataType.arr:
                    case IOLDataType.hex:
                        // Returns the live stored list, not a copy, so changes the caller makes to
                        // it change this value.
                        return data;
                    case IOLDataType.bin:
                        return new BitArray(data.ToArray());
                    case IOLDataType.Bool:
                        // Any non-zero byte reads as true, not just the 0xFF that SetData writes.
                        return data[0] != 0;
                    case IOLDataType.uint8:
                        return data[0];
                    case IOLDataType.int8:
                        return (sbyte)data[0];
                    case IOLDataType.uint16:
                        // The copy is reversed back to the order BitConverter reads: stored [0x12,
                        // 0x34] becomes [0x34, 0x12], giving 0x1234 (4660).
                        tmp = new List<byte>(data);
                            tmp.Reverse();
                        return BitConverter.ToUInt16(tmp.ToArray(), 0);
                    case IOLDataType.int16:
                        tmp = new List<byte>(data);
                        tmp.Reverse();
                        return BitConverter.ToInt16(tmp.ToArray(), 0);
                    case IOLDataType.uint32:
                        tmp = new List<byte>(data);
                        tmp.Reverse();
                        return BitConverter.ToUInt32(tmp.ToArray(), 0);
                    case IOLDataType.int32:
                        tmp = new List<byte>(data);
                        tmp.Reverse();
                        return BitConverter.ToInt32(tmp.ToArray(), 0);
                    case IOLDataType.uint64:
                        tmp = new List<byte>(data);
                        tmp.Reverse();
                        return BitConverter.ToUInt64(tmp.ToArray(), 0);
                    case IOLDataType.int64:
                        tmp = new List<byte>(data);
                        tmp.Reverse();
                        return BitConverter.ToInt64(tmp.ToArray(), 0);
                    case IOLDataType.str:
                        string strData = "";
                        // A trailing zero byte is taken off during decoding and put back
                        // afterwards, so the stored bytes end up unchanged. With no bytes at all,
                        // this index throws and the catch returns null.
                        bool exists = data[data.Count - 1] == 0;
                        if(exists)
                            data.RemoveAt(data.Count - 1);
                        foreach (byte b in data)
                        {
                            // Decoding stops at the first zero byte, so [0x41, 0x00, 0x42] gives
                            // "A".
                            if (b == (byte)0)
                                break;
                            strData += (char)b;
                        }
                        if(exists)
                            data.Add(0);
                        return strData;
                    default:
                        return null;
                }
            }
            catch
            {
                isError = true;

            }
            return null;
        }

        public string GetDataString(IOLDataType type)
        {
            isError = false;
            // No bytes give an empty string for every type, before any size check.
            if (data.Count == 0)
                return "";
            try
            {

                switch (type)
                {
                    case IOLDataType.hexar:
                    case IOLDataType.arr:
                    case IOLDataType.hex:
                        return ByteListToString(data, type);
                    case IOLDataType.bin:
                        return BitArrayToString(new BitArray(data.ToArray()));
                    default:
                        // If the byte count does not fit the type, GetData returns null and
                        // ToString throws, so the catch sets isError and returns null.
                        return GetData(type).ToString();
                }
            }
            catch
            {
                isError = true;
                return null;
            }
        }

        /// <summary>
        /// Tells whether the stored byte count can be decoded as the type.
        /// </summary>
        public bool IsTypeToGet(IOLDataType type)
        {
            switch (type)
            {
                case IOLDataType.hexar:
                case IOLDataType.arr:
                case IOLDataType.hex:
                case IOLDataType.str:
                case IOLDataType.bin:
                    return true;
                case IOLDataType.int8:
                case IOLDataType.uint8:
                case IOLDataType.Bool:
                    if (data.Count == 1)
                        return true;
                    break;
                case IOLDataType.int16:
                case IOLDataType.uint16:
                    if (data.Count == 2)
                        return true;
                    break;
                case IOLDataType.int32:
                case IOLDataType.uint32:
                    if (data.Count == 4)
                        return true;
                    break;
                case IOLDataType.int64:
                case IOLDataType.uint64:
                    if (data.Count == 8)
                        return true;
                    break;
            }
            return false;
        }
        /// <summary>
        /// Collects every type readable at the current length; for 2 bytes that is hexar, arr, hex,
        /// str, bin, int16 and uint16.
        /// </summary>
        private List<IOLDataType> GetTypeList()
        {
            List<IOLDataType> iTypeLst = new List<IOLDataType>();
            foreach (IOLDataType iType in Enum.GetValues(typeof(IOLDataType))){
                if(IsTypeToGet(iType))
                    iTypeLst.Add(iType);
            }
            return iTypeLst;
        }





        public static List<byte> StringToByteList(String sbytes, IOLDataType type)
        { 
            List<byte> bytes = new List<byte>();
            if (sbytes != "")
            {
                // hex input is cut into two-character chunks so a leading "0x" shows up as its own
                // chunk and is skipped below. The other types split on colons.
                string[] sbytear = type == IOLDataType.hex ? sbytes.SplitToChunks(2) : sbytes.Split(new char[] { ':' });
                foreach (string item in sbytear)
                {
                    if(item == "0x" || item == "0X")
                        continue;
                    // arr parses each part as decimal and the others as hex: "26:43" as arr and
                    // "1A:2B" as hexar both give [0x1A, 0x2B]. An empty part, as after a trailing
                    // colon, throws FormatException to the caller.
                    bytes.Add(type == IOLDataType.arr ? byte.Parse(item)  : byte.Parse(item, System.Globalization.NumberStyles.HexNumber));
                }
            }
            return bytes;
        }
        public static String ByteListToString(List<byte> bytes, IOLDataType type)
        {
            String sbytes = "";
            foreach (byte item in bytes)
            {
                // Example for [0x1A, 0x2B]: arr gives "26:43", hexar "1A:2B", hex "0x1A2B".
                sbytes += type == IOLDataType.arr ? item.ToString() : String.Format("{0:x2}", item);
                sbytes += type == IOLDataType.hex ? "" : ":";
            }
            if(sbytes != "" && type != IOLDataType.hex)
                sbytes = sbytes.Remove(sbytes.Length - 1);
            // Uppercasing comes before the prefix is added, so hex output always starts with a
            // lowercase "0x".
            sbytes = sbytes.ToUpper();
            return type == IOLDataType.hex ? "0x" + sbytes : sbytes;
        }

        public static BitArray StringToBitArray(String sbits)
        {
            List<byte> tmp = new List<byte>();
            if (sbits != "")
            {
                string[] sbitsar = sbits.Split(new char[] { ':' });
                foreach (string item in sbitsar)
                {
                    // Each colon-separated group is read as base 2 and must fit in one byte;
                    // "00010010:11111111" gives [0x12, 0xFF]. Bad digits or more than eight digits
                    // throw to the caller.
                    tmp.Add(Convert.ToByte(item, 2));
                }
            }
            return new BitArray(tmp.ToArray());
        }
        public static String BitArrayToString(BitArray bits)
        {
            // Maps each lowercase hex digit to its four bits; the keys are lowercase to match the
            // {0:x2} format used below.
            Dictionary<char, string> hxd = new Dictionary<char, string>()
            {
                {'0', "0000" },
                {'1', "0001" },
                {'2', "0010" },
                {'3', "0011" },
                {'4', "0100" },
                {'5', "0101" },
                {'6', "0110" },
                {'7', "0111" },
                {'8', "1000" },
                {'9', "1001" },
                {'a', "1010" },
                {'b', "1011" },
                {'c', "1100" },
                {'d', "1101" },
                {'e', "1110" },
                {'f', "1111" }

            };
            string sbits = "";
            foreach (byte item in bits.ToByteArray())
            {
                string hxds = String.Format("{0:x2}", item);
                // Each byte becomes two hex digits and then eight bits, e.g. 0x12 gives "12" and
                // then "00010010", so the output has the same colon-separated form that
                // StringToBitArray reads.
                sbits += hxd[hxds.ToCharArray()[0]] + hxd[hxds.ToCharArray()[1]] + ":";
            }
            if (sbits != "")
                sbits = sbits.Remove(sbits.Length - 1);
            return sbits;
        }

        public IOLData()
        {
        }


        public bool IsEnabled = true;
        public List<IOLData> DataList = new List<IOLData>();
        public bool IsReadonly = false;



    }


}
