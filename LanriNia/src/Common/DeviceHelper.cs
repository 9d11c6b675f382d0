/*
 * Reads hardware identifiers through WMI and turns them into a device id. Each lookup takes only
 * the first returned object. It falls back to "Unknown" on any exception or missing value.
 * GetDeviceId joins the model and the processor id with "#" and returns their MD5 hex hash, so the
 * same model and processor id always give the same id. A machine where both lookups fail gets the
 * hash of "Unknown#Unknown".
 */
using System.Management;

namespace LanriNia.Common
{
    internal static class DeviceHelper
    {
        public static string GetProcessorId()
        {
            string processorId = "Unknown";

            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor"))
                {
                    foreach (var item in searcher.Get())
                    {
                        processorId = item["ProcessorId"]?.ToString() ?? "Unknown";
                        break;
                    }
                }
            }
            catch
            {

            }

            return processorId;
        }

        public static string GetDeviceModel()
        {
            string deviceModel = "Unknown";
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem"))
                {
                    foreach (var item in searcher.Get())
                    {
                        deviceModel = item["Model"]?.ToString() ?? "Unknown";
                        break;
                    }
                }
            }
            catch
            {

            }
            return deviceModel;
        }

        public static string GetDeviceId()
        {
            return EncryptionHelper.CreateMD5Hash(GetDeviceModel() + "#" + GetProcessorId());
        }
    }
}
