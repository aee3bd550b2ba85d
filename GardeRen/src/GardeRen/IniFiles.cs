/*
 * Scans the ini file line by line on every ReadInteger call and returns the first integer found
 * for the key under the section; nothing is cached between calls.
 */
using System;
using System.IO;

namespace GardeRen
{
    /// <summary>
    /// Reads key=value lines under [section] headers of an ini file. A missing file or key gives the
    /// default.
    /// </summary>
    class IniFiles
    {
        private readonly string path;

        public IniFiles(string path)
        {
            // 路径用 \ 拼接，换成本机的分隔符，其他系统上也能找到文件
            this.path = path.Replace('\\', Path.DirectorySeparatorChar);
        }

        public int ReadInteger(string section, string key, int defaultValue)
        {
            if (!File.Exists(path))
            {
                return defaultValue;
            }

            string current = "";
            foreach (string text in File.ReadAllLines(path))
            {
                string line = text.Trim();
                // eq > 0 below skips lines with no '=' and lines that start with it, such as "=5".
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // The header test runs first, so "[a=b]" is taken as a section, not a key.
                    current = line.Substring(1, line.Length - 2).Trim();
                }
                else if (eq > 0 && current.Equals(section, StringComparison.OrdinalIgnoreCase)
                    && line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(line.Substring(eq + 1).Trim(), out int value))
                {
                    // The first match that parses wins. A matching key whose value is not an
                    // integer, e.g. "port=abc", is skipped and the scan goes on, so a later
                    // duplicate can still answer.
                    return value;
                }
            }
            return defaultValue;
        }
    }
}
