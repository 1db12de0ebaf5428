/*
 * Keeps the most recent ints, newest first, capped at the size given to the constructor.
 */
using System.Collections.Generic;
using System;
namespace MIRAController.Models
{
    public class FixedSizeList
    {
        readonly int _size;
        readonly List<int> _list;

        public FixedSizeList(int size)
        {
            _size = size;
            _list = new List<int>(_size);
        }

        /// <summary>
        /// Returns the internal list itself rather than a copy, so callers see later inserts and
        /// any edit they make changes this list.
        /// </summary>
        public List<int> AsList()
        {
            return _list;
        }

        /// <summary>
        /// Inserts at the front and drops the last item once over capacity, e.g. size 3 after
        /// inserting 1, 2, 3, 4 holds 4, 3, 2; with size 0 nothing is kept.
        /// </summary>
        public void Insert(int item)
        {
            _list.Insert(0, item);
            if (_list.Count > _size)
            {
                _list.RemoveAt(_list.Count - 1);
            }
        }

        public void Display()
        {
            foreach (int el in _list)
            {
                Console.Write(el.ToString() + " ");
            }
            Console.WriteLine();
        }


    }
}
