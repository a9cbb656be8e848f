/*
 * Declares five order states in order: None, New, Processing, Shipped and Received, with None as
 * the zero default.
 */
using LorroNo.Print;
using LorroNo.PrintQueueMonitor;
using System.IO.Compression;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LorroNo.Content
{
    public enum OrderStatus
    {
        None,
        New,
        Processing,
        Shipped,
        Received,
    }
}
