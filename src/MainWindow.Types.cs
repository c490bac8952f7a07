/*
 * Plain data holders nested in the main window: a step group with its grid, panel, heading, icon,
 * open flag and messages; a web-view player with flags, placement, timestamps and two strings; a
 * pending attachment; and a dot, line and offset. None carries logic.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Ixvanor;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    // A run's steps, folded under one heading on the timeline.
    class StepGroup
    {
        /// <summary>
        /// The null! initialisers only silence nullable warnings, so these must be assigned before
        /// first use.
        /// </summary>
        public Grid TL = null!;
        public StackPanel Steps = null!;
        public TextBlock Head = null!;
        public Wpf.Ui.Controls.SymbolIcon Chev = null!;
        public bool Open;
        public List<Msg> Items = new();
    }

    sealed class WallPlayer
    {
        public Microsoft.Web.WebView2.Wpf.WebView2 View = null!;
        public bool On;
        public bool Lock;
        public bool Ready;
        public Rect Placed;
        public string Dev = "";
        /// <summary>
        /// Both timestamps start at creation time in UTC.
        /// </summary>
        public DateTime Touched = DateTime.UtcNow;
        public DateTime Opened = DateTime.UtcNow;
        public string Rgn = "";
    }

    // An attachment waiting to be sent: a local file, raw bytes, or a library entry.
    sealed class PendAtt
    {
        /// <summary>
        /// Path, Bytes and LibId are independent fields, and nothing here stops several being set
        /// at once.
        /// </summary>
        public string? Path;
        public byte[]? Bytes;
        public int LibId;
        public BitmapSource? Thumb;
        public string Name = "";
        public string Kind = "";
        public string Size = "";
    }

    class TLInfo
    {
        public Ellipse Dot = null!;
        public Rectangle Line = null!;
        public double Top;
    }
}
