// STAND-IN for the Windows registry (Microsoft.Win32.Registry), compiled into the app only when the
// build is not on Windows. HKEY_LOCAL_MACHINE is the folder named by ZALVOTRA_REGISTRY: a key is a
// folder (each '\' of a key path is a folder level), a value is a file whose text is the value.
// Only the members that USB_device and USB_collection call are here.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine =
            new RegistryKey(Environment.GetEnvironmentVariable("ZALVOTRA_REGISTRY") ?? Path.Combine(Path.GetTempPath(), "zalvotra-registry"));
    }

    public class RegistryKey : IDisposable
    {
        private readonly string _folder;

        internal RegistryKey(string folder)
        {
            _folder = folder;
        }

        /// <summary>
        /// A missing key gives null, as the real registry does.
        /// </summary>
        public RegistryKey OpenSubKey(string name)
        {
            string folder = Path.Combine(_folder, Path.Combine(name.Split('\\')));
            return Directory.Exists(folder) ? new RegistryKey(folder) : null;
        }

        public string[] GetSubKeyNames()
        {
            return Names(() => Directory.GetDirectories(_folder));
        }

        public string[] GetValueNames()
        {
            return Names(() => Directory.GetFiles(_folder));
        }

        public object GetValue(string name)
        {
            try
            {
                return File.ReadAllText(Path.Combine(_folder, name));
            }
            catch (IOException)
            {
                return null;
            }
        }

        // A device that unplugs while it is read removes its folder: the key is then empty.
        private static string[] Names(Func<string[]> list)
        {
            try
            {
                return list().Select(Path.GetFileName).ToArray();
            }
            catch (IOException)
            {
                return new string[0];
            }
        }

        public void Dispose()
        {
        }
    }
}
