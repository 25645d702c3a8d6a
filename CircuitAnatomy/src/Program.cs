/*
 * Hosts a web page inside a borderless WinForms window through WebView2 and lets the page drive
 * the window. Main starts the form with the URL, taken from the first argument or a loopback
 * default. Once the form loads, Init copies stored page data from an older profile, starts
 * WebView2 on a per-user data folder, wires its events and navigates. The page then sends plain
 * string commands that move, size, minimise, maximise, close or reshape the window, and the window
 * posts its maximised or normal state back. The shared fullMode flag decides whether resizing also
 * rescales the page zoom.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class Program {
    [STAThread]
    static void Main(string[] args) {
        string url = args.Length > 0 ? args[0] : "http://localhost:47322/Circuit_Anatomy.html";
        bool windowed = Array.IndexOf(args, "--windowed") >= 0;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new AppWindow(url, windowed));
    }
}

internal class AppWindow : Form {
    /// <summary>
    /// Win32 non-client button-down message; its wParam is a hit-test code, so sending it tells
    /// Windows the caption or a border was pressed.
    /// </summary>
    const int WM_NCLBUTTONDOWN = 0xA1;
    readonly WebView2 view;
    readonly string url;
    readonly bool windowedStart;
    bool fullMode;

    /// <summary>
    /// Per-user local folder holding both the current WebView2 data folder ("window") and the older
    /// profile ("browser") that Migrate reads.
    /// </summary>
    static readonly string Data = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CircuitAnatomy");

    /// <summary>
    /// Releasing the mouse capture the WebView holds, then sending a non-client button-down, hands
    /// the drag to the system move or size loop.
    /// </summary>
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    public AppWindow(string url, bool windowed) {
        this.url = url;
        this.windowedStart = windowed;
        Text = "Circuit Anatomy";
        // The page draws its own frame.
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.FromArgb(192, 192, 192);
        MinimumSize = new Size(360, 220);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1180, 860);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        view = new WebView2();
        view.Dock = DockStyle.Fill;
        Controls.Add(view);

        // Compact until the page asks for "full".
        Size = new Size(540, 300);

        // Every resize reports the state, so the page learns of maximise and restore however they
        // happen.
        Resize += (s, e) => { Tell(); if (fullMode) Fit(); };
        Load += (s, e) => Init();
    }

    // In full mode the page zoom follows the window width.
    void Fit() {
        try {
            // Zoom is the width over 1100, clamped to 0.45..1.0: 880 px gives 0.8, 1500 gives 1.0,
            // 400 gives 0.45.
            double want = Math.Max(0.45, Math.Min(1.0, ClientSize.Width / 1100.0));
            // Changes under 0.01 are skipped, so small resizes don't reset the zoom.
            if (Math.Abs(view.ZoomFactor - want) > 0.01) view.ZoomFactor = want;
        } catch { /* WebView not ready yet */ }
    }

    void Maximise(bool on) {
        // The work area keeps the taskbar clear.
        MaximizedBounds = Screen.FromHandle(Handle).WorkingArea;
        WindowState = on ? FormWindowState.Maximized : FormWindowState.Normal;
    }

    void Tell() {
        try {
            if (view.CoreWebView2 != null)
                view.CoreWebView2.PostWebMessageAsString(
                    "{\"window\":\"" + (WindowState == FormWindowState.Maximized ? "max" : "normal") + "\"}");
        } catch { }
    }

    async void Init() {
        try {
            string dir = Path.Combine(Data, "window");
            // Runs before the environment is created, so copied files are in place when the
            // profile is first opened.
            Migrate(dir);
            var env = await CoreWebView2Environment.CreateAsync(null, dir);
            await view.EnsureCoreWebView2Async(env);
            var w = view.CoreWebView2;
            w.Settings.IsStatusBarEnabled = false;
            w.Settings.AreDefaultContextMenusEnabled = true;
            w.WebMessageReceived += OnMessage;
            w.DocumentTitleChanged += (s, e) => Text = string.IsNullOrEmpty(w.DocumentTitle) ? "Circuit Anatomy" : w.DocumentTitle;
            // Popups never open a second WebView window; they go to the default browser.
            w.NewWindowRequested += (s, e) => { e.Handled = true; Open(e.Uri); };
            w.NavigationStarting += (s, e) => {
                // Local pages stay in the window; external web links
                // continue in the browser.
                Uri u;
                // Only absolute http or https addresses on a non-loopback host are diverted, so
                // the localhost page and non-web schemes stay here.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && !u.IsLoopback && (u.Scheme == "http" || u.Scheme == "https")) {
                    e.Cancel = true;
                    Open(e.Uri);
                }
            };
            w.NavigationCompleted += (s, e) => Tell();
            view.Source = new Uri(url);
        } catch (Exception ex) {
            // On any startup failure the page opens in the browser and this form closes, which
            // ends Application.Run.
            MessageBox.Show("Circuit Anatomy could not start its window (" + ex.Message + "). It will open in your browser instead.", "Circuit Anatomy");
            Open(url);
            Close();
        }
    }

    // One-time handoff of page storage from the earlier browser profile.
    // Files that cannot be copied are skipped.
    static void Migrate(string dir) {
        string src = Path.Combine(dir, "EBWebView", "Default");
        string old = Path.Combine(Data, "browser", "Default");
        // Skips when the new profile already has Local Storage or no old profile exists, so the
        // copy happens once.
        if (Directory.Exists(Path.Combine(src, "Local Storage")) || !Directory.Exists(old)) return;
        foreach (string sub in new[] { "Local Storage", "IndexedDB", "Session Storage" }) {
            try { Copy(Path.Combine(old, sub), Path.Combine(src, sub)); } catch { }
        }
    }

    /// <summary>
    /// Recursive copy that overwrites existing files; a file that fails to copy is skipped and the
    /// rest continue.
    /// </summary>
    static void Copy(string a, string b) {
        if (!Directory.Exists(a)) return;
        Directory.CreateDirectory(b);
        foreach (string f in Directory.GetFiles(a)) {
            try { File.Copy(f, Path.Combine(b, Path.GetFileName(f)), true); } catch { }
        }
        foreach (string d in Directory.GetDirectories(a)) Copy(d, Path.Combine(b, Path.GetFileName(d)));
    }

    static void Open(string u) {
        // Shell execute opens the address in its default handler.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u) { UseShellExecute = true }); } catch { }
    }

    void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
        string m;
        // If the message can't be read as a string it is ignored.
        try { m = e.TryGetWebMessageAsString(); } catch { return; }
        if (m == null) return;
        switch (m) {
            case "drag":    // move the window as if its caption were pressed
                if (WindowState == FormWindowState.Maximized) return;
                ReleaseCapture();
                // Code 2 is the caption, so the window moves with the mouse.
                SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)2, IntPtr.Zero);
                return;
            case "min": WindowState = FormWindowState.Minimized; return;
            case "max": Maximise(WindowState != FormWindowState.Maximized); return;
            case "close": Close(); return;
            case "hello": Tell(); return;  // page asks for the real window state
            case "compact":
                // Small centred window at normal zoom.
                MinimumSize = new Size(360, 220);
                fullMode = false;
                try { view.ZoomFactor = 1.0; } catch { }
                WindowState = FormWindowState.Normal;
                {
                    Rectangle wa = Screen.FromHandle(Handle).WorkingArea;
                    // Centres 540x300 in the work area: 1920x1040 at the origin gives x 690, y
                    // 370.
                    Bounds = new Rectangle(wa.Left + (wa.Width - 540) / 2, wa.Top + (wa.Height - 300) / 2, 540, 300);
                }
                return;
            case "full":
                // Grow to the screen's proportions, kept inside the work area.
                if (fullMode) return;
                fullMode = true;
                {
                    Rectangle wa = Screen.FromHandle(Handle).WorkingArea;
                    int w = Math.Max(Width, 540);
                    // Height follows the screen's aspect ratio plus 30, at least 340 and at most
                    // the work area: width 1200 on 1920x1040 gives 680; width 540 gives 322,
                    // raised to 340.
                    int h = Math.Min(wa.Height, Math.Max(340, w * wa.Height / Math.Max(1, wa.Width) + 30));
                    int x = Math.Max(wa.Left, Math.Min(Left, wa.Right - w));
                    // Keeps the old vertical centre where possible: Top 370, height 300 to 340
                    // gives 350, then clamped inside the work area.
                    int y = Math.Max(wa.Top, Math.Min(Top - (h - Height) / 2, wa.Bottom - h));
                    Bounds = new Rectangle(x, y, w, h);
                }
                Fit();
                return;
        }
        // Borderless frame edges: the page sends the hit-test code of the
        // edge, and the system resize takes over.
        if (m.StartsWith("size:")) {
            int part;
            // Codes 10 to 17 are the border edges and corners; "size:17" drags the bottom-right
            // corner.
            if (int.TryParse(m.Substring(5), out part) && part >= 10 && part <= 17 && WindowState != FormWindowState.Maximized) {
                ReleaseCapture();
                SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)part, IntPtr.Zero);
            }
            return;
        }
    }
}
