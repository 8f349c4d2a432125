// Stand-in for the native engine interop and the engine settings: the real engines are native
// libraries and cloud servers that cannot be had here.
using System;
using System.IO;
using System.Threading.Tasks;
using XSecShared.EngineInterop.RisingAntivirusEngineInterop;

namespace XSecShared.EngineInterop
{
    /// <summary>
    /// What each engine is given for one scan; an engine whose config is null is not asked.
    /// </summary>
    public class EngineConfig
    {
        public BeldaLinAntivirusEngineConfig BeldaLinAntivirusEngineConfig { get; set; }
        public BeldaLinCloudEngineConfig BeldaLinCloudEngineConfig { get; set; }
        public RisingAntivirusEngineConfig RisingAntivirusEngineConfig { get; set; }
        public RisingCloudEngineConfig RisingCloudEngineConfig { get; set; }
    }

    public class BeldaLinAntivirusEngineConfig
    {
        /// <summary>
        /// 0 turns the heuristic scan off, 1 turns it on.
        /// </summary>
        public int HeurEngineLevel { get; set; }
    }

    public class BeldaLinCloudEngineConfig
    {
    }

    public class RisingCloudEngineConfig
    {
    }

    public static class BeldaLinNativeInterop
    {
        /// <summary>
        /// The file type index: 1 for a Windows program (it starts with "MZ"), 0x1000 for any
        /// other file or one that cannot be read.
        /// </summary>
        public static async Task<int> FI(string file)
        {
            try
            {
                var head = new byte[2];
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, true))
                {
                    if (await stream.ReadAsync(head, 0, 2) == 2 && head[0] == 'M' && head[1] == 'Z')
                    {
                        return 1;
                    }
                }
            }
            catch (Exception)
            {
            }
            return 0x1000;
        }
    }
}
