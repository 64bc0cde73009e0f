/*
 * Merges two string dictionaries by writing every entry of the second into the first, so the
 * second wins on shared keys and the first is changed in place and returned.
 */
using System.Collections.Generic;

namespace SYS_Tools
{
    /// <summary>
    /// 字典操作类
    /// </summary>
    public class Dictionary_Operations
    {
        /// <summary>
        /// 合并字典
        /// </summary>
        public static Dictionary<string, string> MergeDictionary(Dictionary<string, string> first, Dictionary<string, string> second)
        {
            // A null first yields a new dictionary; a null second returns first unchanged.
            if (first == null) first = new Dictionary<string, string>();
            if (second == null) return first;
            foreach (string idx in second.Keys)
            {
                if (!first.ContainsKey(idx))
                    first.Add(idx, second[idx]);
                first[idx] = second[idx];
            }
            return first;
        }

    }
}
