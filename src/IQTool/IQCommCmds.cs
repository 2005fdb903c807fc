namespace IQTool
{
    /// <summary>
    /// IQBoot's names for the boot commands; each one is IQCommandBoot's code.
    /// </summary>
    public static class IQCommCmds
    {
        public const byte cmdIQInfoEnterBootLoader = (byte)IQCommandBoot.ENTER_BOOT;
        public const byte cmdIQInfoInitSFMode = (byte)IQCommandBoot.INIT_SF_MODE;
        public const byte cmdIQInfoEraseFlashBlock = (byte)IQCommandBoot.ERASE_FLASH;
        public const byte cmdIQInfoVerifyFlashBlock = (byte)IQCommandBoot.VERIFY_FLASH;
        public const byte cmdIQInfoSendFlashPage = (byte)IQCommandBoot.SEND_FLASH_BUFFER;
        public const byte cmdIQInfoWriteFlashBuffer = (byte)IQCommandBoot.WRITE_FLASH_BUFFER;
        public const byte cmdIQInfoInvertBootFlag = (byte)IQCommandBoot.INVERT_BOOTFLAG;
        public const byte cmdIQInfoReset = (byte)IQCommandBoot.RESET;
        /// <summary>
        /// Carries the upgrade code; the box checks it.
        /// </summary>
        public const byte cmdIQInfoUpgradeModes = (byte)IQCommandBoot.UPGRADE_MODES;
    }
}
