using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace AlviZa.Ralteza.Collections
{
    /// <summary>
    /// A list whose items live in a file of the given folder (one JSON line each), so that very
    /// long lists (the files of a bulk upload) do not stay in memory; only each item's place in
    /// the file is kept. GetNext walks the list from the start or the last Reset. Dispose deletes
    /// the file.
    /// </summary>
    public class DiskList<T> : IDiskList<T>
    {
        private readonly FileStream _file;
        private readonly List<long> _offsets = new List<long>();
        private int _next;

        public DiskList(string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            _file = new FileStream(Path.Combine(dataFolder, Guid.NewGuid().ToString("N") + ".list"),
                FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
        }

        public int Count => _offsets.Count;

        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => Read(_offsets[index]);
            set => _offsets[index] = Write(value);
        }

        public void Add(T item) => _offsets.Add(Write(item));

        public void Insert(int index, T item) => _offsets.Insert(index, Write(item));

        public void RemoveAt(int index) => _offsets.RemoveAt(index);

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }

        /// <summary>Forgets the items; the file is emptied.</summary>
        public void Clear()
        {
            _offsets.Clear();
            _file.SetLength(0);
            _next = 0;
        }

        /// <summary>Items are compared by their JSON.</summary>
        public int IndexOf(T item)
        {
            string json = JsonConvert.SerializeObject(item);
            for (int i = 0; i < _offsets.Count; i++)
            {
                if (ReadLine(_offsets[i]) == json) return i;
            }
            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void CopyTo(T[] array, int arrayIndex)
        {
            for (int i = 0; i < _offsets.Count; i++) array[arrayIndex + i] = this[i];
        }

        public bool GetNext(out T item)
        {
            lock (_file)
            {
                if (_next >= _offsets.Count)
                {
                    item = default(T);
                    return false;
                }
                item = this[_next++];
                return true;
            }
        }

        /// <summary>GetNext starts again from the first item.</summary>
        public void Reset()
        {
            lock (_file)
            {
                _next = 0;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < _offsets.Count; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() => _file.Dispose();

        private long Write(T item)
        {
            byte[] line = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(item) + "\n");
            lock (_file)
            {
                long offset = _file.Seek(0, SeekOrigin.End);
                _file.Write(line, 0, line.Length);
                return offset;
            }
        }

        private T Read(long offset) => JsonConvert.DeserializeObject<T>(ReadLine(offset));

        private string ReadLine(long offset)
        {
            lock (_file)
            {
                _file.Position = offset;
                var bytes = new List<byte>();
                int b;
                while ((b = _file.ReadByte()) >= 0 && b != '\n') bytes.Add((byte)b);
                return Encoding.UTF8.GetString(bytes.ToArray());
            }
        }
    }
}
