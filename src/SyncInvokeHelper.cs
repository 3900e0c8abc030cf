/*
 * Declares SyncInvokeHelper, an empty class with no members.
 */
using System.Windows;
using System.Windows.Controls;

namespace Win10UpdateServiceMonitor
{
    class SyncInvokeHelper
    {
    }
}
