/*
 * Holds the program's file version and the virus database version as bindable strings.
 * GetVersionInfo fills the shared instance, and each property setter raises PropertyChanged so
 * observers update when a value is assigned.
 */
using System.ComponentModel;
using System.Reflection;

namespace PrisaTro
{
    public class VersionInfo : INotifyPropertyChanged
    {
        private string _risingVirusDBVer = "";
        private string _programVer = "";

        public static VersionInfo XSecVersionInfo = new();
        public event PropertyChangedEventHandler PropertyChanged;

        public static bool GetVersionInfo()
        {
            // The program version is set before the engine lookup, so it is filled in even when
            // the method goes on to return false.
            XSecVersionInfo.ProgramVer = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "";

            // Asks the first configured engine for its version data; a null result returns false
            // and keeps the previous database version.
            var risingLameVersionInfo = ((XSecShared.EngineInterop.RisingAntivirusEngineInterop.LameBase)ScanAgent.risingAntivirusEngineConfigs[0].Lame).GetVersion();
            if (risingLameVersionInfo != null)
            {
                XSecVersionInfo.RisingVirusDBVer = risingLameVersionInfo.VirusDBVersion;
            }
            else
            {
                return false;
            }

            return true;
        }

        public string RisingVirusDBVer
        {
            get { return _risingVirusDBVer; }
            set
            {
                _risingVirusDBVer = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RisingVirusDBVer)));
            }
        }

        public string ProgramVer
        {
            get { return _programVer; }
            set
            {
                _programVer = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgramVer)));
            }
        }
    }
}
