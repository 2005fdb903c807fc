using System;
using System.Collections.Generic;

namespace IQTool {
	/// <summary>
	/// base class implementing unionization of 32bit vector and bit fields named fields
	/// </summary>
	public class ULong32Union {
	
		private uint ulval;
		private List<BitField> bitfields;
		
		protected ULong32Union(List<BitField> _bitfields) {
			bitfields=_bitfields;
		}
		
		protected uint Ulval {
			get {return ulval;}
			set {ulval=value;}
		}
		
		/// <summary>
		/// A field's shift is the sum of the widths declared before it, e.g. the third field after
		/// widths 8 and 2 starts at bit 10.
		/// </summary>
		protected uint getBitField(string fieldName) {
			int shift=0;
			foreach(BitField bitfield in bitfields) {
				// The mask is built in ulong, so a field 32 bits wide gets a full mask.
				if (bitfield.Name==fieldName) return (uint)((ulval >> shift) & ((1UL<<bitfield.BitNumber)-1));
				shift+=bitfield.BitNumber;
			}
			throw new ArgumentException("no such bit field "+fieldName);
		}
		
		protected void setBitField(string fieldName, uint val) {
			int shift=0;
			foreach(BitField bitfield in bitfields) {
				if (bitfield.Name==fieldName) {
					uint mask=~(uint)(((1UL<<bitfield.BitNumber)-1) << shift);
					// val is cut to the field width, so larger values do not spill into the fields
					// above.
					ulval=(uint)((ulval & mask) | ((val << shift) & ~mask));
					return;
				}
				shift+=bitfield.BitNumber;
			}
			throw new ArgumentException("no such bit field "+fieldName);
		}
	}
}
