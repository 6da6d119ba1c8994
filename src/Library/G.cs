/*
 * Keeps key=value settings in one text file, hands out six-digit serial numbers stored there under
 * counter, and appends timestamped lines to a log file. Every file path is filepath plus a name.
 * All settings access shares one static lock across instances, so GetID's read, increment and
 * write cannot interleave; the log has a lock of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Library
{
    /// <summary>
    /// Shared helpers: configuration file, serial numbers and log
    /// </summary>
    public class G
    {
        private static object configLock = new object();
        private static object logLock = new object();
        private string name;
        private string configFile;
        /// <summary>
        /// Joined by plain concatenation, so it needs a trailing separator, as getExecutablePath
        /// returns.
        /// </summary>
        public string filepath;

        public G(string name, string configFile, string filepath)
        {
            this.name = name;
            this.configFile = configFile;
            this.filepath = filepath;
        }

        public static string getExecutablePath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
        }

        public static string getAssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public static string getSatinHome(string defaultPath)
        {
            string home = Environment.GetEnvironmentVariable("SATIN_HOME");
            // Unset and empty both fall back to defaultPath.
            if (String.IsNullOrEmpty(home)) return defaultPath;
            return home;
        }

        public string getConfig(string key, string defaultValue)
        {
            lock (configLock)
            {
                if (!File.Exists(filepath + configFile)) return defaultValue;
                foreach (string line in File.ReadAllLines(filepath + configFile))
                {
                    // The first line starting with key= wins, and the value is the rest of it; the
                    // = keeps counter from matching counterx=.
                    if (line.StartsWith(key + "=")) return line.Substring(key.Length + 1);
                }
                return defaultValue;
            }
        }

        public void setConfigValue(string key, string value)
        {
            lock (configLock)
            {
                List<string> lines = new List<string>();
                if (File.Exists(filepath + configFile)) lines.AddRange(File.ReadAllLines(filepath + configFile));
                // Old lines for the key are dropped and the new one appended last, while other
                // lines keep their order.
                lines.RemoveAll(line => line.StartsWith(key + "="));
                lines.Add(key + "=" + value);
                File.WriteAllLines(filepath + configFile, lines.ToArray());
            }
        }

        /// <summary>
        /// Next serial number of a posting, kept under "counter" in the config
        /// </summary>
        public string GetID(bool increment)
        {
            // Monitor locks are reentrant, so the nested locks below do not deadlock. With
            // increment, 000041 becomes 000042, which is saved and returned; a non-numeric value
            // makes int.Parse throw.
            lock (configLock)
            {
                int counter = int.Parse(getConfig("counter", "000000"));
                if (increment)
                {
                    counter++;
                    setConfigValue("counter", counter.ToString("000000"));
                }
                return counter.ToString("000000");
            }
        }

        public void WriteLog(string message)
        {
            lock (logLock)
            {
                Console.WriteLine(message);
                File.AppendAllText(filepath + name + ".log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }
    }
}
