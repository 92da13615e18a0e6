/*
 * Stores up to a fixed number of values by string key and evicts the least recently added key once
 * that count is passed. Reads go straight to the concurrent dictionary without the lock, so Get
 * and TryGet never refresh a key's place; only Add moves a key to the front.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CyvaRa
{
  /// <summary>
  /// No thrills LRU cache (thread-safe)
  /// </summary>
  public class LruCache<T>
  {
    private int _size;
    private readonly object _lock = new object();
    private readonly LinkedList<string> _lru = new LinkedList<string>();
    private readonly ConcurrentDictionary<string, T> _cache = new ConcurrentDictionary<string, T>();
    
    public LruCache(int size)
    {
      if (size <= 0)
      {
        throw new ArgumentException("size must be greater than zero.");
      }
      _size = size;
    }

    public T Get(string key)
    {
      _cache.TryGetValue(key, out T ret);
      return ret;
    }

    public bool TryGet(string key, out T value)
    {
      return _cache.TryGetValue(key, out value);
    }

    public void Add(string key, T value)
    {
      _cache[key] = value;
      lock (_lock)
      {
        _lru.Remove(key);
        _lru.AddFirst(key);
        // With size 2, adding a, b, then c leaves c and b in the list and removes a from the
        // dictionary.
        while (_lru.Count > _size)
        {
          var oldestKey = _lru.Last.Value;
          _lru.RemoveLast();
          _cache.TryRemove(oldestKey, out T _);
        }
      }
    }
  }
}
