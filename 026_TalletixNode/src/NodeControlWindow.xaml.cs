/*
 * Lists the node control window's tabs as Status, Settings and Activity; the members have no
 * explicit values, so they number 0 to 2.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;
using Talletix.Services;
using Microsoft.Win32;
using Newtonsoft.Json;
using Forms = System.Windows.Forms;

namespace Talletix.Node
{
    public enum NodeControlTab
    {
        Status,
        Settings,
        Activity
    }
}
