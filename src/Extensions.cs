/*
 * Extension helpers that run work on an element's dispatcher thread and place children into grid
 * cells. AddChild adds the child through SafeCall, then grows the grid's row and column
 * definitions until the requested cell exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Win10UpdateServiceMonitor
{
    static class Extensions
    {
        /// <summary>
        /// A null element returns default(T). Otherwise the callback runs directly on the owning
        /// thread, or the caller blocks on Dispatcher.Invoke until the callback returns its value.
        /// </summary>
        public static T SafeCall<T>(this FrameworkElement e, Func<T> callback)
        {
            if (e == null) return default(T);
            return e.CheckAccess() ? callback() : e.Dispatcher.Invoke(callback);
        }
        /// <summary>
        /// Unlike the generic overload, a call from another thread is queued with BeginInvoke and
        /// returns before the callback has run.
        /// </summary>
        public static void SafeCall(this FrameworkElement e, Action callback)
        {
            if (e == null) return;
            if (e.CheckAccess())
            {
                callback();
            }
            else
            {
                e.Dispatcher.BeginInvoke(callback);
            }
        }

        public delegate T AsyncMethodCaller<out T>();

       

        /// <summary>
        /// A null grid or child makes this a no-op. Rows and columns are zero-based, and any
        /// missing definitions are appended as equal star-sized tracks.
        /// </summary>
        public static void AddChild(this Grid grid, UIElement child, int? row = null, int? col = null)
        {
            if (grid == null || child == null) return;
            grid.SafeCall(() =>
            {
                grid.Children.Add(child);
            });
            if (row != null)
            {
                var rowDefinitionCount = grid.RowDefinitions.Count;
                if (!(row.Value < rowDefinitionCount))
                {
                    // Example: a grid with 2 rows and row 4 requested gets 4 + 1 - 2 = 3 new rows,
                    // giving indices 0 to 4.
                    var newRowCount = row.Value + 1 - rowDefinitionCount;
                    for (var i = 0; i < newRowCount; i++)
                    {
                        grid.RowDefinitions.Add(new RowDefinition {Height = new GridLength(1, GridUnitType.Star)});
                    }
                }
                child.SetValue(Grid.RowProperty, row.Value);
            }

            if (col != null)
            {
                var columnDefinitionCount = grid.ColumnDefinitions.Count;
                if (!(col.Value < columnDefinitionCount))
                {
                    var newColCount = col.Value + 1 - columnDefinitionCount;
                    for (var i = 0; i < newColCount; i++)
                    {
                        grid.ColumnDefinitions.Add(new ColumnDefinition
                        {
                            Width = new GridLength(1, GridUnitType.Star)
                        });
                    }
                }
                child.SetValue(Grid.ColumnProperty, col.Value);
            }

        }
    }
}
