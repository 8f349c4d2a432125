// Stand-in for the Rising LAME native library: a virus database of SHA-1 hashes read from a
// plain text file, rame\malware.rmd.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace XSecShared.EngineInterop.RisingAntivirusEngineInterop
{
    /// <summary>
    /// The virus database. Lines starting with '#' are comments; the first other line is the
    /// database version, each line after it a SHA-1 and a threat name.
    /// </summary>
    public class VirusLib
    {
        internal string Version { get; private set; }
        internal Dictionary<string, string> Threats { get; private set; }

        /// <summary>
        /// False when the file is missing or empty.
        /// </summary>
        public bool lame_open_vdb(string path)
        {
            try
            {
                var lines = File.ReadAllLines(path).Where(i => !i.StartsWith("#")).ToArray();
                if (lines.Length == 0)
                {
                    return false;
                }
                var threats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 1; i < lines.Length; i++)
                {
                    var parts = lines[i].Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2)
                    {
                        threats[parts[0]] = parts[1].Trim();
                    }
                }
                Version = lines[0].Trim();
                Threats = threats;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void lame_close_vdb()
        {
            Version = null;
            Threats = null;
        }
    }

    public class LameVersion
    {
        public string VirusDBVersion { get; set; }
    }

    public class LameBase
    {
        internal VirusLib VirusLib { get; private set; }

        /// <summary>
        /// False when the database is not open.
        /// </summary>
        public bool Load(VirusLib vlib)
        {
            if (vlib.Threats == null)
            {
                return false;
            }
            VirusLib = vlib;
            return true;
        }

        /// <summary>
        /// Null until a database is loaded.
        /// </summary>
        public LameVersion GetVersion()
        {
            return VirusLib?.Version == null ? null : new LameVersion { VirusDBVersion = VirusLib.Version };
        }
    }

    public class Lame : LameBase
    {
    }

    /// <summary>
    /// One per scan thread.
    /// </summary>
    public class RisingAntivirusEngineConfig
    {
        public Lame Lame { get; } = new Lame();
    }
}
