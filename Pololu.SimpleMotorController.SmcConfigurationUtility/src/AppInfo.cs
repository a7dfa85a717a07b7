namespace Pololu.SimpleMotorController.SmcConfigurationUtility
{
    static class AppInfo
    {
        /// <summary>Firmware with a higher major version is refused.</summary>
        public const int maxSupportedFirmwareVersionMajor = 1;
    }
}
