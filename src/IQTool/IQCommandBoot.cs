namespace IQTool
{
    /// <summary>
    /// Values are explicit and not contiguous, so each member keeps its code whatever the order.
    /// New members need their own unused values.
    /// </summary>
    internal enum IQCommandBoot
{
  ENTER_BOOT         = 2,  // Enter to Boot Mode
  EXIT_BOOT		     = 3,  // Exit from Boot Mode
  ENTER_SF_MODE      = 4,
  INIT_SF_MODE	     = 5,  // Prepare System for Start Firmware
  LEAVE_SF_MODE	     = 6,
  INVERT_BOOTFLAG    = 7,  // Invert Boot Flag to automatically return to BootMode
  UPGRADE_MODES      = 9,  // Update All Operation Modes
  RESET              = 13, // Restart Ucontroller
  ERASE_FLASH        = 36, // Erase Flash in case of upgrade
  VERIFY_FLASH       = 37, // Check CRC for uploaded Flash
  SEND_FLASH_BUFFER  = 100,
  WRITE_FLASH_BUFFER = 101,
  READ_FLASH_BLOCK_CRC16 = 164,
}
}
