// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms): it shows a page
// plainly, its title and its links as buttons.
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private readonly FlowLayoutPanel page = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };

    public WebView2() => Controls.Add(page);

    /// <summary>Stays null until EnsureCoreWebView2Async has run.</summary>
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 = new(this);
        return Task.CompletedTask;
    }

    internal void ShowPage(string uri, string html)
    {
        page.Controls.Clear();
        page.Controls.Add(new Label
        {
            Text = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline).Groups[1].Value,
            AutoSize = true,
            Font = new Font(Font.FontFamily, 16F, FontStyle.Bold),
        });
        foreach (Match link in Regex.Matches(html, "<a ([^>]*)>(.*?)</a>", RegexOptions.Singleline))
        {
            string attributes = link.Groups[1].Value;
            // Links keep the page's own address as their base, whatever server answered it.
            string target = new Uri(new Uri(uri),
                Regex.Match(attributes, "href=\"([^\"]*)\"").Groups[1].Value).AbsoluteUri;
            var button = new Button { Text = link.Groups[2].Value, AutoSize = true };
            button.Click += (s, e) =>
            {
                if (attributes.Contains("target=\"_blank\"")) CoreWebView2.RequestNewWindow(target);
                else CoreWebView2.Navigate(target);
            };
            page.Controls.Add(button);
        }
    }
}
