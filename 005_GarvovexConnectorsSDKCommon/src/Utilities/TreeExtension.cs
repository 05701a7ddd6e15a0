/*
 * Generic helpers for trees given by a child-selector function: flattening, visiting, converting
 * into another node type, and building a root-to-node path from a parent selector.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
	public static class TreeExtension
	{
		/// <summary>
		/// Lazily yields descendants before their node, so the root comes last; a null child list
		/// counts as a leaf.
		/// </summary>
		public static IEnumerable<T> Expand<T>(this T root, Func<T, IEnumerable<T>> nestedItemsSelector)
		{
			IEnumerable<T> nestedItems = nestedItemsSelector(root);
			if (nestedItems != null)
			{
				foreach (T item in nestedItems.SelectMany(item => item.Expand(nestedItemsSelector)))
				{
					yield return item;
				}
			}

			yield return root;
		}

		public static void TreeForeach<T>(this T source, Func<T, IEnumerable<T>> nestedItemsSelector, Action<T> action, Func<T, bool> performActionCondition = null) where T : class
		{
		    TreeForeach(new [] {source}, nestedItemsSelector, action, performActionCondition);
		}

		public static void TreeForeach<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> nestedItemsSelector, Action<T> action, Func<T, bool> performActionCondition = null)
		{
			foreach (var sourceItem in source)
			{
				// The condition only gates the action; children of a skipped node are still
				// visited, in pre-order.
				if (performActionCondition == null || performActionCondition(sourceItem))
				{
					action(sourceItem);		
				}
				
				var nestedItems = nestedItemsSelector(sourceItem);
				if (nestedItems != null)
				{
					nestedItems.TreeForeach(nestedItemsSelector, action, performActionCondition);
				}
			}
		}

        public static TR DeepConvert<T, TR>(this T root, Func<T, IEnumerable<T>> nestedItemsSelector,
            Func<T, TR> resultSelector, Action<TR, IEnumerable<TR>> setNestedResults)
		{
			TR result = resultSelector(root);
            // Children are converted lazily, only when setNestedResults enumerates the sequence,
            // and the selector must not return null here.
            var nested = nestedItemsSelector(root).Select(i => i.DeepConvert(nestedItemsSelector, resultSelector, setNestedResults));
			setNestedResults(result, nested);
			
			return result;
		}


		public static IEnumerable<TR> BuildNodePath<T, TR>(this T node, Func<T, T> parentNodeSelector, Func<T, TR> pathComponentSelector) where T : class
		{
			var stack = new Stack<TR>();

			while (node != null)
			{
				var pathComponent = pathComponentSelector(node);
				stack.Push(pathComponent);
				node = parentNodeSelector(node);
			}

			// A stack enumerates in pop order, so for c with parent b and root a the path is a, b,
			// c.
			return stack;
		}
		
    }
}
