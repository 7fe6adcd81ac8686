/*
 * Keeps at most a fixed number of NKObject values by string key, in most-recently-used-first
 * order. A dictionary finds a key's node in the recency list, and both collections are changed
 * together under one lock on the list, so they always hold the same keys.
 */
using System.Collections.Generic;

namespace Renlelix
{
    /// <summary>
    /// Objects by cache key, keeping at most capacity of them; the least recently used goes first.
    /// Reading an absent key gives null.
    /// </summary>
    internal class LRUCache
    {
        readonly int _capacity;
        /// <summary>
        /// Points each key at its node in _order, so a hit can move or drop that node without
        /// searching the list.
        /// </summary>
        readonly Dictionary<string, LinkedListNode<KeyValuePair<string, NKObject>>> _nodes = new Dictionary<string, LinkedListNode<KeyValuePair<string, NKObject>>>();
        /// <summary>
        /// The front is the entry read or written last, and the back is the next one evicted.
        /// </summary>
        readonly LinkedList<KeyValuePair<string, NKObject>> _order = new LinkedList<KeyValuePair<string, NKObject>>();

        public LRUCache(int capacity)
        {
            _capacity = capacity;
        }

        public NKObject this[string key]
        {
            get
            {
                lock (_order)
                {
                    LinkedListNode<KeyValuePair<string, NKObject>> node;
                    if (!_nodes.TryGetValue(key, out node))
                    {
                        return null;
                    }
                    // A hit moves the node to the front, so a read counts as a use just as a write
                    // does.
                    _order.Remove(node);
                    _order.AddFirst(node);
                    return node.Value.Value;
                }
            }
            set
            {
                lock (_order)
                {
                    LinkedListNode<KeyValuePair<string, NKObject>> node;
                    if (_nodes.TryGetValue(key, out node))
                    {
                        // Writing an existing key drops its old node first, so each key has
                        // exactly one node.
                        _order.Remove(node);
                    }
                    _nodes[key] = _order.AddFirst(new KeyValuePair<string, NKObject>(key, value));
                    // With capacity 2, writing a, b and then c leaves the list as c, b, a, and a
                    // is removed from both collections. With a capacity of zero or less, the entry
                    // just written is evicted at once.
                    if (_order.Count > _capacity)
                    {
                        _nodes.Remove(_order.Last.Value.Key);
                        _order.RemoveLast();
                    }
                }
            }
        }
    }
}
