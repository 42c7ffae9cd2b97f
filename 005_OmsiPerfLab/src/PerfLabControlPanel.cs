/*
 * Runs a small window on its own STA thread that lets the user press the mouse on a crosshair
 * label, drag it over another application's window and release it there, which adds that window's
 * owning process to ProtectedProcessRegistry. While the left button is held, a 45 ms timer samples
 * the top-level window under the cursor. On release, FinishPick maps that window to a process id,
 * rejects this process, and passes the process and window title to the registry. A 900 ms timer
 * and the registry's Changed event both rebuild the list, which shows each target's name, whether
 * a matching process is running, and its title or path.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace OmsiPerfLab;

internal sealed partial class PerfLabControlPanel : Form
{
    /// <summary>
    /// Passed to GetAncestor to ask for the root window, so dropping onto a child control still
    /// resolves to the top-level window that owns it.
    /// </summary>
    private const uint GA_ROOT = 2;

    private readonly ListView protectedList = new();
    private readonly Label statusLabel = new();
    private readonly Label pickerLabel = new();
    private readonly Button removeButton = new();
    private readonly Button clearButton = new();
    private readonly CheckBox topMostCheck = new();
    private readonly System.Windows.Forms.Timer refreshTimer = new();
    private readonly System.Windows.Forms.Timer pickTimer = new();
    /// <summary>
    /// The picking flag and pickedWindow are shared by BeginPick, TickPick and FinishPick. The flag
    /// makes a tick that is already queued after FinishPick do nothing, and pickedWindow is reset
    /// to zero at the start of each pick.
    /// </summary>
    private bool picking;
    private IntPtr pickedWindow;

    private PerfLabControlPanel()
    {
        Text = "OMSI PerfLab";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(520, 360);
        Size = new Size(640, 420);
        BackColor = Color.FromArgb(246, 247, 249);
        Font = new Font("Segoe UI", 9F);

        var header = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 14F),
            Text = "PerfLab ochrana oken",
            Location = new Point(18, 16),
        };
        statusLabel.AutoSize = true;
        statusLabel.ForeColor = Color.FromArgb(80, 84, 92);
        statusLabel.Location = new Point(20, 50);

        pickerLabel.Text = "⊕";
        pickerLabel.TextAlign = ContentAlignment.MiddleCenter;
        pickerLabel.Font = new Font("Segoe UI", 22F, FontStyle.Bold);
        pickerLabel.BackColor = Color.White;
        pickerLabel.ForeColor = Color.FromArgb(33, 96, 160);
        pickerLabel.BorderStyle = BorderStyle.FixedSingle;
        pickerLabel.Cursor = Cursors.Cross;
        pickerLabel.Location = new Point(22, 82);
        pickerLabel.Size = new Size(72, 72);
        // Only the left button starts a pick, matching TickPick, which ends the pick as soon as
        // the left button is no longer down.
        pickerLabel.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                BeginPick();
            }
        };

        var pickerText = new Label
        {
            AutoSize = false,
            Text = "Podrž a přetáhni na okno, které má zůstat plynulé.",
            Location = new Point(112, 90),
            Size = new Size(470, 44),
            ForeColor = Color.FromArgb(45, 49, 57),
        };

        topMostCheck.Text = "TopMost";
        topMostCheck.AutoSize = true;
        topMostCheck.Location = new Point(112, 132);
        topMostCheck.CheckedChanged += (_, _) => TopMost = topMostCheck.Checked;

        protectedList.Location = new Point(22, 174);
        protectedList.Size = new Size(590, 160);
        protectedList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        protectedList.View = View.Details;
        protectedList.FullRowSelect = true;
        protectedList.GridLines = false;
        protectedList.MultiSelect = false;
        protectedList.Columns.Add("Proces", 150);
        protectedList.Columns.Add("Stav", 90);
        protectedList.Columns.Add("Okno / cesta", 330);

        removeButton.Text = "Odebrat";
        removeButton.Location = new Point(22, 348);
        removeButton.Size = new Size(96, 28);
        removeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        removeButton.Click += (_, _) => RemoveSelected();

        clearButton.Text = "Vyčistit";
        clearButton.Location = new Point(126, 348);
        clearButton.Size = new Size(96, 28);
        clearButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        // Nothing is refreshed here directly; the list catches up through the Changed handler or,
        // at the latest, on the next 900 ms tick.
        clearButton.Click += (_, _) => ProtectedProcessRegistry.Clear();

        Controls.Add(header);
        Controls.Add(statusLabel);
        Controls.Add(pickerLabel);
        Controls.Add(pickerText);
        Controls.Add(topMostCheck);
        Controls.Add(protectedList);
        Controls.Add(removeButton);
        Controls.Add(clearButton);

        refreshTimer.Interval = 900;
        refreshTimer.Tick += (_, _) => RefreshList();
        refreshTimer.Start();

        pickTimer.Interval = 45;
        pickTimer.Tick += (_, _) => TickPick();

        // Changed can be raised from any thread, so it is routed through RefreshListSafe.
        // Unsubscribing on close stops the registry from calling back into a disposed form.
        ProtectedProcessRegistry.Changed += RefreshListSafe;
        FormClosed += (_, _) => ProtectedProcessRegistry.Changed -= RefreshListSafe;
        Shown += (_, _) => RefreshList();
    }

    /// <summary>
    /// Application.Run blocks until the form closes, so the panel gets a dedicated thread. WinForms
    /// needs it in the STA apartment, and IsBackground lets the process exit without waiting for
    /// the panel.
    /// </summary>
    public static void StartUiThread()
    {
        var thread = new Thread(() =>
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new PerfLabControlPanel());
        })
        {
            Name = "PerfLab UI",
            IsBackground = true,
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    private void BeginPick()
    {
        picking = true;
        pickedWindow = IntPtr.Zero;
        pickerLabel.Text = "⌖";
        pickerLabel.BackColor = Color.FromArgb(232, 242, 255);
        // Capturing the mouse keeps the drag from acting on the windows the cursor passes over.
        // The release itself is detected by polling in TickPick, not by a mouse-up event.
        pickerLabel.Capture = true;
        Cursor = Cursors.Cross;
        pickTimer.Start();
    }

    private void TickPick()
    {
        if (!picking)
        {
            return;
        }

        // The window is sampled before the button check, so the window under the cursor on the
        // tick that sees the release becomes the pick. A release between ticks is noticed up to 45
        // ms later, at that tick's position.
        pickedWindow = WindowFromCursor();
        if (Control.MouseButtons != MouseButtons.Left)
        {
            FinishPick();
        }
    }

    private void FinishPick()
    {
        pickTimer.Stop();
        pickerLabel.Capture = false;
        pickerLabel.Text = "⊕";
        pickerLabel.BackColor = Color.White;
        Cursor = Cursors.Default;
        picking = false;

        // Dropping onto empty space or onto this panel is ignored. The process-id check below also
        // drops any other window of this process, and a pid of 0 from a handle that is no longer
        // valid.
        if (pickedWindow == IntPtr.Zero || pickedWindow == Handle)
        {
            return;
        }

        GetWindowThreadProcessId(pickedWindow, out var pidValue);
        if (pidValue == 0 || pidValue == Environment.ProcessId)
        {
            return;
        }

        try
        {
            using var process = Process.GetProcessById((int)pidValue);
            var title = ReadWindowTitle(pickedWindow);
            // The list is refreshed only when Add reports success.
            if (ProtectedProcessRegistry.Add(process, title))
            {
                RefreshList();
            }
        }
        catch
        {
            // Process vanished while picking.
        }
    }

    private void RemoveSelected()
    {
        if (protectedList.SelectedItems.Count == 0)
        {
            return;
        }

        // Tag holds the ProtectedProcessTarget stored by RefreshList. Removal refreshes nothing
        // here, as with Vyčistit.
        if (protectedList.SelectedItems[0].Tag is ProtectedProcessTarget target)
        {
            ProtectedProcessRegistry.Remove(target);
        }
    }

    /// <summary>
    /// If the form is already disposed, nothing is done. Otherwise BeginInvoke queues the rebuild
    /// on the UI thread without making the caller wait for it.
    /// </summary>
    private void RefreshListSafe()
    {
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(new Action(RefreshList));
            return;
        }

        RefreshList();
    }

    private void RefreshList()
    {
        var targets = ProtectedProcessRegistry.Snapshot();
        // The timer rebuilds the list every 900 ms; the selected target stays selected, so Odebrat
        // still finds it.
        var selected = protectedList.SelectedItems.Count > 0 ? protectedList.SelectedItems[0].Tag : null;
        protectedList.BeginUpdate();
        protectedList.Items.Clear();

        foreach (var target in targets)
        {
            var running = IsTargetRunning(target);
            // Falls back from the window title to the executable path, and then to an empty
            // string.
            var windowText = string.IsNullOrWhiteSpace(target.WindowTitle) ? (target.ExecutablePath ?? "") : target.WindowTitle;
            var item = new ListViewItem(target.ProcessName)
            {
                Tag = target,
                Selected = target.Equals(selected),
                ForeColor = running ? Color.FromArgb(28, 92, 56) : Color.FromArgb(120, 120, 120),
            };
            item.SubItems.Add(running ? "běží" : "neběží");
            item.SubItems.Add(windowText);
            protectedList.Items.Add(item);
        }

        protectedList.EndUpdate();
        // The running count calls IsTargetRunning again for each target. For example, 3 targets
        // with 2 running display "Chráněno: 3  |  běží: 2".
        statusLabel.Text = targets.Count == 0
            ? "Žádné chráněné okno."
            : $"Chráněno: {targets.Count}  |  běží: {targets.Count(IsTargetRunning)}";
    }

    /// <summary>
    /// Matches processes by name. When no path is stored, any process with that name counts as
    /// running. When a path is stored, the process's main module file name must equal it, ignoring
    /// case. A process whose MainModule throws, for example when access is denied, counts as not
    /// matching. Each process is disposed in finally, even on the early returns.
    /// </summary>
    private static bool IsTargetRunning(ProtectedProcessTarget target)
    {
        foreach (var process in Process.GetProcessesByName(target.ProcessName))
        {
            try
            {
                if (string.IsNullOrWhiteSpace(target.ExecutablePath))
                {
                    return true;
                }

                if (string.Equals(process.MainModule?.FileName, target.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch
            {
                // Ignore access failures.
            }
            finally
            {
                process.Dispose();
            }
        }

        return false;
    }

    /// <summary>
    /// Returns zero when the cursor position cannot be read or no window lies under it, and falls
    /// back to the raw handle when GetAncestor returns zero.
    /// </summary>
    private static IntPtr WindowFromCursor()
    {
        if (!GetCursorPos(out var point))
        {
            return IntPtr.Zero;
        }

        var raw = WindowFromPoint(point);
        if (raw == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        var root = GetAncestor(raw, GA_ROOT);
        return root == IntPtr.Zero ? raw : root;
    }

    private static string ReadWindowTitle(IntPtr handle)
    {
        // GetWindowText counts the terminating null within nMaxCount, so titles longer than 511
        // characters are cut off. A failed call leaves the string empty.
        var buffer = new System.Text.StringBuilder(512);
        _ = GetWindowText(handle, buffer, buffer.Capacity);
        return buffer.ToString();
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr WindowFromPoint(NativePoint point);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);

    /// <summary>
    /// Mirrors the Win32 POINT layout as two sequential 32-bit integers, which is passed by value
    /// to WindowFromPoint.
    /// </summary>
    private struct NativePoint
    {
        public int X;
        public int Y;
    }
}
