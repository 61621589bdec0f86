using System.IO;
using System.Reflection;

namespace Common
{
    public static class Shared
    {
        /// <summary>
        /// The folder of the executable, where the config file, Logs and Snapshots live.
        /// </summary>
        public static string CurrentFolder => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }
}
