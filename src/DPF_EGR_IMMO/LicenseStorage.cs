using System.IO;

namespace DPF_EGR_IMMO
{
    public static class LicenseStorage
    {
        /// <summary>
        /// The licence key is the whole file, without surrounding whitespace.
        /// </summary>
        public static string Read(string path) => File.ReadAllText(path).Trim();
    }
}
