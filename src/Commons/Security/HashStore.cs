using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using log4net;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    /// <summary>
    /// Remembers the SHA-512 of each file the agent wrote, so that a change made by anyone else
    /// shows up as tampering. Saved as JSON (path to hash) in DataFolder\HashStore.dat.
    /// </summary>
    public class HashStore
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (HashStore));

        private static readonly string STORE_PATH = Path.Combine(TouchpointAnalyticsClientConstants.DataFolder, "HashStore.dat");

        public static HashStore Instance { get; } = new HashStore();

        public enum HashMatchingResult
        {
            VALID,
            NOTHING_THERE,
            TAMPERED
        }

        private readonly Dictionary<string, string> _hashes = File.Exists(STORE_PATH)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(STORE_PATH))
            : new Dictionary<string, string>();

        /// <summary>
        /// True once any file failed its check in this run.
        /// </summary>
        public bool EvilAfoot { get; private set; }

        public HashMatchingResult Validate(string path)
        {
            lock (_hashes)
            {
                string storedHash;

                if (!_hashes.TryGetValue(path, out storedHash))
                {
                    return HashMatchingResult.NOTHING_THERE;
                }

                if (HashOf(path) != storedHash)
                {
                    LOG.Warn("Hash mismatch for " + path);
                    EvilAfoot = true;
                    return HashMatchingResult.TAMPERED;
                }

                return HashMatchingResult.VALID;
            }
        }

        /// <summary>
        /// Stores the file's current hash and saves the store.
        /// </summary>
        public void Update(string path)
        {
            lock (_hashes)
            {
                _hashes[path] = HashOf(path);
                Directory.CreateDirectory(TouchpointAnalyticsClientConstants.DataFolder);
                File.WriteAllText(STORE_PATH, JsonConvert.SerializeObject(_hashes, Formatting.Indented));
            }
        }

        /// <summary>
        /// A missing file hashes as an empty one.
        /// </summary>
        private static string HashOf(string path)
        {
            return (File.Exists(path) ? File.ReadAllBytes(path) : new byte[0]).HashWithSha512();
        }
    }
}
