using System;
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
            Settings.Default.RecentProjects = project + "\n/nowhere/gone.whc";

            using (var editor = new Editor())
            {
                Assert.Matches(@"^PHP Url Engine Creator \(v[0-9.]+\)$", editor.Form.Text);
                Assert.Equal(new[] { "Open Url Project", "Create new Url Project", project }, editor.Form.Controls.OfType<MaterialRaisedButton>().Select(x => x.Text));
            }
        }
    }
}
