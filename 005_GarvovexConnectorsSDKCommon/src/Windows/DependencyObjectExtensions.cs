/*
 * Walks the WPF visual tree below an element depth-first, yielding each parent before its children
 * and producing items lazily. A null start yields nothing, and the single-item lookup returns the
 * first descendant of the requested type, or null if there is none.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Garvovex.Connectors.SDK.Common.Windows
{
	public static class DependencyObjectExtensions
	{
		public static T GetVisualDescendant<T>(this DependencyObject visual) where T: DependencyObject
		{
			return GetVisualDescendants(visual).FirstOrDefault(d => d is T) as T;
		}

		public static IEnumerable<DependencyObject> GetVisualDescendants(this DependencyObject visual)
		{
			if (visual == null)
				yield break;

			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
			{
				var child = VisualTreeHelper.GetChild(visual, i);
				yield return child;

				foreach (var descendant in GetVisualDescendants(child))
					yield return descendant;
			}
		}
	}
}
