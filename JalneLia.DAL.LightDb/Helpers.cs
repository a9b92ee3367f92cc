/*
 * Adds an extension that copies every document of a LiteDB collection into a new list, presized by
 * the collection's count.
 */
#region

using System.Collections.Generic;
using LiteDB;

#endregion

namespace JalneLia.DAL.LightDb {
    public static class Helpers {
        public static List<T> CollectionToList<T>(this ILiteCollection<T> i_Other) {
            var list = new List<T>(i_Other.Count());
            list.AddRange(i_Other.FindAll());
            return list;
        }
    }
}
