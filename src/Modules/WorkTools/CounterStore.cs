/*
 * Hands out numbered values from named long counters kept in a small JSON file, and lets callers
 * read, set, remove and list them. Each public call normalizes the key and passes a delegate to
 * WithLock. WithLock opens the file exclusively, creating it if needed, and reads it into a
 * case-insensitive dictionary. The delegate changes that dictionary and returns a result plus a
 * flag, and the dictionary is written back only when the flag is true. The handle is closed at the
 * end of every call, so nothing stays locked between calls. Peek and All return defaults without
 * creating the file when it does not exist.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Sofa.Core.Text;
using Sofa.Core.Util;

namespace NorroBex.Modules.WorkTools
{
    /// <summary>Sayaç deposu. Sayaç dosyası küçük bir JSON'dur. Birden fazla süreç arasındaki kilit
    /// OpenOrCreate + exclusive FileStream ile sağlanır; dosya işlem dışında açık kalmaz.</summary>
    internal sealed class CounterStore
    {
        public const string DefaultFileName = "WorkTools.counters.json";

        /// <summary>
        /// Total time WithLock keeps retrying a locked file before it gives up with
        /// TimeoutException.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(15);

        public CounterStore(string folder, string fileName = DefaultFileName)
        {
            Folder = folder;
            FilePath = Path.Combine(folder, fileName);
        }

        public string Folder { get; }
        public string FilePath { get; }

        // =================== OKUMA/YAZMA API'si ===================

        public long Next(string key, long start = 1, long step = 1)             { return Reserve(key, 1, start, step); }
        /// <summary>
        /// Returns the first value of a block of count values and stores the value just after the
        /// block. Example: stored 10, count 3, step 2 returns 10 and stores 16, so the caller owns
        /// 10, 12 and 14. For a new key, start is the first value.
        /// </summary>
        public long Reserve(string key, int count, long start = 1, long step = 1)
        {
            if (count <= 0) throw new ArgumentOutOfRangeException("count");
            // A zero step would hand out the same number forever, so it becomes 1; a negative step
            // is kept and counts down.
            if (step == 0L) step = 1L;
            key = NormalizeKey(key);
            return this.WithLock(delegate (Dictionary<string, long> data)
            {
                // The stored number is the next value to give out, not the last one given.
                long first = data.TryGetValue(key, out long current) ? current : start;
                data[key] = first + count * step;
                return Tuple.Create(first, true);
            });
        }

        public long Peek(string key, long start = 1)
        {
            key = NormalizeKey(key);
            // A missing file gives start without creating it. An existing file is still read under
            // the exclusive lock so a write in progress is never seen, and the false flag leaves
            // it unrewritten.
            if (!File.Exists(FilePath)) return start;
            return this.WithLock(delegate (Dictionary<string, long> data) { long v; return Tuple.Create(data.TryGetValue(key, out v) ? v : start, false); });
        }

        /// <summary>Elle atlama ve yeniden sayma için açık set. nextValue bir sonraki verilecek sayıdır.</summary>
        public void Set(string key, long nextValue)
        {
            key = NormalizeKey(key);
            // Stores nextValue as is, so the following Next returns exactly nextValue.
            this.WithLock(delegate (Dictionary<string, long> data) { data[key] = nextValue; return Tuple.Create(0L, true); });
        }

        public bool Remove(string key)
        {
            key = NormalizeKey(key);
            // The file is rewritten only when the key existed; the same bool is the result.
            return this.WithLock(delegate (Dictionary<string, long> data) { bool r = data.Remove(key); return Tuple.Create(r, r); });
        }

        public Dictionary<string, long> All()
        {
            if (!File.Exists(FilePath)) return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // A copy is returned, so changing it does not change the file.
            return this.WithLock(delegate (Dictionary<string, long> d) { return Tuple.Create(new Dictionary<string, long>(d, StringComparer.OrdinalIgnoreCase), false); });
        }

        public static string NormalizeKey(string key)
        {
            // Null or blank keys all share the counter "default". Keys are trimmed, and the
            // dictionary comparer makes "Job" and "job" the same counter.
            return string.IsNullOrWhiteSpace(key) ? "default" : key.Trim();
        }

        // =================== LOCK + JSON IO ===================

        private T WithLock<T>(Func<Dictionary<string, long>, Tuple<T, bool>> work)
        {
            DateTime deadline = DateTime.UtcNow + Timeout;
            // Back-off: the delay starts at 15 ms, doubles up to 300 ms, and adds random jitter
            // below the delay, giving waits of about 15–29, 30–59, 60–119 ms and so on, then
            // 300–599 ms.
            int delayMs = 15;
            FileStream fs = null;
            while (true)
            {
                // Önce dizin oluşturulur, sonra dosya kilitli açılır.
                fs = null;
                try
                {
                    Directory.CreateDirectory(Folder);
                    // FileShare.None makes any second opener, thread or process, get an
                    // IOException; that is the retry signal. OpenOrCreate leaves a new empty file,
                    // which Read treats as no counters.
                    fs = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    break;
                }
                catch (IOException ex)
                {
                    // FileNotFound / DirectoryNotFound / PathTooLong kalıcı hatalardır;
                    // timeout'a kadar beklemeyelim, direkt fırlatalım.
                    if (ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is PathTooLongException)
                    { if (fs != null) fs.Dispose(); throw; }
                    if (fs != null) fs.Dispose();
                    // After the deadline, the last IOException is kept as the inner exception.
                    if (DateTime.UtcNow >= deadline)
                        throw new TimeoutException("Counter file is locked: " + FilePath, ex);
                    // Rastgele ek gecikme: süreçlerin aynı tempoda çakışmasını önler.
                    int j;
                    // Random is not thread-safe, so the shared instance is used under its own
                    // lock.
                    lock (Jitter) { j = Jitter.Next(0, delayMs); }
                    Thread.Sleep(delayMs + j);
                    delayMs = Math.Min(delayMs * 2, 300);
                }
            }
            // Disposing releases the lock even if work or Write throws. If work throws, nothing is
            // written.
            using (fs)
            {
                var data = Read(fs);
                Tuple<T, bool> r = work(data);
                if (r.Item2) Write(fs, data);
                return r.Item1;
            }
        }

        private Dictionary<string, long> Read(FileStream fs)
        {
            var data = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // A freshly created file has length zero and means no counters.
            if (fs.Length == 0) return data;
            fs.Position = 0;
            var buf = new byte[fs.Length];
            // FileStream.Read tek seferlik doldurmayabilir — EOF dönene kadar oku.
            int got = 0;
            while (got < buf.Length)
            {
                int n = fs.Read(buf, got, buf.Length - got);
                if (n <= 0) break;
                got += n;
            }
            // A BOM, or a file of only whitespace or NULs, also reads as empty.
            string text = Encoding.UTF8.GetString(buf, 0, got).Trim('\uFEFF', ' ', '\r', '\n', '\t', '\0');
            if (text.Length == 0) return data;
            Dictionary<string, object> dict;
            try { dict = Json.ParseObject(text); }
            catch (Exception ex)
            {
                // Unparseable JSON throws instead of falling back to start values.
                throw new InvalidDataException("Counter file is corrupted: " + FilePath, ex);
            }
            foreach (KeyValuePair<string, object> p in dict)
            {
                // Numbers are converted with the invariant culture; any value that cannot become a
                // long throws for its key.
                try { data[p.Key] = Convert.ToInt64(p.Value, CultureInfo.InvariantCulture); }
                catch { throw new InvalidDataException("Counter file has an invalid value for \"" + p.Key + "\": " + FilePath); }
            }
            return data;
        }

        private static void Write(FileStream fs, Dictionary<string, long> data)
        {
            // Keys are sorted case-insensitively so the file content does not depend on dictionary
            // order.
            string json = Json.SerializeIndented(data.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(k => k.Key, k => k.Value));
            byte[] bytes = new UTF8Encoding(false).GetBytes(json);
            fs.Position = 0;
            // Truncating first means a shorter JSON leaves no tail of the old content.
            fs.SetLength(0);
            fs.Write(bytes, 0, bytes.Length);
            // Flush(true) pushes the bytes to disk before the handle closes and the next waiter
            // reads.
            fs.Flush(true);
        }
        private static readonly Random Jitter = new Random();
    }
}
