/*
 * Tests the editor window. Each test builds a new site, opens a project file in it through Editor,
 * works its controls, then checks the controls, the saved JSON project, the written routing files
 * or the application settings. Several tests open the same project twice to see what a save leaves
 * for the next load. Answers to message boxes are set up before the action that raises them.
 */
using MaterialSkin.Controls;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WebsiteHelper.Properties;
using Xunit;

namespace WebsiteHelper.Tests
{
    public class EditorTests
    {
        [Fact]
        public void CreatingAProjectListsThePagesOfItsFolderWithProposedUrlsButNotTheFilesSaveWrites()
        {
            // LICENSE is a file that is not a page, so it should not appear in the page list.
            string site = Site.Create();
            Site.Write(site, "LICENSE", "MIT");
            // The first save writes the routing files into the site folder. The next window must
            // then leave them out of its page list.
            using (var editor = Editor.Open(Path.Combine(site, "first.whc"))) editor.Save();
            Assert.True(File.Exists(Path.Combine(site, "Route", "Engine.php")) && File.Exists(Path.Combine(site, ".htaccess")));

            // A new GUID-named project in the same folder starts with no saved settings, so the
            // pages it lists come only from scanning the folder.
            using (var editor = Editor.Open(Path.Combine(site, Guid.NewGuid() + ".whc")))
            {
                // Only the three .html pages are listed: not LICENSE, not the files the save
                // wrote, not the first project. Texts are sorted, so listing order is not tested.
                Assert.Equal(new[] { "about.html", "index.html", "sub/page.html" }.Select(Site.Page), editor.Form.Controls.OfType<LinkLabel>().Select(x => x.Text).OrderBy(x => x));
                // The proposed URL drops the extension and turns index into the root. For example,
                // /sub/page.html becomes /sub/page.
                Assert.Equal("/", editor.Get<MaterialSingleLineTextField>($"UrlSettings[{Site.Page("index.html")}]").Text);
                Assert.Equal("/about", editor.Get<MaterialSingleLineTextField>($"UrlSettings[{Site.Page("about.html")}]").Text);
                Assert.Equal("/sub/page", editor.Get<MaterialSingleLineTextField>($"UrlSettings[{Site.Page("sub/page.html")}]").Text);
            }
        }

        [Fact]
        public void EditedValuesAreSavedInTheProjectFile()
        {
            string project = Path.Combine(Site.Create(), "site.whc");
            using (var editor = Editor.Open(project))
            {
                // Control names follow the JSON path, so WebsiteSettings.Name is saved under
                // saved["WebsiteSettings"]["Name"].
                editor.Type("WebsiteSettings.Name", "My Site");
                editor.Type($"UrlSettings[{Site.Page("about.html")}]", "/ueber-uns");
                editor.Check("MinifyCSS");
                // The Text radio button chooses the Content error type checked below.
                editor.Form.Controls.OfType<MaterialRadioButton>().First(x => x.Text == "Text").Checked = true;
                editor.Type("ErrorSettings.Value", "Nothing here");
                // A trailing asterisk in the title marks unsaved changes, and saving removes it.
                Assert.EndsWith("*", editor.Form.Text);
                editor.Save();
                Assert.DoesNotContain("*", editor.Form.Text);
            }

            var saved = JObject.Parse(File.ReadAllText(project));
            Assert.Equal("My Site", (string)saved["WebsiteSettings"]["Name"]);
            Assert.Equal("/ueber-uns", (string)saved["UrlSettings"][Site.Page("about.html")]);
            Assert.True((bool)saved["MinifyCSS"]);
            // Compared as integers because the project file stores the enum as a number.
            Assert.Equal((int)ErrorSettingType.Content, (int)saved["ErrorSettings"]["ErrorSettingType"]);
            Assert.Equal("Nothing here", (string)saved["ErrorSettings"]["Value"]);
        }

        [Fact]
        public void AnUncheckedPageIsLeftOutOfRoutingUntilItIsCheckedAgain()
        {
            // A page's Active checkbox is named after its URL field plus .Active.
            string site = Site.Create(), project = Path.Combine(site, "site.whc"), active = $"UrlSettings[{Site.Page("about.html")}].Active";
            using (var editor = Editor.Open(project))
            {
                editor.Check(active, false);
                // Unchecking a page hides its URL field.
                Assert.False(editor.Get<MaterialSingleLineTextField>($"UrlSettings[{Site.Page("about.html")}]").Visible);
                editor.Save();
            }
            // Checking the still-active sub page alongside shows the route was left out, not that
            // the file was empty.
            Assert.DoesNotContain("Route::add('/about'", Site.Read(site, "Route/Engine.php"));
            Assert.Contains("Route::add('/sub/page'", Site.Read(site, "Route/Engine.php"));

            using (var editor = Editor.Open(project))
            {
                // The unchecked state is kept in the project file and restored on reload.
                Assert.False(editor.Get<MaterialCheckBox>(active).Checked);
                editor.Check(active);
                editor.Save();
            }
            Assert.Contains("Route::add('/about'", Site.Read(site, "Route/Engine.php"));
        }

        [Fact]
        public void OptionsAreShownUnderOneHeadingForEachState()
        {
            using (var editor = Editor.Open(Path.Combine(Site.Create(), "site.whc")))
            {
                // Headings are labels ending in a colon whose text, without the colon, is a
                // ProjectSettingsState name. They are sorted from top to bottom.
                var headings = editor.Form.Controls.OfType<Label>().Where(x => x.Text.EndsWith(":") && Enum.IsDefined(typeof(ProjectSettingsState), x.Text.TrimEnd(':'))).OrderBy(x => x.Top).ToList();
                // Exactly one heading per state, in the order of the enum values.
                Assert.Equal(Enum.GetNames(typeof(ProjectSettingsState)).Select(x => x + ":"), headings.Select(x => x.Text));
                // Only plain option checkboxes are taken: names made of letters only. This
                // excludes page checkboxes and dotted names such as FTPSettings.Active.
                foreach (var option in editor.Form.Controls.OfType<MaterialCheckBox>().Where(x => !x.Name.StartsWith("UrlSettings") && x.Name.All(char.IsLetter)))
                {
                    // An option belongs under the lowest heading that sits above it.
                    var heading = headings.Last(x => x.Top < option.Top);
                    Assert.Equal(editor.Settings.GetSettingState(option.Name) + ":", heading.Text);
                }
                // IsDebug is checked by name as well, under the Debug heading.
                Assert.Equal("Debug:", headings.Last(x => x.Top < editor.Get<MaterialCheckBox>("IsDebug").Top).Text);
            }
        }

        [Fact]
        public void TurningOffTheRecommendedUrlCheckWarnsAndCancelKeepsItOn()
        {
            using (var editor = Editor.Open(Path.Combine(Site.Create(), "site.whc")))
            {
                // The warning appears during the Check call below, so the Cancel answer must be
                // set up first.
                Editor.Answer("Cancel");
                editor.Check("CheckForChangedUrls", false);
                Assert.True(editor.Get<MaterialCheckBox>("CheckForChangedUrls").Checked);
                // The settings object keeps the value as well as the checkbox.
                Assert.True(editor.Settings.CheckForChangedUrls);
            }
        }

        [Fact]
        public void ARouteFileChangedOutsideIsReportedAndTheWindowCloses()
        {
            string site = Site.Create(), project = Path.Combine(site, "site.whc");
            // The first save writes the Route files with checksums. Reopening the untouched set
            // keeps the window open.
            using (var editor = Editor.Open(project)) editor.Save();
            using (var editor = Editor.Open(project)) Assert.True(editor.Form.Visible);

            // Text appended after the checksum line means the file no longer matches its checksum.
            File.AppendAllText(Path.Combine(site, "Route", "Route.php"), "\n// changed by hand");
            Editor.Answer("OK");
            // The report and its OK happen during loading, so Open returns a window that is
            // already disposed.
            using (var editor = Editor.Open(project)) Assert.True(editor.Form.IsDisposed);
        }

        [Fact]
        public void APageLinkOpensThePageFileWithTheSystem()
        {
            string site = Site.Create(), bin = Directory.CreateDirectory(site + "-bin").FullName, opened = Path.Combine(bin, "opened");
            // A fake xdg-open that writes its first argument to a file, made executable and put
            // first on PATH. The link then runs it instead of a real opener. The PATH change lasts
            // for the rest of the test process.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > " + opened + "\n");
            Site.Run("chmod", "+x xdg-open", bin);
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            using (var editor = Editor.Open(Path.Combine(site, "site.whc")))
            {
                var link = editor.Form.Controls.OfType<LinkLabel>().First(x => x.Text == Site.Page("about.html"));
                // A left button down and up inside the link's text, sent through LinkLabel's
                // protected handlers, activates the link as a real click would.
                foreach (var mouse in new[] { "OnMouseDown", "OnMouseUp" })
                    typeof(LinkLabel).GetMethod(mouse, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 10, link.Height / 2, 0) });
            }
            // The opener runs as its own process, so the test polls up to 50 times at 100 ms,
            // about five seconds.
            for (int i = 0; i < 50 && !File.Exists(opened); i++) Thread.Sleep(100);
            // Trim removes the newline that echo appends.
            Assert.Equal(Path.Combine(site, "about.html"), File.ReadAllText(opened).Trim());
        }

        [Fact]
        public void CancelClosesTheWindowAfterConfirming()
        {
            using (var editor = Editor.Open(Path.Combine(Site.Create(), "site.whc")))
            {
                // Each Answer handles one box. No keeps the window open, and the second Cancel
                // with Yes disposes it.
                Editor.Answer("No");
                editor.Click("Cancel");
                Assert.True(editor.Form.Visible);
                Editor.Answer("Yes");
                editor.Click("Cancel");
                Assert.True(editor.Form.IsDisposed);
            }
        }

        [Fact]
        public void ALegacyProjectOpensFromItsRecentButtonAndIsSavedAsWhcInItsPlace()
        {
            string site = Site.Create(), project = Path.Combine(site, "old.uep");
            // The legacy format puts one key@value per line, with extra fields after a pipe. A
            // literal @ inside a value is written as &at;. Page lines map a page key to its URL,
            // and |IGNORE marks the page inactive.
            File.WriteAllLines(project, new[] { Site.Page("about.html") + "@/about-us", Site.Page("index.html") + "@/", Site.Page("sub/page.html") + "@/sub/page|IGNORE",
                "404SETTINGS@Not found", "MOBIRISEPROJECT@FALSE", "ALWAYSHTTPS@TRUE", "ADDBROWSERCACHE@FALSE", "LAZYLOADSCRIPTANDSTYLE@FALSE", "OPTIMIZEIMAGES@FALSE", "DEBUG@FALSE",
                "MULTILANGUAGE@FALSE|de", "FTPCONFIG@FALSE|ftp.example.com|user|pa&at;ss", "USERCONFIG@My Site|info&at;example.com|contact&at;example.com" });
            // Makes this path the only recent project, so a start window shows a button with the
            // path as its text.
            Settings.Default.RecentProjects = project;

            // No project is loaded, so the window opens on its start screen.
            using (var editor = new Editor())
            {
                editor.Click(project);
                Assert.Equal("info@example.com", editor.Get<MaterialSingleLineTextField>("WebsiteSettings.Email").Text);
                Assert.Equal("/about-us", editor.Get<MaterialSingleLineTextField>($"UrlSettings[{Site.Page("about.html")}]").Text);
                // The |IGNORE marker loads as an unchecked Active box.
                Assert.False(editor.Get<MaterialCheckBox>($"UrlSettings[{Site.Page("sub/page.html")}].Active").Checked);
                // The &at; in the stored password comes back as @.
                Assert.Equal("pa@ss", editor.Get<MaterialSingleLineTextField>("FTPSettings.PasswordPlain").Text);
                Assert.True(editor.Get<MaterialCheckBox>("UseAlwaysHttps").Checked);
                editor.Save();
                editor.Form.Close();
            }

            // The save writes a .whc file with the same name beside the .uep.
            var saved = JObject.Parse(File.ReadAllText(Path.ChangeExtension(project, ".whc")));
            Assert.Equal("contact@example.com", (string)saved["WebsiteSettings"]["ContactSender"]);
            Assert.Equal("/about-us", (string)saved["UrlSettings"][Site.Page("about.html")]);
            Assert.Equal("Not found", (string)saved["ErrorSettings"]["Value"]);
            // Reload rereads the stored settings, so this checks that the recent entry was saved
            // and now points to the .whc file.
            Settings.Default.Reload();
            Assert.Equal(Path.ChangeExtension(project, ".whc"), Settings.Default.RecentProjects);
        }
    }
}
