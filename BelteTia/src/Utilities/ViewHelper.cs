/*
 * Lazy depth-first search of the WPF visual tree: each child that matches T is yielded before its
 * own descendants, and a null root yields nothing.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace BelteTia.Utilities
{
    public static class ViewHelper
    {
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child is T match)
                    {
                        yield return match;
                    }

                    // Recurses into every child, matching or not, so nested matches are found too.
                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }
    }
}
