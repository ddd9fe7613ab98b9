/*
 * Builds a fixed-size licence dialog from a status and a policy. The status state picks a coloured
 * badge, the status message sits below it, and a two-column grid lists licence fields alongside
 * this computer's domains and name, the licence file path and the policy mode. A copy button puts
 * a plain-text summary on the clipboard. Controls use absolute positions at the 96-dpi layout,
 * with DPI autoscaling applied to them.
 */
using WelveVo.Licensing;

namespace WelveVo.UI;

/// <summary>License status / details window.</summary>
internal sealed class LicenseForm : Form
{
    public LicenseForm(LicenseStatus st, WelveVo.Core.SecurityPolicy policy)
    {
        Text = "WelveVo – Licence";
        Icon = Theme.AppIcon();
        Font = Theme.Base;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(560, 430);
        BackColor = Theme.Card;
        Theme.ApplyWindowChrome(this, Color.White);

        // Any state not listed here falls through to the red "NOT LICENSED" badge.
        var (badge, badgeColor) = st.State switch
        {
            LicenseState.Valid => ("LICENSED", Theme.Success),
            LicenseState.ExpiringSoon => ("EXPIRING SOON", Theme.Warning),
            LicenseState.GracePeriod => ("GRACE PERIOD", Theme.Warning),
            LicenseState.NotActivated => ("SERVER NOT ACTIVATED", Theme.Danger),
            LicenseState.ServerLimit => ("SERVER LIMIT REACHED", Theme.Danger),
            LicenseState.SeatsFull => ("ALL SEATS IN USE", Theme.Danger),
            LicenseState.Revoked => ("REVOKED", Theme.Danger),
            _ => ("NOT LICENSED", Theme.Danger),
        };

        var badgeLbl = Theme.Badge(badge, badgeColor);
        badgeLbl.Location = new Point(20, 20);

        var detail = new Label { Text = st.Message, Location = new Point(20, 58), Size = new Size(520, 44),
            ForeColor = Theme.Text };

        var grid = new TableLayoutPanel { Location = new Point(20, 106), Size = new Size(520, 250), ColumnCount = 2, AutoSize = false };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The grid has two columns, so each call adds one row, key then value, and the call order
        // is the display order; a null or blank value shows as a dash.
        void Row(string k, string? v)
        {
            grid.Controls.Add(new Label { Text = k, ForeColor = Theme.Muted, AutoSize = true, Margin = new Padding(0, 4, 0, 4) });
            grid.Controls.Add(new Label { Text = string.IsNullOrWhiteSpace(v) ? "—" : v, AutoSize = true,
                MaximumSize = new Size(360, 0), Margin = new Padding(0, 4, 0, 4), Font = Theme.Bold });
        }

        // When Data is null every licence row shows a dash, while the computer, file and policy
        // rows still fill in.
        var d = st.Data;
        Row("Licensed to", d?.Customer);
        Row("Licence ID", d?.LicenseId);
        Row("Edition", d?.Edition);
        Row("Seats", d == null ? null : d.Seats.ToString());
        Row("Expires", d?.ExpiresUtc.ToString("dd MMMM yyyy"));
        // An empty domain list is shown as "Any".
        Row("Licensed domains", d == null ? null : (d.Domains.Count == 0 ? "Any" : string.Join(", ", d.Domains)));
        Row("This computer", $"{string.Join(" / ", LicenseManager.CurrentDomains())}  •  {Environment.MachineName}");
        // With no path on the status, the default ProgramData location is shown.
        Row("Licence file", st.Path ?? LicenseManager.DefaultProgramDataPath);
        Row("IT policy", policy.IsPolicyManaged ? "Managed by Group Policy" : "Default settings");

        var close = Theme.MakeButton("Close", accent: true); close.DialogResult = DialogResult.OK;
        close.Location = new Point(460, 380);  // at the 96-dpi reference layout scale
        var copyBtn = Theme.MakeButton("Copy details", accent: false); copyBtn.Location = new Point(20, 380);
        copyBtn.Click += (_, _) =>
        {
            // Any exception from the clipboard is swallowed, so a failed copy does nothing.
            try { Clipboard.SetText($"WelveVo licence\r\nState: {st.State}\r\n{st.Message}\r\nID: {d?.LicenseId}\r\nCustomer: {d?.Customer}\r\nComputer: {Environment.MachineName}\r\nDomains: {string.Join(", ", LicenseManager.CurrentDomains())}"); } catch { /* ignore */ }
        };
        // Enter and Escape both trigger Close, which ends the dialog with OK.
        AcceptButton = close; CancelButton = close;
        Controls.AddRange(new Control[] { badgeLbl, detail, grid, copyBtn, close });
    }
}
