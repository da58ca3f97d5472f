namespace AthleticAnims {

    // Log is a centralized place to handle logging. Don't use it to
    // instantiate static objects, because it depends on Globals,
    // which is instantiated by Mod.
    public class Log {
        // Log.Writer logs messages out, after prefixing them with the
        // given string.
        public class Writer {
            string mPrefix;

            public Writer(string prefix) {                
                mPrefix = prefix;
            }

            public void Info(string data) {                
                // Globals must exist and BepInExLogger must be set before any call, or this throws
                // NullReferenceException instead of logging.
                Globals.Instance().BepInExLogger.LogInfo("(" + mPrefix + ") " + data);
            }

            public void Warning(string data) {                
                Globals.Instance().BepInExLogger.LogWarning("(" + mPrefix + ") " + data);
            }
        }

        // Log.Get returns an instance of Log.Writer
        public static Log.Writer Get(string prefix) {
            // A new Writer is created on every call, and nothing is cached.
            return new Log.Writer(prefix);
        }
    }
}
