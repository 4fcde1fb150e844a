/*
 * Runs a Windows Forms setup window that inspects the local RustDesk install, LAN and Tailscale
 * addresses and firewall state, installs RustDesk on request, then applies settings and registers
 * the PC with a management server. The constructor builds the controls, fills the inputs from
 * Program.LoadBundledOrSavedConfig, and runs a first status scan. The two long actions,
 * download-and-install and configure-and-register, run on thread-pool workers. They talk back to
 * the UI only through Log, SetBusy and BeginInvoke. The isBusy flag, set synchronously on the UI
 * thread before each worker is queued, keeps those actions from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DeskHubSetup
{
    /// <summary>
    /// The window collects device details for registration, and every system-level operation is
    /// delegated to SystemHelper, ApiClient and Program.
    /// </summary>
    public class SetupForm : Form
    {
        // GUI Controls
        private Label lblRustDeskStatus;
        private Label lblLanIpVal;
        private Label lblTailscaleVal;
        private Label lblFirewallVal;

        private Button btnInstallRustDesk;
        private Button btnRefreshInfo;

        private TextBox txtName;
        private ComboBox cmbGroup;
        private TextBox txtPassword;
        private Button btnTogglePass;
        private TextBox txtNotes;

        private TextBox txtServerUrl;
        private TextBox txtEnrollCode;

        private CheckBox chkDirectIp;
        private CheckBox chkSyncPass;
        private CheckBox chkBootTask;

        private ProgressBar progressBar;
        private TextBox txtLog;
        private Button btnGuide;
        private Button btnCopyInfo;
        private Button btnApply;

        /// <summary>
        /// isBusy is written only on the UI thread, either directly by SetBusy or through its
        /// BeginInvoke hop. The click handlers read it there to refuse a second start while a
        /// worker runs.
        /// </summary>
        private bool isBusy = false;
        /// <summary>
        /// These values are cached by the last RefreshSystemStatus and read by the copy button.
        /// Apply re-queries fresh values instead of using these.
        /// </summary>
        private string detectedRustDeskId = "";
        private string detectedLanIp = "";
        private string detectedTailscaleIp = "";

        /// <summary>
        /// BuildUi must run before LoadInitialConfig and RefreshSystemStatus, because both write
        /// into controls it creates and would hit null fields otherwise.
        /// </summary>
        public SetupForm()
        {
            Text = "DeskHub PC Setup — console.example";
            Size = new Size(570, 720);
            MinimumSize = new Size(540, 680);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(245, 247, 251);
            Font = new Font("Segoe UI", 9.5f);
            // If the executable's icon cannot be extracted, the exception is swallowed and the
            // form keeps its default icon.
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch {}

            BuildUi();
            LoadInitialConfig();
            RefreshSystemStatus();
        }

        /// <summary>
        /// Controls use absolute Locations inside group boxes, plus Anchor flags so widths stretch
        /// with the window. Changing one row's size or position usually means shifting everything
        /// below it.
        /// </summary>
        private void BuildUi()
        {
            // 1. Top Header Bar
            var headerPanel = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.FromArgb(11, 17, 32), Padding = new Padding(18, 12, 18, 10) };
            var lblTitle = new Label { Text = "DeskHub PC Setup", ForeColor = Color.White, Font = new Font("Segoe UI", 15f, FontStyle.Bold), AutoSize = true, Location = new Point(18, 12) };
            var lblSub = new Label { Text = "Cấu hình RustDesk LAN trực tiếp (Direct IP) & kết nối nhanh tới console.example", ForeColor = Color.FromArgb(148, 163, 184), Font = new Font("Segoe UI", 9f), AutoSize = true, Location = new Point(19, 43) };
            var lineGreen = new Panel { Dock = DockStyle.Bottom, Height = 3, BackColor = Color.FromArgb(16, 185, 129) };
            headerPanel.Controls.Add(lblTitle);
            headerPanel.Controls.Add(lblSub);
            headerPanel.Controls.Add(lineGreen);
            Controls.Add(headerPanel);

            // 2. Main Content Area
            var contentPanel = new Panel { Location = new Point(0, 76), Size = new Size(ClientSize.Width, ClientSize.Height - 134), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Padding = new Padding(16, 12, 16, 8), AutoScroll = true };
            // The content panel's height is the client height minus 134, which is the 76-pixel
            // header plus the 58-pixel footer. Anchoring on all four sides lets it grow with the
            // window, and AutoScroll covers a short window.
            Controls.Add(contentPanel);

            // GROUP 1: System Status
            var grpStatus = new GroupBox { Text = "1. Trạng thái máy tính hiện tại", Location = new Point(16, 10), Size = new Size(520, 126), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42) };
            
            // These two fonts are shared by every status row, input row, label and checkbox below,
            // so one change restyles them all.
            Font fNormal = new Font("Segoe UI", 9.2f, FontStyle.Regular);
            Font fBold = new Font("Segoe UI", 9.2f, FontStyle.Bold);

            // The y offsets 26, 50, 74 and 98 space the rows 24 pixels apart. The out parameter
            // assigns the value label to its field, so later code can update the text.
            AddStatusRow(grpStatus, "RustDesk:", 26, out lblRustDeskStatus, fNormal, fBold);
            AddStatusRow(grpStatus, "IP LAN nội bộ:", 50, out lblLanIpVal, fNormal, fBold);
            AddStatusRow(grpStatus, "IP Tailscale:", 74, out lblTailscaleVal, fNormal, fBold);
            AddStatusRow(grpStatus, "Firewall 21118:", 98, out lblFirewallVal, fNormal, fBold);

            btnInstallRustDesk = new Button { Text = "Tải & Cài RustDesk", Location = new Point(360, 22), Size = new Size(146, 30), Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = Color.FromArgb(2, 132, 199), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.8f, FontStyle.Bold), Cursor = Cursors.Hand };
            btnInstallRustDesk.FlatAppearance.BorderSize = 0;
            btnInstallRustDesk.Click += BtnInstallRustDesk_Click;

            btnRefreshInfo = new Button { Text = "Làm mới", Location = new Point(422, 86), Size = new Size(84, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = Color.White, ForeColor = Color.FromArgb(30, 41, 59), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.8f), Cursor = Cursors.Hand };
            btnRefreshInfo.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            btnRefreshInfo.Click += (s, e) => RefreshSystemStatus();

            grpStatus.Controls.Add(btnInstallRustDesk);
            grpStatus.Controls.Add(btnRefreshInfo);
            contentPanel.Controls.Add(grpStatus);

            // GROUP 2: Device Registration Info
            var grpReg = new GroupBox { Text = "2. Thông tin đăng ký lên console.example", Location = new Point(16, 144), Size = new Size(520, 222), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42) };

            // Registration rows step down by 32 pixels from y=26, landing at 26, 58, 90, 122, 154
            // and 186. That is why the group box is 222 high. Each label sits at y+3 to line up
            // with its input.
            int y = 26;
            // Row 1: Name
            txtName = AddInputRow(grpReg, "Tên máy hiển thị:", y, 360, fNormal);
            y += 32;

            // Row 2: Group
            var lblGrp = new Label { Text = "Nhóm máy:", Location = new Point(14, y + 3), AutoSize = true, Font = fNormal };
            cmbGroup = new ComboBox { Location = new Point(146, y), Size = new Size(360, 24), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Font = fNormal };
            // The group box is a plain ComboBox, not a DropDownList, so its Text may be any typed
            // value. These items are only suggestions.
            cmbGroup.Items.AddRange(new object[] { "Văn phòng", "Xưởng", "CNC", "Nhà", "Kho", "Chung" });
            grpReg.Controls.Add(lblGrp);
            grpReg.Controls.Add(cmbGroup);
            y += 32;

            // Row 3: Password
            var lblPass = new Label { Text = "Mật khẩu cố định:", Location = new Point(14, y + 3), AutoSize = true, Font = fNormal };
            // The password starts masked and LoadInitialConfig never fills it. An empty box means
            // Apply leaves the current RustDesk password untouched.
            txtPassword = new TextBox { Location = new Point(146, y), Size = new Size(292, 24), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Font = fNormal, UseSystemPasswordChar = true };
            btnTogglePass = new Button { Text = "Hiện", Location = new Point(444, y - 1), Size = new Size(62, 26), Anchor = AnchorStyles.Top | AnchorStyles.Right, FlatStyle = FlatStyle.Flat, BackColor = Color.White, Font = new Font("Segoe UI", 8.5f), Cursor = Cursors.Hand };
            btnTogglePass.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            // A single flag drives both the masking and the button caption, so the two cannot
            // drift apart.
            btnTogglePass.Click += (s, e) => { txtPassword.UseSystemPasswordChar = !txtPassword.UseSystemPasswordChar; btnTogglePass.Text = txtPassword.UseSystemPasswordChar ? "Hiện" : "Ẩn"; };
            grpReg.Controls.Add(lblPass);
            grpReg.Controls.Add(txtPassword);
            grpReg.Controls.Add(btnTogglePass);
            y += 32;

            // Row 4: Notes
            txtNotes = AddInputRow(grpReg, "Ghi chú (tùy chọn):", y, 360, fNormal);
            y += 32;

            // Row 5: Server URL
            txtServerUrl = AddInputRow(grpReg, "Địa chỉ quản lý:", y, 360, fNormal);
            y += 32;

            // Row 6: Enroll Code
            txtEnrollCode = AddInputRow(grpReg, "Mã đăng ký PC:", y, 360, fNormal);

            contentPanel.Controls.Add(grpReg);

            // GROUP 3: Options
            var grpOpt = new GroupBox { Text = "3. Tùy chọn tự động", Location = new Point(16, 374), Size = new Size(520, 96), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42) };
            // All three options start checked. Apply reads them once, before the worker starts, to
            // decide which steps run.
            chkDirectIp = new CheckBox { Text = "Bật Direct IP Access trong RustDesk & mở Windows Firewall cổng 21118 (LAN)", Location = new Point(14, 24), Size = new Size(494, 22), Font = fNormal, Checked = true };
            chkSyncPass = new CheckBox { Text = "Lưu mật khẩu cố định lên console.example để copy nhanh trên điện thoại", Location = new Point(14, 47), Size = new Size(494, 22), Font = fNormal, Checked = true };
            chkBootTask = new CheckBox { Text = "Tự cập nhật IP LAN khi khởi động Windows (chỉ gửi khi IP đổi, không chạy ngầm)", Location = new Point(14, 70), Size = new Size(494, 22), Font = fNormal, Checked = true };
            grpOpt.Controls.Add(chkDirectIp);
            grpOpt.Controls.Add(chkSyncPass);
            grpOpt.Controls.Add(chkBootTask);
            contentPanel.Controls.Add(grpOpt);

            // Logs & Progress bar
            progressBar = new ProgressBar { Location = new Point(16, 478), Size = new Size(520, 12), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Style = ProgressBarStyle.Continuous };
            contentPanel.Controls.Add(progressBar);

            // Log output is a read-only dark multiline box anchored on all sides, so it takes up
            // whatever height the window gains.
            txtLog = new TextBox { Location = new Point(16, 496), Size = new Size(520, 74), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.FromArgb(203, 213, 225), Font = new Font("Consolas", 8.8f), BorderStyle = BorderStyle.FixedSingle };
            contentPanel.Controls.Add(txtLog);

            // Footer Buttons
            var footerPanel = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.White, Padding = new Padding(16, 10, 16, 10) };
            var footerLine = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(226, 232, 240) };
            footerPanel.Controls.Add(footerLine);
            Controls.Add(footerPanel);

            btnGuide = new Button { Text = "Hướng dẫn", Location = new Point(16, 12), Size = new Size(102, 36), BackColor = Color.FromArgb(241, 245, 249), ForeColor = Color.FromArgb(30, 41, 59), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.2f, FontStyle.Bold), Cursor = Cursors.Hand };
            btnGuide.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            btnGuide.Click += BtnGuide_Click;

            btnCopyInfo = new Button { Text = "Copy thông tin", Location = new Point(126, 12), Size = new Size(116, 36), BackColor = Color.FromArgb(241, 245, 249), ForeColor = Color.FromArgb(30, 41, 59), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.2f, FontStyle.Bold), Cursor = Cursors.Hand };
            btnCopyInfo.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            btnCopyInfo.Click += BtnCopyInfo_Click;

            // Only btnApply, btnInstallRustDesk and btnRefreshInfo are disabled by SetBusy. The
            // guide and copy buttons stay usable while a worker runs.
            btnApply = new Button { Text = "Cấu hình & Đăng ký lên console.example", Location = new Point(256, 12), Size = new Size(280, 36), Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = Color.FromArgb(16, 185, 129), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Cursor = Cursors.Hand };
            btnApply.FlatAppearance.BorderSize = 0;
            btnApply.Click += BtnApply_Click;

            footerPanel.Controls.Add(btnGuide);
            footerPanel.Controls.Add(btnCopyInfo);
            footerPanel.Controls.Add(btnApply);
        }

        /// <summary>
        /// Adds a grey caption at x=14 and a bold value label at x=132 on the same line. The value
        /// label starts as "..." until RefreshSystemStatus fills it.
        /// </summary>
        private void AddStatusRow(GroupBox grp, string label, int top, out Label valLabel, Font normalFont, Font boldFont)
        {
            var lbl = new Label { Text = label, Location = new Point(14, top), AutoSize = true, Font = normalFont, ForeColor = Color.FromArgb(71, 85, 105) };
            valLabel = new Label { Text = "...", Location = new Point(132, top), AutoSize = true, Font = boldFont, ForeColor = Color.FromArgb(15, 23, 42) };
            grp.Controls.Add(lbl);
            grp.Controls.Add(valLabel);
        }

        /// <summary>
        /// Builds a caption and a stretching TextBox at x=146, then returns the box so the caller
        /// can keep it in a field. The label is shifted down 3 pixels to line up with the text.
        /// </summary>
        private TextBox AddInputRow(GroupBox grp, string label, int top, int width, Font font)
        {
            var lbl = new Label { Text = label, Location = new Point(14, top + 3), AutoSize = true, Font = font, ForeColor = Color.FromArgb(51, 65, 85) };
            var txt = new TextBox { Location = new Point(146, top), Size = new Size(width, 24), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Font = font };
            grp.Controls.Add(lbl);
            grp.Controls.Add(txt);
            return txt;
        }

        /// <summary>
        /// Each input falls back when the stored value is blank or whitespace. The name falls back
        /// to Environment.MachineName, the group to the first suggested group, and the server to
        /// the default URL. A null enroll code becomes an empty string.
        /// </summary>
        private void LoadInitialConfig()
        {
            AgentConfig cfg = Program.LoadBundledOrSavedConfig();
            txtName.Text = !string.IsNullOrWhiteSpace(cfg.device_name) ? cfg.device_name : Environment.MachineName;
            cmbGroup.Text = !string.IsNullOrWhiteSpace(cfg.group_name) ? cfg.group_name : "Văn phòng";
            txtServerUrl.Text = !string.IsNullOrWhiteSpace(cfg.server_url) ? cfg.server_url : "https://console.example";
            txtEnrollCode.Text = cfg.enroll_code ?? "";
        }

        /// <summary>
        /// Log can be called from the UI thread or a worker. Off the UI thread it re-posts itself
        /// with BeginInvoke and returns, so lines are appended asynchronously but in posting order.
        /// </summary>
        private void Log(string msg)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(Log), msg);
                return;
            }
            string line = string.Format("[{0:HH:mm:ss}] {1}", DateTime.Now, msg);
            // A newline goes before every line except the first, so the box never starts with a
            // blank line.
            if (txtLog.TextLength > 0) txtLog.AppendText(Environment.NewLine);
            txtLog.AppendText(line);
        }

        /// <summary>
        /// Like Log, this marshals itself onto the UI thread. Enabled flags and isBusy therefore
        /// change only there.
        /// </summary>
        private void SetBusy(bool busy, int progress)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<bool, int>(SetBusy), busy, progress);
                return;
            }
            isBusy = busy;
            btnApply.Enabled = !busy;
            btnInstallRustDesk.Enabled = !busy;
            btnRefreshInfo.Enabled = !busy;
            // The value is clamped to 0 through 100, the default ProgressBar range, so an
            // out-of-range value such as 110 shows as 100 instead of throwing.
            progressBar.Value = Math.Max(0, Math.Min(100, progress));
        }

        /// <summary>
        /// Runs synchronously on the UI thread, including from the constructor and from worker
        /// completions posted through BeginInvoke. It refreshes the detected fields and the four
        /// status labels, then logs a summary.
        /// </summary>
        private void RefreshSystemStatus()
        {
            string exePath = SystemHelper.FindRustDeskExe();
            detectedRustDeskId = SystemHelper.GetRustDeskId();
            detectedLanIp = SystemHelper.GetLanIp();
            detectedTailscaleIp = SystemHelper.GetTailscaleIp();
            bool fwOpen = SystemHelper.IsFirewallPortOpen(Program.DefaultLanPort);

            // An executable found with no ID yet shows an installed-but-not-opened message, and
            // the button switches to a grey reinstall caption. With no executable found, the
            // install colour and caption come back.
            if (!string.IsNullOrEmpty(exePath))
            {
                lblRustDeskStatus.Text = string.IsNullOrEmpty(detectedRustDeskId) ? "Đã cài (hãy mở RustDesk 1 lần để lấy ID)" : "Đã cài • ID: " + SystemHelper.FormatRustDeskId(detectedRustDeskId);
                lblRustDeskStatus.ForeColor = Color.FromArgb(5, 150, 105);
                btnInstallRustDesk.Text = "Cài lại RustDesk";
                btnInstallRustDesk.BackColor = Color.FromArgb(100, 116, 139);
            }
            else
            {
                lblRustDeskStatus.Text = "Chưa cài đặt RustDesk";
                lblRustDeskStatus.ForeColor = Color.FromArgb(220, 38, 38);
                btnInstallRustDesk.Text = "Tải & Cài RustDesk";
                btnInstallRustDesk.BackColor = Color.FromArgb(2, 132, 199);
            }

            lblLanIpVal.Text = string.IsNullOrEmpty(detectedLanIp) ? "(Không tìm thấy IP LAN)" : detectedLanIp;
            lblTailscaleVal.Text = string.IsNullOrEmpty(detectedTailscaleIp) ? "Chưa cài (không bắt buộc)" : detectedTailscaleIp;
            // The label text names port 21118, while the check itself uses Program.DefaultLanPort.
            lblFirewallVal.Text = fwOpen ? "Đã mở cổng LAN TCP/21118" : "Chưa mở (sẽ tự mở khi bấm Cấu hình)";
            lblFirewallVal.ForeColor = fwOpen ? Color.FromArgb(5, 150, 105) : Color.FromArgb(217, 119, 6);

            // Empty values are logged as placeholders, so a missing LAN IP or ID still gives a
            // readable line.
            Log(string.Format("Đã quét máy: LAN={0} | ID={1}", string.IsNullOrEmpty(detectedLanIp) ? "N/A" : detectedLanIp, string.IsNullOrEmpty(detectedRustDeskId) ? "Chưa có" : detectedRustDeskId));
        }

        /// <summary>
        /// Prefers a guide HTML file next to the executable. Otherwise the guide URL is built from
        /// the server box.
        /// </summary>
        private void BtnGuide_Click(object sender, EventArgs e)
        {
            string localHtml = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HUONG-DAN-KET-NOI.html");
            string targetUrl = File.Exists(localHtml) ? localHtml : txtServerUrl.Text.Trim().TrimEnd('/') + "/guide.html";
            try
            {
                // UseShellExecute hands either the file path or the URL to the shell's default
                // handler. Any failure is shown as a warning instead of propagating.
                Process.Start(new ProcessStartInfo(targetUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không mở được hướng dẫn: " + ex.Message, "DeskHub", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The name and group come from the inputs as typed. The IP and ID come from the last scan
        /// rather than a fresh one, so press refresh first if the machine's state has changed.
        /// </summary>
        private void BtnCopyInfo_Click(object sender, EventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Tên máy: " + txtName.Text.Trim());
            sb.AppendLine("Nhóm: " + cmbGroup.Text.Trim());
            sb.AppendLine("IP LAN: " + detectedLanIp);
            sb.AppendLine("RustDesk ID: " + SystemHelper.FormatRustDeskId(detectedRustDeskId));
            // The Tailscale line is added only when an address was detected. The LAN and ID lines
            // are always written, even when empty.
            if (!string.IsNullOrEmpty(detectedTailscaleIp)) sb.AppendLine("IP Tailscale: " + detectedTailscaleIp);
            Clipboard.SetText(sb.ToString());
            Log("Đã copy thông tin máy vào Clipboard.");
            MessageBox.Show("Đã sao chép thông tin máy tính!", "DeskHub", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Queues the download and install on a worker so the window stays responsive. Every UI
        /// update from the worker goes through Log, SetBusy or BeginInvoke.
        /// </summary>
        private void BtnInstallRustDesk_Click(object sender, EventArgs e)
        {
            if (isBusy) return;
            // Calling SetBusy here on the UI thread sets isBusy at once, so a second click before
            // the worker starts is already refused.
            SetBusy(true, 10);
            Log("Đang tìm bản cài RustDesk chính chủ mới nhất trên GitHub...");

            ThreadPool.QueueUserWorkItem(_ =>
            {
                string tag;
                try
                {
                    string url = SystemHelper.FetchLatestRustDeskDownloadUrl(out tag);
                    // With no download URL, the releases page opens in the browser instead, and
                    // the busy state is cleared before returning.
                    if (string.IsNullOrEmpty(url))
                    {
                        Log("Không lấy được link tải tự động từ GitHub. Đang mở trang tải trình duyệt...");
                        try { Process.Start(new ProcessStartInfo("https://github.com/rustdesk/rustdesk/releases/latest") { UseShellExecute = true }); } catch {}
                        SetBusy(false, 0);
                        return;
                    }

                    // The installer always goes to the same temp file name, so each run overwrites
                    // the previous download.
                    string tmpFile = Path.Combine(Path.GetTempPath(), "rustdesk-installer-x64.exe");
                    Log(string.Format("Đang tải RustDesk {0}...", tag));

                    using (WebClient wc = new WebClient())
                    {
                        wc.Headers.Add("User-Agent", "DeskHub-PC-Setup/1.0");
                        wc.DownloadProgressChanged += (s, ev) =>
                        {
                            // Download progress is mapped into the 10 to 70 band. At 50% download
                            // the bar shows 10 + 30 = 40, and at 100% it shows 70.
                            int p = 10 + (int)(ev.ProgressPercentage * 0.6);
                            SetBusy(true, p);
                        };
                        // Blocking on the task is acceptable here because this is a thread-pool
                        // thread, not the UI thread. Progress events still reach the bar through
                        // SetBusy.
                        wc.DownloadFileTaskAsync(new Uri(url), tmpFile).GetAwaiter().GetResult();
                    }

                    SetBusy(true, 75);
                    Log("Tải xong! Đang cài đặt RustDesk tự động (--silent-install)...");
                    // The installer exit code is only logged. Completion continues whatever its
                    // value.
                    int code = SystemHelper.RunProcessExitCode(tmpFile, "--silent-install", 120000);
                    Log(string.Format("Trình cài RustDesk hoàn tất (mã {0}). Đang đợi lấy RustDesk ID...", code));

                    // Polls for an ID up to 8 times, 1.5 seconds apart, so the wait is at most
                    // about 12 seconds. It stops at the first non-empty ID, and
                    // RefreshSystemStatus later reads the ID again itself.
                    for (int i = 0; i < 8; i++)
                    {
                        Thread.Sleep(1500);
                        string idNow = SystemHelper.GetRustDeskId();
                        if (!string.IsNullOrEmpty(idNow)) break;
                    }

                    // Deleting the installer is best effort. A locked or missing file is ignored.
                    try { File.Delete(tmpFile); } catch {}

                    SetBusy(false, 100);
                    // The rescan and the message box must run on the UI thread, so they are posted
                    // there after the busy state is cleared.
                    BeginInvoke(new Action(() =>
                    {
                        RefreshSystemStatus();
                        MessageBox.Show("Đã cài đặt RustDesk xong! Hãy bấm 'Cấu hình & Đăng ký lên console.example'.", "DeskHub", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }));
                }
                catch (Exception ex)
                {
                    // Any failure in download, install or polling lands here. The busy state is
                    // cleared so the buttons work again, and the message box is posted to the UI
                    // thread.
                    Log("Lỗi tải/cài RustDesk: " + ex.Message);
                    SetBusy(false, 0);
                    BeginInvoke(new Action(() => MessageBox.Show("Lỗi khi cài RustDesk: " + ex.Message, "DeskHub", MessageBoxButtons.OK, MessageBoxIcon.Error)));
                }
            });
        }

        /// <summary>
        /// Applies the selected options and optionally registers the device. Progress moves through
        /// 10, 30, 50, 70 and 100, and jumps from 10 straight to 70 when Direct IP is unchecked.
        /// </summary>
        private void BtnApply_Click(object sender, EventArgs e)
        {
            if (isBusy) return;

            // Every input is copied into a local before the worker starts, because the worker must
            // not read WinForms controls off the UI thread.
            string devName = txtName.Text.Trim();
            // A blank group becomes "Chung". Other text fields are trimmed.
            string grpName = string.IsNullOrWhiteSpace(cmbGroup.Text) ? "Chung" : cmbGroup.Text.Trim();
            // The password is taken untrimmed, so leading or trailing spaces are passed on as
            // typed.
            string pass = txtPassword.Text;
            string notes = txtNotes.Text.Trim();
            string serverUrl = txtServerUrl.Text.Trim();
            string enrollCode = txtEnrollCode.Text.Trim();
            bool doDirectIp = chkDirectIp.Checked;
            bool doSyncPass = chkSyncPass.Checked;
            bool doBootTask = chkBootTask.Checked;

            // The display name is the only field required up front. An empty server URL or enroll
            // code only skips registration later.
            if (string.IsNullOrEmpty(devName))
            {
                MessageBox.Show("Vui lòng nhập Tên máy hiển thị.", "DeskHub", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtName.Focus();
                return;
            }

            SetBusy(true, 10);
            Log("--- Bắt đầu cấu hình máy tính ---");

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    string msg = "";
                    // 1. Firewall & Direct IP
                    if (doDirectIp)
                    {
                        // The firewall rule and the RustDesk Direct IP setting both use
                        // Program.DefaultLanPort. Each helper's message is logged whether it
                        // succeeded or not, and neither result stops the later steps.
                        Log("[1/4] Mở Windows Firewall TCP/21118 (LAN Private)...");
                        SystemHelper.OpenFirewallPort(Program.DefaultLanPort, out msg);
                        Log("  -> " + msg);
                        SetBusy(true, 30);

                        Log("[2/4] Bật Direct IP Access trong RustDesk...");
                        SystemHelper.EnableRustDeskDirectIp(Program.DefaultLanPort, out msg);
                        Log("  -> " + msg);
                        SetBusy(true, 50);
                    }

                    // 2. Set Permanent Password
                    if (!string.IsNullOrEmpty(pass))
                    {
                        // The password is applied only when one was typed. An empty box keeps the
                        // existing RustDesk password.
                        Log("[3/4] Thiết lập mật khẩu cố định cho RustDesk...");
                        SystemHelper.SetRustDeskPassword(pass, out msg);
                        Log("  -> " + msg);
                    }
                    else
                    {
                        Log("[3/4] Không nhập mật khẩu mới -> giữ nguyên mật khẩu hiện tại của RustDesk.");
                    }
                    // The IP addresses and RustDesk ID are read again below, rather than taken
                    // from the cached fields. The report therefore reflects the state after the
                    // firewall, Direct IP and password steps.
                    SetBusy(true, 70);

                    // 3. Report to Server
                    string lanIp = SystemHelper.GetLanIp();
                    string tsIp = SystemHelper.GetTailscaleIp();
                    string rdId = SystemHelper.GetRustDeskId();
                    
                    bool registered = false;
                    string regAction, regPublicIp, regError;
                    string resultSummary = "";
                    
                    // Registration runs only when both the server URL and the enroll code are
                    // non-empty. Otherwise the skip message becomes the summary and no config,
                    // fingerprint or boot task is written.
                    if (!string.IsNullOrEmpty(serverUrl) && !string.IsNullOrEmpty(enrollCode))
                    {
                        Log(string.Format("[4/4] Đang đăng ký máy lên {0}...", serverUrl));
                        // The password is sent only when sync is checked. An empty typed password
                        // is sent as empty even when sync is on.
                        registered = ApiClient.ReportDevice(
                            serverUrl, enrollCode, devName, grpName,
                            lanIp, Program.DefaultLanPort, rdId, tsIp, 
                            doSyncPass ? pass : "", 
                            notes,
                            out regAction, out regPublicIp, out regError
                        );

                        // Config, fingerprint and boot task are written only after a successful
                        // report, so a failed registration leaves earlier saved files as they
                        // were.
                        if (registered)
                        {
                            resultSummary = string.Format("Đã đăng ký thành công ({0}) lên {1}!", regAction, serverUrl);
                            Log("  -> " + resultSummary);

                            // Save config file
                            AgentConfig saveCfg = new AgentConfig {
                                server_url = serverUrl,
                                enroll_code = enrollCode,
                                device_name = devName,
                                group_name = grpName,
                                lan_port = Program.DefaultLanPort
                            };
                            // Only the server, enroll code, name, group and port are saved. The
                            // password and notes are not written to the config.
                            Program.SaveAgentConfig(saveCfg);

                            // Cache fingerprint for bootstrap
                            string fp = string.Format("{0}|{1}|{2}|{3}|{4}|{5}", devName, grpName, lanIp, Program.DefaultLanPort, rdId, tsIp);
                            File.WriteAllText(Program.FingerprintPath, fp, Encoding.UTF8);

                            // Register Boot Task
                            if (doBootTask)
                            {
                                // The boot task is registered only on successful registration with
                                // the option checked. Its message is logged but does not change
                                // the summary.
                                SystemHelper.RegisterBootTask(out msg);
                                Log("  -> " + msg);
                            }
                        }
                        else
                        {
                            resultSummary = "Lỗi đăng ký lên server: " + regError;
                            Log("  -> " + resultSummary);
                        }
                    }
                    else
                    {
                        resultSummary = "Bỏ qua bước đăng ký online vì chưa nhập Mã đăng ký PC (bạn vẫn có thể tự thêm tay trên console.example).";
                        Log("[4/4] " + resultSummary);
                    }

                    // The busy state clears before the completion dialog is posted. Buttons come
                    // back even while the message box is still open.
                    SetBusy(false, 100);
                    BeginInvoke(new Action(() =>
                    {
                        RefreshSystemStatus();
                        string alertMsg = "Hoàn tất cấu hình máy tính!\n\n" +
                                          "• Tên máy: " + devName + "\n" +
                                          "• IP LAN: " + (string.IsNullOrEmpty(lanIp) ? "N/A" : lanIp) + "\n" +
                                          "• RustDesk ID: " + (string.IsNullOrEmpty(rdId) ? "Mở RustDesk để xem" : SystemHelper.FormatRustDeskId(rdId)) + "\n\n" +
                                          resultSummary;
                        // The icon is Information when registration succeeded or no enroll code
                        // was entered. Any other case, such as a failed report with an enroll
                        // code, shows Warning.
                        MessageBox.Show(alertMsg, "DeskHub — Thành công", MessageBoxButtons.OK, (registered || string.IsNullOrEmpty(enrollCode)) ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    }));
                }
                catch (Exception ex)
                {
                    // An unexpected exception, such as from writing the fingerprint file, ends the
                    // run here. Steps already done are not rolled back.
                    Log("Lỗi không mong muốn: " + ex.Message);
                    SetBusy(false, 0);
                    BeginInvoke(new Action(() => MessageBox.Show("Có lỗi xảy ra: " + ex.Message, "DeskHub", MessageBoxButtons.OK, MessageBoxIcon.Error)));
                }
            });
        }
    }
}
