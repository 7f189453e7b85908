// Stand-in for the shared library's PriorityQueues namespace: the one queue type that
// ChatM.MsgQueues is declared with, safe to fill from one thread and drain from another.
using System.Collections;

namespace PriorityQueues
{
    public class MessageQueue<T> : IEnumerable<T>
    {
        private readonly List<T> Items = new List<T>();

        public void Add(T item)
        {
            lock (Items) Items.Add(item);
        }

        public bool Remove(T item)
        {
            lock (Items) return Items.Remove(item);
        }

        /// <summary>
        /// Enumerates a copy, so the queue may change while a caller walks it.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            lock (Items) return Items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
