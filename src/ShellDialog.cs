/*
 * Serves native file dialogs to a page hosted in WebView2. A JSON web message carrying an id and a
 * type of save-as or open-files is read by the small JsonLite scanner. A WinForms save or open
 * dialog is then shown modally over the owner form. The outcome goes back to the page as a
 * dialog-result JSON string with the same id. One static busy flag allows one dialog at a time,
 * and failures are both reported to the page and appended to a timestamped boot log under local
 * application data.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace BellaRa
{
    internal static class ShellFileDialog
    {
        /// <summary>
        /// Stays set for as long as a dialog is open. ShowDialog runs a nested message loop, so
        /// another web message can reach Handle in the meantime; that request gets a busy reply
        /// instead of a second dialog.
        /// </summary>
        private static bool _busy;

        /// <summary>
        /// A quick prefilter that is true when the message starts with '{' and contains a quoted
        /// save-as or open-files token anywhere. Handle still checks the parsed type, so a false
        /// match is simply dropped there.
        /// </summary>
        public static bool LooksLikeDialogRequest(string message)
        {
            if (string.IsNullOrEmpty(message) || message[0] != '{') return false;
            return message.IndexOf("\"save-as\"", StringComparison.Ordinal) >= 0 ||
                   message.IndexOf("\"open-files\"", StringComparison.Ordinal) >= 0;
        }

        public static void Handle(WebView2 webView, Form owner, string json)
        {
            string id = JsonLite.GetString(json, "id");
            string type = JsonLite.GetString(json, "type");
            // A request without an id cannot be answered, so it is dropped with no reply, and so
            // is any unknown type.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(type)) return;
            if (type != "save-as" && type != "open-files") return;

            if (_busy)
            {
                // The reply carries cancelled and busy both true, so the page can tell a refusal
                // apart from a user cancel.
                Reply(webView, id, true, error: "已有文件窗口打开", busy: true);
                return;
            }
            // The finally block clears this flag, so an exception cannot leave every later request
            // stuck on busy.
            _busy = true;
            try
            {
                if (owner != null)
                {
                    // Brings the owner window forward so the modal dialog opens on top of the
                    // shell window.
                    owner.Activate();
                    owner.BringToFront();
                }

                if (type == "save-as")
                {
                    using (var dlg = new SaveFileDialog())
                    {
                        ApplyCommon(dlg, json, "导出");
                        // Characters that are invalid in file names are replaced in the suggested
                        // name, and a default name is used when none is given.
                        dlg.FileName = SanitizeFileName(JsonLite.GetString(json, "suggestedName"), "导出");
                        dlg.AddExtension = true;
                        dlg.OverwritePrompt = true;
                        // The file to save may not exist yet, but its folder must. Picking an
                        // existing file triggers an overwrite confirmation.
                        dlg.CheckFileExists = false;
                        dlg.CheckPathExists = true;
                        dlg.RestoreDirectory = true;
                        DialogResult result = owner == null ? dlg.ShowDialog() : dlg.ShowDialog(owner);
                        // A cancelled dialog or an empty name is reported as cancelled with no
                        // path.
                        if (result == DialogResult.OK && !string.IsNullOrEmpty(dlg.FileName))
                            Reply(webView, id, false, filePath: dlg.FileName);
                        else
                            Reply(webView, id, true);
                    }
                    return;
                }

                using (var dlg = new OpenFileDialog())
                {
                    ApplyCommon(dlg, json, "选择文件");
                    // Multiple selection is allowed only when the multiple key holds the literal
                    // true, in any case. A missing key or any other value gives single selection.
                    dlg.Multiselect = JsonLite.GetBool(json, "multiple");
                    dlg.CheckFileExists = true;
                    dlg.CheckPathExists = true;
                    dlg.RestoreDirectory = true;
                    DialogResult result = owner == null ? dlg.ShowDialog() : dlg.ShowDialog(owner);
                    // Paths go back as a filePaths array even when only one file is chosen.
                    if (result == DialogResult.OK && dlg.FileNames != null && dlg.FileNames.Length > 0)
                        Reply(webView, id, false, filePaths: dlg.FileNames);
                    else
                        Reply(webView, id, true);
                }
            }
            catch (Exception ex)
            {
                // Any exception still produces a reply, so the page's pending request is settled.
                // One example is an invalid filter string rejected by the Filter setter.
                Reply(webView, id, true, error: "无法打开文件窗口");
                BootLog.Write("dialog-fail " + ex.Message);
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Title, filter and starting folder come from the request, each with a default when
        /// absent. The filter is passed through unchanged, so it must already be in the dialog's
        /// Description|patterns form.
        /// </summary>
        private static void ApplyCommon(FileDialog dlg, string json, string defaultTitle)
        {
            string title = JsonLite.GetString(json, "title");
            dlg.Title = string.IsNullOrEmpty(title) ? defaultTitle : title;
            string filter = JsonLite.GetString(json, "filter");
            dlg.Filter = string.IsNullOrEmpty(filter)
                ? "文本/表格 (*.txt;*.csv;*.xlsx;*.xls;*.zip)|*.txt;*.csv;*.xlsx;*.xls;*.zip|所有文件 (*.*)|*.*"
                : filter;
            string initial = JsonLite.GetString(json, "initialDirectory");
            // A starting folder that does not exist is ignored, and the dialog picks its own.
            if (!string.IsNullOrEmpty(initial) && Directory.Exists(initial))
                dlg.InitialDirectory = initial;
        }

        /// <summary>
        /// Example: "  a/b:c  " is trimmed and becomes "a_b_c". Null or blank input, or a blank
        /// result, returns the fallback.
        /// </summary>
        private static string SanitizeFileName(string name, string fallback)
        {
            string value = string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();
            foreach (char ch in Path.GetInvalidFileNameChars()) value = value.Replace(ch, '_');
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Builds the reply by hand, for example
        /// {"type":"dialog-result","id":"7","cancelled":false,"filePath":"..."}. The busy,
        /// filePath, filePaths and error fields appear only when they are set.
        /// </summary>
        private static void Reply(WebView2 webView, string id, bool cancelled,
            string filePath = "", string[] filePaths = null, string error = "", bool busy = false)
        {
            // If the WebView or its core is gone there is nowhere to reply, so the result is
            // dropped.
            if (webView == null || webView.CoreWebView2 == null) return;
            var sb = new StringBuilder(256);
            sb.Append("{\"type\":\"dialog-result\",\"id\":\"");
            sb.Append(JsonLite.Escape(id));
            sb.Append("\",\"cancelled\":");
            sb.Append(cancelled ? "true" : "false");
            if (busy) sb.Append(",\"busy\":true");
            if (!string.IsNullOrEmpty(filePath))
            {
                sb.Append(",\"filePath\":\"");
                sb.Append(JsonLite.Escape(filePath));
                sb.Append('"');
            }
            if (filePaths != null && filePaths.Length > 0)
            {
                sb.Append(",\"filePaths\":[");
                for (int i = 0; i < filePaths.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append('"');
                    sb.Append(JsonLite.Escape(filePaths[i] ?? ""));
                    sb.Append('"');
                }
                sb.Append(']');
            }
            if (!string.IsNullOrEmpty(error))
            {
                sb.Append(",\"error\":\"");
                sb.Append(JsonLite.Escape(error));
                sb.Append('"');
            }
            sb.Append('}');
            // The reply is posted as a string, so the page receives JSON text and has to parse it
            // itself.
            webView.CoreWebView2.PostWebMessageAsString(sb.ToString());
        }
    }

    /// <summary>
    /// A minimal reader and escaper for flat JSON that scans the text directly instead of building
    /// a tree.
    /// </summary>
    internal static class JsonLite
    {
        /// <summary>
        /// Finds the first quoted occurrence of the key, then skips to the colon after it and past
        /// any whitespace. A string value comes back unescaped, and the literals true or false in
        /// any case come back as "true" or "false". Numbers, null and missing keys give an empty
        /// string, so {"multiple": TRUE} gives "true".
        /// </summary>
        public static string GetString(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return "";
            string pattern = "\"" + key + "\"";
            int i = json.IndexOf(pattern, StringComparison.Ordinal);
            if (i < 0) return "";
            i = json.IndexOf(':', i + pattern.Length);
            if (i < 0) return "";
            i++;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            if (i >= json.Length) return "";
            if (json[i] != '"')
            {
                if (i + 3 < json.Length && string.Compare(json, i, "true", 0, 4, StringComparison.OrdinalIgnoreCase) == 0) return "true";
                if (i + 4 < json.Length && string.Compare(json, i, "false", 0, 5, StringComparison.OrdinalIgnoreCase) == 0) return "false";
                return "";
            }
            i++;
            var sb = new StringBuilder();
            for (; i < json.Length; i++)
            {
                char ch = json[i];
                // A backslash consumes the next character. n, r and t map to control characters,
                // and uXXXX is read as four hex digits. Any other character is kept as itself,
                // which covers escaped quotes and backslashes.
                if (ch == '\\' && i + 1 < json.Length)
                {
                    char next = json[++i];
                    if (next == 'n') sb.Append('\n');
                    else if (next == 'r') sb.Append('\r');
                    else if (next == 't') sb.Append('\t');
                    else if (next == 'u' && i + 4 < json.Length)
                    {
                        int code;
                        if (int.TryParse(json.Substring(i + 1, 4), System.Globalization.NumberStyles.HexNumber, null, out code))
                            sb.Append((char)code);
                        // The four hex digits are skipped even when they fail to parse, so they
                        // never appear as text.
                        i += 4;
                    }
                    else sb.Append(next);
                }
                else
                {
                    // An unescaped quote ends the value. If no closing quote is found, the rest of
                    // the input is returned.
                    if (ch == '"') break;
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        public static bool GetBool(string json, string key)
        {
            return string.Equals(GetString(json, key), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Escapes only backslash, double quote, newline, carriage return and tab. Null or empty
        /// input gives an empty string.
        /// </summary>
        public static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                if (c == '\\') sb.Append("\\\\");
                else if (c == '"') sb.Append("\\\"");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// An append-only diagnostic log that swallows every failure, so writing a line can never throw
    /// into the caller.
    /// </summary>
    internal static class BootLog
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Worked out once by LogPath and reused after that.
        /// </summary>
        private static string _path;

        public static void Write(string line)
        {
            try
            {
                string path = LogPath();
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Each line starts with a UTC timestamp in ISO 8601 form. A null line is written
                // as an empty message.
                string text = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + " " + (line ?? "") + Environment.NewLine;
                // The gate serialises appends from different threads within this process.
                lock (Gate) File.AppendAllText(path, text, Encoding.UTF8);
            }
            catch { }
        }

        private static string LogPath()
        {
            if (!string.IsNullOrEmpty(_path)) return _path;
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Falls back to the temp folder when local application data cannot be resolved.
            if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
            _path = Path.Combine(root, "dorreren", "logs", "boot.log");
            return _path;
        }
    }
}
