using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// A file of key=value lines, read and written through FileVersioning.
    /// </summary>
    public class IniFile
    {
        private readonly string _path;

        public IniFile(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The key's value. When the key is absent, a given default is written and returned,
        /// otherwise null.
        /// </summary>
        public string Read(string key, string defaultValue = null)
        {
            var line = ReadLines().FirstOrDefault(l => l.StartsWith(key + "="));

            if (line != null)
            {
                return line.Substring(key.Length + 1);
            }

            if (defaultValue != null)
            {
                Write(key, defaultValue);
            }

            return defaultValue;
        }

        /// <summary>
        /// Sets the key's value; null removes the key.
        /// </summary>
        public void Write(string key, string value)
        {
            var lines = ReadLines().Where(l => !l.StartsWith(key + "=")).ToList();

            if (value != null)
            {
                lines.Add(key + "=" + value);
            }

            FileVersioning.Instance.WriteAllText(_path, string.Join(Environment.NewLine, lines));
        }

        /// <summary>
        /// Deletes the file, so every key reads as its default again.
        /// </summary>
        public void Reset()
        {
            FileVersioning.Instance.Delete(_path);
        }

        private IEnumerable<string> ReadLines()
        {
            return (FileVersioning.Instance.ReadAllText(_path) ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
