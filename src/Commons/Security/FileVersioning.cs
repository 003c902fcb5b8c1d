using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    /// <summary>
    /// File access for the agent's own state. Inside a transaction, writes and deletes are held in
    /// memory (reads see them) until Commit puts them on disk; outside one they go to disk at once.
    /// Every file put on disk is recorded in the hash store.
    /// </summary>
    public class FileVersioning
    {
        public static FileVersioning Instance { get; } = new FileVersioning();

        private readonly object _lock = new object();

        /// <summary>
        /// Pending content per path, null for a delete; null when no transaction is open.
        /// </summary>
        private Dictionary<string, string> _pending;

        public void BeginTransaction()
        {
            lock (_lock)
            {
                _pending = new Dictionary<string, string>();
            }
        }

        public void Commit()
        {
            lock (_lock)
            {
                if (_pending == null)
                {
                    return;
                }

                foreach (var change in _pending)
                {
                    Apply(change.Key, change.Value);
                }

                _pending = null;
            }
        }

        /// <summary>
        /// Returns null when the file does not exist.
        /// </summary>
        public string ReadAllText(string path)
        {
            lock (_lock)
            {
                string content;

                if (_pending != null && _pending.TryGetValue(path, out content))
                {
                    return content;
                }

                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
        }

        public void WriteAllText(string path, string content)
        {
            Change(path, content);
        }

        public void Delete(string path)
        {
            Change(path, null);
        }

        private void Change(string path, string content)
        {
            lock (_lock)
            {
                if (_pending != null)
                {
                    _pending[path] = content;
                }
                else
                {
                    Apply(path, content);
                }
            }
        }

        private static void Apply(string path, string content)
        {
            if (content == null)
            {
                FileSystemUtils.DeleteFile(path);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, content);
            }

            HashStore.Instance.Update(path);
        }
    }
}
