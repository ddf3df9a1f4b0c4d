using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SelmeVex.TeleService.RequesterClient.Core.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Adds the elements of the specified collection to the end of the System.Collections.IList.
        /// </summary>
        /// <typeparam name="T">The type of elements in the list.</typeparam>
        /// <param name="collection">The <see cref="IList{T}"/> to add the items to.</param>
        /// <param name="toAdd">The items to add.</param>
        public static void AddRange<T>(this IList<T> collection, IEnumerable<T> toAdd)
        {
            // A null list or null source leaves everything unchanged rather than throwing.
            if (collection == null || toAdd == null)
            {
                return;
            }
            foreach (var item in toAdd)
            {
                collection.Add(item);
            }
        }

        /// <summary>
        /// Clears the queue of all its elements.
        /// </summary>
        /// <typeparam name="T">The type of elements in the queue.</typeparam>
        /// <param name="queue">The <see cref="ConcurrentQueue{T}"/> clear.</param>
        public static void Clear<T>(this ConcurrentQueue<T> queue)
        {
            while (queue.TryDequeue(out T _)) ;
        }
    }
}
