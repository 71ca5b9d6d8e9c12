/*
 * Drives the Start form through its real controls. Editor shows a window, and Open passes a
 * project path into it by reflection and runs its private loading. Helpers find controls by name,
 * or buttons by their text, to type, check and click. Answer sets up a timer that waits for the
 * next message box or settings dialog, so it is called before the action that opens that box. Site
 * writes a small site into a fresh temporary folder and runs outside programs, returning what they
 * print. Tests run one at a time because they share the message loop, application settings and
 * PATH.
 */
using MaterialSkin.Controls;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebsiteHelper.Tests
{
    /// <summary>Drives a Start window as a user does: opens a project, sets its controls, clicks its buttons and answers its message boxes.</summary>
    class Editor : IDisposable
    {
        /// <summary>
        /// A field initializer, so the form exists before the constructor body shows it.
        /// </summary>
        public readonly Start Form = new Start();

        public Editor()
        {
            Form.Show();
            // Handles the messages that showing the window queued, so its controls are laid out
            // before a test reads them.
            Application.DoEvents();
        }

        /// <summary>Opens the project file in a new window, as the Open dialog or Create (for a file not there yet) hands it on.</summary>
        public static Editor Open(string projectFile)
        {
            var editor = new Editor();
            // Private members are reached by name, so renaming projectFile or loadProject breaks
            // the tests only at run time. The path need not exist: several tests open a new .whc
            // in a fresh site folder.
            typeof(Start).GetProperty("projectFile", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(editor.Form, projectFile);
            typeof(Start).GetMethod("loadProject", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor.Form, null);
            return editor;
        }

        /// <summary>
        /// Read again on each access, so it gives whatever settings object the form holds at that
        /// moment.
        /// </summary>
        public ProjectSettings Settings => (ProjectSettings)typeof(Start).GetProperty("projectSettings", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        /// <summary>
        /// Searches only the form's direct children. First throws when no control of that name and
        /// type exists. Page controls carry the page key in their name, as in
        /// UrlSettings[/about.html].
        /// </summary>
        public T Get<T>(string name) where T : Control => Form.Controls.Find(name, false).OfType<T>().First();

        public void Type(string name, string text) => Get<MaterialSingleLineTextField>(name).Text = text;

        public void Check(string name, bool value = true) => Get<MaterialCheckBox>(name).Checked = value;

        /// <summary>
        /// Takes the first direct-child button whose text matches. Recent-project buttons show a
        /// file path as their text, so a test can click those too.
        /// </summary>
        public void Click(string text) => Form.Controls.OfType<Button>().First(x => x.Text == text).PerformClick();

        public void Save() => Click("Save");

        /// <summary>Clicks the button with this text in the next message box or settings dialog that opens, after filling it in.</summary>
        public static void Answer(string button, Action<Form> fill = null)
        {
            // A Windows Forms timer ticks on the UI thread, so it keeps firing while the test's
            // click waits on a modal box.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "MessageBoxForm" || x is SettingsDialog);
                // No box is open yet, so the next tick checks again.
                if (box == null) return;
                // Stopped before the click, so one Answer handles exactly one box. A second box
                // needs another Answer call.
                timer.Dispose();
                // Runs first, so a settings dialog can be filled in before its button closes it.
                fill?.Invoke(box);
                box.Controls.OfType<Button>().First(x => x.Text == button).PerformClick();
            };
            timer.Start();
        }

        public void Dispose()
        {
            // Cancel, or a reported route change, may already have disposed the window.
            if (!Form.IsDisposed) Form.Dispose();
        }
    }

    /// <summary>A small Mobirise-like site written by a test into a new folder.</summary>
    static class Site
    {
        public static string Create()
        {
            // A GUID in format N gives each test its own folder.
            string folder = Path.Combine(Path.GetTempPath(), "site-" + Guid.NewGuid().ToString("N"));
            // Holds the inputs later tests check for rewriting: a relative canonical link, a
            // stylesheet, links to the other pages, an attribution link and a script tag.
            Write(folder, "index.html", "<html  ><head><title>Home</title><link rel=\"canonical\" href=\"./index.html\"><link rel=\"stylesheet\" href=\"mobirise/style.css\"></head><body><a href=\"about.html\">About</a> <a href=\"sub/page.html\">Page</a> Made with <a href=\"https://mobirise.com\">Mobirise</a><script src=\"mobirise/x.js\"></script></body></html>");
            // The link to index.html#top checks that a fragment survives when the href is
            // rewritten.
            Write(folder, "about.html", "<html><head><title>About</title></head><body>About page <a href=\"index.html#top\">Home</a></body></html>");
            // Relative ../ and image paths are used to check how paths are resolved from a
            // subfolder.
            Write(folder, "sub/page.html", "<html><head><title>Page</title><link href=\"../mobirise/style.css\" rel=\"stylesheet\"></head><body>Sub page <img src=\"pic.png\"></body></html>");
            // The comment and extra whitespace make the minified output differ visibly from the
            // source.
            Write(folder, "mobirise/x.js", "// the script\nfunction  add(first, second)\n{\n    return first + second;\n}\nadd(1, 2);\n");
            Write(folder, "mobirise/style.css", "/* the style */\nbody {\n    color: #000000;\n    margin: 0px;\n}\n");
            // The protocol-built API_URL is the line the direct contact form replaces.
            Write(folder, "assets/formoid/formoid.min.js", "var API_URL = ('https:' == location.protocol ? 'https:' : 'http:') + '//formoid.net/api/push';\nfunction send(data) { return API_URL + data; }\n");
            Write(folder, "assets/fonts/font.ttf", "font");
            Write(folder, "sitemap.xml", "<urlset><url><loc>https://example.com/about.html</loc></url></urlset>");
            return folder;
        }

        public static void Write(string folder, string file, string content)
        {
            // Creates nested folders such as sub and assets/formoid before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
            File.WriteAllText(Path.Combine(folder, file), content);
        }

        public static string Read(string folder, string file) => File.ReadAllText(Path.Combine(folder, file));

        /// <summary>
        /// Builds the key a page is listed under: the separator plus the relative path. On Linux,
        /// sub/page.html becomes /sub/page.html.
        /// </summary>
        public static string Page(string file) => Path.DirectorySeparatorChar + file.Replace('/', Path.DirectorySeparatorChar);

        /// <summary>Runs a program and gives what it printed.</summary>
        public static string Run(string program, string arguments, string folder)
        {
            var process = Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Output is all of standard output followed by all of standard error, not interleaved.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
