/*
 * A borderless, DPI-aware WinForms window that hosts a View. It draws the View into an offscreen
 * bitmap and passes mouse and key input to it in logical coordinates. A 15 ms timer drives
 * animation; the timer stops when View.Tick reports idle and restarts on Changed. One Stopwatch
 * feeds view.Now before ticks and input, so every time the view sees comes from a single clock. As
 * the view's IHost it closes the window, picks a folder with a fallback dialog and starts the
 * installed program.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BipFlowSetup
{
    internal sealed class SetupForm : Form, IHost
    {
        private readonly Options opt;
        private readonly View view;
        private readonly Timer timer;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Offscreen frame the size of the client area, recreated when that size changes and
        /// disposed with the form.
        /// </summary>
        private Bitmap buffer;
        /// <summary>
        /// Physical pixels per logical unit, that is DPI / 96; for example 144 DPI gives 1.5.
        /// </summary>
        private float scale = 1f;

        public SetupForm(Options opt, Decision dec)
        {
            this.opt = opt;
            view = new View(opt, this, dec);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            ShowInTaskbar = true;
            MaximizeBox = false;
            // The form paints every pixel itself from its own bitmap, so background erasing and
            // WinForms double buffering are both switched off.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
            DoubleBuffered = false;
            Text = view.WindowTitle;

            Icon icon = LoadIcon();
            if (icon != null) Icon = icon;

            // No handle exists yet, so DPI is read from the monitor under the cursor and the
            // window is centred in that monitor's working area.
            Point cursor = Cursor.Position;
            scale = Native.MonitorDpi(cursor.X, cursor.Y) / 96f;
            Size = WindowSize(scale);
            Rectangle wa = Screen.FromPoint(cursor).WorkingArea;
            Location = new Point(wa.X + (wa.Width - Width) / 2, wa.Y + (wa.Height - Height) / 2);

            timer = new Timer { Interval = 15 };
            timer.Tick += delegate { OnTick(); };
            // The first Tick(0) sets the view's state before the first paint.
            view.Tick(0d);
            timer.Start();
        }

        /// <summary>
        /// Rounds the logical View size to pixels; for example, 400 logical units at scale 1.25
        /// become 500 pixels.
        /// </summary>
        private static Size WindowSize(float s) { return new Size((int)Math.Round(View.W * s), (int)Math.Round(View.H * s)); }

        /// <summary>
        /// Tries the embedded app.ico resource first, then the executable's own icon; any exception
        /// returns null and the default icon stays.
        /// </summary>
        private static Icon LoadIcon()
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
                    if (s != null) return new Icon(s);
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch (Exception) { return null; }
        }

        protected override CreateParams CreateParams
        {
            // Adds the WS_SYSMENU and WS_MINIMIZEBOX style bits to the borderless window.
            get { CreateParams cp = base.CreateParams; cp.Style |= 0x000A0000; return cp; }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.StyleWindow(Handle);
            // The DPI the window actually got can differ from the monitor guess; if so the window
            // is resized around its current centre and the scaled art is cleared.
            float d = Native.WindowDpi(Handle) / 96f;
            if (Math.Abs(d - scale) > 0.01f)
            {
                Point center = new Point(Left + Width / 2, Top + Height / 2);
                scale = d;
                Size ns = WindowSize(scale);
                Bounds = new Rectangle(center.X - ns.Width / 2, center.Y - ns.Height / 2, ns.Width, ns.Height);
                Art.ClearScaled();
            }
        }

        protected override bool ShowWithoutActivation { get { return opt.NoActivate; } }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!opt.NoActivate) Activate();
            // In demo auto mode, Enter is pressed once after one second; the one-shot timer
            // disposes itself on its first tick.
            if (opt.Auto && opt.Demo)
            {
                Timer auto = new Timer { Interval = 1000 };
                auto.Tick += delegate { auto.Dispose(); view.Now = clock.Elapsed.TotalSeconds; view.Key(Keys.Enter); };
                auto.Start();
            }
        }

        protected override void WndProc(ref Message m)
        {
            // Input can arrive while the timer is stopped, so the view's clock is brought up to
            // date first; a screen change then starts now instead of in the past.
            view.Now = clock.Elapsed.TotalSeconds;
            const int WM_DPICHANGED = 0x02E0;
            if (m.Msg == WM_DPICHANGED)
            {
                // The low word of wParam is the new DPI; for example, 120 gives scale 1.25.
                int dpi = (int)((long)m.WParam & 0xFFFF);
                // Only the position of the suggested rectangle is used; the size comes from
                // WindowSize so it matches the logical layout.
                Native.RECT suggested = (Native.RECT)Marshal.PtrToStructure(m.LParam, typeof(Native.RECT));
                scale = dpi / 96f;
                Size sz = WindowSize(scale);
                Native.SetWindowPos(Handle, IntPtr.Zero, suggested.Left, suggested.Top, sz.Width, sz.Height,
                    0x0004u | 0x0010u);
                Art.ClearScaled();
                Invalidate();
                // A zero result marks the message as handled, and the base handler is not called.
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }

        private void OnTick()
        {
            // Tick returns whether anything is still animating; once it is idle the timer stops
            // until Changed starts it again.
            bool busy = view.Tick(clock.Elapsed.TotalSeconds);
            if (Text != view.WindowTitle) Text = view.WindowTitle;
            Invalidate();
            if (!busy) timer.Stop();
        }

        public void Changed()
        {
            if (!timer.Enabled) timer.Start();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            int pw = ClientSize.Width, ph = ClientSize.Height;
            // A zero-sized client area, as when minimized, gets no bitmap and no paint.
            if (pw <= 0 || ph <= 0) return;
            if (buffer == null || buffer.Width != pw || buffer.Height != ph)
            {
                if (buffer != null) buffer.Dispose();
                buffer = new Bitmap(pw, ph, PixelFormat.Format32bppPArgb);
            }

            using (Graphics g = Graphics.FromImage(buffer))
                view.Render(g, scale, pw, ph);

            // SourceCopy with nearest-neighbour sampling and a half-pixel offset copies the bitmap
            // 1:1, with no blending or resampling.
            e.Graphics.CompositingMode = CompositingMode.SourceCopy;
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            e.Graphics.DrawImage(buffer, new Rectangle(0, 0, pw, ph), 0, 0, pw, ph, GraphicsUnit.Pixel);
        }

        private PointF Logical(Point p) { return new PointF(p.X / scale, p.Y / scale); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            PointF p = Logical(e.Location);
            // If the view does not take the press, it becomes a WM_NCLBUTTONDOWN on HTCAPTION, so
            // the borderless window can be dragged from any empty area.
            if (!view.MouseDown(p.X, p.Y))
            {
                Native.ReleaseCapture();
                Native.SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            PointF p = Logical(e.Location);
            // MouseMove returns whether the pointer is over something clickable.
            Cursor wanted = view.MouseMove(p.X, p.Y) ? Cursors.Hand : Cursors.Default;
            if (this.Cursor != wanted) this.Cursor = wanted;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            PointF p = Logical(e.Location);
            view.MouseUp(p.X, p.Y);
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); view.MouseLeave(); }

        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); view.Wheel(e.Delta); }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                // Only these keys go to the view, and returning true marks them as handled; any
                // other key goes to normal processing.
                case Keys.Enter: case Keys.Escape: case Keys.Space:
                case Keys.PageUp: case Keys.PageDown: case Keys.End: case Keys.Home: case Keys.Up: case Keys.Down:
                    view.Now = clock.Elapsed.TotalSeconds;
                    view.Key(keyData);
                    return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only UserClosing is vetoed while the view forbids closing; closes for other reasons
            // go through.
            if (!view.CanClose && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer and the bitmap belong to this form.
            if (disposing) { timer.Dispose(); if (buffer != null) buffer.Dispose(); }
            base.Dispose(disposing);
        }

        public void CloseWindow() { Close(); }

        public string PickFolder(string startIn)
        {
            // Tries FolderPicker first and falls back to FolderBrowserDialog on any exception;
            // both paths give null on cancel, as IHost requires.
            try { return FolderPicker.Pick(Handle, "Escolher a pasta", startIn); }
            catch (Exception)
            {
                using (FolderBrowserDialog fb = new FolderBrowserDialog { Description = "Escolher a pasta", SelectedPath = startIn })
                    return fb.ShowDialog(this) == DialogResult.OK ? fb.SelectedPath : null;
            }
        }

        public void Launch(string folder)
        {
            // Demo and simulated runs never start a process.
            if (opt.Demo || opt.Simulated) return;
            try
            {
                // An empty or null folder falls back to Detection.DefaultFolder().
                string target = string.IsNullOrEmpty(folder) ? Detection.DefaultFolder() : folder;
                string exe = Path.Combine(target, "BipFlow.exe");
                // The program starts only if BipFlow.exe exists there; any launch error is
                // swallowed and the setup window carries on.
                if (File.Exists(exe))
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = target });
            }
            catch (Exception) { }
        }
    }
}
