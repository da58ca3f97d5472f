// Stand-in for the BepInEx mod loader: the plug-in base class with its logger, the plug-in
// attributes, and a log source that writes to standard output.
using System;
using System.Reflection;

namespace BepInEx {

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public string Name { get; }

        public BepInPlugin(string GUID, string Name, string Version) {
            this.Name = Name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute {
        public BepInProcess(string ProcessName) {
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
        // A log source named after the plug-in's BepInPlugin name.
        protected Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin() {
            Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }
    }
}

namespace BepInEx.Logging {

    public class ManualLogSource {
        private readonly string SourceName;

        public ManualLogSource(string sourceName) {
            SourceName = sourceName;
        }

        public void LogInfo(object data) {
            Console.WriteLine("[Info   :" + SourceName + "] " + data);
        }

        public void LogWarning(object data) {
            Console.WriteLine("[Warning:" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration {

    public class ConfigFile {
    }
}
