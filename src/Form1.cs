/*
 * Shows a fixed site in a maximized window through an embedded WebView2 browser, with a back
 * button, a thin loading bar and a full-window status panel drawn over the page when loading
 * fails. The constructor builds the controls and leaves browser startup to the Load event.
 * InitializeBrowserAsync then wires the browser events that update the shared fields targetUrl and
 * downloadStarted. Each navigation result decides which screen ShowStatus fills, and statusAction
 * holds what that screen's button will do.
 */
using System.Drawing.Drawing2D;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JALLANOR;

public partial class Form1 : Form
{
    private const string SiteUrl = "https://shop.example/";

    private readonly WebView2 browser = new();
    private readonly ProgressBar loadingBar = new();
    private readonly ToolStrip toolbar = new();
    private readonly ToolStripButton backButton = new();
    private readonly TableLayoutPanel statusPanel = new();
    private readonly PictureBox statusImage = new();
    private readonly Label statusTitle = new();
    private readonly Label statusText = new();
    private readonly Button statusButton = new();
    /// <summary>
    /// Both images load while the form is being constructed, so a missing resource fails before any
    /// window appears.
    /// </summary>
    private readonly Image notFoundImage = LoadImage("NotFound.png");
    private readonly Image noInternetImage = LoadImage("NoInternet.png");
    /// <summary>
    /// Starts as a no-op, so the button's click handler never has a null delegate to call.
    /// </summary>
    private Action statusAction = () => { };
    /// <summary>
    /// Holds the URL of the last navigation that started, so Retry reloads the page that failed
    /// rather than the home page.
    /// </summary>
    private string targetUrl = SiteUrl;
    /// <summary>
    /// Set when a navigation turns into a download, so the failed completion that follows is not
    /// shown as a lost connection.
    /// </summary>
    private bool downloadStarted;

    public Form1()
    {
        InitializeComponent();

        Text = "JALLANOR";
        WindowState = FormWindowState.Maximized;

        browser.Dock = DockStyle.Fill;
        Controls.Add(browser);

        loadingBar.Dock = DockStyle.Top;
        loadingBar.Height = 4;
        loadingBar.Style = ProgressBarStyle.Marquee;
        loadingBar.MarqueeAnimationSpeed = 30;
        loadingBar.Visible = false;
        Controls.Add(loadingBar);

        backButton.Text = "← Back";
        backButton.ToolTipText = "Go back to the previous page (Alt+Left)";
        backButton.Enabled = false;
        backButton.Click += (s, e) =>
        {
            // CoreWebView2 stays null until InitializeBrowserAsync succeeds, so a click that comes
            // before then does nothing.
            if (browser.CoreWebView2?.CanGoBack == true) browser.CoreWebView2.GoBack();
        };
        toolbar.Items.Add(backButton);
        toolbar.Dock = DockStyle.Top;
        Controls.Add(toolbar);

        BuildStatusPanel();

        // Browser startup is asynchronous, so it waits for Load, when the window exists, instead
        // of running in the constructor.
        Load += async (sender, e) => await InitializeBrowserAsync();
    }

    private async Task InitializeBrowserAsync()
    {
        try
        {
            // Store browser data (cookies, saved passwords) outside the Program
            // Files folder, where a non-admin user cannot write.
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JALLANOR", "WebView2");
            CoreWebView2Environment env =
                await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);
            await browser.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            // A null button text hides the button, and a null image leaves the picture empty.
            // Returning here leaves this panel as the only thing shown.
            ShowStatus(null, "Something went wrong",
                "The web component (WebView2 Runtime) could not be started.\n" + ex.Message,
                null, () => { });
            return;
        }

        // Reached only after startup succeeded, so CoreWebView2 is not null here.
        CoreWebView2 core = browser.CoreWebView2;
        core.Settings.IsPasswordAutosaveEnabled = true;
        core.Settings.IsGeneralAutofillEnabled = true;

        core.NewWindowRequested += (s, e) =>
        {
            // Marking the request handled stops a popup window, and the link opens in this same
            // view instead.
            e.Handled = true;
            core.Navigate(e.Uri);
        };

        core.HistoryChanged += (s, e) => backButton.Enabled = core.CanGoBack;

        core.NavigationStarting += (s, e) =>
        {
            targetUrl = e.Uri;
            // A download that started outside a navigation must not hide this one's failure.
            downloadStarted = false;
            loadingBar.Visible = true;
        };

        core.NavigationCompleted += (s, e) =>
        {
            loadingBar.Visible = false;
            // WebView2 reports a 404 page as a successful navigation, so the status code is
            // checked before success. A failure that is neither a download nor a connectivity
            // error leaves the panel as it was.
            if (e.IsSuccess && e.HttpStatusCode == 404)
                ShowNotFound();
            else if (e.IsSuccess)
                statusPanel.Visible = false;
            else if (!downloadStarted && IsConnectivityError(e.WebErrorStatus))
                ShowNoInternet();
            // Cleared after every completion, so one download cannot hide a later navigation's
            // failure.
            downloadStarted = false;
        };

        core.DownloadStarting += (s, e) =>
        {
            downloadStarted = true;
            loadingBar.Visible = false;
        };

        core.Navigate(SiteUrl);
    }

    /// <summary>
    /// Unknown is included, so a failure with no clear cause also shows the no-internet screen.
    /// </summary>
    private static bool IsConnectivityError(CoreWebView2WebErrorStatus status) =>
        status is CoreWebView2WebErrorStatus.Unknown
            or CoreWebView2WebErrorStatus.ServerUnreachable
            or CoreWebView2WebErrorStatus.Timeout
            or CoreWebView2WebErrorStatus.ConnectionReset
            or CoreWebView2WebErrorStatus.Disconnected
            or CoreWebView2WebErrorStatus.CannotConnect
            or CoreWebView2WebErrorStatus.HostNameNotResolved;

    /// <summary>
    /// The name must match an embedded resource under JALLANOR.Resources, or Form1's construction
    /// throws.
    /// </summary>
    private static Image LoadImage(string name)
    {
        // Left open: GDI+ reads from the stream for as long as the image is drawn.
        Stream stream = typeof(Form1).Assembly
            .GetManifestResourceStream("JALLANOR.Resources." + name)!;
        return Image.FromStream(stream);
    }

    private void BuildStatusPanel()
    {
        statusPanel.Dock = DockStyle.Fill;
        statusPanel.BackColor = Color.FromArgb(250, 251, 253);
        statusPanel.Visible = false;
        statusPanel.ColumnCount = 1;
        statusPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row 0 takes all the height left over for the image. Rows 1 and 2 size themselves to the
        // title and the text, and row 3 keeps a fixed 90 pixels for the button.
        statusPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        statusPanel.RowStyles.Add(new RowStyle());
        statusPanel.RowStyles.Add(new RowStyle());
        statusPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));

        statusImage.Dock = DockStyle.Fill;
        statusImage.SizeMode = PictureBoxSizeMode.Zoom;

        // With no anchors, the label stays centred in its table cell.
        statusTitle.Anchor = AnchorStyles.None;
        statusTitle.AutoSize = true;
        statusTitle.Font = new Font("Segoe UI", 24F, FontStyle.Bold);
        statusTitle.ForeColor = Color.FromArgb(26, 29, 46);

        statusText.Anchor = AnchorStyles.None;
        statusText.AutoSize = true;
        statusText.Font = new Font("Segoe UI", 13F);
        statusText.ForeColor = Color.FromArgb(80, 86, 110);
        statusText.TextAlign = ContentAlignment.MiddleCenter;
        statusText.Padding = new Padding(0, 6, 0, 6);

        statusButton.Anchor = AnchorStyles.None;
        statusButton.FlatStyle = FlatStyle.Flat;
        statusButton.FlatAppearance.BorderSize = 0;
        statusButton.BackColor = Color.FromArgb(31, 122, 245);
        statusButton.ForeColor = Color.White;
        statusButton.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        statusButton.Cursor = Cursors.Hand;
        statusButton.Click += (s, e) => statusAction();
        statusButton.SizeChanged += (s, e) =>
        {
            // Two half-circle arcs of diameter d form the rounded ends. For 200×52 the arcs sit at
            // x=0 and x=148, each 52 wide, and closing the figure joins them with straight top and
            // bottom edges.
            int d = statusButton.Height;
            using var path = new GraphicsPath();
            path.AddArc(0, 0, d, d, 90, 180);
            path.AddArc(statusButton.Width - d, 0, d, d, 270, 180);
            path.CloseFigure();
            statusButton.Region = new Region(path);
        };
        // Set after the handler, so the pill shape applies to this first size too.
        statusButton.Size = new Size(200, 52);

        statusPanel.Controls.Add(statusImage, 0, 0);
        statusPanel.Controls.Add(statusTitle, 0, 1);
        statusPanel.Controls.Add(statusText, 0, 2);
        statusPanel.Controls.Add(statusButton, 0, 3);

        Controls.Add(statusPanel);
        // Without this the panel would stay behind the browser, which was added earlier and also
        // fills the form.
        statusPanel.BringToFront();
    }

    /// <summary>
    /// Retry goes to targetUrl, the page whose load failed.
    /// </summary>
    private void ShowNoInternet() =>
        ShowStatus(noInternetImage, "No Internet Connection",
            "Please check your internet connection\nand try again.",
            "Retry", () => browser.CoreWebView2.Navigate(targetUrl));

    /// <summary>
    /// Go to Home always returns to SiteUrl, because the missing page would only fail again.
    /// </summary>
    private void ShowNotFound() =>
        ShowStatus(notFoundImage, "Page Not Found",
            "The page you're looking for doesn't exist\nor has been moved.",
            "Go to Home", () => browser.CoreWebView2.Navigate(SiteUrl));

    private void ShowStatus(Image? image, string title, string text,
        string? buttonText, Action action)
    {
        statusImage.Image = image;
        statusTitle.Text = title;
        statusText.Text = text;
        // A null buttonText gives empty text and a hidden button.
        statusButton.Text = buttonText ?? "";
        statusButton.Visible = buttonText != null;
        statusAction = action;
        statusPanel.Visible = true;
        // Raised again on each call, so the panel stays on top of the browser whenever it is
        // shown.
        statusPanel.BringToFront();
    }
}
