namespace IQTool {
	/// <summary>
	/// helper class to declare bit data fields in ULong32Union
	/// </summary>
	public class BitField {
	    /// <summary>
	    /// Width of the field in bits; fields are laid out in list order from bit 0 upward.
	    /// </summary>
	    public byte BitNumber;
		public string Name="";
	    
	    public BitField(string name, byte bitNumber) {
	        Name=name;BitNumber=bitNumber;
	    }
	}
}
