/*
 * A Windows Forms window that either sets up this PC's VPN or, once an installation is detected,
 * shows its connection state. The constructor reads the installed state and any saved pairing,
 * builds the layout, and wires the buttons. Render then sets every visible text from three values:
 * installed, pairing and manual. Button actions go through Work, which blocks re-entry and turns
 * exceptions into status messages. A successful setup ends in Configure, which launches the
 * installed program and closes the window. Preview draws the same window off-screen into an image
 * file, skipping state, pairing and the timer.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EldeLio.Setup {
 sealed class StoreForm : Form {
  /// <summary>
  /// These are the result codes from a configure operation that Configure maps to their own
  /// messages; 0 means success, and any other value gets a generic failure.
  /// </summary>
  const int InstallCanceled = 1602, AlreadyInstalled = 1638, InstallAlreadyRunning = 1618;
  readonly State installed; readonly string displayBrand; readonly bool family;
  readonly Color paper, ink, muted, accent;
  readonly Label title = new Label { AutoSize = true, MaximumSize = new Size(390,0), Margin = new Padding(0,20,0,12) };
  readonly Label detail = new Label { AutoSize = true, MaximumSize = new Size(390,0), Margin = new Padding(0,0,0,18) };
  readonly Label status = new Label { AutoSize = true, MaximumSize = new Size(390,0), Margin = new Padding(0,18,0,0) };
  readonly Button primary = new Button { Width = 190, Height = 42, Margin = new Padding(0,0,8,0) };
  readonly Button secondary = new Button { Width = 150, Height = 42 };
  readonly LinkLabel fallback = new LinkLabel { AutoSize = true, Margin = new Padding(0,20,0,0) };
  readonly TextBox code = new TextBox { Width = 350, Visible = false, Font = new Font("Consolas",10.0F) };
  readonly CancellationTokenSource cancel = new CancellationTokenSource();
  /// <summary>
  /// Every 4 seconds, Render runs again to refresh the connected or not-connected view, but only
  /// once installed and while no operation is running.
  /// </summary>
  readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 4000 };
  /// <summary>
  /// busy blocks overlapping operations; manual switches to setup-code entry; configuring blocks
  /// closing the window during the configure step.
  /// </summary>
  StorePairing pairing; bool busy, manual, configuring;
  public StoreForm(bool preview = false) {
   installed = preview ? null : StoreApplication.PublicState();
   // An existing installation discards any saved pairing; otherwise a half-finished pairing is
   // restored so setup can resume.
   if (!preview) { if (installed != null) StorePairing.Forget(); else pairing = StorePairing.Restore(); }
   // The installed brand is used only if it appears in Brand.Known, so an unknown or missing brand
   // falls back to the family look.
   displayBrand = installed != null && Array.IndexOf(Brand.Known, installed.Brand) >= 0 ? installed.Brand : "Family Safe VPN";
   family = displayBrand == "Family Safe VPN";
   paper = ColorTranslator.FromHtml(family ? "#fbfaf6" : "#f0ede4"); ink = ColorTranslator.FromHtml(family ? "#233e32" : "#10140f");
   muted = ColorTranslator.FromHtml(family ? "#4b5c52" : "#64675c"); accent = ColorTranslator.FromHtml(family ? "#2f5944" : "#10140f");
   Text = displayBrand; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
   ClientSize = new Size(790,550); AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96F,96F);
   FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen; MaximizeBox = false; BackColor = paper;
   title.Font = family ? new Font("Segoe UI Semibold",22F) : new Font("Georgia",26F); title.ForeColor = ink;
   detail.Font = new Font("Segoe UI",10.5F); detail.ForeColor = muted; status.Font = new Font("Segoe UI",9.5F); status.ForeColor = muted;
   primary.Font = new Font("Segoe UI Semibold",10F); primary.FlatStyle = FlatStyle.Flat; primary.BackColor = accent; primary.ForeColor = Color.White; primary.FlatAppearance.BorderSize = 0;
   secondary.Font = new Font("Segoe UI",10F); secondary.FlatStyle = FlatStyle.Flat; secondary.BackColor = paper; secondary.ForeColor = ink; secondary.FlatAppearance.BorderColor = muted;
   fallback.LinkColor = accent;
   var side = new Panel { Dock = DockStyle.Left, Width = 300 };
   side.Paint += (s,e) => PaintSide(e.Graphics, side.ClientRectangle);
   var body = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(36,34,28,20), BackColor = paper };
   body.Controls.Add(new Label { Text = displayBrand, AutoSize = true, ForeColor = ink, Font = new Font("Segoe UI Semibold",12F), Margin = new Padding(0,0,0,0) });
   body.Controls.Add(title); body.Controls.Add(detail); body.Controls.Add(code);
   var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0,8,0,0) };
   actions.Controls.Add(primary); actions.Controls.Add(secondary); body.Controls.Add(actions); body.Controls.Add(fallback); body.Controls.Add(status);
   body.Controls.Add(new Label { Text = "Account approval happens in your browser. Windows asks for permission only when configuring this PC. Help at support@help.example", AutoSize = true, MaximumSize = new Size(390,0), Font = new Font("Segoe UI",8.5F), ForeColor = muted, Margin = new Padding(0,28,0,0) });
   Controls.Add(body); Controls.Add(side);
   primary.Click += async (s,e) => await Primary();
   // Precedence: installed opens the portal, then device recovery switches to code entry, then a
   // resumable pairing reopens its browser page, else a fresh sign-in starts.
   secondary.Click += async (s,e) => { if (installed != null) StoreApplication.OpenPortal(installed.Portal); else if (pairing?.NeedsDeviceRecovery == true) { manual = true; Render(); } else if (pairing?.CanResume == true) StoreApplication.OpenPortal(pairing.BrowserUri); else await Begin("signin"); };
   fallback.LinkClicked += (s,e) => Fallback();
   // Closing is refused while configuring; otherwise the token is cancelled so a pending browser
   // wait or configure call stops.
   FormClosing += (s,e) => { if (configuring) e.Cancel = true; else cancel.Cancel(); };
   // The busy check keeps a tick from overwriting texts while an operation is still running.
   timer.Tick += (s,e) => { if (!busy && installed != null) Render(); };
   if (!preview) timer.Start();
   Render();
  }
  void Render() {
   if (installed == null) {
    // A pairing that can neither resume nor recover is dropped, so the buttons return to the fresh
    // "Create account" and "Sign in" choices.
    if (pairing != null && !pairing.CanResume && !pairing.NeedsDeviceRecovery) pairing = null;
    title.Text = manual ? "Use a setup code" : "Protect this PC";
    detail.Text = manual ? "Copy the one-use Windows setup code from your account portal. The existing website setup flow remains available." : "Create your account or sign in. Finish your trial activation in your browser, then approve this PC. We will configure its VPN automatically.";
    primary.Text = manual ? "Configure this PC" : pairing?.NeedsDeviceRecovery == true ? "Open existing PC setup" : pairing?.CanResume == true ? "Resume setup" : "Create account";
    secondary.Text = pairing?.NeedsDeviceRecovery == true ? "Use setup code" : pairing?.CanResume == true ? "Open browser" : "Sign in";
    secondary.Visible = !manual; fallback.Text = manual ? "Back to browser setup" : "I already have a setup code"; code.Visible = manual; return;
   }
   // A non-null tunnel address for the installed connection counts as connected.
   bool connected = Machine.TunnelAddress(installed.Connection) != null;
   title.Text = connected ? "This PC is protected" : "Not connected";
   detail.Text = connected ? "Your " + displayBrand + " VPN is connected. Open your account to view protection and activity." : "Connect the VPN now, or review this PC's settings in your account.";
   primary.Text = connected ? "Open the portal" : "Connect now"; secondary.Text = "Account and settings"; fallback.Text = "Remove this app in Windows Settings";
  }
  async Task Primary() {
   if (installed != null) {
    if (Machine.TunnelAddress(installed.Connection) != null) { StoreApplication.OpenPortal(installed.Portal); return; }
    // Connect runs on the thread pool to keep the UI responsive, and its out result is ignored;
    // Render shows the outcome by checking the tunnel address again.
    await Work(async () => { await Task.Run(() => Machine.Connect(installed.Connection, out var ignored)); Render(); });
   } else if (manual) {
    // The code is trimmed and must match StoreProtocol.Capability before any configure work
    // starts.
    string entered = code.Text.Trim(); if (!StoreProtocol.Capability.IsMatch(entered)) { status.Text = "Copy a current setup code from the portal."; return; }
    await Work(() => Configure(() => StoreApplication.ConfigureCode(entered, Progress, cancel.Token)));
   } else if (pairing?.NeedsDeviceRecovery == true) StoreApplication.OpenPortal("https://portal.example/#/download/" + pairing.ApprovedDeviceId);
   else await Begin("signup");
  }
  async Task Begin(string entry) {
   // Setup is refused while another installation manages this PC, and no pairing is created.
   if (StoreApplication.LegacyInstallation() != null) { status.Text = "A protection app already manages this PC. Open that app, or remove its local setup before configuring this desktop app. Your existing protection has not changed."; return; }
   await Work(async () => {
    // A resumable pairing is reused as is; otherwise a new one is started off the UI thread.
    var resuming = pairing?.CanResume == true; if (!resuming) { pairing = await Task.Run(() => StorePairing.Start()); }
    cancel.Token.ThrowIfCancellationRequested();
    Progress("Match code " + pairing.Code + " in your browser. This app never receives your password.");
    // The entry parameter is appended only to a new pairing's URI, so a resumed browser page keeps
    // its original entry.
    StoreApplication.OpenPortal(pairing.BrowserUri + (resuming ? "" : "&entry=" + entry));
    // This waits until the browser approves the PC or the token is cancelled; cancellation reaches
    // Work as OperationCanceledException.
    var approved = await pairing.Wait(cancel.Token, Progress);
    Progress("Your " + StoreProtocol.BrandName(StoreProtocol.BrandId(approved)) + " account approved this PC.");
    await Configure(() => StoreApplication.ConfigureApproved(approved, Progress, cancel.Token));
   });
  }
  /// <summary>
  /// A canceled permission prompt only sets a status message, while other non-zero results throw
  /// SetupException so Work shows their message. The pairing is forgotten only on success.
  /// configuring is cleared before Close because the FormClosing handler would otherwise cancel the
  /// close.
  /// </summary>
  async Task Configure(Func<Task<int>> operation) { configuring = true; try { var result = await operation(); if (result == InstallCanceled) { status.Text = "Windows permission was canceled. Your account remains available. Start setup again when ready."; return; } if (result == AlreadyInstalled) throw new SetupException("This PC is already configured. Open the app again to view its status."); if (result == InstallAlreadyRunning) throw new SetupException("Another setup is already running. Wait for it to finish."); if (result != 0) throw new SetupException("Windows could not finish this PC's configuration. Use a new setup request to try again."); pairing = null; StorePairing.Forget(); Process.Start(new ProcessStartInfo(Machine.ProgramPath) { UseShellExecute = true }); configuring = false; Close(); } finally { configuring = false; } }
  async Task Work(Func<Task> operation) {
   // A second click during an operation returns at once; all inputs stay disabled until the
   // finally block.
   if (busy) return; busy = true; fallback.Enabled = code.Enabled = secondary.Enabled = primary.Enabled = false;
   // The IsDisposed checks below cover the window having closed while the operation was awaiting.
   try { await operation(); }
   catch (OperationCanceledException) { if (!IsDisposed) status.Text = "Setup was canceled."; }
   catch (Exception e) { if (!IsDisposed) status.Text = e is SetupException ? e.Message : "Setup could not complete. Start again or use your existing setup code."; }
   finally { busy = false; if (!IsDisposed) { fallback.Enabled = code.Enabled = secondary.Enabled = primary.Enabled = true; Render(); } }
  }
  /// <summary>
  /// This can be called off the UI thread, as with the Wait callback, so those calls are marshalled
  /// with BeginInvoke; nothing is set once the form is disposing.
  /// </summary>
  void Progress(string value) { if (IsDisposed || Disposing) return; if (InvokeRequired) BeginInvoke(new Action(() => Progress(value))); else status.Text = value; }
  /// <summary>
  /// When installed, this opens Windows app settings; otherwise it toggles code entry and clears
  /// the old status.
  /// </summary>
  void Fallback() { if (busy) return; if (installed != null) { Process.Start(new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true }); return; } manual = !manual; status.Text = ""; Render(); }
  void PaintSide(Graphics graphics, Rectangle area) {
   var resource = family ? "store-family.jpg" : "store-unlisted.jpg";
   using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) using (var image = Image.FromStream(stream)) {
    // The larger ratio makes the image cover the whole panel, centred and cropped. For a 300×550
    // panel and a 600×400 image, the ratios are 0.5 and 1.375, so the image is drawn 825×550 at x
    // = −262.5.
    float scale = Math.Max(area.Width / (float)image.Width, area.Height / (float)image.Height); graphics.DrawImage(image, area.X + (area.Width - image.Width * scale) / 2F, area.Y + (area.Height - image.Height * scale) / 2F, image.Width * scale, image.Height * scale);
   }
   // Alpha rises from 20 at the top to 225 at the bottom, darkening the lower image so the white
   // caption stays readable.
   using (var gradient = new LinearGradientBrush(area, Color.FromArgb(20,16,20,15), Color.FromArgb(225,16,20,15), LinearGradientMode.Vertical)) graphics.FillRectangle(gradient, area);
   // The caption sits 24 px in from each side, in a 140 px box that starts 160 px above the
   // bottom.
   using (var font = new Font("Georgia", family ? 20F : 25F)) using (var brush = new SolidBrush(Color.White)) graphics.DrawString(family ? "Protection for every\ndevice at home." : "A public life.\nA private\nconnection.", font, brush, new RectangleF(24, area.Bottom - 160, area.Width - 48, 140));
  }
  /// <summary>
  /// The form is shown at −4000,−4000 outside the taskbar, and DoEvents lets it lay out and paint
  /// before capture. It always returns 0.
  /// </summary>
  internal static int Preview(string path) { using (var form = new StoreForm(true)) { form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-4000, -4000); form.ShowInTaskbar = false; form.Show(); Application.DoEvents(); using (var bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height)) { form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.ClientSize)); bitmap.Save(path); } } return 0; }
  /// <summary>
  /// Cancelling before disposal ends any wait still using the token.
  /// </summary>
  protected override void Dispose(bool disposing) { if (disposing) { timer.Dispose(); cancel.Cancel(); cancel.Dispose(); } base.Dispose(disposing); }
 }
}
