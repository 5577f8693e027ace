using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Web.WebView2.WinForms;
using NUnit.Framework;

namespace JALLANOR.Tests;

/// <summary>
/// Each test runs a real Form1 against stubs/shop, served here as the shop, and reads what the user
/// sees.
/// </summary>
[TestFixture, Apartment(ApartmentState.STA)]
public class JobTests
{
    /// <summary>
    /// Climbs four folders up from the test output directory, so it depends on how deep the build
    /// puts the test binaries.
    /// </summary>
    private static readonly string Shop = Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../stubs/shop");
    /// <summary>
    /// Filled on the server thread under a lock, in request order, and asserted by the tests.
    /// </summary>
    private readonly List<string> asked = new();
    private HttpListener server = null!;
    private Form1 form = null!;
    private string dataHome = null!;

    [SetUp]
    public void StartShop()
    {
        // Browser data goes to a fresh folder, not the user's own.
        dataHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dataHome);
        // Set before the form is built, and Job1 expects the browser's folder to appear beneath it
        // at JALLANOR/WebView2.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        asked.Clear();
        // Serve also sets the address map, so the form's first navigation reaches this server.
        server = Serve(FreePort());
        form = new Form1();
    }

    [TearDown]
    public void StopShop()
    {
        form.Dispose();
        server.Close();
    }

    [Test]
    public void Job1OpensTheShop()
    {
        Assert.That(form.WindowState, Is.EqualTo(FormWindowState.Maximized));
        OpenShop();
        Assert.That(form.Text, Is.EqualTo("JALLANOR"));
        // Exactly one request is expected: opening the shop must fetch nothing else.
        Assert.That(asked, Is.EqualTo(new[] { "/" }));
        Assert.That(Field<ProgressBar>("loadingBar").Visible, Is.False);
        Assert.That(Directory.Exists(Path.Combine(dataHome, "JALLANOR", "WebView2")));
        Assert.That(Field<WebView2>("browser").CoreWebView2.Settings.IsPasswordAutosaveEnabled);
    }

    [Test]
    public void Job2GoesBack()
    {
        var back = Field<ToolStripButton>("backButton");
        OpenShop();
        Click("Products");
        WaitFor(() => back.Enabled);
        back.PerformClick();
        // Going back refetches "/", which is why the log ends with a second "/", and it leaves the
        // history at its first entry, so back is disabled again.
        WaitFor(() => Shows("JALLANOR Shop") && !back.Enabled);
        Assert.That(asked, Is.EqualTo(new[] { "/", "/products.html", "/" }));
    }

    [Test]
    public void Job3OpensPopUpsInPlace()
    {
        OpenShop();
        Click("Today's offer (new window)");
        WaitFor(() => Shows("Today's offer"));
    }

    [Test]
    public void Job4ShowsPageNotFoundAndGoesHome()
    {
        OpenShop();
        Click("A page that does not exist");
        WaitFor(() => StatusShows("Page Not Found"));
        Assert.That(Field<Button>("statusButton").Text, Is.EqualTo("Go to Home"));
        Field<Button>("statusButton").PerformClick();
        WaitFor(() => !Field<TableLayoutPanel>("statusPanel").Visible);
        Assert.That(asked.Last(), Is.EqualTo("/"));
    }

    [Test]
    public void Job5ShowsNoInternetAndRetriesTheFailedAddress()
    {
        OpenShop();
        string shop = Environment.GetEnvironmentVariable("WEBVIEW2_STUB_MAP");
        // No listener is started on this port, so the fetch fails at the socket level instead of
        // getting a page.
        Map(FreePort());
        Click("Products");
        WaitFor(() => StatusShows("No Internet Connection"));
        // The map is restored before the retry, so the retried address reaches the shop again.
        Environment.SetEnvironmentVariable("WEBVIEW2_STUB_MAP", shop);
        Field<Button>("statusButton").PerformClick();
        WaitFor(() => !Field<TableLayoutPanel>("statusPanel").Visible);
        Assert.That(asked.Last(), Is.EqualTo("/products.html"));
    }

    [Test]
    public void Job6DownloadsWithoutNoInternet()
    {
        OpenShop();
        bool completed = false;
        // Subscribed after the shop has loaded, so only the download's navigation sets the flag.
        Field<WebView2>("browser").CoreWebView2.NavigationCompleted += (s, e) => completed = true;
        Click("Download the catalogue");
        WaitFor(() => completed);
        Assert.That(asked.Last(), Is.EqualTo("/catalogue.zip"));
        Assert.That(Field<TableLayoutPanel>("statusPanel").Visible, Is.False);
        Assert.That(Field<ProgressBar>("loadingBar").Visible, Is.False);
    }

    [Test]
    public void Job7ShowsWhyTheWebComponentFailed()
    {
        // A file where the browser's data folder should go keeps the component from starting.
        File.WriteAllText(Path.Combine(dataHome, "JALLANOR"), "");
        form.Show();
        WaitFor(() => StatusShows("Something went wrong"));
        Assert.That(Field<Label>("statusText").Text, Does.Contain("could not be started"));
        Assert.That(Field<Button>("statusButton").Visible, Is.False);
    }

    private void OpenShop()
    {
        form.Show();
        WaitFor(() => Shows("JALLANOR Shop"));
    }

    /// <summary>
    /// First throws if the page has no button with exactly this text.
    /// </summary>
    private void Click(string link) => Page().OfType<Button>().First(b => b.Text == link).PerformClick();

    private IEnumerable<Control> Page() => Field<WebView2>("browser").Controls[0].Controls.Cast<Control>();

    /// <summary>The stand-in shows the page's title first, then its links.</summary>
    private bool Shows(string title) => Page().FirstOrDefault()?.Text == title;

    private bool StatusShows(string title) =>
        Field<TableLayoutPanel>("statusPanel").Visible && Field<Label>("statusTitle").Text == title;

    private T Field<T>(string name) =>
        (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

    private static void WaitFor(Func<bool> condition)
    {
        // DoEvents lets the UI thread run pending async work while waiting, for at most ten
        // seconds; the condition is then checked once more for the assertion.
        var until = DateTime.Now.AddSeconds(10);
        while (!condition() && DateTime.Now < until) Application.DoEvents();
        Assert.That(condition(), "timed out");
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose a free port, which is released again for the caller to
        // use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static void Map(int port) =>
        Environment.SetEnvironmentVariable("WEBVIEW2_STUB_MAP", $"https://shop.example/=http://127.0.0.1:{port}/");

    /// <summary>Serves stubs/shop as the shop, 404 for a missing file, and notes each path asked for.</summary>
    private HttpListener Serve(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Map(port);
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener in TearDown makes GetContext throw, which ends this thread.
                try { context = listener.GetContext(); } catch (HttpListenerException) { return; }
                string path = context.Request.Url.AbsolutePath;
                // Noted before answering, so a test that sees the page load also sees the request.
                lock (asked) asked.Add(path);
                string file = Path.Combine(Shop, path == "/" ? "index.html" : path.Substring(1));
                byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : [];
                // A file that exists but is empty also gets 404.
                context.Response.StatusCode = body.Length > 0 ? 200 : 404;
                context.Response.ContentType = file.EndsWith(".zip") ? "application/zip" : "text/html";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return listener;
    }
}
