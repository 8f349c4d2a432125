// Stand-in for the scanning engines. The X-Sec engines are native and cloud engines that cannot
// be had here and report nothing; the Rising engine looks files up in the stand-in database.
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using XSecShared.EngineInterop;
using XSecShared.Utilities;

namespace XSecShared.Engine
{
    public interface IEngine
    {
        Task<IEnumerable<ScanResult>> Scan(string file, TargetType targetType, int fileTypeIndex, EngineConfig config);
    }

    /// <summary>
    /// The engines a scan asks, in the order they were added.
    /// </summary>
    public class EngineCollection : List<IEngine>
    {
        /// <summary>
        /// Every engine's results together; the caller picks among them.
        /// </summary>
        public async Task<List<ScanResult>> Scan(string file, TargetType targetType, int fileTypeIndex, EngineConfig config)
        {
            var results = new List<ScanResult>();
            foreach (var engine in ToArray())
            {
                results.AddRange(await engine.Scan(file, targetType, fileTypeIndex, config));
            }
            return results;
        }
    }

    /// <summary>
    /// Engine name "xave".
    /// </summary>
    public class BeldaLinAntivirusEngine : IEngine
    {
        public Task<IEnumerable<ScanResult>> Scan(string file, TargetType targetType, int fileTypeIndex, EngineConfig config)
        {
            return Task.FromResult<IEnumerable<ScanResult>>(new ScanResult[0]);
        }
    }

    /// <summary>
    /// No cloud server can be reached here.
    /// </summary>
    public class BeldaLinCloudEngine : IEngine
    {
        public Task<IEnumerable<ScanResult>> Scan(string file, TargetType targetType, int fileTypeIndex, EngineConfig config)
        {
            return Task.FromResult<IEnumerable<ScanResult>>(new ScanResult[0]);
        }
    }

    /// <summary>
    /// Engine name "rame": a file whose SHA-1 is in the loaded database is Malware.
    /// </summary>
    public class RisingAntivirusEngine : IEngine
    {
        public Task<IEnumerable<ScanResult>> Scan(string file, TargetType targetType, int fileTypeIndex, EngineConfig config)
        {
            var results = new List<ScanResult>();
            var threats = config?.RisingAntivirusEngineConfig?.Lame.VirusLib?.Threats;
            StringBuilder sha1 = null;
            if (threats != null && FileUtil.GetSHA1HashFromFile(file, ref sha1) && threats.TryGetValue(sha1.ToString(), out var threatName))
            {
                results.Add(new ScanResult
                {
                    Target = file,
                    TargetType = targetType,
                    TargetVerdict = TargetVerdict.Malware,
                    SolveMethod = SolveMethod.None,
                    FoundTime = System.DateTime.Now,
                    ThreatName = threatName,
                    Engine = "rame",
                    SubEngineName = "lame"
                });
            }
            return Task.FromResult<IEnumerable<ScanResult>>(results);
        }
    }
}
