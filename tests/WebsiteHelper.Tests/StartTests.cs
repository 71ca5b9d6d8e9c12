/*
 * Tests check the editor's start window: its title, its buttons for recent projects, the Ctrl+E
 * settings dialog, and how a deployment version changes the title and adds an update button. Each
 * test sets Settings.Default or deployment state before it constructs an Editor, then asserts on
 * the form's text and controls.
 */
using System;
using System.Deployment.Application;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MaterialSkin.Controls;
using WebsiteHelper.Properties;
using Xunit;

namespace WebsiteHelper.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTitleWithVersionAndOneButtonForEachRecentProjectThatExists()
        {
            string project = Path.Combine(Site.Create(), "site.whc");
            File.WriteAllText(project, "{}");
            // The second newline-separated entry names a file that does not exist, so only the
            // created project should appear after the two fixed buttons.
            Settings.Default.RecentProjects = project + "\n/nowhere/gone.whc";

            using (var editor = new Editor())
            {
                Assert.Matches(@"^PHP Url Engine Creator \(v[0-9.]+\)$", editor.Form.Text);
                Assert.Equal(new[] { "Open Url Project", "Create new Url Project", project }, editor.Form.Controls.OfType<MaterialRaisedButton>().Select(x => x.Text));
            }
        }

        [Fact]
        public void CtrlEOpensTheSettingsDialogAndWhatIsSavedThereIsKept()
        {
            Settings.Default.RecentProjects = "/first.whc\n/second.whc";
            using (var editor = new Editor())
            {
                // The dialog answer is set up before the key press that opens the dialog.
                Editor.Answer("Save", dialog => dialog.Controls.Find("PublisherName", false).OfType<MaterialSingleLineTextField>().First().Text = "Saved Publisher");
                // OnKeyDown is protected, so reflection calls it on the form to simulate Ctrl+E.
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor.Form, new object[] { new KeyEventArgs(Keys.Control | Keys.E) });
            }
            // Reload re-reads the stored values, so the asserts check what was saved rather than
            // what is in memory.
            Settings.Default.Reload();
            Assert.Equal("Saved Publisher", Settings.Default.PublisherName);
            Assert.Equal("/first.whc\n/second.whc", Settings.Default.RecentProjects);
        }

        [Fact]
        public void ANetworkDeploymentShowsItsVersionAndOffersANewerOne()
        {
            try
            {
                // The current and offered versions are equal here, so no update button is
                // expected.
                ApplicationDeployment.Deploy(new Version(1, 2, 0, 0), new Version(1, 2, 0, 0), 0);
                using (var editor = new Editor()) Assert.DoesNotContain(editor.Form.Controls.OfType<Button>(), x => x.Text == "Update available");

                ApplicationDeployment.Deploy(new Version(1, 2, 0, 0), new Version(1, 3, 0, 0), 5000000);
                using (var editor = new Editor())
                {
                    // Unlike the title checked in the first test, this title shows the version
                    // without the "v" prefix.
                    Assert.Equal("PHP Url Engine Creator (1.2.0.0)", editor.Form.Text);
                    Assert.Contains(editor.Form.Controls.OfType<Button>(), x => x.Text == "Update available");
                }
            }
            finally
            {
                // CurrentDeployment is static, so it is cleared in finally to keep the fake
                // deployment from reaching later tests.
                typeof(ApplicationDeployment).GetProperty("CurrentDeployment").SetValue(null, null);
            }
        }
    }
}
