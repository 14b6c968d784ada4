/*
 * Hosts the tag-list page in a WebView2 control inside a WinForms window. On Load, StartPageAsync
 * creates a WebView2 environment, subscribes to the page's messages and only then loads the HTML
 * string, so no early request goes unheard. Each message passes through HandleMessage, and its
 * JSON reply is posted straight back. If WebView2 cannot start, the web view is hidden and a
 * centred label explains why.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MaterialTagList
{
    /// <summary>
    /// Modeless window hosting the page. The page asks for views, tag types and tag texts with
    /// JSON messages, answered by HandleMessage from TagCollector; the model is only read.
    /// </summary>
    internal sealed class WebDialog : Form
    {
        private readonly string _html;
        private readonly WebView2 _webView = new WebView2 { Dock = DockStyle.Fill };
        /// <summary>
        /// Both controls fill the window and only one is visible at a time. The label stays hidden
        /// until starting WebView2 fails.
        /// </summary>
        private readonly Label _fallback = new Label { Dock = DockStyle.Fill, Visible = false, TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(32) };
        /// <summary>
        /// The length limit is raised to the maximum so a large tag list is not rejected by the
        /// serializer's default cap.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public WebDialog(Autodesk.Revit.DB.Document document, string html)
        {
            Document = document;
            _html = html;

            Text = "Material Tag List - " + document.Title;
            // The form's default icon is kept when no icon can be made.
            Icon = ResourceImages.CreateWindowIcon() ?? Icon;
            ClientSize = new Size(900, 700);
            MinimumSize = new Size(600, 480);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(_webView);
            Controls.Add(_fallback);
            // Starting the page waits for Load, when the window handle exists. StartPageAsync
            // catches its own failures, so nothing escapes this async delegate.
            Load += async delegate { await StartPageAsync(); };
        }

        public Autodesk.Revit.DB.Document Document { get; }

        /// <summary>
        /// The text shown in place of the page when WebView2 cannot start; empty otherwise.
        /// </summary>
        internal string FallbackText { get { return _fallback.Visible ? _fallback.Text : string.Empty; } }

        /// <summary>
        /// The window is un-minimized first, because Show and Activate alone leave a minimized
        /// window minimized.
        /// </summary>
        public void RestoreAndActivate()
        {
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Show();
            Activate();
        }

        private async Task StartPageAsync()
        {
            try
            {
                // A fixed per-user folder under local application data holds the WebView2 profile.
                var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MaterialTagList", "WebView2");
                // A null browser folder makes WebView2 use the installed runtime.
                var environment = await CoreWebView2Environment.CreateAsync(null, userData);
                await _webView.EnsureCoreWebView2Async(environment);
                // Each request gets exactly one reply, posted on the UI thread, error replies
                // included.
                _webView.CoreWebView2.WebMessageReceived += (sender, args) =>
                    _webView.CoreWebView2.PostWebMessageAsJson(HandleMessage(args.WebMessageAsJson));
                _webView.NavigateToString(_html);
            }
            catch (Exception ex)
            {
                _webView.Visible = false;
                _fallback.Text = "The tag list cannot be shown because Microsoft Edge WebView2 could not start.\n\n"
                    + "Install the WebView2 runtime, then open Material Tag List again.\n\n(" + ex.Message + ")";
                _fallback.Visible = true;
            }
        }

        /// <summary>
        /// Takes a request's JSON and returns the reply's: {action: "getViews"},
        /// {action: "getTagTypes", viewId} or {action: "collect", viewId, tagTypeId}.
        /// </summary>
        internal string HandleMessage(string json)
        {
            try
            {
                var request = Serializer.Deserialize<Dictionary<string, object>>(json);
                // A missing or non-string action becomes null and falls to the default branch,
                // which answers "Unknown request: " with nothing after it.
                var action = request.TryGetValue("action", out var value) ? value as string : null;
                switch (action)
                {
                    case "getViews":
                        return Serializer.Serialize(new
                        {
                            action = "views",
                            views = TagCollector.GetViews(Document),
                            activeViewId = TagCollector.GetActiveViewId(Document)
                        });
                    case "getTagTypes":
                        // A missing viewId throws KeyNotFoundException, which becomes an error
                        // reply. The reply carries the id back: {action:"getTagTypes",viewId:123}
                        // is answered with {action:"tagTypes",viewId:123,tagTypes:[...]}.
                        var viewId = Convert.ToInt64(request["viewId"]);
                        return Serializer.Serialize(new
                        {
                            action = "tagTypes",
                            viewId,
                            tagTypes = TagCollector.GetTagTypes(Document, viewId)
                        });
                    case "collect":
                        var result = TagCollector.Collect(Document, Convert.ToInt64(request["viewId"]), Convert.ToInt32(request["tagTypeId"]));
                        return Serializer.Serialize(new
                        {
                            action = "tags",
                            viewFound = result.ViewFound,
                            viewName = result.ViewName,
                            tagTypeName = result.TagTypeName,
                            tags = result.Tags
                        });
                    default:
                        return Serializer.Serialize(new { action = "error", message = "Unknown request: " + action });
                }
            }
            catch (Exception ex)
            {
                // Any failure, from malformed JSON to a Revit exception, is turned into an error
                // reply, so the page always receives an answer.
                return Serializer.Serialize(new { action = "error", message = ex.Message });
            }
        }
    }
}
