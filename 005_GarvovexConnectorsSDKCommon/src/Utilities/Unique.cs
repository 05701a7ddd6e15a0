/*
 * Renames items so names do not repeat, appending a numbered suffix where "{}" in the format marks
 * the number and counting starts at 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    public static class Unique
    {
        public static void MakeUniqueNames<T>(ICollection<T> items, Func<T, string> nameSelector, Action<T, string> nameSetter, string uniqPostfixFormat = "_u{}") where T : class
        {
            // ToList fixes the set of duplicates before any renaming; the first item in each name
            // group keeps its name.
            foreach (var duplicatedItem in items.GroupBy(nameSelector).Where(g => g.Count() > 1).SelectMany(g=>g.Skip(1)).ToList())
            {
                IncreaseUntilUnique(duplicatedItem, items, nameSelector, nameSetter, uniqPostfixFormat);
            }
        }
    
        public static string MakeUniqueName<T>(string newItemName, IEnumerable<T> items, Func<T, string> nameSelector, string uniqPostfixFormat = "_u{}") where T : class
        {
            // With the default format this becomes "{0}_u{1}", so a taken "col" gives "col_u0",
            // then "col_u1"; a free name is returned unchanged.
            uniqPostfixFormat = "{0}" + uniqPostfixFormat.Replace("{}", "{1}");
            var baseName = newItemName;
            var uniqueName = baseName;

            var itemsNames = items.Select(nameSelector).ToArray();
            int postfix = 0;
            while(itemsNames.Contains(uniqueName))
            {
                uniqueName = string.Format(uniqPostfixFormat, baseName, postfix);
                postfix++;
            }

            return uniqueName;
        }

        private static void IncreaseUntilUnique<T>(T duplicatedItem , IEnumerable<T> items, Func<T, string> nameSelector ,Action<T, string> nameSetter, string uniqPostfixFormat)
        {
            uniqPostfixFormat = "{0}" + uniqPostfixFormat.Replace("{}", "{1}");
            var currentName = nameSelector(duplicatedItem);
            var uniqueName = currentName;
            int postfix = 0;  
            // Names are read afresh on each call, so if nameSetter changes what nameSelector
            // returns, earlier renames are avoided and "a, a, a" becomes "a, a_u0, a_u1".
            var itemsNames = items.Select(nameSelector).ToArray();

            do
            {
                uniqueName = string.Format(uniqPostfixFormat, currentName, postfix);
                postfix ++;
            }
            while (itemsNames.Contains(uniqueName));

            nameSetter(duplicatedItem,uniqueName);
        }
   
    }
}
