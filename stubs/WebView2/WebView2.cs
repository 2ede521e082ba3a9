// Stand-in for the WinForms WebView2 control, for machines without the Edge WebView2 runtime.
// It is not a browser: a page is fetched over HTTP and shown as plain text, each <a href> a
// clickable link; no script, no CSS, no images. Setting Source, following a link and Reload
// are navigations that NavigationStarting may cancel; a target="_blank" link asks for a new window.
using System;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    static readonly HttpClient http = new();
    static readonly Regex hidden = new(@"<!--[\s\S]*?-->|<(head|script|style)\b[\s\S]*?</\1\s*>", RegexOptions.IgnoreCase);
    static readonly Regex token = new(@"<(/?)(\w*)[^>]*>|[^<]+");
    static readonly Regex block = new(@"^(p|div|br|h\d|li|tr|table|header|footer|nav|main|section)$", RegexOptions.IgnoreCase);

    readonly FlowLayoutPanel view = new() { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12) };
    readonly Font baseFont;
    Uri? source;
    double zoomFactor = 1.0;

    public WebView2()
    {
        baseFont = view.Font;
        Controls.Add(view);
    }

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    /// <summary>
    /// The environment is ignored and nothing is started. The real control starts its browser from
    /// that environment.
    /// </summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2();
        return Task.CompletedTask;
    }

    public Uri? Source
    {
        get => source;
        set { if (value is not null) Navigate(value); }
    }

    public double ZoomFactor
    {
        get => zoomFactor;
        set
        {
            zoomFactor = value;
            view.Font = new Font(baseFont.FontFamily, (float)(baseFont.Size * value));
        }
    }

    public void Reload()
    {
        if (source is not null) Navigate(source);
    }

    void Navigate(Uri uri)
    {
        if (CoreWebView2?.OnNavigationStarting(uri.AbsoluteUri) == false) return;
        source = uri;
        _ = LoadAsync(uri);
    }

    async Task LoadAsync(Uri uri)
    {
        string html;
        try
        {
            html = await http.GetStringAsync(uri);
        }
        catch (Exception ex)
        {
            html = WebUtility.HtmlEncode("Could not open " + uri + ": " + (ex.InnerException ?? ex).Message);
        }
        if (uri == source) Show(uri, html);
    }

    /// <summary>Lays the page out as a run of labels, a link label for each link, a line for each block.</summary>
    void Show(Uri page, string html)
    {
        view.SuspendLayout();
        view.Controls.Clear();
        string? anchor = null;
        foreach (Match m in token.Matches(hidden.Replace(html, "")))
        {
            string tag = m.Groups[2].Value.ToLowerInvariant();
            if (m.Value[0] != '<')
            {
                string text = Regex.Replace(WebUtility.HtmlDecode(m.Value), @"\s+", " ").Trim();
                if (text.Length > 0) view.Controls.Add(Piece(text, page, anchor));
            }
            else if (tag == "a")
            {
                anchor = m.Groups[1].Value == "/" ? null : m.Value;
            }
            else if (block.IsMatch(tag) && view.Controls.Count > 0)
            {
                view.SetFlowBreak(view.Controls[view.Controls.Count - 1], true);
            }
        }
        view.ResumeLayout();
    }

    Control Piece(string text, Uri page, string? anchor)
    {
        var margin = new Padding(0, 3, 8, 3);
        if (anchor is null || !Uri.TryCreate(page, Attribute(anchor, "href"), out var uri))
            return new Label { Text = text, AutoSize = true, Margin = margin };

        var link = new LinkLabel { Text = text, AutoSize = true, Margin = margin };
        bool newWindow = Attribute(anchor, "target") == "_blank";
        link.LinkClicked += (_, _) =>
        {
            if (newWindow) CoreWebView2?.OnNewWindowRequested(uri.AbsoluteUri);
            else Navigate(uri);
        };
        return link;
    }

    static string Attribute(string tag, string name) =>
        WebUtility.HtmlDecode(Regex.Match(tag, name + @"\s*=\s*[""']?([^""'\s>]*)", RegexOptions.IgnoreCase).Groups[1].Value);
}
