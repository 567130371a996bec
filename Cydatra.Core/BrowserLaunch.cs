/*
 * Immutable description of one way to start a browser process, set only through its constructors;
 * the three-argument form leaves RunAsUser false.
 */
namespace Cydatra.Core {
    /// <summary>
    /// Один способ запустить браузер: программа, аргументы и режим запуска.
    /// </summary>
    public struct BrowserLaunch {
        public BrowserLaunch(string fileName, string arguments, bool useShellExecute)
            : this(fileName, arguments, useShellExecute, false) {
        }

        public BrowserLaunch(string fileName, string arguments, bool useShellExecute, bool runAsUser)
            : this() {
            FileName = fileName;
            Arguments = arguments;
            UseShellExecute = useShellExecute;
            RunAsUser = runAsUser;
        }

        public string FileName { get; private set; }

        public string Arguments { get; private set; }

        public bool UseShellExecute { get; private set; }

        public bool RunAsUser { get; private set; }
    }
}
