using System.Security.Cryptography;
using System.Text;

namespace DPF_EGR_IMMO
{
    public static class HardwareId
    {
        /// <summary>
        /// Uppercase hex SHA-256 of the machine name and processor count, so it is the same on
        /// every run on this PC.
        /// </summary>
        public static string Get() =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                Environment.MachineName + "|" + Environment.ProcessorCount)));
    }
}
