/*
 * Lookup extensions that return null instead of failing, plus helpers that copy a collection into
 * an array or join its elements into one string.
 */
using System;
using System.Collections.Generic;

namespace monochrome
{
    public static class Getters
    {
        /// <summary>
        /// Returns null when the key is absent. The ! only silences the nullable warning, so
        /// callers must still check the result.
        /// </summary>
        public static TValue Get<TKey, TValue>(this Dictionary<TKey, TValue> d, TKey key) where TValue : class
        {
            d.TryGetValue(key, out TValue? ret);
            return ret!;
        }
        public static T Get<T>(this WeakReference<T> r) where T : class
        {
            r.TryGetTarget(out T? ret);
            return ret!;
        }
    }

    class ArrayHelper
    {
        public static T[] Arrayify<T>(ICollection<T> col)
        {
            var ret = new T[col.Count];
            int i = 0;
            foreach (T v in col)
            {
                ret[i++] = v;
            }
            return ret;
        }
        /// <summary>
        /// Joins each element's ToString and puts separator only between elements, so 1, 2, 3 with
        /// ", " gives "1, 2, 3". emptyval is returned only when source yields nothing.
        /// </summary>
        public static string MakeListString(System.Collections.IEnumerable source, string separator, string emptyval)
        {
            bool first = true;
            string ret = "";
            foreach (object elem in source)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    ret += separator;
                }
                ret += elem.ToString();
            }
            if (!first)
            {
                return ret;
            }
            return emptyval;
        }
        public static string MakeListString(System.Collections.IEnumerable source)
        {
            return MakeListString(source, ", ", "");
        }
    }
}
