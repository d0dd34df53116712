/*
 * Runs a five-page wizard whose current page is the index _step: RenderStep rebuilds the sidebar
 * and content area for it, and NextAsync does the page's work before moving on. Page 1 signs in,
 * page 2 binds a project, page 3 connects the AdScanner to AD, and the last page loads OUs, then
 * scans the checked ones and uploads the result. The form's AgentConfig is shared with its
 * ApiClient, so the key, project and agent id stored by the earlier pages are what the upload
 * sends.
 */
namespace EntraMigrationAgent;

public sealed class MainForm : Form
{
    private readonly AgentConfig _config = new();
    private readonly AdScanner _scanner = new();
    private readonly ApiClient _api;

    private readonly Panel _sidebar = new();
    private readonly Panel _content = new();
    private readonly Button _previous = new();
    private readonly Button _next = new();
    private readonly Label _title = new();
    private readonly Label _status = new();
    /// <summary>
    /// Index into _steps, from 0 to 4; only the Previous handler and NextAsync change it.
    /// </summary>
    private int _step;

    /// <summary>
    /// Recreated by each page's render method, so each field holds the control from the last render
    /// of its page; NextAsync reads only the fields of the page on show.
    /// </summary>
    private TextBox _backendUrl = null!;
    private TextBox _signInApiKey = null!;
    private TextBox _apiKey = null!;
    private TextBox _project = null!;
    private TextBox _adServer = null!;
    private TextBox _adUser = null!;
    private TextBox _adPass = null!;
    private TextBox _adDomain = null!;
    private CheckBox _ldaps = null!;
    private TreeView _ouTree = null!;

    // Dark theme colors
    private static readonly Color BgMain = Color.FromArgb(18, 18, 18);
    private static readonly Color BgSidebar = Color.FromArgb(28, 28, 28);
    private static readonly Color BgNav = Color.FromArgb(24, 24, 24);
    private static readonly Color BgInput = Color.FromArgb(38, 38, 38);
    private static readonly Color Accent = Color.FromArgb(99, 179, 237);
    private static readonly Color FgPrimary = Color.FromArgb(230, 230, 230);
    private static readonly Color FgMuted = Color.FromArgb(120, 120, 120);
    private static readonly Color Border = Color.FromArgb(55, 55, 55);

    /// <summary>
    /// The order sets the page numbers: each name's index is the _step value that RenderStep and
    /// NextAsync switch on.
    /// </summary>
    private readonly string[] _steps = ["Start", "Sign In", "Enter API", "AD Login", "OU's Selection"];

    public MainForm()
    {
        _api = new ApiClient(_config);
        Text = "EvteDor Migration Agent 1.1.0";
        Size = new Size(980, 620);
        MinimumSize = new Size(860, 540);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = BgMain;
        ForeColor = FgPrimary;

        BuildShell();
        RenderStep();
    }

    private void BuildShell()
    {
        _content.Dock = DockStyle.Fill;
        _content.Padding = new Padding(35, 30, 35, 10);
        _content.BackColor = BgMain;

        // Bottom nav bar
        var nav = new Panel { Dock = DockStyle.Bottom, Height = 55, BackColor = BgNav };
        _status.AutoSize = false;
        _status.Width = 400;
        _status.Height = 24;
        _status.Left = 10;
        _status.Top = 15;
        _status.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _status.ForeColor = FgMuted;

        StyleButton(_previous);
        _previous.Text = "Previous";
        _previous.Width = 120;
        _previous.Height = 36;
        _previous.Top = 10;
        _previous.Anchor = AnchorStyles.Right;
        // RenderStep also disables this button on the first page; the check keeps _step from going
        // below 0.
        _previous.Click += (_, _) => { if (_step > 0) { _step--; RenderStep(); } };

        StyleButton(_next);
        _next.Text = "Next";
        _next.Width = 120;
        _next.Height = 36;
        _next.Top = 10;
        _next.Anchor = AnchorStyles.Right;
        _next.Click += async (_, _) => await NextAsync();

        nav.Controls.AddRange([_previous, _next, _status]);
        nav.SizeChanged += (_, _) =>
        {
            // Keeps both buttons a fixed distance from the right edge: at a bar width of 800,
            // Previous sits at 540 and Next at 670, ending 10 pixels short of the edge.
            _previous.Left = nav.Width - 260;
            _next.Left = nav.Width - 130;
        };

        // Sidebar
        _sidebar.Dock = DockStyle.Left;
        _sidebar.Width = 180;
        _sidebar.BackColor = BgSidebar;

        // Docked controls are laid out from the last added to the first, so the sidebar and bottom
        // bar take their space before _content fills what is left.
        Controls.Add(_content);
        Controls.Add(nav);
        Controls.Add(_sidebar);
    }

    private void RenderSidebar()
    {
        // Rebuilt on every page change so only the current step is bold and in the accent colour;
        // labels sit 48 pixels apart, which puts the last one at top 227.
        _sidebar.Controls.Clear();
        for (int i = 0; i < _steps.Length; i++)
        {
            var lbl = new Label
            {
                Text = _steps[i],
                Left = 22,
                Top = 35 + (i * 48),
                Width = 140,
                Height = 28,
                ForeColor = i == _step ? Accent : FgMuted,
                Font = new Font("Segoe UI", 10, i == _step ? FontStyle.Bold : FontStyle.Regular)
            };
            _sidebar.Controls.Add(lbl);
        }

        // This label's position comes from the form's height, not the sidebar's: at a height of
        // 620 it sits at 525, and its anchor keeps it near the bottom.
        var help = new Label
        {
            Text = "ⓘ  Help Center",
            Left = 18,
            Top = Height - 95,
            Width = 150,
            Height = 28,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
            ForeColor = FgMuted
        };
        _sidebar.Controls.Add(help);
    }

    private void RenderStep()
    {
        // Every page change throws away the old inputs, so values typed on a page are lost on
        // leaving it unless the config prefills them.
        _content.Controls.Clear();
        RenderSidebar();
        _previous.Enabled = _step > 0;
        // On the last step Next is labelled Finish and ends the wizard.
        _next.Text = _step == _steps.Length - 1 ? "Finish" : "Next";
        _status.Text = "";

        _title.Text = _steps[_step];
        _title.Font = new Font("Segoe UI", 15, FontStyle.Bold);
        _title.Left = 0;
        _title.Top = 0;
        _title.Width = 500;
        _title.Height = 40;
        _title.ForeColor = FgPrimary;
        _title.BackColor = BgMain;
        // The one title label is reused on every page and added back after the clear.
        _content.Controls.Add(_title);

        switch (_step)
        {
            case 0:
                RenderStart();
                break;
            case 1:
                RenderSignIn();
                break;
            case 2:
                RenderApi();
                break;
            case 3:
                RenderAdLogin();
                break;
            case 4:
                RenderOuSelection();
                break;
        }
    }

    private void StyleButton(Button btn)
    {
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderColor = Border;
        btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(50, 50, 50);
        btn.BackColor = BgInput;
        btn.ForeColor = FgPrimary;
        btn.Font = new Font("Segoe UI", 9);
        btn.Cursor = Cursors.Hand;
    }

    private Button MakeButton(string text, int left, int top, int width = 150, int height = 35)
    {
        var btn = new Button { Text = text, Left = left, Top = top, Width = width, Height = height };
        StyleButton(btn);
        return btn;
    }

    /// <summary>
    /// Named like the control type, but calls such as Label(text, top) reach this helper, while new
    /// Label still builds the control directly.
    /// </summary>
    private Label Label(string text, int top) => new()
    {
        Text = text,
        Left = 0,
        Top = top,
        Width = 250,
        Height = 24,
        Font = new Font("Segoe UI", 9, FontStyle.Bold),
        ForeColor = FgPrimary,
        BackColor = BgMain
    };

    /// <summary>
    /// Builds an input box at the left edge of the content area; setting password masks the text
    /// with the system password character.
    /// </summary>
    private TextBox TextBox(string text, int top, bool password = false)
    {
        return new TextBox
        {
            Text = text,
            Left = 0,
            Top = top,
            Width = 470,
            Height = 30,
            UseSystemPasswordChar = password,
            BackColor = BgInput,
            ForeColor = FgPrimary,
            BorderStyle = BorderStyle.FixedSingle
        };
    }

    private void RenderStart()
    {
        var heading = new Label
        {
            Text = "Cloud Entra Migration Agent",
            Left = 0,
            Top = 70,
            Width = 600,
            Height = 40,
            Font = new Font("Segoe UI", 18, FontStyle.Bold),
            ForeColor = FgPrimary,
            BackColor = BgMain
        };
        var intro = new Label
        {
            Text = "This Windows agent connects to on-prem Active Directory, scans selected OUs, and securely sends users, groups, and computers to your cloud migration project.",
            Left = 0,
            Top = 125,
            Width = 650,
            Height = 70,
            ForeColor = FgMuted,
            BackColor = BgMain
        };
        _content.Controls.Add(heading);
        _content.Controls.Add(intro);
    }

    private void RenderSignIn()
    {
        _content.Controls.Add(Label("Backend URL", 70));
        // Prefilled with the configured backend URL, while the API key box starts empty on each
        // visit.
        _backendUrl = TextBox(_config.BackendBaseUrl, 95);
        _content.Controls.Add(_backendUrl);
        _content.Controls.Add(Label("API Key", 145));
        _signInApiKey = TextBox("", 170);
        _content.Controls.Add(_signInApiKey);
    }

    private void RenderApi()
    {
        var hint = new Label
        {
            Text = "Enter the API key to bind the project",
            Left = 0,
            Top = 65,
            Width = 450,
            Height = 25,
            ForeColor = FgMuted,
            BackColor = BgMain
        };
        _content.Controls.Add(hint);
        _content.Controls.Add(Label("API Key", 100));
        // Prefills from config: the signed-in key at first, and what was last bound on returning.
        _apiKey = TextBox(_config.ApiKey ?? "", 125);
        _content.Controls.Add(_apiKey);
        _content.Controls.Add(Label("Project", 175));
        _project = TextBox(_config.ProjectName ?? "", 200);
        _content.Controls.Add(_project);
    }

    private void RenderAdLogin()
    {
        _content.Controls.Add(Label("AD Server URL / Domain Controller", 70));
        // Every AD field, the password included, starts empty on each visit to this page.
        _adServer = TextBox("", 95);
        _content.Controls.Add(_adServer);

        _content.Controls.Add(Label("Username", 145));
        _adUser = TextBox("", 170);
        _content.Controls.Add(_adUser);

        _content.Controls.Add(Label("Password", 220));
        _adPass = TextBox("", 245, true);
        _content.Controls.Add(_adPass);

        _content.Controls.Add(Label("Domain", 295));
        _adDomain = TextBox("", 320);
        _content.Controls.Add(_adDomain);

        // NextAsync reads this box to set both SSL and the port: 636 when ticked, 389 when not.
        _ldaps = new CheckBox
        {
            Text = "Use LDAPS / port 636",
            Left = 0,
            Top = 365,
            Width = 200,
            ForeColor = FgPrimary,
            BackColor = BgMain
        };
        _content.Controls.Add(_ldaps);
    }

    private void RenderOuSelection()
    {
        // Stays empty until Load OUs fills it with one checkable root node per DN.
        _ouTree = new TreeView
        {
            Left = 0,
            Top = 70,
            Width = 520,
            Height = 360,
            CheckBoxes = true,
            BackColor = BgInput,
            ForeColor = FgPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            LineColor = Border
        };
        _content.Controls.Add(_ouTree);

        var loadOus = MakeButton("Load OUs", 550, 70, 150, 35);
        loadOus.Click += (_, _) => LoadOus();
        _content.Controls.Add(loadOus);

        var scan = MakeButton("Start Scan and Transmit", 550, 115, 180, 35);
        scan.Click += async (_, _) => await ScanAndTransmitAsync();
        _content.Controls.Add(scan);

        var log = MakeButton("Detailed Log", 550, 160, 150, 35);
        // Shows only the current status bar text, such as the last load or upload result.
        log.Click += (_, _) => MessageBox.Show(_status.Text, "Detailed Log");
        _content.Controls.Add(log);
    }

    private async Task NextAsync()
    {
        // Next stays off while a request is pending, so a second click can't advance twice.
        _next.Enabled = false;
        try
        {
            // Only the AD page sets a message here; page 0 and the last page do no work before
            // advancing or closing.
            var status = "";
            if (_step == 1)
            {
                // The URL is stored before the attempt, so it stays in the config even when
                // sign-in fails.
                _config.BackendBaseUrl = _backendUrl.Text.Trim();
                if (!await _api.SignInAsync(_signInApiKey.Text.Trim()))
                {
                    MessageBox.Show("Sign-in failed.");
                    // Returning keeps the user on this page, and the finally block re-enables
                    // Next.
                    return;
                }
            }
            else if (_step == 2)
            {
                if (!await _api.BindProjectAsync(_apiKey.Text.Trim(), _project.Text.Trim()))
                {
                    MessageBox.Show("Project binding failed.");
                    return;
                }
            }
            else if (_step == 3)
            {
                var settings = new AdConnectionSettings
                {
                    Server = _adServer.Text.Trim(),
                    Username = _adUser.Text.Trim(),
                    Password = _adPass.Text,
                    Domain = _adDomain.Text.Trim(),
                    UseSsl = _ldaps.Checked,
                    Port = _ldaps.Checked ? 636 : 389
                };

                // Runs synchronously on the UI thread; a failed bind or base DN lookup throws into
                // the catch below, and the page stays put.
                _scanner.Connect(settings);
                status = $"Connected to AD. Base DN: {_scanner.BaseDn}";
            }

            // Advances up to the last page; there, Finish ends the wizard.
            if (_step < _steps.Length - 1)
            {
                _step++;
                RenderStep();
                // Set after RenderStep, which clears the bar, so the next page shows it.
                _status.Text = status;
            }
            else
            {
                Close();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Agent Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _next.Enabled = true;
        }
    }

    private void LoadOus()
    {
        try
        {
            // Each load replaces the tree, which drops any earlier checks.
            _ouTree.Nodes.Clear();
            foreach (var dn in _scanner.GetOrganizationalUnits())
            {
                // Nodes stay flat, so checking one doesn't check the DNs below it; the subtree
                // search in ScanObjects still covers them.
                _ouTree.Nodes.Add(new TreeNode(dn) { Tag = dn });
            }

            _status.Text = $"Loaded {_ouTree.Nodes.Count} OUs/containers.";
        }
        catch (Exception ex)
        {
            // Loading before a successful AD connection lands here with the not-connected message
            // from AdScanner.
            MessageBox.Show(ex.Message, "OU Load Error");
        }
    }

    private async Task ScanAndTransmitAsync()
    {
        try
        {
            // Only root nodes are read, which covers every node since LoadOus adds no children;
            // blank tags are dropped.
            var selected = _ouTree.Nodes.Cast<TreeNode>()
                .Where(n => n.Checked)
                .Select(n => n.Tag?.ToString() ?? "")
                .Where(x => x.Length > 0)
                .ToList();

            if (selected.Count == 0)
            {
                MessageBox.Show("Select at least one OU/container.");
                return;
            }

            // The scan runs synchronously and only the upload is awaited. An upload that throws,
            // rather than returning false, is reported through the catch below.
            var objects = _scanner.ScanObjects(selected);
            var ok = await _api.UploadScanAsync(objects);

            _status.Text = ok
                ? $"Uploaded {objects.Count} AD objects successfully."
                : $"Scan completed, but upload failed. Objects scanned: {objects.Count}.";

            MessageBox.Show(_status.Text);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Scan Error");
        }
    }
}
