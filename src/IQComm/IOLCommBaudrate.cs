namespace IQComm
{
    /// <summary>
    /// Describes the baudrate of device communication
    /// </summary>
    public enum IOLCommBaudrate
    {
        /// <summary>
        /// Members take the default values 0, 1 and 2 in order, so reordering them changes the
        /// stored or sent value.
        /// </summary>
        COM1,
        COM2,
        COM3
    }
}
