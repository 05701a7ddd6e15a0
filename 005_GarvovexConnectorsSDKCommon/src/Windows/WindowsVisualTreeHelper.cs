/*
 * Extension helpers that walk the WPF visual tree: one collects descendants of a requested type
 * depth-first, and the other climbs parents until it meets a requested type.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Garvovex.Connectors.SDK.Common.Windows
{
    /// <summary>
    /// Contains extension methods to the VisualTreeHelper class
    /// </summary>
    public static class WindowsVisualTreeHelper
    {
        public static List<TChild> GetChildren<TChild>(this DependencyObject reference, Boolean searchInFoundChilds) where TChild : class
        {
            List<TChild> childs = new List<TChild>();

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(reference); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(reference, i);
                TChild childOfInterest = child as TChild;

                if (childOfInterest != null)
                {
                    childs.Add(childOfInterest);
                }

                // Recursion always continues below a non-matching child, but below a match only
                // when searchInFoundChilds is true. For example, a match nested inside another
                // match is returned only with true.
                if (childOfInterest == null || searchInFoundChilds)
                {
                    childs.AddRange(GetChildren<TChild>(child, searchInFoundChilds));
                }
            }

            return childs;
        }

        public static List<TChild> GetChildren<TChild>(this DependencyObject reference) where TChild : class
        {
            return GetChildren<TChild>(reference, false);
        }

        /// <summary>
        /// Finds the nearest ancestor of type TAncestor
        /// </summary>
        public static TAncestor GetAncestor<TAncestor>(this DependencyObject reference) where TAncestor : DependencyObject
        {
            while (null != reference)
            {
                // The starting element itself is never tested, only its parents. If none matches,
                // GetParent eventually returns null, the loop ends, and the method returns null.
                reference = VisualTreeHelper.GetParent(reference);
                if (reference is TAncestor)
                {
                    break;
                }
            }
            return (TAncestor)reference;
        }
    }
}
