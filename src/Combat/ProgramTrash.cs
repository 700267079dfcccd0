/*
 * Keeps an ordered collection of program ids, wrapping each entry in a copy with its own fresh
 * Guid handle so that duplicate ids can still be told apart. The string-based list members read
 * and match by ProgramId and act on the first match. AddCopy, Find and RemoveCopy work on one
 * specific copy by its handle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CyberHacker.Combat
{
    public sealed class ProgramTrash : IList<string>, IReadOnlyList<string>
    {
        /// <summary>
        /// List order is insertion order, and the same id may appear many times, each time with a
        /// different handle.
        /// </summary>
        private readonly List<TrashProgramCopy> _copies = new();

        public IReadOnlyList<TrashProgramCopy> Copies => _copies.AsReadOnly();

        public TrashProgramCopy AddCopy(string id)
        {
            var copy = new TrashProgramCopy(Guid.NewGuid(), id);
            _copies.Add(copy);
            return copy;
        }

        /// <summary>
        /// Returns null when no copy has this handle.
        /// </summary>
        public TrashProgramCopy? Find(Guid handle) => _copies.FirstOrDefault(c => c.Handle == handle);

        /// <summary>
        /// Removes only the copy with this handle and leaves other copies of the same id alone.
        /// Returns false if the handle is absent.
        /// </summary>
        public bool RemoveCopy(Guid handle)
        {
            int index = _copies.FindIndex(c => c.Handle == handle);
            if (index < 0)
            {
                return false;
            }

            _copies.RemoveAt(index);
            return true;
        }

        public void Add(string id) => AddCopy(id);

        public void AddRange(IEnumerable<string> ids)
        {
            foreach (string id in ids)
            {
                Add(id);
            }
        }

        public void Clear() => _copies.Clear();

        public bool Contains(string id) => _copies.Any(c => c.ProgramId == id);

        public int IndexOf(string id) => _copies.FindIndex(c => c.ProgramId == id);

        public void Insert(int index, string id) => _copies.Insert(index, new TrashProgramCopy(Guid.NewGuid(), id));

        /// <summary>
        /// Removes the first copy whose id matches, whatever its handle.
        /// </summary>
        public bool Remove(string id)
        {
            int index = IndexOf(id);
            if (index < 0)
            {
                return false;
            }

            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index) => _copies.RemoveAt(index);

        public int RemoveAll(Predicate<string> predicate) => _copies.RemoveAll(c => predicate(c.ProgramId));

        public void CopyTo(string[] array, int index) => _copies.Select(c => c.ProgramId).ToArray().CopyTo(array, index);

        public IEnumerator<string> GetEnumerator() => _copies.Select(c => c.ProgramId).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public int Count => _copies.Count;

        public bool IsReadOnly => false;

        public string this[int index]
        {
            get => _copies[index].ProgramId;
            // Assigning creates a new copy with a new handle, even when the same id is written
            // back, so the old handle no longer resolves through Find or RemoveCopy.
            set => _copies[index] = new TrashProgramCopy(Guid.NewGuid(), value);
        }
    }
}
