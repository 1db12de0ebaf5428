using System;
using System.Collections;
using System.Collections.Generic;

namespace MIRAController.ViewModels.Utils
{
    /// <summary>
    /// Holds at most Capacity items and enumerates them oldest first. With overwrite, adding to a
    /// full buffer drops the oldest item; without it, adding to a full buffer throws. Nothing here
    /// locks, so callers that share a buffer between threads lock on it themselves.
    /// </summary>
    public class RingBuffer<T> : IEnumerable<T>
    {
        /// <summary>
        /// The parameterless buffer is a stand-by until a sized one replaces it, so it overwrites
        /// rather than throws when data arrives early.
        /// </summary>
        private const int DefaultCapacity = 1024;

        private readonly T[] _items;
        private readonly bool _overwrite;
        private int _start;
        private int _count;

        public RingBuffer() : this(DefaultCapacity, true)
        {
        }

        public RingBuffer(int capacity, bool overwrite)
        {
            _items = new T[capacity];
            _overwrite = overwrite;
        }

        /// <summary>
        /// For example, a capacity of 3 with overwrite, given 1, 2, 3 and 4, holds 2, 3 and 4. A
        /// zero-capacity buffer that overwrites keeps nothing.
        /// </summary>
        public void Add(T item)
        {
            if (_count < _items.Length)
            {
                _items[(_start + _count) % _items.Length] = item;
                _count++;
            }
            else if (!_overwrite)
            {
                throw new InvalidOperationException("The ring buffer is full.");
            }
            else if (_items.Length > 0)
            {
                _items[_start] = item;
                _start = (_start + 1) % _items.Length;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (var i = 0; i < _count; i++)
            {
                yield return _items[(_start + i) % _items.Length];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
