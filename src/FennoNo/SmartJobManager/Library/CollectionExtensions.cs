using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace FennoNo.SmartJobManager.Library
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Copies the collection into an array; returns null when another thread changes the collection during the copy.
        /// </summary>
        /// <param name="collection">The collection to copy.</param>
        /// <returns>The items, or null.</returns>
        public static T[] TryConvertToArray<T>(this ObservableCollection<T> collection)
        {
            try
            {
                return collection.ToArray();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
