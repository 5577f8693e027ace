// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core), a browser engine that exists
// only on Windows: it fetches pages over HTTP for real and raises the same events.
using System.IO;
using System.Net.Http;
using System.Net.Sockets;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string userDataFolder) => Task.Run(() =>
    {
        // Throws when the folder cannot be made, as the runtime fails without its data folder.
        Directory.CreateDirectory(userDataFolder);
        return new CoreWebView2Environment();
    });
}

public class CoreWebView2Settings
{
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
}

public enum CoreWebView2WebErrorStatus
{
    Unknown,
    ServerUnreachable,
    Timeout,
    ConnectionReset,
    Disconnected,
    CannotConnect,
    HostNameNotResolved,
}

public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    public bool IsSuccess { get; internal set; }
    public int HttpStatusCode { get; internal set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
}

public class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}

public class CoreWebView2DownloadStartingEventArgs : EventArgs;

public class CoreWebView2
{
    private static readonly HttpClient Http = new();
    private readonly WinForms.WebView2 view;
    private readonly List<string> history = new();
    private int current = -1;

    internal CoreWebView2(WinForms.WebView2 view) => this.view = view;

    public CoreWebView2Settings Settings { get; } = new();
    public bool CanGoBack => current > 0;

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
    public event EventHandler? HistoryChanged;

    public void Navigate(string uri) => Load(uri, () =>
    {
        // A new page drops the pages ahead of the current one, as in any browser.
        current++;
        history.RemoveRange(current, history.Count - current);
        history.Add(uri);
    });

    public void GoBack() => Load(history[current - 1], () => current--);

    internal void RequestNewWindow(string uri) =>
        // There is no second window, so nothing opens unless a handler takes the address.
        NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));

    private async void Load(string uri, Action enterHistory)
    {
        NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs(uri));
        var completed = new CoreWebView2NavigationCompletedEventArgs();
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(Map(uri));
            var headers = response.Content.Headers;
            if (headers.ContentDisposition?.DispositionType == "attachment"
                || headers.ContentType?.MediaType != "text/html")
            {
                // A download shows no page and keeps the history; the navigation ends without a
                // page, as Unknown, for want of a more specific status.
                DownloadStarting?.Invoke(this, new CoreWebView2DownloadStartingEventArgs());
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(new Uri(uri).LocalPath)),
                    await response.Content.ReadAsByteArrayAsync());
            }
            else
            {
                view.ShowPage(uri, await response.Content.ReadAsStringAsync());
                enterHistory();
                HistoryChanged?.Invoke(this, EventArgs.Empty);
                completed.IsSuccess = true;
                completed.HttpStatusCode = (int)response.StatusCode;
            }
        }
        catch (Exception ex)
        {
            completed.WebErrorStatus = ErrorStatus(ex.GetBaseException());
        }
        NavigationCompleted?.Invoke(this, completed);
    }

    // The framework's HTTP client here reports the cause as a SocketException, and its own
    // time-out as a cancelled task.
    private static CoreWebView2WebErrorStatus ErrorStatus(Exception cause) => cause switch
    {
        SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain }
            => CoreWebView2WebErrorStatus.HostNameNotResolved,
        SocketException { SocketErrorCode: SocketError.ConnectionRefused } => CoreWebView2WebErrorStatus.CannotConnect,
        SocketException { SocketErrorCode: SocketError.TimedOut } or TaskCanceledException
            => CoreWebView2WebErrorStatus.Timeout,
        SocketException { SocketErrorCode: SocketError.ConnectionReset } => CoreWebView2WebErrorStatus.ConnectionReset,
        _ => CoreWebView2WebErrorStatus.Unknown,
    };

    /// <summary>
    /// WEBVIEW2_STUB_MAP="FROM=TO" fetches an address that starts with FROM from TO instead, like a
    /// hosts-file entry; everything else keeps the original address.
    /// </summary>
    private static string Map(string uri)
    {
        string[] map = (Environment.GetEnvironmentVariable("WEBVIEW2_STUB_MAP") ?? "=").Split(['='], 2);
        return map[0].Length > 0 && uri.StartsWith(map[0]) ? map[1] + uri.Substring(map[0].Length) : uri;
    }
}
