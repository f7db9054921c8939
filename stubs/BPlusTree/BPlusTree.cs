// Stand-in for CSharpTest.Net.BPlusTree (not served on NuGet): only the members the engine's
// DataStoreIndex calls. The entries are held sorted in memory; every change is appended to the
// file at once (a record: 1 = set key/value, 2 = remove key) and the file is rewritten compactly on
// Dispose. Opening replays the file; a damaged record raises an IOException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CSharpTest.Net.Serialization;

namespace CSharpTest.Net.Serialization
{
    public interface ISerializer<T>
    {
        void WriteTo(T value, Stream stream);
        T ReadFrom(Stream stream);
    }

    public static class PrimitiveSerializer
    {
        public static readonly ISerializer<string> String = new StringSerializer();

        private sealed class StringSerializer : ISerializer<string>
        {
            public void WriteTo(string value, Stream stream)
            {
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) writer.Write(value);
            }

            public string ReadFrom(Stream stream)
            {
                using (var reader = new BinaryReader(stream, Encoding.UTF8, true)) return reader.ReadString();
            }
        }
    }
}

namespace CSharpTest.Net.Collections
{
    public enum CreatePolicy { Never, Always, IfNeeded }

    public class BPlusTree<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, IDisposable
    {
        private const int SET = 1, REMOVE = 2;
        private readonly OptionsV2 options;
        /// <summary>
        /// All entries are held in memory in this stub, whereas the library keeps its tree nodes in
        /// the file and caches only part of them, so here an index can be no larger than memory
        /// allows.
        /// </summary>
        private readonly SortedDictionary<TKey, TValue> entries;
        private FileStream file;

        public BPlusTree(OptionsV2 options)
        {
            this.options = options;
            entries = new SortedDictionary<TKey, TValue>(typeof(TKey) == typeof(string) ? (IComparer<TKey>)StringComparer.Ordinal : Comparer<TKey>.Default);
            if (options.CreateFile == CreatePolicy.Never && !File.Exists(options.FileName))
                throw new FileNotFoundException("Index file not found", options.FileName);
            file = new FileStream(options.FileName, options.CreateFile == CreatePolicy.Always ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try
            {
                while (file.Position < file.Length)
                {
                    int op = file.ReadByte();
                    TKey key = options.KeySerializer.ReadFrom(file);
                    if (op == SET) entries[key] = options.ValueSerializer.ReadFrom(file);
                    else if (op == REMOVE) entries.Remove(key);
                    else throw new IOException("Damaged index file " + options.FileName);
                }
            }
            catch
            {
                file.Dispose();
                throw;
            }
        }

        public TValue this[TKey key]
        {
            get { lock (entries) return entries[key]; }
            set { lock (entries) { entries[key] = value; Append(SET, key, value); } }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (entries) return entries.TryGetValue(key, out value);
        }

        public bool Remove(TKey key)
        {
            lock (entries)
            {
                if (!entries.Remove(key)) return false;
                Append(REMOVE, key, default(TValue));
                return true;
            }
        }

        /// <summary>Enumerates a snapshot, so the tree may change while it is walked.</summary>
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            lock (entries) return entries.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
            lock (entries)
            {
                if (file == null) return;
                file.SetLength(0);
                foreach (var entry in entries) Write(SET, entry.Key, entry.Value);
                file.Dispose();
                file = null;
            }
        }

        private void Append(int op, TKey key, TValue value)
        {
            file.Seek(0, SeekOrigin.End);
            Write(op, key, value);
            file.Flush();
        }

        private void Write(int op, TKey key, TValue value)
        {
            file.WriteByte((byte)op);
            options.KeySerializer.WriteTo(key, file);
            if (op == SET) options.ValueSerializer.WriteTo(value, file);
        }

        public class OptionsV2
        {
            public OptionsV2(ISerializer<TKey> keySerializer, ISerializer<TValue> valueSerializer)
            {
                KeySerializer = keySerializer;
                ValueSerializer = valueSerializer;
            }

            public ISerializer<TKey> KeySerializer { get; }
            public ISerializer<TValue> ValueSerializer { get; }
            public CreatePolicy CreateFile { get; set; }
            public string FileName { get; set; }

            /// <summary>Node sizes have no meaning for the in-memory entries.</summary>
            public void CalcBTreeOrder(int keySize, int valueSize)
            {
            }
        }
    }
}
