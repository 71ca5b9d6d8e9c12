using ImageMagick;
using MaterialSkin;
using MaterialSkin.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pri.LongPath;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Deployment.Application;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows.Forms;

namespace WebsiteHelper
{
	/// <summary>
	/// The single form plays two roles. First it is a launcher with create, open and recent-project
	/// buttons. After loadProject hides those, it becomes the settings editor, whose controls are
	/// added at run time and positioned by hand with pixel coordinates.
	/// </summary>
	public class Start : MaterialForm
    {
        private MaterialRaisedButton btn_createProject;
        private MaterialRaisedButton btn_openProject;
        private OpenFileDialog openProjectFileDialog;
        private FolderBrowserDialog createProjectFolderDialog;
        private MaterialLabel lb_divider;

        private string Version
        {
            get
            {
                if (ApplicationDeployment.IsNetworkDeployed)
                {
                    var version = ApplicationDeployment.CurrentDeployment.CurrentVersion;
                    return version.ToString(4);
                }

                Assembly assembly = Assembly.GetExecutingAssembly();
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
                return $"v{fileVersionInfo.FileVersion}";
            }
        }

        private List<string> ignoreConfigs = new List<string> { "404SETTINGS", "MOBIRISEPROJECT", "FTPCONFIG", "USERCONFIG", "ALWAYSHTTPS", "ADDBROWSERCACHE", "MULTILANGUAGE", "LAZYLOADSCRIPTANDSTYLE", "DEBUG", "OPTIMIZEIMAGES" };
        /// <summary>
        /// These are the two-letter prefixes that generateFiles accepts as languages for the
        /// multi-language root redirect. A route such as "/nl/start" contributes nothing, because
        /// "nl" is not in this list.
        /// </summary>
        private List<string> possibleLanguages = new List<string> { "de", "en", "fr", "it", "es" };
        /// <summary>
        /// Holds the option checkboxes, bucketed by the state that
        /// ProjectSettingsMethods.GetSettingState returns for each. AddSortedSetting fills it
        /// during loadProject, and ArrangeSortedSettings then lays out each bucket as a titled
        /// two-column block. The dictionary is never cleared, so it assumes loadProject runs once
        /// per form.
        /// </summary>
        private IDictionary<ProjectSettingsState, IList<MaterialCheckBox>> sortedSettings = new Dictionary<ProjectSettingsState, IList<MaterialCheckBox>>();
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Skins the form, applies the blue light theme, then adds one button per remembered
        /// project file that still exists, below the two launcher buttons.
        /// </summary>
        public Start()
        {
            FormBorderStyle = FormBorderStyle.None;
            var skinManager = MaterialSkinManager.Instance;
            skinManager.AddFormToManage(this);

            InitializeComponent();
            btn_createProject.AutoSize = false;
            btn_openProject.AutoSize = false;
            skinManager.Theme = MaterialSkinManager.Themes.LIGHT;
            skinManager.ColorScheme = new ColorScheme(Primary.Blue800, Primary.Blue900, Primary.Blue500, Accent.Blue200, TextShade.BLACK);

            recentProjectsButtons = new List<MaterialRaisedButton>();
            // RecentProjects holds project file paths separated by '\n'. Start_FormClosing writes
            // this list.
            string recentProjects = WebsiteHelper.Properties.Settings.Default.RecentProjects;
            if (!string.IsNullOrWhiteSpace(recentProjects))
            {
                // Buttons stack from y=150 in 40-pixel steps. Three surviving entries sit at 150,
                // 190 and 230 and leave offset at 270, which then becomes the form height.
                int offset = 150;
                foreach (string recentProject in recentProjects.Split('\n'))
                {
                    // Paths whose file no longer exists are skipped for this run only. The stored
                    // list is not pruned here.
                    if (!System.IO.File.Exists(recentProject))continue;
                    MaterialRaisedButton btn_project = new MaterialRaisedButton();
                    // The button text is the full path of the project file, and
                    // ProjectButton_Click reads it back to open that project.
                    btn_project.Text = recentProject;
                    btn_project.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                    btn_project.Primary = true;
                    btn_project.AutoSize = false;
                    btn_project.Size = new System.Drawing.Size(base.Size.Width - 25, 30);
                    btn_project.Location = new System.Drawing.Point(12, offset);
                    btn_project.Click += new EventHandler(ProjectButton_Click);
                    // The KeyDown hook is attached to nearly every control so that Ctrl+E reaches
                    // Start_KeyDown whichever control has focus.
                    btn_project.KeyDown += new KeyEventHandler(Start_KeyDown);
                    Controls.Add(btn_project);
                    recentProjectsButtons.Add(btn_project);

                    offset += 40;
                }


                // The inner assignment sets Height to offset first, and the outer Size then
                // applies the same height with the current width.
                base.Size = new System.Drawing.Size(base.Size.Width, base.Height = offset);
            }

            // The change handlers later add a single "*" to this title and SaveButton_Click
            // removes it, so the version suffix stays visible throughout.
            Text = $"{Text} ({Version})";

            // The check only does anything under ClickOnce deployment. It is asynchronous, so the
            // form appears without waiting for the result.
            CheckForUpdateStart();
        }

        private void CheckForUpdateStart()
        {
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                // The completion handler is subscribed before the check starts, so the result
                // cannot be missed.
                ApplicationDeployment.CurrentDeployment.CheckForUpdateCompleted += CheckForUpdateEnd;
                ApplicationDeployment.CurrentDeployment.CheckForUpdateAsync();
            }
        }

        /// <summary>
        /// Holds the last positive update check result; Update_Click reads the available version
        /// and download size from it.
        /// </summary>
        private CheckForUpdateCompletedEventArgs updateInfo { get; set; }
        /// <summary>
        /// When the deployment reports an update, this adds an 80x38 "Update available" button at
        /// the top right. Nothing is added when no update is reported.
        /// </summary>
        private void CheckForUpdateEnd(object sender, CheckForUpdateCompletedEventArgs e)
        {
            if (e.UpdateAvailable)
            {
                updateInfo = e;

                MaterialRaisedButton btn_update = new MaterialRaisedButton();
                btn_update.Text = $"Update available";
                btn_update.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                btn_update.Primary = false;
                btn_update.Font = new Font(btn_update.Font.FontFamily, 11);
                btn_update.AutoSize = false;
                int width = 80;
                btn_update.Size = new System.Drawing.Size(width, 38);
                // The x position is the form width minus 80 minus 1, which puts the button's right
                // edge one pixel inside the form.
                btn_update.Location = new Point(base.Size.Width - width - 1, 25);
                btn_update.Click += new EventHandler(Update_Click);

                Controls.Add(btn_update);
            }
        }

        private void Update_Click(object sender, EventArgs e)
        {
            // Both conditions are needed: updateInfo exists only after CheckForUpdateEnd has seen
            // an update, and the deployment API is only usable under ClickOnce.
            if (ApplicationDeployment.IsNetworkDeployed && updateInfo != null)
            {
                // The size is shown in decimal megabytes. For example, 2,500,000 bytes divided by
                // 1000 and by 1000 gives 2.5, formatted as "2.5".
                DialogResult update = MessageBox.Show(
                    $"You are currently on version '{Version}', do you want to update to the following version?{Environment.NewLine}{Environment.NewLine}{updateInfo.AvailableVersion} => {((updateInfo.UpdateSizeBytes / 1000d / 1000).ToString("0.0"))}MB{Environment.NewLine}{Environment.NewLine}Application will be restarted.", "Start Update?",
                    MessageBoxButtons.YesNo);
                if (update == DialogResult.Yes)
                {
                    // The completion handler is attached right before the download starts. When
                    // the update finishes, UpdateEnd restarts the application.
                    ApplicationDeployment.CurrentDeployment.UpdateCompleted += UpdateEnd;
                    ApplicationDeployment.CurrentDeployment.UpdateAsync();
                }
            }
        }

        private void UpdateEnd(object sender, AsyncCompletedEventArgs e)
        {
            // Application.Restart launches a new instance, and Environment.Exit(0) then ends this
            // process with exit code 0.
            System.Windows.Forms.Application.Restart();
            Environment.Exit(0);
        }

        private void ProjectButton_Click(object sender, EventArgs e)
        {
            // The exact type comparison means only the recent-project buttons built in the
            // constructor reach loadProject through this handler.
            if (sender.GetType() == typeof(MaterialRaisedButton))
            {
                var rb = (MaterialRaisedButton)sender;
                projectFile = rb.Text;
                loadProject();
            }
        }

        private string projectFile { get; set; }
        private ProjectSettings projectSettings { get; set; }
        /// <summary>
        /// This is the folder of the project file: everything before the last directory separator.
        /// For example, C:\sites\demo\a.whc gives C:\sites\demo. It is null while no project has
        /// been chosen, and every file operation below resolves paths against it.
        /// </summary>
        private string ProjectPath => projectFile?.Substring(0, projectFile.LastIndexOf(Path.DirectorySeparatorChar));
        /// <summary>
        /// Holds one row per routable page. loadProject rebuilds it, Active_CheckedChanged looks
        /// rows up in it, and saveProject reads it for the legacy format.
        /// </summary>
        private List<UrlEngineConfig> ueConfigs { get; set; }
        private MaterialRadioButton radioUrl { get; set; }
        private MaterialRadioButton radioText { get; set; }
        private MaterialSingleLineTextField notFoundValue { get; set; }
        private MaterialSingleLineTextField websiteNameValue { get; set; }
        private MaterialSingleLineTextField websiteEmailValue { get; set; }
        private MaterialSingleLineTextField websiteContactEmailValue { get; set; }
        private MaterialRaisedButton saveButton { get; set; }
        private Color saveButtonBackColor { get; set; }
        private MaterialCheckBox replaceUrlsInFiles { get; set; }
        private MaterialCheckBox cleanMobiriseProject { get; set; }
        private MaterialCheckBox alwaysHttps { get; set; }
        private MaterialCheckBox alwaysWWW { get; set; }
        private MaterialCheckBox lazyLoadScriptAndStyle { get; set; }
        private MaterialCheckBox optimizeImages { get; set; }
        private MaterialCheckBox debug { get; set; }
        private MaterialCheckBox addBrowserCache { get; set; }
        private MaterialCheckBox addMultiLanguage { get; set; }
        private MaterialSingleLineTextField defaultLanguage { get; set; }
        private MaterialCheckBox publishToFtp { get; set; }
        private MaterialSingleLineTextField ftpUrl { get; set; }
        private MaterialSingleLineTextField ftpUser { get; set; }
        private MaterialSingleLineTextField ftpPassword { get; set; }
        private List<KeyValuePair<string, string>> oldConfigs { get; set; }
        /// <summary>
        /// The URL map that replaceLinksInFiles compares against to find links written for previous
        /// URLs. loadProject sets it and SaveButton_Click renews it after each link rewrite.
        /// </summary>
        private Dictionary<string, string> oldUrlSettings { get; set; }
        private List<MaterialRaisedButton> recentProjectsButtons { get; set; }
        /// <summary>
        /// A progress log that covers the editor while saving. It is created on the first save and
        /// reused, and hidden again when the save finishes.
        /// </summary>
        private TextBox consoleLog { get; set; }
        /// <summary>
        /// Remote directories already created or found during the current FTP publish. It is reset
        /// before each publish so CreateFTPDirectory does not repeat requests within one run.
        /// </summary>
        private List<string> createdFtpDirectories { get; set; }

        /// <summary>
        /// The new project file gets a fresh GUID name with the .whc extension. That file does not
        /// exist yet, so loadProject starts from a default ProjectSettings, and the file only
        /// appears on disk at the first save.
        /// </summary>
        private void btn_createProject_Click(object sender, EventArgs e)
        {
            if (createProjectFolderDialog.ShowDialog() == DialogResult.OK)
            {
                projectFile = Path.Combine(createProjectFolderDialog.SelectedPath, Guid.NewGuid() + ".whc");
                loadProject();
            }
        }

        /// <summary>
        /// The dialog filter accepts both .uep and .whc. The extension later decides how
        /// loadProject parses the file and how saveProject writes it.
        /// </summary>
        private void btn_openProject_Click(object sender, EventArgs e)
        {
            if (openProjectFileDialog.ShowDialog() == DialogResult.OK)
            {
                projectFile = openProjectFileDialog.FileName;
                loadProject();
            }
        }

        /// <summary>
        /// Reads the settings, checks the generated files for outside edits, and builds the editor
        /// rows at y positions tracked in by. projectFile must be set beforehand. If the project
        /// folder does not exist, the method returns before the launcher buttons are hidden, so the
        /// start screen stays usable.
        /// </summary>
        private void loadProject()
        {
            // The list is replaced rather than cleared, so rows from an earlier call no longer
            // take part in Active_CheckedChanged or saveProject.
            ueConfigs = new List<UrlEngineConfig>();

            string projectPath = ProjectPath;

            if (!Pri.LongPath.Directory.Exists(projectPath)) return;

            btn_openProject.Visible = false;
            btn_createProject.Visible = false;
            foreach (var it in recentProjectsButtons) it.Visible = false;

            List<KeyValuePair<string, string>> oldConfigs = null;
            if (Pri.LongPath.File.Exists(projectFile))
            {
                if (projectFile.EndsWith(".uep"))
                {
                    // Each legacy line is split on '@', taking the first and last pieces, and
                    // "&at;" is turned back into '@' afterwards. For example, "DEBUG@TRUE" becomes
                    // the pair (DEBUG, TRUE).
                    oldConfigs = Pri.LongPath.File.ReadAllLines(projectFile).Select(x => new KeyValuePair<string, string>(x.Split('@').FirstOrDefault().Replace("&at;", "@"), x.Split('@').LastOrDefault().Replace("&at;", "@"))).ToList();

                    projectSettings = new ProjectSettings();
                    // USERCONFIG packs name|email|contact sender. The three assignments take piece
                    // 0, piece 1 and the last piece of that value.
                    projectSettings.WebsiteSettings.Name = oldConfigs.FirstOrDefault(x => x.Key == "USERCONFIG").Value?.Split('|').FirstOrDefault();
                    projectSettings.WebsiteSettings.Email = oldConfigs.FirstOrDefault(x => x.Key == "USERCONFIG").Value?.Split('|')?.Skip(1).FirstOrDefault();
                    projectSettings.WebsiteSettings.ContactSender = oldConfigs.FirstOrDefault(x => x.Key == "USERCONFIG").Value?.Split('|')?.LastOrDefault();
                    // Legacy URL entries are recognised by keys that start with the directory
                    // separator, such as \blog\post.html, and together they become the UrlSettings
                    // dictionary.
                    projectSettings.UrlSettings = oldConfigs.Where(x => x.Key.StartsWith(Path.DirectorySeparatorChar.ToString())).ToDictionary(x => x.Key, x => x.Value);
                    // A "URLVALUE:" prefix on 404SETTINGS selects the Url type, meaning a page
                    // file, and the next line strips that prefix from the stored value. Without
                    // the prefix the value is literal text.
                    projectSettings.ErrorSettings.ErrorSettingType = oldConfigs.FirstOrDefault(x => x.Key == "404SETTINGS").Value.StartsWith("URLVALUE:") ? ErrorSettingType.Url : ErrorSettingType.Content;
                    projectSettings.ErrorSettings.Value = oldConfigs.FirstOrDefault(x => x.Key == "404SETTINGS").Value.Replace("URLVALUE:", "");
                    // Boolean flags count as set only when the stored text is exactly "TRUE",
                    // which matches what saveProject writes.
                    projectSettings.CleanMobiriseProject = oldConfigs.FirstOrDefault(x => x.Key == "MOBIRISEPROJECT").Value == "TRUE";
                    projectSettings.UseAlwaysHttps = oldConfigs.FirstOrDefault(x => x.Key == "ALWAYSHTTPS").Value == "TRUE";
                    projectSettings.UseBrowserCache = oldConfigs.FirstOrDefault(x => x.Key == "ADDBROWSERCACHE").Value == "TRUE";
                    projectSettings.UseLazyLoadForScriptAndStyles = oldConfigs.FirstOrDefault(x => x.Key == "LAZYLOADSCRIPTANDSTYLE").Value == "TRUE";
                    projectSettings.OptimizeImages = oldConfigs.FirstOrDefault(x => x.Key == "OPTIMIZEIMAGES").Value == "TRUE";
                    projectSettings.IsDebug = oldConfigs.FirstOrDefault(x => x.Key == "DEBUG").Value == "TRUE";
                    // MULTILANGUAGE is stored as "TRUE|de": the first piece sets Active and the
                    // last piece is the default language.
                    projectSettings.MultiLanguageSettings.Active = oldConfigs.FirstOrDefault(x => x.Key == "MULTILANGUAGE").Value.Split('|').FirstOrDefault() == "TRUE";
                    projectSettings.MultiLanguageSettings.DefaultLanguage = oldConfigs.FirstOrDefault(x => x.Key == "MULTILANGUAGE").Value.Split('|').LastOrDefault();
                    // FTPCONFIG is stored as active|host|user|password and read by position 0 to
                    // 3, in the same order that saveProject joins them.
                    projectSettings.FTPSettings.Active = oldConfigs.FirstOrDefault(x => x.Key == "FTPCONFIG").Value.Split('|')[0] == "TRUE";
                    projectSettings.FTPSettings.Host = oldConfigs.FirstOrDefault(x => x.Key == "FTPCONFIG").Value.Split('|')[1];
                    projectSettings.FTPSettings.UserName = oldConfigs.FirstOrDefault(x => x.Key == "FTPCONFIG").Value.Split('|')[2];
                    projectSettings.FTPSettings.PasswordPlain = oldConfigs.FirstOrDefault(x => x.Key == "FTPCONFIG").Value.Split('|')[3];
                }
                else if (projectFile.EndsWith(".whc"))
                {
                    // A .whc file holds ProjectSettings serialized as plain JSON, as saveProject
                    // writes it.
                    projectSettings = JsonConvert.DeserializeObject<ProjectSettings>(Pri.LongPath.File.ReadAllText(projectFile));
                }
            }
            else
            {
                // There is no file yet, which happens for a freshly created project, so all
                // settings start at their defaults.
                projectSettings = new ProjectSettings();
            }

            // Collects generated files that no longer match their checksum trailer, one "- path"
            // line each. If the list is non-empty, the form closes at the end of this method.
            var modifiedFiles = "";
            // This is the running y coordinate of the next row. Text rows step 30 pixels and
            // section gaps are larger.
            int by = 100;
            if (Pri.LongPath.File.Exists(Path.Combine(projectPath, ".htaccess")))
            {
                bool unchanged = false;
                string htaccess = Pri.LongPath.File.ReadAllText(Path.Combine(projectPath, ".htaccess"));
                // generateFiles appends "\n#CHECKSUM:XX" to .htaccess. Here the text before that
                // marker is summed again and compared with XX.
                int index = htaccess.IndexOf("\n#CHECKSUM:");
                if (index >= 0)
                {
                    string newContent = htaccess.Substring(0, index);
                    string oldChecksum = htaccess.Substring(index).Replace("\n#CHECKSUM:", "");
                    string newChecksum = CalculateChecksum(newContent);

                    // When the marker is missing, unchanged stays false, so an .htaccess not
                    // produced by generateFiles is reported as modified too.
                    if (oldChecksum == newChecksum) unchanged = true;
                }
                if (!unchanged) modifiedFiles += $"- {Path.Combine(projectPath, ".htaccess")}\n";
            }



            MaterialLabel lb_websiteName = new MaterialLabel();
            lb_websiteName.Text = $"Webseiten-Name: ";
            lb_websiteName.Size = new System.Drawing.Size(375, 20);
            lb_websiteName.TextAlign = ContentAlignment.MiddleRight;
            lb_websiteName.Location = new Point(10, by);
            lb_websiteName.BackColor = Color.White;
            Controls.Add(lb_websiteName);

            websiteNameValue = new MaterialSingleLineTextField();
            websiteNameValue.Size = new System.Drawing.Size(380, 20);
            websiteNameValue.Text = projectSettings.WebsiteSettings.Name;
            // Each control's Name is a setting path. UrlControl_TextChanged hands it to
            // SetSettingValue, which follows it through the JSON of projectSettings, so
            // "WebsiteSettings.Name" writes projectSettings.WebsiteSettings.Name.
            websiteNameValue.Name = "WebsiteSettings.Name";
            websiteNameValue.Location = new Point(390, by);
            websiteNameValue.BackColor = Color.White;
            websiteNameValue.TextChanged += UrlControl_TextChanged;
            websiteNameValue.KeyDown += Start_KeyDown;
            Controls.Add(websiteNameValue);

            by += 30;

            var lb_websiteUrl = new MaterialLabel();
            lb_websiteUrl.Text = $"Webseiten-Url: ";
            lb_websiteUrl.Size = new System.Drawing.Size(375, 20);
            lb_websiteUrl.TextAlign = ContentAlignment.MiddleRight;
            lb_websiteUrl.Location = new Point(10, by);
            lb_websiteUrl.BackColor = Color.White;
            Controls.Add(lb_websiteUrl);

            var baseUrlValue = new MaterialSingleLineTextField();
            baseUrlValue.Size = new System.Drawing.Size(380, 20);
            baseUrlValue.Text = projectSettings.WebsiteSettings.BaseUrl;
            baseUrlValue.Name = "WebsiteSettings.BaseUrl";
            baseUrlValue.Location = new Point(390, by);
            baseUrlValue.BackColor = Color.White;
            baseUrlValue.TextChanged += UrlControl_TextChanged;
            baseUrlValue.KeyDown += Start_KeyDown;
            Controls.Add(baseUrlValue);

            by += 30;

            var lb_websiteEmail = new MaterialLabel();
            lb_websiteEmail.Text = $"Webseiten-Email: ";
            lb_websiteEmail.Size = new System.Drawing.Size(375, 20);
            lb_websiteEmail.TextAlign = ContentAlignment.MiddleRight;
            lb_websiteEmail.Location = new Point(10, by);
            lb_websiteEmail.BackColor = Color.White;
            Controls.Add(lb_websiteEmail);

            websiteEmailValue = new MaterialSingleLineTextField();
            websiteEmailValue.Size = new System.Drawing.Size(380, 20);
            websiteEmailValue.Text = projectSettings.WebsiteSettings.Email;
            websiteEmailValue.Name = "WebsiteSettings.Email";
            websiteEmailValue.Location = new Point(390, by);
            websiteEmailValue.BackColor = Color.White;
            websiteEmailValue.TextChanged += UrlControl_TextChanged;
            websiteEmailValue.KeyDown += Start_KeyDown;
            Controls.Add(websiteEmailValue);


            by += 30;

            var lb_websiteContactEmail = new MaterialLabel();
            lb_websiteContactEmail.Text = $"Webseiten-Kontakt-Absender: ";
            lb_websiteContactEmail.Size = new System.Drawing.Size(375, 20);
            lb_websiteContactEmail.TextAlign = ContentAlignment.MiddleRight;
            lb_websiteContactEmail.Location = new Point(10, by);
            lb_websiteContactEmail.BackColor = Color.White;
            Controls.Add(lb_websiteContactEmail);

            websiteContactEmailValue = new MaterialSingleLineTextField();
            websiteContactEmailValue.Size = new System.Drawing.Size(380, 20);
            websiteContactEmailValue.Text = projectSettings.WebsiteSettings.ContactSender;
            websiteContactEmailValue.Name = "WebsiteSettings.ContactSender";
            websiteContactEmailValue.Location = new Point(390, by);
            websiteContactEmailValue.BackColor = Color.White;
            websiteContactEmailValue.TextChanged += UrlControl_TextChanged;
            websiteContactEmailValue.KeyDown += Start_KeyDown;
            Controls.Add(websiteContactEmailValue);


            by += 30;

            var lb_primaryColor = new MaterialLabel();
            lb_primaryColor.Text = $"Webseiten-Primär-Farbe: ";
            lb_primaryColor.Size = new System.Drawing.Size(375, 20);
            lb_primaryColor.TextAlign = ContentAlignment.MiddleRight;
            lb_primaryColor.Location = new Point(10, by);
            lb_primaryColor.BackColor = Color.White;
            Controls.Add(lb_primaryColor);

            MaterialSingleLineTextField primaryColor = new MaterialSingleLineTextField();
            primaryColor.Size = new System.Drawing.Size(380, 20);
            // PrimaryColor is later used as the spinner accent in lazyLoadJsAndCss and as the
            // manifest theme colour in AddServiceWorker. When it is empty, both fall back to
            // #3498db.
            primaryColor.Text = projectSettings.WebsiteSettings.PrimaryColor;
            primaryColor.Name = "WebsiteSettings.PrimaryColor";
            primaryColor.Location = new Point(390, by);
            primaryColor.BackColor = Color.White;
            primaryColor.TextChanged += UrlControl_TextChanged;
            primaryColor.KeyDown += Start_KeyDown;
            Controls.Add(primaryColor);

            by += 50;

            var lb_urls = new MaterialLabel();
            lb_urls.Text = $"Urls definieren: ";
            lb_urls.Size = new System.Drawing.Size(375, 20);
            lb_urls.TextAlign = ContentAlignment.MiddleRight;
            lb_urls.Location = new Point(10, by);
            lb_urls.Font = new Font(lb_urls.Font, FontStyle.Bold);
            lb_urls.BackColor = Color.White;
            Controls.Add(lb_urls);

            by += 30;

            // A single font object is shared by every file link label in the list below.
            Font font = new Font(websiteContactEmailValue.Font.FontFamily, 9.5F, FontStyle.Regular);
            // Only .html and .php files anywhere below the project folder are offered as routes.
            // The extension match inside GetFiles is case-sensitive, so PAGE.HTML would not be
            // offered.
            var possibleFiles = GetFiles(projectPath, new List<string> { ".html", ".php" });
            foreach (string file in possibleFiles)
            {
                if (!file.EndsWith(".html") && !file.EndsWith(".php")) continue;
                // path is relative with a leading separator, such as \blog\post.html. It serves as
                // the key in UrlSettings and as the link label text.
                var path = file.Replace(projectPath, "");

                // The router files written by generateFiles, plus the descriptions page, are never
                // offered as routes. Instead each one must still carry a matching "//CHECKSUM:"
                // trailer, or it is listed as modified.
                if (path.Replace(Path.DirectorySeparatorChar, '\\') == "\\Route\\Engine.php" || path.Replace(Path.DirectorySeparatorChar, '\\') == "\\Route\\RouteConfig.php" || path.Replace(Path.DirectorySeparatorChar, '\\') == "\\index - descriptions.php" || path.Replace(Path.DirectorySeparatorChar, '\\') == "\\Route\\Route.php")
                {
                    string content = Pri.LongPath.File.ReadAllText(file);
                    int index = content.IndexOf($"\n//CHECKSUM:");
                    if (index >= 0)
                    {
                        string newContent = content.Substring(0, index);
                        string oldChecksum = content.Substring(index).Replace("\n//CHECKSUM:", "");
                        string newChecksum = CalculateChecksum(newContent);

                        if (oldChecksum == newChecksum) continue;
                    }
                    modifiedFiles += $"- {path}\n";
                    continue;
                }

                // The mailer library folder and mailscript.php are written by cleanMobirise for
                // the contact form, so they are not listed as pages.
                if ((path.Replace(Path.DirectorySeparatorChar, '\\').StartsWith("\\PHPMailer-5.2-stable\\")) || path.Replace(Path.DirectorySeparatorChar, '\\') == "\\mailscript.php") continue;

                // A saved URL takes priority. Otherwise a default is derived below and added to
                // UrlSettings immediately, so generateFiles routes new pages even if the user
                // never edits their row.
                string url = projectSettings.UrlSettings.Where(x => x.Key == path).Select(x => x.Value)?.FirstOrDefault();
                if (url == null)
                {
                    // The default URL uses forward slashes and drops the extension. For example,
                    // \blog\post.html becomes /blog/post, and \index.html is mapped to the site
                    // root "/".
                    url = path.Replace('\\', '/').Substring(0, path.LastIndexOf('.'));
                    if(path.Replace(Path.DirectorySeparatorChar, '\\') == "\\index.html") url = "/";
                    projectSettings.UrlSettings.Add(path, url);
                }

                var urlEngineConfig = new UrlEngineConfig();

                urlEngineConfig.FileControl = new LinkLabel();
                urlEngineConfig.FileControl.Size = new System.Drawing.Size(375, 20);
                urlEngineConfig.FileControl.TextAlign = Environment.OSVersion.Platform == PlatformID.Unix ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight;
                urlEngineConfig.FileControl.Text = path;
                urlEngineConfig.FileControl.Location = new Point(10, by);
                urlEngineConfig.FileControl.LinkClicked += FileControl_LinkClicked;
                urlEngineConfig.FileControl.KeyDown += Start_KeyDown;
                urlEngineConfig.FileControl.LinkColor = Color.Black;
                urlEngineConfig.FileControl.BackColor = Color.White;
                urlEngineConfig.FileControl.Font = font;
                // The link's Name is the relative path, and FileControl_LinkClicked prefixes
                // ProjectPath to it to open the file.
                urlEngineConfig.FileControl.Links.Add(new LinkLabel.Link(0, path.Length) { LinkData = file, Name = path });
                Controls.Add(urlEngineConfig.FileControl);

                urlEngineConfig.UrlControl = new MaterialSingleLineTextField();
                urlEngineConfig.UrlControl.Size = new System.Drawing.Size(360, 20);
                // A trailing "|IGNORE" marks a page that is left out of routing. The suffix is
                // hidden from the text box and shown by the Active checkbox instead.
                urlEngineConfig.UrlControl.Text = url.Replace("|IGNORE", "");
                // The bracket form UrlSettings[\blog\post.html] is the dictionary syntax that
                // SetProperty understands, so typing in the box updates that one entry.
                urlEngineConfig.UrlControl.Name = $"UrlSettings[{path}]";
                urlEngineConfig.UrlControl.Location = new Point(390, by);
                urlEngineConfig.UrlControl.BackColor = Color.White;
                urlEngineConfig.UrlControl.TextChanged += UrlControl_TextChanged;
                urlEngineConfig.UrlControl.KeyDown += Start_KeyDown;
                Controls.Add(urlEngineConfig.UrlControl);

                urlEngineConfig.Active = new MaterialCheckBox();
                urlEngineConfig.Active.Size = new System.Drawing.Size(20, 20);
                urlEngineConfig.Active.Location = new Point(755, by);
                urlEngineConfig.Active.Checked = !url.EndsWith("|IGNORE");
                urlEngineConfig.Active.Name = $"UrlSettings[{path}].Active";
                urlEngineConfig.Active.BackColor = Color.White;
                // The Active checkbox has its own handler because it changes the URL entry's text,
                // adding or removing "|IGNORE", rather than writing a boolean.
                urlEngineConfig.Active.CheckedChanged += Active_CheckedChanged;
                urlEngineConfig.Active.KeyDown += Start_KeyDown;
                Controls.Add(urlEngineConfig.Active);

                ueConfigs.Add(urlEngineConfig);

                by += 30;
            }

            // Every later edit replaces projectSettings with a fresh deserialized object. This
            // reference therefore keeps the URL map as loaded, and replaceLinksInFiles uses it to
            // find links written for URLs the user has since changed.
            oldUrlSettings = projectSettings.UrlSettings;
            by += 30;


            MaterialLabel lbWebserverConfig = new MaterialLabel();
            lbWebserverConfig.Text = "Settings for missing Urls: ";
            lbWebserverConfig.Size = new System.Drawing.Size(200, 20);
            lbWebserverConfig.TextAlign = ContentAlignment.MiddleRight;
            lbWebserverConfig.Location = new Point(10, by);
            lbWebserverConfig.BackColor = Color.White;
            Controls.Add(lbWebserverConfig);

            // Both radio buttons share the setting path ErrorSettings.ErrorSettingType, and each
            // Tag carries its enum value. UrlControl_TextChanged only writes for the button that
            // became checked, so turning the other one off does not overwrite the value.
            radioUrl = new MaterialRadioButton();
            radioUrl.Text = "Html-File";
            radioUrl.Size = new System.Drawing.Size(90, 20);
            radioUrl.Location = new Point(220, by);
            radioUrl.Checked = projectSettings.ErrorSettings.ErrorSettingType == ErrorSettingType.Url;
            radioUrl.Name = "ErrorSettings.ErrorSettingType";
            radioUrl.Tag = ErrorSettingType.Url;
            radioUrl.BackColor = Color.White;
            radioUrl.CheckedChanged += UrlControl_TextChanged;
            radioUrl.KeyDown += Start_KeyDown;
            Controls.Add(radioUrl);

            radioText = new MaterialRadioButton();
            radioText.Text = "Text";
            radioText.Size = new System.Drawing.Size(50, 20);
            radioText.Location = new Point(310, by);
            radioText.Checked = projectSettings.ErrorSettings.ErrorSettingType == ErrorSettingType.Content;
            radioText.Name = "ErrorSettings.ErrorSettingType";
            radioText.Tag = ErrorSettingType.Content;
            radioText.BackColor = Color.White;
            radioText.CheckedChanged += UrlControl_TextChanged;
            radioText.KeyDown += Start_KeyDown;
            Controls.Add(radioText);

            // Holds either a page path (Url type) or literal text (Content type). generateFiles
            // turns it into the body of the 404 route.
            notFoundValue = new MaterialSingleLineTextField();
            notFoundValue.Size = new System.Drawing.Size(380, 20);
            notFoundValue.Text = projectSettings.ErrorSettings.Value;
            notFoundValue.Name = "ErrorSettings.Value";
            notFoundValue.Location = new Point(390, by);
            notFoundValue.BackColor = Color.White;
            notFoundValue.TextChanged += UrlControl_TextChanged;
            notFoundValue.KeyDown += Start_KeyDown;
            Controls.Add(notFoundValue);
            by += 30;

            // Besides updating the setting, unchecking this box goes through
            // Recommended_CheckedChanged, which asks for confirmation and re-checks the box if the
            // user cancels.
            replaceUrlsInFiles = new MaterialCheckBox();
            replaceUrlsInFiles.Text = "Check and replace files for changed urls";
            replaceUrlsInFiles.Size = new System.Drawing.Size(280, 20);
            replaceUrlsInFiles.Location = new Point(390, by);
            replaceUrlsInFiles.Checked = projectSettings.CheckForChangedUrls;
            replaceUrlsInFiles.Name = "CheckForChangedUrls";
            replaceUrlsInFiles.BackColor = Color.White;
            replaceUrlsInFiles.Checked = true;
            replaceUrlsInFiles.CheckedChanged += UrlControl_TextChanged;
            replaceUrlsInFiles.CheckedChanged += Recommended_CheckedChanged;
            replaceUrlsInFiles.KeyDown += Start_KeyDown;
            // AddSortedSetting only sorts the box into a bucket. ArrangeSortedSettings later
            // overwrites this location and adds the box to the form.
            AddSortedSetting(replaceUrlsInFiles);

            cleanMobiriseProject = new MaterialCheckBox();
            cleanMobiriseProject.Text = "Clean Mobirise Project";
            cleanMobiriseProject.Size = new System.Drawing.Size(230, 20);
            cleanMobiriseProject.Location = new Point(390, by);
            cleanMobiriseProject.Checked = projectSettings.CleanMobiriseProject;
            cleanMobiriseProject.Name = "CleanMobiriseProject";
            cleanMobiriseProject.BackColor = Color.White;
            cleanMobiriseProject.KeyDown += Start_KeyDown;
            cleanMobiriseProject.CheckedChanged += UrlControl_TextChanged;
            AddSortedSetting(cleanMobiriseProject);

            alwaysHttps = new MaterialCheckBox();
            alwaysHttps.Text = "Always use Https";
            alwaysHttps.Size = new System.Drawing.Size(230, 20);
            alwaysHttps.Location = new Point(390, by);
            alwaysHttps.Checked = projectSettings.UseAlwaysHttps;
            alwaysHttps.Name = "UseAlwaysHttps";
            alwaysHttps.BackColor = Color.White;
            alwaysHttps.KeyDown += Start_KeyDown;
            alwaysHttps.CheckedChanged += UrlControl_TextChanged;
            AddSortedSetting(alwaysHttps);

            alwaysWWW = new MaterialCheckBox();
            alwaysWWW.Text = "Always use WWW";
            alwaysWWW.Size = new System.Drawing.Size(230, 20);
            alwaysWWW.Location = new Point(390, by);
            alwaysWWW.Checked = projectSettings.UseAlwaysWWW;
            alwaysWWW.Name = "UseAlwaysWWW";
            alwaysWWW.BackColor = Color.White;
            alwaysWWW.KeyDown += Start_KeyDown;
            alwaysWWW.CheckedChanged += UrlControl_TextChanged;
            AddSortedSetting(alwaysWWW);

            // When this is set, generateFiles writes 302 redirects from each page file to its
            // route URL into .htaccess.
            var notAccessibleHtml = new MaterialCheckBox();
            notAccessibleHtml.Text = "Html-Pages not direct accessible";
            notAccessibleHtml.Size = new System.Drawing.Size(230, 20);
            notAccessibleHtml.Location = new Point(390, by);
            notAccessibleHtml.Checked = projectSettings.NotAccessibleIndexPage;
            notAccessibleHtml.Name = "NotAccessibleIndexPage";
            notAccessibleHtml.BackColor = Color.White;
            notAccessibleHtml.KeyDown += Start_KeyDown;
            notAccessibleHtml.CheckedChanged += UrlControl_TextChanged;
            AddSortedSetting(notAccessibleHtml);

            addBrowserCache = new MaterialCheckBox();
            addBrowserCache.Text = "Browser Cache aktivieren";
            addBrowserCache.Size = new System.Drawing.Size(230, 20);
            addBrowserCache.Location = new Point(390, by);
            addBrowserCache.Checked = projectSettings.UseBrowserCache;
            addBrowserCache.Name = "UseBrowserCache";
            addBrowserCache.BackColor = Color.White;
            addBrowserCache.KeyDown += Start_KeyDown;
            addBrowserCache.CheckedChanged += UrlControl_TextChanged;
            AddSortedSetting(addBrowserCache);

            lazyLoadScriptAndStyle = new MaterialCheckBox();
            lazyLoadScriptAndStyle.Text = "Lazy load Scripts and Styles";
            lazyLoadScriptAndStyle.Size = new System.Drawing.Size(230, 20);
            lazyLoadScriptAndStyle.Location = new Point(390, by);
            lazyLoadScriptAndStyle.Checked = projectSettings.UseLazyLoadForScriptAndStyles;
            lazyLoadScriptAndStyle.Name = "UseLazyLoadForScriptAndStyles";
            lazyLoadScriptAndStyle.BackColor = Color.White;
            lazyLoadScriptAndStyle.KeyDown += Start_KeyDown;
            lazyLoadScriptAndStyle.CheckedChanged += UrlControl_TextChanged;
            AddSortedSetting(lazyLoadScriptAndStyle);

            // Only lazyLoadJsAndCss reads this flag, and that method runs only when lazy loading
            // is checked, so on its own this box has no effect.
            var ultimateLazyLoad = new MaterialCheckBox();
            ultimateLazyLoad.Text = "Lazy load Scripts and Styles - Ultimate";
            ultimateLazyLoad.Size = new System.Drawing.Size(290, 20);
            ultimateLazyLoad.Location = new Point(390, by);
            ultimateLazyLoad.Checked = projectSettings.UseUltimateLazyLoadForScriptAndStyles;
            ultimateLazyLoad.Name = "UseUltimateLazyLoadForScriptAndStyles";
            ultimateLazyLoad.BackColor = Color.White;
            ultimateLazyLoad.KeyDown += Start_KeyDown;
            ultimateLazyLoad.CheckedChanged += UrlControl_TextChanged;
            AddSortedSetting(ultimateLazyLoad);

            // cleanMobirise reads this flag. It renames .js targets to .min.js and writes minified
            // copies.
            var minifyJs = new MaterialCheckBox();
            minifyJs.Text = "Minify Javascript";
            minifyJs.Size = new System.Drawing.Size(230, 20);
            minifyJs.Location = new Point(390, by);
            minifyJs.Checked = projectSettings.MinifyJS;
            minifyJs.Name = "MinifyJS";
            minifyJs.BackColor = Color.White;
            minifyJs.KeyDown += Start_KeyDown;
            minifyJs.CheckedChanged += UrlControl_TextChanged;
            AddSortedSetting(minifyJs);

            var minifyCss = new MaterialCheckBox();
            minifyCss.Text = "Minify CSS";
            minifyCss.Size = new System.Drawing.Size(230, 20);
            minifyCss.Location = new Point(390, by);
            minifyCss.Checked = projectSettings.MinifyCSS;
            minifyCss.Name = "MinifyCSS";
            minifyCss.BackColor = Color.White;
            minifyCss.KeyDown += Start_KeyDown;
            minifyCss.CheckedChanged += UrlControl_TextChanged;
            AddSortedSetting(minifyCss);

            // When set, SaveButton_Click runs VersioningScripts, which appends ?v=<checksum> to
            // quoted .js and .css references in every page.
            var versioningScripts = new MaterialCheckBox();
            versioningScripts.Text = "Add version to Scripts";
            versioningScripts.Size = new System.Drawing.Size(230, 20);
            versioningScripts.Location = new Point(390, by);
            versioningScripts.Checked = projectSettings.VersioningScripts;
            versioningScripts.Name = "VersioningScripts";
            versioningScripts.BackColor = Color.White;
            versioningScripts.KeyDown += Start_KeyDown;
            versioningScripts.CheckedChanged += UrlControl_TextChanged;
            AddSortedSetting(versioningScripts);

            // Read in two places: lazyLoadJsAndCss adds preload links for the font files, and
            // MinifyCssIntern strips query strings from font URLs.
            var preloadFonts = new MaterialCheckBox();
            preloadFonts.Text = "Preload Fonts";
            preloadFonts.Size = new System.Drawing.Size(230, 20);
            preloadFonts.Location = new Point(390, by);
            preloadFonts.Checked = projectSettings.PreloadFonts;
            preloadFonts.Name = "PreloadFonts";
            preloadFonts.BackColor = Color.White;
            preloadFonts.KeyDown += Start_KeyDown;
            preloadFonts.CheckedChanged += UrlControl_TextChanged;
            AddSortedSetting(preloadFonts);

            // When set, cleanMobirise rewires the form script's API_URL to mailscript.php and
            // writes that script plus the mailer library.
            var insertDirectContactForm = new MaterialCheckBox();
            insertDirectContactForm.Text = "Insert direct Contact Form";
            insertDirectContactForm.Size = new System.Drawing.Size(230, 20);
            insertDirectContactForm.Location = new Point(390, by);
            insertDirectContactForm.Checked = projectSettings.InsertDirectFrom;
            insertDirectContactForm.Name = "InsertDirectFrom";
            insertDirectContactForm.BackColor = Color.White;
            insertDirectContactForm.KeyDown += Start_KeyDown;
            insertDirectContactForm.CheckedChanged += UrlControl_TextChanged;
            AddSortedSetting(insertDirectContactForm);

            optimizeImages = new MaterialCheckBox();
            optimizeImages.Text = "Optimize Images";
            optimizeImages.Size = new System.Drawing.Size(230, 20);
            optimizeImages.Location = new Point(390, by);
            optimizeImages.Checked = projectSettings.OptimizeImages;
            optimizeImages.Name = "OptimizeImages";
            optimizeImages.BackColor = Color.White;
            optimizeImages.KeyDown += Start_KeyDown;
            optimizeImages.CheckedChanged += UrlControl_TextChanged;
            AddSortedSetting(optimizeImages);

            var addServiceWorker = new MaterialCheckBox();
            addServiceWorker.Text = "Add Service Worker";
            addServiceWorker.Size = new System.Drawing.Size(230, 20);
            addServiceWorker.Location = new Point(390, by);
            addServiceWorker.Checked = projectSettings.AddServiceWorker;
            addServiceWorker.Name = "AddServiceWorker";
            addServiceWorker.BackColor = Color.White;
            addServiceWorker.KeyDown += Start_KeyDown;
            addServiceWorker.CheckedChanged += UrlControl_TextChanged;
            AddSortedSetting(addServiceWorker);

            var addLanguageTag = new MaterialCheckBox();
            addLanguageTag.Text = "Add Language Tag";
            addLanguageTag.Size = new System.Drawing.Size(230, 20);
            addLanguageTag.Location = new Point(390, by);
            addLanguageTag.Checked = projectSettings.AddLangTag;
            addLanguageTag.Name = "AddLangTag";
            addLanguageTag.BackColor = Color.White;
            addLanguageTag.KeyDown += Start_KeyDown;
            addLanguageTag.CheckedChanged += UrlControl_TextChanged;
            AddSortedSetting(addLanguageTag);

            // This only affects pages when a base URL is set, because MinifyHtml needs it to make
            // relative canonical links absolute.
            var checkCanonical = new MaterialCheckBox();
            checkCanonical.Text = "Check Canonical";
            checkCanonical.Size = new System.Drawing.Size(230, 20);
            checkCanonical.Location = new Point(390, by);
            checkCanonical.Checked = projectSettings.CheckCanonical;
            checkCanonical.Name = "CheckCanonical";
            checkCanonical.BackColor = Color.White;
            checkCanonical.KeyDown += Start_KeyDown;
            checkCanonical.CheckedChanged += UrlControl_TextChanged;
            AddSortedSetting(checkCanonical);

            debug = new MaterialCheckBox();
            debug.Text = "Debug";
            debug.Size = new System.Drawing.Size(230, 20);
            debug.Location = new Point(390, by);
            debug.Checked = projectSettings.IsDebug;
            debug.Name = "IsDebug";
            debug.BackColor = Color.White;
            debug.KeyDown += Start_KeyDown;
            debug.CheckedChanged += UrlControl_TextChanged;
            AddSortedSetting(debug);

            by = ArrangeSortedSettings(by);



            // The root language redirect in Engine.php is generated only when this box is checked
            // and no page is already mapped to "/".
            addMultiLanguage = new MaterialCheckBox();
            addMultiLanguage.Text = "Mehrsprachig";
            addMultiLanguage.Size = new System.Drawing.Size(100, 20);
            addMultiLanguage.Location = new Point(390, by);
            addMultiLanguage.Checked = projectSettings.MultiLanguageSettings.Active;
            addMultiLanguage.Name = "MultiLanguageSettings.Active";
            addMultiLanguage.BackColor = Color.White;
            addMultiLanguage.KeyDown += Start_KeyDown;
            addMultiLanguage.CheckedChanged += UrlControl_TextChanged;
            Controls.Add(addMultiLanguage);

            var lb_defaultLanguage = new Label();
            lb_defaultLanguage.Font = new Font(addMultiLanguage.Font.FontFamily, 9.5F, FontStyle.Regular);
            lb_defaultLanguage.Text = "Default-Sprache: ";
            lb_defaultLanguage.Size = new System.Drawing.Size(120, 20);
            lb_defaultLanguage.Location = new Point(570, by + 3);
            lb_defaultLanguage.BackColor = Color.White;
            Controls.Add(lb_defaultLanguage);

            defaultLanguage = new MaterialSingleLineTextField();
            defaultLanguage.Size = new System.Drawing.Size(50, 20);
            // The default language is used in three places: as the fallback in the generated root
            // redirect, as the lang attribute added by MinifyHtml, and in the legacy MULTILANGUAGE
            // line.
            defaultLanguage.Text = projectSettings.MultiLanguageSettings.DefaultLanguage;
            defaultLanguage.Name = "MultiLanguageSettings.DefaultLanguage";
            defaultLanguage.Location = new Point(710, by + 3);
            defaultLanguage.BackColor = Color.White;
            defaultLanguage.TextChanged += UrlControl_TextChanged;
            defaultLanguage.KeyDown += Start_KeyDown;
            Controls.Add(defaultLanguage);
            by += 40;

            publishToFtp = new MaterialCheckBox();
            publishToFtp.Text = "Publish to FTP (Url | User | Password):";
            publishToFtp.Size = new System.Drawing.Size(255, 20);
            publishToFtp.Location = new Point(15, by);
            publishToFtp.Checked = projectSettings.FTPSettings.Active;
            publishToFtp.Name = "FTPSettings.Active";
            publishToFtp.BackColor = Color.White;
            publishToFtp.CheckedChanged += UrlControl_TextChanged;
            publishToFtp.KeyDown += Start_KeyDown;

            ftpUrl = new MaterialSingleLineTextField();
            ftpUrl.Size = new System.Drawing.Size(150, 20);
            ftpUrl.Location = new Point(280, by);
            ftpUrl.Text = projectSettings.FTPSettings.Host;
            ftpUrl.Name = "FTPSettings.Host";
            ftpUrl.BackColor = Color.White;
            ftpUrl.TextChanged += UrlControl_TextChanged;
            ftpUrl.KeyDown += Start_KeyDown;

            ftpUser = new MaterialSingleLineTextField();
            ftpUser.Size = new System.Drawing.Size(150, 20);
            ftpUser.Location = new Point(450, by);
            ftpUser.Text = projectSettings.FTPSettings.UserName;
            ftpUser.Name = "FTPSettings.UserName";
            ftpUser.BackColor = Color.White;
            ftpUser.TextChanged += UrlControl_TextChanged;
            ftpUser.KeyDown += Start_KeyDown;

            ftpPassword = new MaterialSingleLineTextField();
            ftpPassword.Size = new System.Drawing.Size(150, 20);
            ftpPassword.Location = new Point(620, by);
            // The field only masks the text on screen. The value is written into the project file
            // through FTPSettings.PasswordPlain.
            ftpPassword.UseSystemPasswordChar = true;
            ftpPassword.Text = projectSettings.FTPSettings.PasswordPlain;
            ftpPassword.Name = "FTPSettings.PasswordPlain";
            ftpPassword.BackColor = Color.White;
            ftpPassword.TextChanged += UrlControl_TextChanged;
            ftpPassword.KeyDown += Start_KeyDown;

            Controls.Add(publishToFtp);
            Controls.Add(ftpUrl);
            Controls.Add(ftpUser);
            Controls.Add(ftpPassword);

            by += 40;

            saveButton = new MaterialRaisedButton();
            saveButton.Text = "Save";
            saveButton.Primary = true;
            saveButton.AutoSize = false;
            saveButton.Size = new System.Drawing.Size(200, 30);
            saveButton.Location = new Point(570, by);
            saveButton.Click += SaveButton_Click;
            saveButton.KeyDown += Start_KeyDown;
            Controls.Add(saveButton);

            var cancelButton = new MaterialFlatButton();
            cancelButton.AutoSize = false;
            cancelButton.Text = "Cancel";
            cancelButton.Size = new System.Drawing.Size(200, 30);
            cancelButton.Location = new Point(360, by);
            cancelButton.Click += CancelButton_Click;
            cancelButton.KeyDown += Start_KeyDown;
            Controls.Add(cancelButton);



            by += 40;

            // The form grows to fit all rows. The inner assignment sets Height, and Size repeats
            // it with the current width.
            base.Size = new System.Drawing.Size(base.Size.Width, base.Height = by);

            // Closing here means a project whose generated files were edited by hand cannot be
            // edited until those files are renamed or removed, so a save cannot overwrite them.
            if (!string.IsNullOrEmpty(modifiedFiles))
            {
                MessageBox.Show($"This files has ben modified outside:\n{modifiedFiles}\nPlease rename or remove them", "Modified files found!!", MessageBoxButtons.OK);
                Close();
            }
        }

        /// <summary>
        /// Adds the checkbox to the list for its state, creating the list on first use. Every
        /// bucket therefore holds at least one box, which ArrangeSortedSettings relies on when it
        /// reads the first box's font.
        /// </summary>
        private void AddSortedSetting(MaterialCheckBox setting)
        {
            var state = ProjectSettingsMethods.GetSettingState(projectSettings, setting.Name);
            if (sortedSettings.ContainsKey(state))
            {
                sortedSettings[state].Add(setting);
            }else{
                sortedSettings.Add(state, new List<MaterialCheckBox>{setting});
            }
        }

        /// <summary>
        /// Lays out the buckets in ascending key order as titled two-column blocks and returns the
        /// next free y. Example: a bucket of three boxes starting at offset 100 gets its title at
        /// 105, its rule at 125, boxes at (10,130), (390,130) and (10,150), and ends at 170 because
        /// the odd box still needs a row.
        /// </summary>
        private int ArrangeSortedSettings(int offset)
        {
            foreach (var category in sortedSettings.OrderBy(x=>x.Key))
            {
                offset += 5;
                var title = new Label();
                title.Text = $"{category.Key}:";
                title.Size = new System.Drawing.Size(760, 20);
                title.TextAlign = ContentAlignment.MiddleCenter;
                title.Location = new Point(10, offset);
                title.BackColor = Color.White;
                title.Font = new Font(category.Value.First().Font.FontFamily, 9.5F, FontStyle.Italic);
                Controls.Add(title);

                offset += 20;

                var linetop = new Label();
                linetop.Text = "";
                linetop.Size = new System.Drawing.Size(760, 1);
                linetop.Location = new Point(10, offset);
                linetop.BackColor = System.Drawing.SystemColors.ActiveBorder;
                Controls.Add(linetop);

                offset += 5;
                var firstColumn = true;

                foreach (var setting in category.Value)
                {
                    // Boxes alternate between x=10 and x=390. The offset only advances after the
                    // right-hand box, so each pair shares a row.
                    if (firstColumn)
                    {
                        setting.Location = new Point(10, offset);
                    }
                    else
                    {
                        setting.Location = new Point(390, offset);
                        offset += 20;
                    }

                    firstColumn=!firstColumn;
                    Controls.Add(setting);
                }

                // After an odd count the last left-hand box still occupies a row, so the offset is
                // advanced for it here.
                if(!firstColumn)
                {
                    offset += 20;
                }
            }

            // A final one-pixel rule closes the last block, and 5-pixel margins surround it.
            offset += 5;
            var lineBottom = new Label();
            lineBottom.Text = "";
            lineBottom.Size = new System.Drawing.Size(760, 1);
            lineBottom.Location = new Point(10, offset);
            lineBottom.BackColor = System.Drawing.SystemColors.ActiveBorder;
            Controls.Add(lineBottom);

            offset += 5;
            return offset;
        }

        /// <summary>
        /// The shared change handler marks the form as unsaved and writes the new value into
        /// projectSettings under the control's Name.
        /// </summary>
        private void UrlControl_TextChanged(object sender, EventArgs e)
        {
            // Every "*" is removed before one is appended, so the title carries exactly one marker
            // however many edits occur.
            Text = $"{Text.Replace("*", "")}*";
            // saveButton does not exist until loadProject creates it near the end of the layout.
            if(saveButton != null) saveButton.BackColor = Color.LightPink;

            // Text fields are matched by their exact type, or by an inner control whose type is
            // named BaseTextBox. With dynamic, Parent.Name and Text are resolved at run time, so
            // the setting path comes from the name of the sender's parent control.
            if (typeof(MaterialSingleLineTextField) == sender.GetType() ||"BaseTextBox" == sender.GetType().Name)
            {
                var textbox = (dynamic)sender;
                SetSettingValue(textbox.Parent.Name, textbox.Text);
            }
            else if (typeof(MaterialCheckBox) == sender.GetType())
            {
                var checkbox = (MaterialCheckBox)sender;
                // A checkbox writes its bool under its own Name, such as "UseBrowserCache".
                SetSettingValue(checkbox.Name, checkbox.Checked);
            }
            else if (typeof(MaterialRadioButton) == sender.GetType())
            {
                var radioButton = (MaterialRadioButton)sender;
                // Only the newly checked radio button writes its Tag, so the pair never leaves the
                // setting with the value of the button that was just turned off.
                if(radioButton.Checked)
                {
                    SetSettingValue(radioButton.Name, radioButton.Tag);
                }
            }
        }

        /// <summary>
        /// Serializes projectSettings, edits the resulting JObject at the given path, then
        /// deserializes into a new ProjectSettings. Any code that holds the old object or its
        /// dictionaries keeps the old values, which oldUrlSettings depends on. Replacing "[" with
        /// ".[" makes a dictionary key its own path segment: UrlSettings[\a.html] becomes
        /// UrlSettings.[\a.html].
        /// </summary>
        private void SetSettingValue(string name, object value)
        {
            string json = JsonConvert.SerializeObject(projectSettings);
            dynamic obj = JObject.Parse(json);
            obj = SetProperty(obj, name.Replace("[", ".["), value);
            json = JsonConvert.SerializeObject(obj);
            projectSettings = JsonConvert.DeserializeObject<ProjectSettings>(json);
        }

        /// <summary>
        /// Walks a dotted path one segment per recursion and assigns the value at the last segment.
        /// Example: "UrlSettings.[\a.html]" sets obj["UrlSettings"] to the result of recursing with
        /// "[\a.html]", which then sets the key "\a.html". The modified object is returned so each
        /// caller can store it back under its own segment.
        /// </summary>
        private object SetProperty(dynamic obj, string name, object value)
        {

            string firstPropertyName = name.Split('.').FirstOrDefault();
            // The child path is the rest of the name after the first segment and its dot, so
            // "WebsiteSettings.Name" leaves "Name".
            string childPropertyName = name.Replace(firstPropertyName, "").TrimStart('.');

            //Parse dictionary before
            if (name.StartsWith("["))
            {
                // A bracketed segment is taken as a literal dictionary key, so the dots inside it
                // (as in .html) are not treated as separators. "[\a.html]" yields the key
                // "\a.html" and an empty child path.
                firstPropertyName = name.Split(']').FirstOrDefault()?.Trim('[');
                childPropertyName = name.Replace($"[{firstPropertyName}]", "").TrimStart('.');
            }

            if (!string.IsNullOrWhiteSpace(childPropertyName))
            {
                obj[firstPropertyName] = SetProperty(obj[firstPropertyName], childPropertyName, value);
            }
            else
            {
                // The leaf value goes through JSON serialization, so a bool becomes a JSON boolean
                // and a string becomes a JSON string. The value then fits the shape that
                // ProjectSettings deserializes.
                obj[firstPropertyName] = JToken.Parse(JsonConvert.SerializeObject(value));
            }

            return obj;
        }

        private T SetPropertyValue<T>(T obj, string propertyName, object propertyValue)
        {
            if (obj != null)
            {
                string firstPropertyName = propertyName.Split('.').FirstOrDefault();
                string childPropertyName = "";


                //Parse dictionary before
                if (firstPropertyName.Contains("["))
                {
                    firstPropertyName = firstPropertyName.Split('[').FirstOrDefault();
                    childPropertyName = propertyName.Replace(firstPropertyName, "").Replace("[", "").Split(']').FirstOrDefault();
                }

                PropertyInfo property = obj.GetType().GetProperties().FirstOrDefault(x => x.Name == firstPropertyName);
                if (property != null)
                {
                    var oldProp = property.GetValue(obj);

                    if (!string.IsNullOrWhiteSpace(childPropertyName) && oldProp.GetType().IsGenericType && oldProp.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>))
                    {
                        //Typ of dictionary
                        string newPropName = propertyName.Replace($"{firstPropertyName}[{childPropertyName}]", "").TrimStart('.');
                        Type keyType = oldProp.GetType().GetGenericArguments()[0];
                        Type valueType = oldProp.GetType().GetGenericArguments()[1];

                        if (keyType == typeof(string) && valueType == typeof(string))
                        {
                            Dictionary<string, string> list = CastDict((IDictionary)oldProp).ToDictionary(entry => (string)entry.Key, entry => (string)entry.Value);

                            if (string.IsNullOrWhiteSpace(newPropName))
                            {
                                //Set Value
                                if (valueType == propertyValue.GetType())
                                {
                                    list[childPropertyName] = (string)propertyValue;
                                    property.SetValue(obj, list);
                                }
                                else
                                {
                                    MessageBox.Show($"Type of property {propertyName} ({valueType}) not equal the value ({propertyValue.GetType()})");
                                }
                            }
                            else
                            {
                                list[childPropertyName] = SetPropertyValue(list[childPropertyName], newPropName, propertyValue);
                            }
                        }
                        else
                        {
                            //Typ is not configured
                            MessageBox.Show($"Dictionary with type '<{keyType.Name}, {valueType.Name}>' for property {propertyName} not configured");
                        }
                    }
                }
            }

            return obj;
        }
        public T ConvertType<T>(object input)
        {
            return (T)Convert.ChangeType(input, typeof(T));
        }

        private T SetDictionaryProperty<T>(T dict, string key, string propertyName, object propertyValue)
        {
            return dict;
        }

        private IEnumerable<DictionaryEntry> CastDict(IDictionary dictionary)
        {
            foreach (DictionaryEntry entry in dictionary)
            {
                yield return entry;
            }
        }

        /// <summary>
        /// Shows or hides a page's URL box and stores the page as routed or ignored. It also marks
        /// the form as unsaved, just as UrlControl_TextChanged does.
        /// </summary>
        private void Active_CheckedChanged(object sender, EventArgs e)
        {
            Text = $"{Text.Replace("*", "")}*";
            if (saveButton != null) saveButton.BackColor = Color.LightPink;

            if (sender.GetType() == typeof(MaterialCheckBox))
            {
                var checkBox = (MaterialCheckBox)sender;
                // The row is found by comparing checkbox references, so only rows built by the
                // latest loadProject can match.
                var ueConfig = ueConfigs.FirstOrDefault(x => x.Active == checkBox);
                if (ueConfig != null)
                {
                    if (checkBox.Checked)
                    {
                        ueConfig.UrlControl.Visible = true;
                    }
                    else
                    {
                        ueConfig.UrlControl.Visible = false;
                    }
                    // When unchecked, this stores the visible text plus "|IGNORE", e.g.
                    // "/blog/post|IGNORE". Checking the box again writes the bare text, which
                    // restores the route.
                    SetSettingValue(ueConfig.UrlControl.Name, ueConfig.UrlControl.Text + (checkBox.Checked ? "" : "|IGNORE"));
                }
            }
        }

        /// <summary>
        /// On uncheck, asks for confirmation. Cancelling sets Checked back to true, which raises
        /// CheckedChanged again. That second call sees a checked box and does not prompt, and
        /// UrlControl_TextChanged writes true back into the settings.
        /// </summary>
        private void Recommended_CheckedChanged(object sender, EventArgs e)
        {
            if (sender.GetType() == typeof(MaterialCheckBox))
            {
                var checkBox = (MaterialCheckBox)sender;
                if (!checkBox.Checked)
                {
                    DialogResult dr = MessageBox.Show("To deactivate this funtion is not recommended, it can cause to incorrect websites. Would you realy want to deactivate it?", "Not Recommended!", MessageBoxButtons.OKCancel);
                    if (dr == DialogResult.Cancel)
                    {
                        checkBox.Checked = true;
                    }
                }
            }
        }

        /// <summary>
        /// Legacy .uep projects are written back in their own format once, and then the project
        /// switches to .whc. A .whc project is simply written as JSON of projectSettings.
        /// </summary>
        private void saveProject()
        {
            if (projectFile.EndsWith(".uep"))
            {
                // Legacy URL lines use the link label text as the key, add a leading "/" to the
                // URL when it is missing, and append "|IGNORE" for inactive rows.
                List<KeyValuePair<string, string>> configs = ueConfigs.Select(x => new KeyValuePair<string, string>(x.FileControl.Text, (x.UrlControl.Text.StartsWith("/") ? "" : "/") + x.UrlControl.Text + (x.Active.Checked ? "" : "|IGNORE"))).Where(x => !string.IsNullOrWhiteSpace(x.Value)).ToList();
                configs.Add(new KeyValuePair<string, string>("404SETTINGS", (radioUrl.Checked ? "URLVALUE:" : "") + notFoundValue.Text));
                configs.Add(new KeyValuePair<string, string>("MOBIRISEPROJECT", cleanMobiriseProject.Checked ? "TRUE" : "FALSE"));
                configs.Add(new KeyValuePair<string, string>("ALWAYSHTTPS", alwaysHttps.Checked ? "TRUE" : "FALSE"));
                configs.Add(new KeyValuePair<string, string>("ADDBROWSERCACHE", addBrowserCache.Checked ? "TRUE" : "FALSE"));
                configs.Add(new KeyValuePair<string, string>("LAZYLOADSCRIPTANDSTYLE", lazyLoadScriptAndStyle.Checked ? "TRUE" : "FALSE"));
                configs.Add(new KeyValuePair<string, string>("OPTIMIZEIMAGES", optimizeImages.Checked ? "TRUE" : "FALSE"));
                configs.Add(new KeyValuePair<string, string>("DEBUG", debug.Checked ? "TRUE" : "FALSE"));
                configs.Add(new KeyValuePair<string, string>("MULTILANGUAGE", (addMultiLanguage.Checked ? "TRUE" : "FALSE") + "|" + defaultLanguage.Text));
                configs.Add(new KeyValuePair<string, string>("FTPCONFIG", (publishToFtp.Checked ? "TRUE|" : "FALSE|") + ftpUrl.Text + "|" + ftpUser.Text + "|" + ftpPassword.Text));
                configs.Add(new KeyValuePair<string, string>("USERCONFIG", websiteNameValue.Text + "|" + websiteEmailValue.Text + "|" + websiteContactEmailValue.Text));

                // Any '@' in a key or value is escaped as "&at;", the reverse of the split in
                // loadProject.
                Pri.LongPath.File.WriteAllLines(projectFile, configs.Select(x => x.Key.Replace("@", "&at;") + "@" + x.Value.Replace("@", "&at;")));

                // After the legacy file is written, the path switches to .whc. The JSON copy is
                // then written beside it just below, and later saves and the recent-project list
                // use the .whc file.
                projectFile = projectFile.Replace(".uep", ".whc");
            }

            if (projectFile.EndsWith(".whc"))
            {
                Pri.LongPath.File.WriteAllText(projectFile, JsonConvert.SerializeObject(projectSettings));
            }
        }

        /// <summary>
        /// Writes four files. Route/RouteConfig.php and Route/Route.php come from resources.
        /// .htaccess comes from a template. Route/Engine.php is built from the URL map. Each gets a
        /// checksum trailer computed over exactly the text written before it, which is what
        /// loadProject recomputes to detect hand edits.
        /// </summary>
        private void generateFiles()
        {
            // The Route folder is created on the first save, because all three PHP files are
            // written into it.
            if (!Pri.LongPath.Directory.Exists(Path.Combine(ProjectPath, "Route")))
            {
                Pri.LongPath.Directory.CreateDirectory(Path.Combine(ProjectPath, "Route"));
            }
            Pri.LongPath.File.WriteAllText(Path.Combine(ProjectPath, "Route", "RouteConfig.php"), WebsiteHelper.Properties.Resources.Config_php);
            // The checksum covers only the resource text, so the text before "\n//CHECKSUM:" in
            // the file sums to the same two hex digits.
            Pri.LongPath.File.AppendAllText(Path.Combine(ProjectPath, "Route", "RouteConfig.php"), "\n//CHECKSUM:" + CalculateChecksum(WebsiteHelper.Properties.Resources.Config_php));

            Pri.LongPath.File.WriteAllText(Path.Combine(ProjectPath, "Route", "Route.php"), WebsiteHelper.Properties.Resources.Route_php);
            Pri.LongPath.File.AppendAllText(Path.Combine(ProjectPath, "Route", "Route.php"), "\n//CHECKSUM:" + CalculateChecksum(WebsiteHelper.Properties.Resources.Route_php));

            var htaccess = WebsiteHelper.Properties.Resources.htaccess;

            // With browser caching on, the cache directives are placed ahead of the template text.
            // The {HtmlRedirects} placeholder in the template is resolved below either way.
            if (addBrowserCache.Checked)
            {
                htaccess = "# Add correct content-type for fonts";
                htaccess += Environment.NewLine + "AddType application/vnd.ms-fontobject .eot";
                htaccess += Environment.NewLine + "AddType application/x-font-ttf .ttf";
                htaccess += Environment.NewLine + "AddType application/x-font-opentype .otf";
                htaccess += Environment.NewLine + "AddType application/x-font-woff .woff";
                htaccess += Environment.NewLine + "AddType application/x-font-woff2 .woff2";
                htaccess += Environment.NewLine + "AddType image/svg+xml .svg";
                htaccess += Environment.NewLine;
                htaccess += Environment.NewLine + "# Compress compressible fonts";
                htaccess += Environment.NewLine + "AddOutputFilterByType DEFLATE application/x-font-ttf application/x-font-opentype image/svg+xml";
                htaccess += Environment.NewLine + "ExpiresActive On";
                // "A31536000" sets expiry to 31,536,000 seconds after access, which is 365 ×
                // 86,400 seconds, one year.
                htaccess += Environment.NewLine + "ExpiresByType image/gif A31536000";
                htaccess += Environment.NewLine + "ExpiresByType image/jpeg A31536000";
                htaccess += Environment.NewLine + "ExpiresByType image/jpg A31536000";
                htaccess += Environment.NewLine + "ExpiresByType image/png A31536000";
                htaccess += Environment.NewLine + "ExpiresByType image/x-icon A31536000";
                htaccess += Environment.NewLine + "ExpiresByType image/svg+xml A31536000";
                htaccess += Environment.NewLine + "ExpiresByType text/css A31536000";
                htaccess += Environment.NewLine + "ExpiresByType text/javascript A31536000";
                htaccess += Environment.NewLine + "ExpiresByType application/x-shockwave-flash A31536000";
                htaccess += Environment.NewLine + "ExpiresByType application/vnd.ms-fontobject A31536000";
                htaccess += Environment.NewLine + "ExpiresByType application/x-font-ttf A31536000";
                htaccess += Environment.NewLine + "ExpiresByType application/x-font-opentype A31536000";
                htaccess += Environment.NewLine + "ExpiresByType application/x-font-woff A31536000";
                htaccess += Environment.NewLine + "ExpiresByType application/x-font-woff2 A31536000";
                htaccess += Environment.NewLine;
                // Images, CSS, JS and SWF files also get a public Cache-Control header, so shared
                // caches may store them.
                htaccess += Environment.NewLine + "<FilesMatch \"\\.(gif|jpe?g|png|ico|css|js|swf)$\">";
                htaccess += Environment.NewLine + "Header set Cache-Control \"public\"";
                htaccess += Environment.NewLine + "</FilesMatch>";
                htaccess += Environment.NewLine + Environment.NewLine + WebsiteHelper.Properties.Resources.htaccess;
            }


            // The placeholder is always replaced: either with the redirect block or with nothing.
            // No literal {HtmlRedirects} is left in the written .htaccess.
            if (projectSettings.NotAccessibleIndexPage)
            {
                string htmlRedirects = "#Redirect html files to route" + Environment.NewLine;
                foreach (var url in projectSettings.UrlSettings.Where(x => !x.Value.EndsWith("|IGNORE")))
                {
                    // Example: the key \blog\post.html with URL /blog/post gives "Redirect 302
                    // /blog/post.html /blog/post". Ignored pages get no redirect.
                    htmlRedirects += $"Redirect 302 {url.Key.Replace('\\', '/')} /{url.Value.TrimStart('/')}{Environment.NewLine}";
                }
                htaccess = htaccess.Replace("{HtmlRedirects}", htmlRedirects);
            }
            else
            {
                htaccess = htaccess.Replace("{HtmlRedirects}", "");
            }
            Pri.LongPath.File.WriteAllText(Path.Combine(ProjectPath, ".htaccess"), htaccess);
            // The checksum is taken over the final text, placeholder resolved, exactly as it was
            // written.
            Pri.LongPath.File.AppendAllText(Path.Combine(ProjectPath, ".htaccess"), "\n#CHECKSUM:" + CalculateChecksum(htaccess));


            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<?PHP");
            // Every response from the generated engine carries a custom "Engine: true" header.
            sb.AppendLine("header(\"Engine: true\");");
            // Debug mode makes the generated PHP show all errors and startup errors in the
            // response.
            if (debug.Checked)
            {
                sb.AppendLine("ini_set('display_errors', 1);");
                sb.AppendLine("ini_set('display_startup_errors', 1);");
                sb.AppendLine("error_reporting(E_ALL);");
            }
            sb.AppendLine("");

            if (projectSettings.UseAlwaysHttps && projectSettings.UseAlwaysWWW)
            {
                sb.AppendLine("$isNonWWW = strncmp($_SERVER['HTTP_HOST'], 'www.', 4) !== 0;");
                sb.AppendLine("if ($_SERVER[\"HTTPS\"] != \"on\" || $isNonWWW)");
                sb.AppendLine("{");
                sb.AppendLine("    header(\"Location: https://\". ($isNonWWW ? \"www.\" : \"\") . $_SERVER[\"HTTP_HOST\"]. $_SERVER[\"REQUEST_URI\"], true, 301);");
                sb.AppendLine("    exit();");
                sb.AppendLine("}");
            }
            else if (alwaysHttps.Checked)
            {
                sb.AppendLine("if ($_SERVER[\"HTTPS\"] != \"on\")");
                sb.AppendLine("{");
                sb.AppendLine("    header(\"Location: https://\". $_SERVER[\"HTTP_HOST\"]. $_SERVER[\"REQUEST_URI\"], true, 301);");
                sb.AppendLine("    exit();");
                sb.AppendLine("}");
            }
            else if (projectSettings.UseAlwaysWWW)
            {
                sb.AppendLine("$https_set = $_SERVER['HTTPS'] ?? false;");
                sb.AppendLine("$protocol = ($https_set === 'on') ? \"https://\" : \"http://\";");
                sb.AppendLine("if (substr($_SERVER['HTTP_HOST'], 0, 4) !== 'www.') {");
                sb.AppendLine("    header('HTTP/1.1 301 Moved Permanently');");
                sb.AppendLine("    header('Location: ' . $protocol . 'www.' . $_SERVER['HTTP_HOST'] . $_SERVER['REQUEST_URI']);");
                sb.AppendLine("    exit;");
                sb.AppendLine("}");
            }

            sb.AppendLine("");
            sb.AppendLine("//include");
            // The includes are relative because Engine.php is written into Route beside
            // RouteConfig.php and Route.php.
            sb.AppendLine("include('RouteConfig.php');");
            sb.AppendLine("include('Route.php');");
            sb.AppendLine("");
            sb.AppendLine("//configure basepath");
            sb.AppendLine("RouteConfig::set('basepath','/');");
            sb.AppendLine("");
            sb.AppendLine("//init routing");
            sb.AppendLine("Route::init();");
            sb.AppendLine("");
            sb.AppendLine("");
            // The root language route is only added when no page already maps to "/". Otherwise
            // the index page route below would conflict with it.
            if(addMultiLanguage.Checked && !projectSettings.UrlSettings.Any(x => x.Value == "/"))
            {
                // Languages come from active URLs whose first path segment has exactly two
                // letters. For example, "/de/kontakt" trims to "de/kontakt", its first '/' is at
                // index 2, and that gives "de". Only codes in possibleLanguages are kept, without
                // duplicates.
                var languages = projectSettings.UrlSettings.Where(x => !x.Value.EndsWith("|IGNORE")).Select(x => x.Value.TrimStart('/')).Where(x => x.IndexOf('/') == 2).Select(x => x.Substring(0, 2)).Distinct().Where(x => possibleLanguages.Contains(x)).ToList();

                sb.AppendLine("");
                sb.AppendLine("Route::add('/',function(){");
                sb.AppendLine("\t   //Get Language");
                sb.AppendLine("\t   $abfrage = substr($_SERVER[\"HTTP_ACCEPT_LANGUAGE\"],0,2);");
                sb.AppendLine("\t   if(isSet($_GET[\"lang\"]))");
                sb.AppendLine("\t   {");
                sb.AppendLine("\t    $lang = $_GET[\"lang\"];");
                sb.AppendLine("\t   }");
                sb.AppendLine("\t   else");
                sb.AppendLine("\t   {");
                sb.AppendLine($"\t    $possibleLanguages = array(\"{string.Join("\", \"", languages)}\");");
                sb.AppendLine("\t    if(in_array($abfrage, $possibleLanguages))");
                sb.AppendLine("\t    {");
                sb.AppendLine("\t     $lang = $abfrage;");
                sb.AppendLine("\t    }");
                sb.AppendLine("\t    else");
                sb.AppendLine("\t    {");
                // The default language is placed in a double-quoted PHP string, so PhpString is
                // asked to escape '"' and '$' as well as backslashes.
                sb.AppendLine($"\t     $lang = \"{PhpString(defaultLanguage.Text, '"')}\";");
                sb.AppendLine("\t    }");
                sb.AppendLine("\t   }");
                sb.AppendLine("    ");
                sb.AppendLine("    header(\"Location: https://\". $_SERVER[\"HTTP_HOST\"]. \"/\" . $lang . \"/\");");
                sb.AppendLine("});");
            }
            // Each active URL gets a route that includes its page file. "../" climbs out of Route,
            // so /blog/post includes ../blog/post.html.
            foreach (var url in projectSettings.UrlSettings.Where(x => !x.Value.EndsWith("|IGNORE")))
            {
                sb.AppendLine("");
                // The route pattern and the include path sit in single-quoted PHP strings, and
                // PhpString escapes the ' and \ characters they might contain.
                sb.AppendLine("Route::add('" + PhpString(url.Value) + "',function(){");
                sb.AppendLine("\t//Call Html Page");
                sb.AppendLine("\tinclude('../" + PhpString(url.Key.Replace('\\', '/').TrimStart('/')) + "');");
                sb.AppendLine("});");
            }

            // A Url-type 404 includes the page from the document root. A Content-type 404 echoes
            // the escaped text. Either way the 404 status header is sent first.
            if (projectSettings.ErrorSettings != null)
            {
                sb.AppendLine("");
                sb.AppendLine("//Add a 404 Not found Route");
                sb.AppendLine("Route::add404(function($url){");
                sb.AppendLine("");
                sb.AppendLine("\t//Send 404 Header");
                sb.AppendLine("\theader(\"HTTP/1.0 404 Not Found\");");
                if (projectSettings.ErrorSettings.ErrorSettingType == ErrorSettingType.Url)
                    sb.AppendLine("\tinclude($_SERVER['DOCUMENT_ROOT'].'/" + PhpString(projectSettings.ErrorSettings.Value.TrimStart('/').Replace('\\', '/')) + "');");
                else
                    sb.AppendLine("\techo'" + PhpString(projectSettings.ErrorSettings.Value) + "';");
                sb.AppendLine("");
                sb.AppendLine("});");
            }

            sb.AppendLine("");
            sb.AppendLine("");
            sb.AppendLine("Route::run();");

            // Engine.php gets the same "//CHECKSUM:" trailer that loadProject checks for.
            Pri.LongPath.File.WriteAllText(Path.Combine(ProjectPath, "Route", "Engine.php"), sb.ToString());
            Pri.LongPath.File.AppendAllText(Path.Combine(ProjectPath, "Route", "Engine.php"), "\n//CHECKSUM:" + CalculateChecksum(sb.ToString()));
        }

        /// <summary>
        /// Rewrites links in pages and in the sitemap so they point at route URLs instead of page
        /// files. Old route URLs recorded in oldUrlSettings are rewritten as well.
        /// </summary>
        private void replaceLinksInFiles()
        {
            string path = ProjectPath;
            var possibleFiles = GetFiles(path, new List<string> { ".html", ".php", ".xml" });
            foreach (string file in possibleFiles)
            {
                // GetFiles returns every .xml file, but only files ending in sitemap.xml are
                // rewritten.
                if (!file.EndsWith(".html") && !file.EndsWith(".php") && !file.EndsWith("sitemap.xml")) continue;
                var filepath = file.Replace(ProjectPath, "");

                // The generated router files are skipped, since they are regenerated on every save
                // and carry checksums.
                if (filepath.Replace(Path.DirectorySeparatorChar, '\\') == "\\Route\\Engine.php" || filepath.Replace(Path.DirectorySeparatorChar, '\\') == "\\Route\\RouteConfig.php" || filepath.Replace(Path.DirectorySeparatorChar, '\\') == "\\index - descriptions.php" || filepath.Replace(Path.DirectorySeparatorChar, '\\') == "\\Route\\Route.php")
                {
                    continue;
                }

                string content = Pri.LongPath.File.ReadAllText(file);
                var contentOld = content;
                foreach (var config in projectSettings.UrlSettings.Where(x => !x.Value.EndsWith("|IGNORE")))
                {
                    var newHref = config.Key.Replace('\\', '/').TrimStart('/');
                    // The new URL is wrapped in &NEWURL; markers so that later iterations, looking
                    // for other files or older URLs, cannot match text that has already been
                    // replaced. The markers are stripped when the file is written.
                    var urlEnd = "&NEWURL;" + config.Value + "&NEWURL;";

                    // This is the URL the page had at load or at the last rewrite, without its
                    // leading slash. It is only used when it differs from the file path.
                    var oldUrl = oldUrlSettings.Where(x => x.Key == config.Key).Select(x => x.Value.Replace('\\', '/').TrimStart('/')).FirstOrDefault();
                    if (file.EndsWith("sitemap.xml"))
                    {
                        content = content.Replace("/" + newHref + "</loc>", urlEnd + "</loc>");
                        if (!string.IsNullOrWhiteSpace(oldUrl) && !(newHref == oldUrl))
                        {
                            content = content.Replace("/" + oldUrl + "</loc>", urlEnd + "</loc>");
                        }
                    }
                    else
                    {
                        // The regex matches href="blog/post.html" and href="/blog/post.html", with
                        // an optional #fragment. It yields href="/blog/post#top", keeping the
                        // fragment through $1.
                        var urlMatcher = new Regex("href=\"\\/?" + Regex.Escape(newHref) + "(#[^\"]+)?\"");
                        content = urlMatcher.Replace(content, "href=\"" + urlEnd + "$1\"");
                        if (!string.IsNullOrWhiteSpace(oldUrl) && !(newHref == oldUrl))
                        {
                            // Links already written for the previous URL are moved to the new one
                            // in both forms, with and without a leading slash. Links carrying a
                            // fragment are not covered by this plain replacement.
                            content = content.Replace("href=\"" + oldUrl + "\"", "href=\"" + urlEnd + "\"")
                            .Replace("href=\"/" + oldUrl + "\"", "href=\"" + urlEnd + "\"");
                        }
                    }
                }
                // A file is only written when a replacement happened, and the markers are removed
                // at that point.
                if (contentOld != content) Pri.LongPath.File.WriteAllText(file, content.Replace("&NEWURL;", ""));
            }
        }

        /// <summary>
        /// Cancelling closes the whole form, launcher included, after a yes/no confirmation.
        /// </summary>
        private void CancelButton_Click(object sender, EventArgs e)
        {
            DialogResult dr = MessageBox.Show("Are you sure to leave? \nAll unsaved changes will be lost!", "Confirm Cancel!", MessageBoxButtons.YesNo);
            if (dr == DialogResult.Yes)
            {
                Close();
            }
        }

        /// <summary>
        /// Runs the save pipeline in a fixed order on the UI thread, logging each step into
        /// consoleLog, which covers the editor during the save.
        /// </summary>
        private void SaveButton_Click(object sender, EventArgs e)
        {
            if (consoleLog == null)
            {

                consoleLog = new TextBox();
                // The log fills the form below its title bar, leaving 2 pixels on each side.
                consoleLog.Size = new System.Drawing.Size(base.Width - 4, base.Height - 67);
                consoleLog.TextAlign = HorizontalAlignment.Left;
                consoleLog.Multiline = true;
                consoleLog.Location = new Point(2, 65);
                consoleLog.WordWrap = false;
                consoleLog.ScrollBars = ScrollBars.Vertical;
                Controls.Add(consoleLog);
            }

            consoleLog.Visible = true;
            consoleLog.BringToFront();
            consoleLog.Text = "Save Project Configs";
            // The project file is written first, so the settings are on disk even if a later step
            // throws.
            saveProject();

            consoleLog.AppendText(Environment.NewLine + "Generate additional Files");
            generateFiles();

            // After rewriting links, the current map becomes the new baseline. CheckBaseUrls then
            // fixes relative links in pages whose route folder differs from their file folder.
            if (replaceUrlsInFiles.Checked)
            {
                consoleLog.AppendText(Environment.NewLine + "Replace Urls in Files");
                replaceLinksInFiles();
                oldUrlSettings = projectSettings.UrlSettings;
                CheckBaseUrls();
            }

            // cleanMobirise runs on every save. Even when cleaning is off, it handles JS and CSS
            // minification and updates references to renamed files.
            cleanMobirise();

            if(projectSettings.AddServiceWorker)
            {
                AddServiceWorker();
            }

            // Versioning runs after cleanMobirise has renamed and minified assets, so the
            // checksums describe the files the pages actually reference.
            if (projectSettings.VersioningScripts)
            {
                VersioningScripts();
            }

            // Lazy loading runs after versioning. Its script and style patterns accept an optional
            // query, so the ?v= references are still picked up.
            if (lazyLoadScriptAndStyle.Checked)
            {
                lazyLoadJsAndCss();
            }

            if (optimizeImages.Checked)
            {
                optimizeAllImages();
            }


            // Every file below the project folder is uploaded on each publish, whether or not it
            // changed. This includes the Original- image copies and the project file itself.
            if (publishToFtp.Checked)
            {
                createdFtpDirectories = new List<string>();
                consoleLog.AppendText(Environment.NewLine + "Publish to FTP");
                // Paths are made relative with a leading separator, which is the form
                // UpdateFileOnFtp expects.
                List<string> possibleFiles = GetFiles(ProjectPath).Select(x => x.Replace(ProjectPath, "")).ToList();
                foreach (var file in possibleFiles) UpdateFileOnFtp(file);
            }

            consoleLog.AppendText(Environment.NewLine + "Finished");
            consoleLog.Visible = false;
            consoleLog.SendToBack();
            Text = Text.Replace("*", "");
            // A green save button marks a completed save, where pink marks unsaved edits.
            saveButton.BackColor = Color.LightGreen;
            Enabled = true;
        }
        /// <summary>
        /// Recursive search whose extension filter is exact and case-sensitive. Each directory's
        /// own files come before the files of its subfolders.
        /// </summary>
        private List<string> GetFiles(string path, List<string> possibleEndings)
        {
            List<string> files = Pri.LongPath.Directory.GetFiles(path).Where(x => possibleEndings.Contains(Path.GetExtension(x))).ToList();
            foreach (var directory in Pri.LongPath.Directory.GetDirectories(path)) files.AddRange(GetFiles(directory, possibleEndings));
            return files;
        }

        /// <summary>
        /// The link name is the page path relative to the project, so prefixing ProjectPath gives
        /// the file. On Unix xdg-open opens it; elsewhere the shell's default handler does.
        /// </summary>
        private void FileControl_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", $"\"{ProjectPath + e.Link.Name}\"");
            else Process.Start(ProjectPath + e.Link.Name);
        }

        /// <summary>
        /// Sums the ASCII bytes, keeps the low 8 bits, and returns two uppercase hex digits.
        /// Example: "AB" gives 65 + 66 = 131, which is 0x83, so "83". Any edit that changes the sum
        /// mod 256 changes the result.
        /// </summary>
        private string CalculateChecksum(string dataToCalculate)
        {
            // ASCII encoding turns every non-ASCII character into '?', so texts that differ only
            // in such characters produce the same checksum.
            byte[] byteToCalculate = Encoding.ASCII.GetBytes(dataToCalculate);
            int checksum = 0;

            foreach (byte b in byteToCalculate)
            {
                checksum += b;
            }

            checksum = checksum & 0xFF;

            return checksum.ToString("X2");

        }

        /// <summary>
        /// Escapes text for a PHP string literal. With the default single quote, a'b\c becomes
        /// a\'b\\c. With '"' the '$' is escaped too, because PHP would otherwise expand variables
        /// inside double quotes.
        /// </summary>
        private static string PhpString(string text, char quote = '\'')
        {
            // Backslashes are doubled before the quote is escaped. Otherwise the backslash added
            // in front of the quote would itself be doubled.
            text = text.Replace("\\", "\\\\").Replace(quote.ToString(), "\\" + quote);
            return quote == '"' ? text.Replace("$", "\\$") : text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Records the current project in the recent list when the form closes. The list is only
        /// written when that exact path is not already listed.
        /// </summary>
        private void Start_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(projectFile))
            {
                string recentProjects = WebsiteHelper.Properties.Settings.Default.RecentProjects;
                var projectList = recentProjects.Split('\n').Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                if (!projectList.Any(x => x == projectFile))
                {
                    projectList.Add(projectFile);

                    // A .whc whose .uep sibling is listed takes the sibling's position, so the
                    // legacy entry is replaced in place after saveProject's conversion.
                    if (projectFile.EndsWith(".whc") && projectList.Contains(projectFile.Replace(".whc", ".uep")))
                    {
                        projectList.Insert(projectList.IndexOf(projectFile.Replace(".whc", ".uep")), projectFile);
                        projectList.Remove(projectFile.Replace(".whc", ".uep"));
                    }
                    else
                    {
                        projectList.Add(projectFile);
                    }


                    // Distinct removes the repeated entry that the Add calls above can create,
                    // before the list is saved as '\n'-joined text.
                    WebsiteHelper.Properties.Settings.Default.RecentProjects = string.Join("\n", projectList.Distinct());
                    WebsiteHelper.Properties.Settings.Default.Save();
                }
            }
        }

        private void UpdateFileOnFtp(string file)
        {
            string host = $"{(ftpUrl.Text.StartsWith("ftp://") ? "" : "ftp://")}{ftpUrl.Text}{(file.Replace('\\', '/'))}";

            // The remote folder is the URL up to the last '/' with the host prefix removed, e.g.
            // "/css". A file at the root gives an empty string, and no folder is created.
            string createDirectoryTo = host.Substring(0, host.LastIndexOf("/")).Replace($"{(ftpUrl.Text.StartsWith("ftp://") ? "" : "ftp://")}{ftpUrl.Text}", "");
            if (!string.IsNullOrWhiteSpace(createDirectoryTo)) CreateFTPDirectory(createDirectoryTo);

            FtpWebRequest ftprequest = (FtpWebRequest)WebRequest.Create(host);
            ftprequest.Method = WebRequestMethods.Ftp.UploadFile;
            ftprequest.Credentials = new NetworkCredential(ftpUser.Text,
                                                ftpPassword.Text);

            using (Stream fs = System.IO.File.OpenRead(ProjectPath + file))
            {
                // The content length is set from the local file size before the request stream is
                // opened.
                ftprequest.ContentLength = fs.Length;

                using (Stream requestStream = ftprequest.GetRequestStream()) fs.CopyTo(requestStream);

                using (FtpWebResponse response = (FtpWebResponse)ftprequest.GetResponse())
                    Console.WriteLine("Upload File Complete, status {0}", response.StatusDescription);
            }
        }

        /// <summary>
        /// Creates a remote folder, creating its parents first, and remembers every folder it
        /// created or found. "/a/b" first ensures "/a", then sends a make-directory request for
        /// "/a/b/".
        /// </summary>
        private bool CreateFTPDirectory(string directory)
        {
            // The cache lets files that share a folder send at most one make-directory request per
            // folder for each publish.
            if (createdFtpDirectories.Contains(directory)) return true;

            if (directory.LastIndexOf('/') > 0) CreateFTPDirectory(directory.Substring(0, directory.LastIndexOf('/')));

            try
            {
                string host = $"{(ftpUrl.Text.StartsWith("ftp://") ? "" : "ftp://")}{ftpUrl.Text}{directory}/";

                var requestDir = (FtpWebRequest)WebRequest.Create(new Uri(host));
                requestDir.Method = WebRequestMethods.Ftp.MakeDirectory;
                requestDir.Credentials = new NetworkCredential(ftpUser.Text,
                                                    ftpPassword.Text);
                requestDir.UsePassive = true;
                requestDir.UseBinary = true;
                requestDir.KeepAlive = false;
                FtpWebResponse response = (FtpWebResponse)requestDir.GetResponse();
                Stream ftpStream = response.GetResponseStream();

                ftpStream.Close();
                response.Close();

                createdFtpDirectories.Add(directory);
                
                return true;

            }
            catch (WebException ex)
            {
                // FTP status 550 (ActionNotTakenFileUnavailable) is taken to mean the folder
                // already exists, so it is cached like a created one.
                FtpWebResponse response = (FtpWebResponse)ex.Response;
                if (response?.StatusCode ==
                    FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                    response.Close();
                    createdFtpDirectories.Add(directory);
                    return true;
                }
                // Other failures return false without caching, so the next file in the same folder
                // tries again.
                response?.Close();
                return false;
            }
        }

        /// <summary>
        /// Recursive listing of every file under the directory, with no extension filter. It is
        /// used for renaming, uploads and base URL checks.
        /// </summary>
        private List<string> GetFiles(string directory)
        {
            List<string> files = Pri.LongPath.Directory.GetFiles(directory).ToList();
            foreach (var subDirectory in Pri.LongPath.Directory.GetDirectories(directory)) files.AddRange(GetFiles(subDirectory));
            return files;
        }

        /// <summary>
        /// Depth first: subfolders are emptied and removed before their parent is checked, so a
        /// chain of folders that hold nothing disappears in one call. The starting folder itself is
        /// deleted too if it ends up empty.
        /// </summary>
        private void ClearEmptyFolders(string directory)
        {
            foreach (var directoryToCheck in Pri.LongPath.Directory.GetDirectories(directory)) ClearEmptyFolders(directoryToCheck);
            if (Pri.LongPath.Directory.GetDirectories(directory).Count() + Pri.LongPath.Directory.GetFiles(directory).Count() == 0) Pri.LongPath.Directory.Delete(directory);
        }

        #region Minify
        private string MinifyCss(string css)
        {
            return MinifyCssIntern(css);
        }

        /// <summary>
        /// Shrinks CSS with regexes in order: drop a tag name before #id, remove line breaks with
        /// their indent, collapse whitespace, trim spaces around : , ; { }, drop the last semicolon
        /// before }, strip units from zero values, then remove comments. Example: "div#a { margin:
        /// 0px; }" becomes "#a{margin:0}".
        /// </summary>
        private string MinifyCssIntern(string css)
        {
            // A run of letters directly before '#' is removed, so "div#main" becomes "#main". A
            // hex colour such as "color:red#fff" is left alone only if no letters precede the '#'.
            css = Regex.Replace(css, @"[a-zA-Z]+#", "#");
            css = Regex.Replace(css, @"[\n\r]+\s*", string.Empty);
            css = Regex.Replace(css, @"\s+", " ");
            // Spaces on either side of the separators are removed, e.g. "a , b { c : d ; }"
            // becomes "a,b{c:d;}", and the next line turns ";}" into "}".
            css = Regex.Replace(css, @"\s?([:,;{}])\s?", "$1");
            css = css.Replace(";}", "}");
            // The leading space or colon and the zero are kept, and only the unit is dropped:
            // ":0px" becomes ":0". Values like "10px" keep their unit because the character before
            // the 0 is a digit.
            css = Regex.Replace(css, @"([\s:]0)(px|pt|%|em)", "$1");

            // Remove comments from CSS
            css = Regex.Replace(css, @"/\*[\d\D]*?\*/", string.Empty);

            // With font preloading on, query strings after .ttf, .woff and .woff2 are removed, so
            // the CSS URLs match the plain paths used by the preload links in lazyLoadJsAndCss.
            if (projectSettings.PreloadFonts)
            {
                css = Regex.Replace(css, @"\.(ttf|woff2?)\?[A-Za-z0-9]*", ".$1");
            }

            return css;
        }

        /// <summary>
        /// Replaces attribution links with the publisher link from settings and strips comments. It
        /// then posts the script to the service at ClosureCompilerUrl and, failing that, to
        /// JavascriptMinifierUrl. If neither returns a result, the locally cleaned script is
        /// returned.
        /// </summary>
        private string MinifyJs(string js)
        {

            var removeComments = new Regex(@"(\/\*[\w\'\s\r\n\*]*\*\/)|[^:](\/\/[^\n\\]*(\\[^n][^\n\\]*)?mobirise[^\n\\]*(\\[^n][^\n\\]*)?)|(\<![\-\-\s\w\>\/]*\>)");

            var removeMobirise = new Regex(@"<a href=""https://mobirise.info"">Mobirise</a> Mobirise[^']");
            var removeMobirise2 = new Regex(@"<a href=""https:\/\/mobirise.info"">Mobirise[^<]*<\/a>");
            var removeMobirise3 = new Regex(@"<a[^>]* href=""(https?:\/\/w{0,3}\.?mobirise\.[A-Za-z]{1,5}[^""]*)"">([^<]*)<\/a>");
            // Three patterns of increasing breadth swap attribution anchors for an anchor built
            // from the PublisherUrl and PublisherName settings.
            js = removeMobirise.Replace(js, $"<a href=\"{Properties.Settings.Default.PublisherUrl}\">{Properties.Settings.Default.PublisherName}</a>");
            js = removeMobirise2.Replace(js, $"<a href=\"{Properties.Settings.Default.PublisherUrl}\">{Properties.Settings.Default.PublisherName}</a>");
            js = removeMobirise3.Replace(js, $"<a href=\"{Properties.Settings.Default.PublisherUrl}\">{Properties.Settings.Default.PublisherName}</a>");
            js = removeComments.Replace(js, "");

            // hit counts attempts from 1 to 4. Only timeouts retry, waiting hit × 10 seconds: 10,
            // 20, 30 and 40 s, up to 100 s in all before moving on to the second service.
            int hit = 1;
            while (hit < 5)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Properties.Settings.Default.ClosureCompilerUrl);
                    request.Method = "POST";
                    // The form post asks for SIMPLE_OPTIMIZATIONS with the compiled code returned
                    // as plain text, and the script is URL-encoded into js_code.
                    string postdata = "js_code=" + HttpUtility.UrlEncode(js) + "&compilation_level=SIMPLE_OPTIMIZATIONS&output_info=compiled_code&output_format=text";
                    byte[] postdatabytes = Encoding.UTF8.GetBytes(postdata);
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.ContentLength = postdatabytes.Length;
                    // Each attempt may take up to 180,000 ms, which is three minutes, before it
                    // counts as a timeout.
                    request.Timeout = 180000;
                    using (Stream stream = request.GetRequestStream()) stream.Write(postdatabytes, 0, postdatabytes.Length);

                    using (WebResponse response = request.GetResponse())
                    {
                        Stream stream = response.GetResponseStream();
                        string minified = "";
                        if (stream != null)
                        {
                            StreamReader reader = new StreamReader(stream);
                            minified = reader.ReadToEnd();
                            reader.Close();
                            stream.Close();
                        }
                        // A reply starting with "// Error" means the service rejected the code.
                        // The cleaned but unminified script is returned without trying the second
                        // service.
                        if (!minified.StartsWith("// Error")) return minified;
                        return js;
                    }
                }
                catch (Exception ex) when (!(ex is WebException webException) || webException.Status != WebExceptionStatus.Timeout)
                {
                    // Any failure other than a timeout is logged and ends this loop at once,
                    // moving on to the second service.
                    consoleLog.AppendText($"{Environment.NewLine}{ex.Message}");
                    break;
                }
                catch (Exception)
                {
                    consoleLog.AppendText($"{Environment.NewLine}Timeout... Waiting {hit * 10}s");
                    Thread.Sleep(hit * 10 * 1000);
                    hit++;
                }
            }

            // The second service uses the same retry scheme and reads the script from an "input"
            // form field.
            hit = 1;
            while (hit < 5)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Properties.Settings.Default.JavascriptMinifierUrl);
                    request.Method = "POST";
                    string postdata = $"input={HttpUtility.UrlEncode(js)}";
                    byte[] postdatabytes = Encoding.UTF8.GetBytes(postdata);
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.ContentLength = postdatabytes.Length;
                    request.Timeout = 180000;
                    using (Stream stream = request.GetRequestStream()) stream.Write(postdatabytes, 0, postdatabytes.Length);

                    using (WebResponse response = request.GetResponse())
                    {
                        Stream stream = response.GetResponseStream();
                        string minified = "";
                        if (stream != null)
                        {
                            StreamReader reader = new StreamReader(stream);
                            minified = reader.ReadToEnd();
                            reader.Close();
                            stream.Close();
                        }
                        if (!minified.StartsWith("// Error")) return minified;
                        return js;
                    }
                }
                catch (Exception ex) when (!(ex is WebException webException) || webException.Status != WebExceptionStatus.Timeout)
                {
                    consoleLog.AppendText($"{Environment.NewLine}{ex.Message}");
                    break;
                }
                catch (Exception)
                {
                    consoleLog.AppendText($"{Environment.NewLine}Timeout... Waiting {hit * 10}s");
                    Thread.Sleep(hit * 10 * 1000);
                    hit++;
                }
            }

            // Both services failed or timed out four times, so the comment-stripped script is
            // kept.
            return js;
        }

        /// <summary>
        /// Despite its name, this does not collapse whitespace. It rewrites attribution URLs and
        /// words, removes HTML comments, and optionally adds a lang attribute and makes a relative
        /// canonical link absolute.
        /// </summary>
        private string MinifyHtml(string html)
        {
            // Without RegexOptions.Singleline the '.' does not cross line breaks, so only comments
            // that fit on one line are removed.
            var removeComments = new Regex(@"<!--(.*?)-->");
            var removeMobirise = new Regex(@"(https?://)?mobirise\.co[^ ""<\n',]*", RegexOptions.IgnoreCase);
            var removeMobirise2 = new Regex(@"(https?://)?mobiri\.se[^ ""<\n',]*", RegexOptions.IgnoreCase);
            // The lookarounds require a character other than '/' on both sides, so the word is
            // replaced in text but not as a path segment.
            var removeMobirise3 = new Regex(@"(?<=[^/])mobirise(?=[^/])", RegexOptions.IgnoreCase);

            html = removeMobirise.Replace(html, Properties.Settings.Default.PublisherUrl);
            html = removeMobirise2.Replace(html, Properties.Settings.Default.PublisherUrl);
            html = removeMobirise3.Replace(html, Properties.Settings.Default.PublisherName);
            html = removeComments.Replace(html, "");

            if (projectSettings.AddLangTag)
            {
                // Only an <html> tag that has attributes matches, because the pattern needs a
                // space after "html"; a bare <html> gets no lang attribute. A tag that already
                // contains "lang=" is left unchanged.
                var langMatcher = new Regex(@"(<html [^>]*)(>)", RegexOptions.IgnoreCase);
                var matcher = langMatcher.Match(html);
                if (matcher.Success)
                {
                    if (!matcher.Value.Contains("lang="))
                    {
                        html = langMatcher.Replace(html, $"$1 lang=\"{projectSettings.MultiLanguageSettings?.DefaultLanguage}\" $2");
                    }
                }
            }

            if (projectSettings.CheckCanonical && !string.IsNullOrEmpty(projectSettings.WebsiteSettings.BaseUrl))
            {
                if (html.Contains("<link rel=\"canonical\" href=\"./"))
                {
                    html = html.Replace("<link rel=\"canonical\" href=\"./", $"<link rel=\"canonical\" href=\"{projectSettings.WebsiteSettings.BaseUrl.TrimEnd('/')}/");
                }
            }

            return html;
        }

        /// <summary>
        /// Prefixes every src or href value that does not start with '/' or '#' with baseUrl. The
        /// second pass removes the prefix again from absolute and special targets. Example with
        /// "/blog/": src="img/a.png" becomes src="/blog/img/a.png", while href="tel:123" is
        /// restored to href="tel:123".
        /// </summary>
        private string CheckBaseUrlHtml(string html, string baseUrl)
        {
            html = Regex.Replace(html, "(src|href)=\"([^/#])", "$1=\"" + baseUrl + "$2");
            html = Regex.Replace(html, "(src|href)=\"" + baseUrl + "(http|mailto:|tel:|javascript:)", "$1=\"$2");

            return html;
        }

        /// <summary>
        /// For each routed page, compares the folder of its route URL with the folder of its file.
        /// Example: blog\post.html served at /news has route folder "/" and file folder "/blog/".
        /// Its relative links are then prefixed with "/blog/" so they still resolve when the page
        /// is served from /news.
        /// </summary>
        private void CheckBaseUrls()
        {
            var files = GetFiles(ProjectPath).Where(x => x.EndsWith(".html")).Select(x => new { Path = x, Web = x.Replace(ProjectPath, "").Replace('\\', '/').Substring(1) }).ToList();
            foreach (var file in files)
            {
                if (projectSettings.UrlSettings.Where(x => !x.Value.EndsWith("|IGNORE")).Any(x => ProjectPath + x.Key == file.Path))
                {
                    var url = projectSettings.UrlSettings.FirstOrDefault(x => ProjectPath + x.Key == file.Path);
                    string oldBaseUrl = url.Value;
                    if (!oldBaseUrl.StartsWith("/")) oldBaseUrl = "/" + oldBaseUrl;
                    // Everything up to and including the last '/' is kept, so "/news" gives "/"
                    // and "/de/kontakt" gives "/de/".
                    oldBaseUrl = oldBaseUrl.Substring(0, oldBaseUrl.LastIndexOf('/') + 1);

                    string newBaseUrl = file.Web;
                    if (!newBaseUrl.StartsWith("/")) newBaseUrl = "/" + newBaseUrl;
                    newBaseUrl = newBaseUrl.Substring(0, newBaseUrl.LastIndexOf('/') + 1);

                    // Pages whose route sits in the same folder as their file are left untouched,
                    // since their relative links already resolve.
                    if (oldBaseUrl != newBaseUrl)
                    {
                        //changed
                        string html = Pri.LongPath.File.ReadAllText(file.Path);
                        html = CheckBaseUrlHtml(html, newBaseUrl);

                        Pri.LongPath.File.WriteAllText(file.Path, html);
                    }


                }
            }
        }

        /// <summary>
        /// Builds a map from each project file to its target name. When cleaning is on, it copies
        /// files to their new names and rewrites page text. It minifies changed JS and CSS into
        /// .min copies, removes empty folders, rewrites references to renamed files in HTML and
        /// CSS, and optionally installs the mail contact form.
        /// </summary>
        private void cleanMobirise()
        {
            // The target path replaces one directory segment, drops the two prefixes after a
            // separator, and turns .js or .css into .min.js or .min.css, folding ".min.min" back
            // to ".min". Example: \assets\mbr-tabs\tabs.js becomes \assets\tabs\tabs.min.js, while
            // x.min.js stays x.min.js.
            var files = GetFiles(ProjectPath).Select(x => new { Old = x, New = x.Replace($"{Path.DirectorySeparatorChar}mobirise{Path.DirectorySeparatorChar}", $"{Path.DirectorySeparatorChar}fenrilin{Path.DirectorySeparatorChar}").Replace($"{Path.DirectorySeparatorChar}mobirise-", $"{Path.DirectorySeparatorChar}").Replace($"{Path.DirectorySeparatorChar}mbr-", $"{Path.DirectorySeparatorChar}").Replace(".js", ".min.js").Replace(".css", ".min.css").Replace(".min.min", ".min") }).Select(x => new { Old = x.Old, New = x.New, OldWeb = x.Old.Replace(ProjectPath, "").Replace('\\', '/').Substring(1), NewWeb = x.New.Replace(ProjectPath, "").Replace('\\', '/').Substring(1) }).ToList();
            if (projectSettings.CleanMobiriseProject)
            {
                consoleLog.AppendText(Environment.NewLine + "Clean Mobirise");

                foreach (var file in files)
                {
                    // Files keep their original copy and are copied to the new name. An existing
                    // target is deleted first, because File.Copy without overwrite throws when the
                    // target exists.
                    if (file.Old != file.New)
                    {
                        if (Pri.LongPath.File.Exists(file.New)) Pri.LongPath.File.Delete(file.New);
                        else Pri.LongPath.Directory.CreateDirectory(file.New.Substring(0, file.New.LastIndexOf(Path.DirectorySeparatorChar)));
                        Pri.LongPath.File.Copy(file.Old, file.New);

                        consoleLog.AppendText(Environment.NewLine + "Moved " + file.Old.Replace(ProjectPath, "") + " to " + file.New.Replace(ProjectPath, ""));
                    }
                }

                // Every page is run through MinifyHtml in place, under its new name, after the
                // copies are made.
                foreach (var file in files.Where(x => x.New.EndsWith(".html")))
                {
                    consoleLog.AppendText(Environment.NewLine + "Minifiy " + file.New.Replace(ProjectPath, ""));
                    string html = Pri.LongPath.File.ReadAllText(file.New);
                    html = MinifyHtml(html);
                    Pri.LongPath.File.WriteAllText(file.New, html);
                }
            }
            else
            {
                // Without cleaning, only the .min renames for JS and CSS are applied, and only
                // when the matching minify setting is on, so paths and folders otherwise keep
                // their names.
                files = GetFiles(ProjectPath).Select(x => new { Old = x, New = x.Replace(".js", projectSettings.MinifyJS ? ".min.js" : ".js").Replace(".css", projectSettings.MinifyCSS ? ".min.css" : ".css").Replace(".min.min", ".min") }).Select(x => new { Old = x.Old, New = x.New, OldWeb = x.Old.Replace(ProjectPath, "").Replace('\\', '/').Substring(1), NewWeb = x.New.Replace(ProjectPath, "").Replace('\\', '/').Substring(1) }).ToList();
            }

            if (projectSettings.MinifyJS)
            {
                // Only files that gain a .min suffix are minified. Each is read from its original
                // path and written to the new one, so a file already named .min.js is never sent
                // to the minifier.
                foreach (var file in files.Where(x => x.New.EndsWith(".min.js") && !x.Old.EndsWith(".min.js")))
                {
                    consoleLog.AppendText(Environment.NewLine + "Minifiy " + file.New.Replace(ProjectPath, ""));
                    string js = Pri.LongPath.File.ReadAllText(file.Old);
                    js = MinifyJs(js);
                    Pri.LongPath.File.WriteAllText(file.New, js);
                }
            }

            if (projectSettings.MinifyCSS)
            {
                foreach (var file in files.Where(x => x.New.EndsWith(".min.css") && !x.Old.EndsWith(".min.css")))
                {
                    consoleLog.AppendText(Environment.NewLine + "Minifiy " + file.New.Replace(ProjectPath, ""));
                    string css = Pri.LongPath.File.ReadAllText(file.Old);
                    css = MinifyCss(css);
                    Pri.LongPath.File.WriteAllText(file.New, css);
                }
            }

            ClearEmptyFolders(ProjectPath);

            // Only renamed files take part in reference rewriting, compared as relative web paths
            // with forward slashes.
            var differentFiles = files.Where(x => x.NewWeb != x.OldWeb).ToList();
            consoleLog.AppendText(Environment.NewLine + "Replace new file Urls");
            foreach (var file in GetFiles(ProjectPath).Where(x => x.EndsWith(".html") || x.EndsWith(".css")))
            {
                string content = Pri.LongPath.File.ReadAllText(file);
                foreach (var differentFile in differentFiles)
                {
                    // Full relative paths are swapped first, e.g. assets/tabs/tabs.js becomes
                    // assets/tabs/tabs.min.js wherever it appears.
                    content = content.Replace(differentFile.OldWeb, differentFile.NewWeb);

                    string oldFileWithoutDirectory = differentFile.OldWeb.Substring(differentFile.OldWeb.LastIndexOf('/') + 1);
                    string newFileWithoutDirectory = differentFile.NewWeb.Substring(differentFile.NewWeb.LastIndexOf('/') + 1);

                    string oldDirectory = differentFile.New.Substring(0, differentFile.New.LastIndexOf(Path.DirectorySeparatorChar));
                    string currentDirectory = file.Substring(0, file.LastIndexOf(Path.DirectorySeparatorChar));

                    // Bare file names are also swapped, but only in files in the renamed file's
                    // own folder. There, a reference like url(style.css) becomes
                    // url(style.min.css) without touching same-named files elsewhere.
                    if (oldFileWithoutDirectory != newFileWithoutDirectory && currentDirectory == oldDirectory)
                    {
                        content = content.Replace(oldFileWithoutDirectory, newFileWithoutDirectory);
                    }
                }

                // Every HTML and CSS file is rewritten, even when nothing in it changed.
                Pri.LongPath.File.WriteAllText(file, content);
            }

            if (projectSettings.InsertDirectFrom)
            {
                consoleLog.AppendText(Environment.NewLine + "Replace Contact Form");
                if (files.Any(x => x.New.EndsWith("formoid.min.js")))
                {
                    // The form script is found among the renamed files by its .min name, so it
                    // only exists here if it has already been copied or minified above.
                    var formJsFile = files.FirstOrDefault(x => x.New.EndsWith("formoid.min.js"));

                    string js = Pri.LongPath.File.ReadAllText(formJsFile.New);

                    Regex apiUrl = new Regex(@"var API_URL = [^;]*;");

                    // The form's API_URL is pointed at the local mailscript.php. The script is
                    // then minified again because it has changed.
                    js = apiUrl.Replace(js, @"var API_URL = 'mailscript.php';");
                    js = MinifyJs(js);

                    Pri.LongPath.File.WriteAllText(formJsFile.New, js);


                    string phpEmailScript = WebsiteHelper.Properties.Resources.mailscript_php;

                    // The mail script resource holds fixed recipient and sender assignments, and
                    // each Replace only takes effect when that exact text is present. Values are
                    // escaped for double-quoted PHP.
                    phpEmailScript = phpEmailScript.Replace(@"$empfaengerName = ""Fenrilin"";", $@"$empfaengerName = ""{PhpString(websiteNameValue.Text, '"')}"";")
                        .Replace(@"empfaengerEmail = ""info@fenrilin.ch"";", $@"empfaengerEmail = ""{PhpString(websiteEmailValue.Text, '"')}"";")
                        .Replace(@"$senderName = ""Fenrilin"";", $@"$senderName = ""{PhpString(websiteNameValue.Text, '"')}"";")
                        .Replace(@"senderEmail = ""info@fenrilin.ch"";", $@"senderEmail = ""{PhpString(websiteContactEmailValue.Text, '"')}"";");

                    Pri.LongPath.File.WriteAllText(Path.Combine(ProjectPath, "mailscript.php"), phpEmailScript);

                    Pri.LongPath.File.WriteAllBytes(Path.Combine(ProjectPath, "PHPMailer-5.2-stable.zip"), WebsiteHelper.Properties.Resources.PHPMailer_5_2_stable);
                    // Any previous copy of the library folder is removed first, because
                    // ZipFile.ExtractToDirectory throws when a file it would write already exists.
                    if (Pri.LongPath.Directory.Exists(Path.Combine(ProjectPath, "PHPMailer-5.2-stable"))) Pri.LongPath.Directory.Delete(Path.Combine(ProjectPath, "PHPMailer-5.2-stable"), true);
                    ZipFile.ExtractToDirectory(Path.Combine(ProjectPath, "PHPMailer-5.2-stable.zip"), ProjectPath);
                    Pri.LongPath.File.Delete(Path.Combine(ProjectPath, "PHPMailer-5.2-stable.zip"));
                }

            }

        }

        /// <summary>
        /// Moves most scripts and stylesheets in each page into a generated script that loads them
        /// on demand through placeholder divs. Optionally it adds font preload links, a full-page
        /// spinner, and deferred iframe sources.
        /// </summary>
        private void lazyLoadJsAndCss()
        {
            consoleLog.AppendText(Environment.NewLine + "Lazy load css and js");
            // The script pattern only matches a bare <script src="..."></script> with no other
            // attributes. Group 1 is the URL, including an optional ?query such as the ?v= added
            // by VersioningScripts.
            Regex jsMatcher = new Regex("<script src=\"([^\"]+\\.js(\\?[^\"]+)?)\"><\\/script>");
            Regex cssMatcher = new Regex("<link( rel=\"stylesheet\")? href=\"([^\"]+.css(\\?[^\"]+)?)\"( rel=\"stylesheet\")?( type=\"text/css\")?/?>");
            // The character before src must not be '-', so an iframe whose src has already become
            // data-src is not matched again on a later run.
            Regex iframeMatcher = new Regex(@"(<iframe [^>]+[^-])(src=""[^""]+""[^>]+><\/iframe>)");

            var files = GetFiles(ProjectPath, new List<string> { ".html" });



            string preloadFontFiles = "";
            if (projectSettings.PreloadFonts)
            {
                var fontFiles = GetFiles(ProjectPath, new List<string> { ".ttf", ".woff", ".woff2" });
                // Font files whose lower-cased path contains the filter word are skipped. Each
                // remaining file becomes one preload link with a root-relative path.
                foreach (var fontFile in fontFiles.Where(x => !x.ToLower().Contains("mobirise")))
                {
                    preloadFontFiles += $@"<link rel=""preload"" href=""{fontFile.Replace(ProjectPath, "").Replace('\\', '/')}"" as=""font"">" + Environment.NewLine;
                }
            }

            foreach (var file in files)
            {
                string content = Pri.LongPath.File.ReadAllText(file);
                // A page that already contains the generated loadStyle function was processed by
                // an earlier save and is skipped, so the loader is never inserted twice.
                if (content.Contains("function loadStyle(href, replaceId)")) continue;

                // Matches are collected from the unmodified page. The replacements below search
                // for each matched tag text, so they do not depend on positions.
                MatchCollection jsMatches = jsMatcher.Matches(content);
                MatchCollection cssMatches = cssMatcher.Matches(content);

                if (projectSettings.PreloadFonts)
                {
                    // The preload links are inserted before every "</head>" in the page.
                    content = content.Replace("</head>", preloadFontFiles + "</head>");
                }

                StringBuilder newContentEnd = new StringBuilder();

                // The ultimate mode covers the page with a white overlay and spinner until the
                // important stylesheets are in place. It is inserted right after a bare "<body>"
                // tag, and a body tag with attributes is not matched.
                if (projectSettings.UseUltimateLazyLoadForScriptAndStyles)
                {
                    StringBuilder newContentStart = new StringBuilder();
                    newContentStart.AppendLine("<body>");
                    newContentStart.AppendLine("<style>");
                    newContentStart.AppendLine("@-webkit-keyframes spin {");
                    newContentStart.AppendLine("    0% {");
                    newContentStart.AppendLine("        -webkit-transform: rotate(0deg);");
                    newContentStart.AppendLine("    }");
                    newContentStart.AppendLine("");
                    newContentStart.AppendLine("    100% {");
                    newContentStart.AppendLine("        -webkit-transform: rotate(360deg);");
                    newContentStart.AppendLine("    }");
                    newContentStart.AppendLine("}");
                    newContentStart.AppendLine("");
                    newContentStart.AppendLine("@keyframes spin {");
                    newContentStart.AppendLine("    0% {");
                    newContentStart.AppendLine("        transform: rotate(0deg);");
                    newContentStart.AppendLine("    }");
                    newContentStart.AppendLine("");
                    newContentStart.AppendLine("    100% {");
                    newContentStart.AppendLine("        transform: rotate(360deg);");
                    newContentStart.AppendLine("    }");
                    newContentStart.AppendLine("}");
                    newContentStart.AppendLine(".loader-div-lazy{");
                    newContentStart.AppendLine("\tposition:absolute;");
                    newContentStart.AppendLine("    position: fixed;");
                    newContentStart.AppendLine("\ttop:0;");
                    newContentStart.AppendLine("\tleft:0;");
                    newContentStart.AppendLine("\tbottom:0;");
                    newContentStart.AppendLine("\tright:0;");
                    newContentStart.AppendLine("\theight:100%;");
                    newContentStart.AppendLine("\twidth:100%;");
                    newContentStart.AppendLine("\tbackground-color:white;");
                    newContentStart.AppendLine("\tz-index: 9999;");
                    newContentStart.AppendLine("}");
                    newContentStart.AppendLine("");
                    newContentStart.AppendLine(".loader-div-lazy .loader-lazy {");
                    newContentStart.AppendLine("    position: fixed;");
                    newContentStart.AppendLine("    left: 50%;");
                    newContentStart.AppendLine("    top: 50%;");
                    newContentStart.AppendLine("    z-index: 2001;");
                    newContentStart.AppendLine("    margin: -60px 0 0 -60px;");
                    newContentStart.AppendLine("    border: 16px solid #f3f3f3;");
                    newContentStart.AppendLine("    border-radius: 50%;");
                    // The spinner's accent is the project's primary colour, or #3498db when none
                    // is set.
                    newContentStart.AppendLine($"    border-top: 16px solid {(string.IsNullOrWhiteSpace(projectSettings.WebsiteSettings.PrimaryColor) ? "#3498db" : projectSettings.WebsiteSettings.PrimaryColor)};");
                    newContentStart.AppendLine("    width: 120px;");
                    newContentStart.AppendLine("    height: 120px;");
                    newContentStart.AppendLine("    -webkit-animation: spin 2s linear infinite;");
                    newContentStart.AppendLine("    animation: spin 2s linear infinite;");
                    newContentStart.AppendLine("\tbox-sizing: border-box;");
                    newContentStart.AppendLine("}");
                    newContentStart.AppendLine("</style>");
                    newContentStart.AppendLine(@"<div class=""loader-div-lazy""><div class=""loader-lazy""></div></div>");
                    content = content.Replace("<body>", newContentStart.ToString());
                }


                newContentEnd.AppendLine("<script type=\"text/javascript\">");


                // loadScript swaps the placeholder div for a new script element. Once that script
                // loads, it calls a global function named after the path, if one exists.
                newContentEnd.AppendLine("    function loadScript(src, replaceId) {");
                newContentEnd.AppendLine("        return new Promise(function (resolve, reject) {");
                newContentEnd.AppendLine("            var s;");
                newContentEnd.AppendLine("            s = document.createElement('script');");
                newContentEnd.AppendLine("            s.src = src;");
                newContentEnd.AppendLine("            s.onload = resolve;");
                newContentEnd.AppendLine("            s.onerror = reject;");
                newContentEnd.AppendLine("    \t\t var r = document.getElementById(replaceId);");
                newContentEnd.AppendLine("    \t\t r.parentNode.replaceChild(s, r);");
                newContentEnd.AppendLine("        }).then(function() {");
                // The function name is the src with every run of '/' or '.' replaced by '_', so
                // assets/js/app.js looks for window.assets_js_app_js.
                newContentEnd.AppendLine("    \t\t var functionName = src.replace(/[\\/\\.]+/g, '_');");
                newContentEnd.AppendLine("    \t\t if (typeof window[functionName] === 'function') {");
                newContentEnd.AppendLine("    \t\t \twindow[functionName]();");
                newContentEnd.AppendLine("    \t\t } else {");
                newContentEnd.AppendLine("    \t\t \tconsole.log(functionName + ' not defined');");
                newContentEnd.AppendLine("    \t\t }");
                newContentEnd.AppendLine("        });");
                newContentEnd.AppendLine("    }");
                newContentEnd.AppendLine("    function loadStyle(href, replaceId) {");
                newContentEnd.AppendLine("    \treturn new Promise(function (resolve, reject) {");
                newContentEnd.AppendLine("    \t\tvar l;");
                newContentEnd.AppendLine("    \t\tl = document.createElement('link');");
                newContentEnd.AppendLine("    \t\tl.href = href;");
                newContentEnd.AppendLine("    \t\tl.rel = 'stylesheet';");
                newContentEnd.AppendLine("    \t\tl.onload = resolve;");
                newContentEnd.AppendLine("    \t\tl.onerror = reject;");
                newContentEnd.AppendLine("    \t\tvar r = document.getElementById(replaceId);");
                newContentEnd.AppendLine("    \t\tr.parentNode.replaceChild(l, r);");

                if (projectSettings.UseUltimateLazyLoadForScriptAndStyles)
                {
                    // After a stylesheet's placeholder is swapped, the loader is hidden 300 ms
                    // later once no element with class important-for-showing remains.
                    newContentEnd.AppendLine("    \t\tif (document.getElementsByClassName('important-for-showing').length == 0)");
                    newContentEnd.AppendLine("    \t\t{");
                    newContentEnd.AppendLine("    \t\t    window.setTimeout(hideLoader, 300);");
                    newContentEnd.AppendLine("    \t\t}");
                }


                newContentEnd.AppendLine("    \t});");
                newContentEnd.AppendLine("    }");

                if (projectSettings.UseUltimateLazyLoadForScriptAndStyles)
                {
                    newContentEnd.AppendLine("    function hideLoader(){");
                    newContentEnd.AppendLine("        if (document.getElementsByClassName('loader-div-lazy').length > 0)");
                    newContentEnd.AppendLine("        {");
                    newContentEnd.AppendLine("            document.getElementsByClassName('loader-div-lazy')[0].outerHTML = '';");
                    newContentEnd.AppendLine("        }");
                    newContentEnd.AppendLine("    }");
                }

                foreach (Match jsMatch in jsMatches)
                {
                    // jQuery, popper and touchswipe scripts stay as normal script tags. The
                    // generated iframe code below calls $(document), which needs jQuery to be
                    // loaded already.
                    if ((jsMatch.Value.Contains("/jquery/") || jsMatch.Value.Contains("popper.min.js")) || jsMatch.Value.Contains("/touchswipe/")) continue;

                    // A new GUID per tag makes each placeholder id unique, so each load call
                    // replaces its own div.
                    string newDiv = Guid.NewGuid().ToString();
                    newContentEnd.AppendLine("    loadScript('" + jsMatch.Groups[1].Value + "', '" + newDiv + "');");
                    content = content.Replace(jsMatch.Value, "<div id=\"" + newDiv + "\"></div>");
                }

                foreach (Match cssMatch in cssMatches)
                {
                    string elementAdd = "";
                    // Without ultimate mode, core stylesheets from these folders stay as normal
                    // link tags. In ultimate mode they are lazy-loaded too, and their placeholders
                    // are tagged important-for-showing so the loader waits for them.
                    if ((cssMatch.Value.Contains("/bootstrap/") || cssMatch.Value.Contains("/fonts/") || cssMatch.Value.Contains("/fenrilin/") ) || cssMatch.Value.Contains("/theme/"))
                    {
                        if(projectSettings.UseUltimateLazyLoadForScriptAndStyles)
                        {
                            elementAdd = " class=\"important-for-showing\"";
                        }else{
                            continue;
                        }
                    }

                    string href = cssMatch.Groups[2].Value;

                    string newDiv = Guid.NewGuid().ToString();
                    newContentEnd.AppendLine("    loadStyle('" + href + "', '" + newDiv + "');");
                    content = content.Replace(cssMatch.Value, $"<div id=\"{newDiv}\"{elementAdd}></div>");
                }

                // Each matched iframe's src becomes data-src. The generated scroll handler copies
                // the values back into src on the first scroll only.
                content = iframeMatcher.Replace(content, m => m.Groups[1].Value + "data-" + m.Groups[2].Value);
                newContentEnd.AppendLine("    var firstScrollIFrame = true;");
                newContentEnd.AppendLine("    $(document).scroll(function() {");
                newContentEnd.AppendLine("        if(firstScrollIFrame){");
                newContentEnd.AppendLine("            $('iframe').attr('src', function() {");
                newContentEnd.AppendLine("                return $(this).data('src');");
                newContentEnd.AppendLine("            });");
                newContentEnd.AppendLine("            firstScrollIFrame = false;");
                newContentEnd.AppendLine("        }");
                newContentEnd.AppendLine("    });");

                newContentEnd.AppendLine("</script>");
                newContentEnd.AppendLine("</body>");

                // The loader script is inserted in place of "</body>", so a page without a closing
                // body tag gets none of the lazy-loading code.
                content = content.Replace("</body>", newContentEnd.ToString());
                Pri.LongPath.File.WriteAllText(file, content);
            }
        }

        /// <summary>
        /// Re-encodes raster images in place after keeping an "Original-" backup. JPEG files also
        /// get a compression pass, and the result is rolled back whenever it ends up larger than
        /// before.
        /// </summary>
        private void optimizeAllImages()
        {
            consoleLog.AppendText(Environment.NewLine + "Optimize Images");

            var files = GetFiles(ProjectPath, new List<string> { ".jpg", ".jpeg", ".png", ".gif" });

            long totalSaved = 0;
            // Favicons and earlier backups are skipped, so the backups are never optimized or
            // backed up again.
            foreach (var file in files.Where(x => !x.Contains("favicon") && !x.Contains($"{Path.DirectorySeparatorChar}Original-")))
            {
                consoleLog.AppendText(Environment.NewLine + $"Optimize: {file.Replace(ProjectPath, "")}");

                System.IO.FileInfo fileInfo = new System.IO.FileInfo(file);

                long oldSize = fileInfo.Length;
                // The backup sits beside the image with an "Original-" prefix, e.g. img\a.jpg
                // becomes img\Original-a.jpg. It is refreshed on every run, so it always holds the
                // image as it was before this run.
                string fileOld = file.Insert(file.LastIndexOf(Path.DirectorySeparatorChar) + 1, "Original-");
                if (System.IO.File.Exists(fileOld)) System.IO.File.Delete(fileOld);
                System.IO.File.Copy(file, fileOld);


                bool jpeg = false;
                var imageInfo = new MagickImageInfo(file);
                using (var image = new MagickImage(file))
                {
                    // Images outside sRGB, RGB or grayscale get a CMYK source profile and then the
                    // sRGB profile, which converts their pixels to sRGB.
                    if (!(imageInfo.ColorSpace == ColorSpace.sRGB || imageInfo.ColorSpace == ColorSpace.RGB || imageInfo.ColorSpace == ColorSpace.Gray))
                    {
                        image.SetProfile(ColorProfile.USWebCoatedSWOP);
                        image.SetProfile(ColorProfile.SRGB);
                    }



                    if (file.EndsWith(".jpg") || file.EndsWith(".jpeg"))
                    {
                        image.Format = MagickFormat.Jpg;
                        jpeg = true;
                    }
                    else image.Format = MagickFormat.Png;

                    // Quality is only lowered to 60, never raised. An image already saved at 60 or
                    // below keeps its value.
                    if (imageInfo.Quality > 60) image.Quality = 60;

                    // Resize fits the image inside 1530x1080 while keeping its aspect ratio.
                    // 3060x1000 becomes 1530x500, and 800x1200 becomes 720x1080.
                    if (imageInfo.Height > 1080 || imageInfo.Width > 1530) image.Resize(1530, 1080);

                    image.Write(file);
                }

                // Only JPEG files get the optimizer pass, and its failure is logged without
                // stopping the run.
                if (jpeg)
                {
                    fileInfo.Refresh();
                    ImageOptimizer optimizer = new ImageOptimizer();
                    if (optimizer.IsSupported(fileInfo))
                    {
                        try
                        {
                            optimizer.Compress(fileInfo);
                        }
                        catch
                        {
                            consoleLog.AppendText($"{Environment.NewLine}Failed to optimize image");
                        }
                    }
                }

                fileInfo.Refresh();
                // If the new file is larger than before, the backup is copied back over it, so an
                // image never grows.
                if (oldSize < fileInfo.Length)
                {
                    System.IO.File.Delete(file);
                    System.IO.File.Copy(fileOld, file);
                }
                else
                {
                    totalSaved += oldSize - fileInfo.Length;
                }
            }
        }
        #endregion

        /// <summary>
        /// Ctrl+E opens the modal settings dialog. The handler is wired to the form and to most
        /// controls so the shortcut works wherever focus is.
        /// </summary>
        private void Start_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control&&e.KeyCode == Keys.E)
            {
                SettingsDialog settingsDialog = new SettingsDialog();
                settingsDialog.ShowDialog();
            }
        }

        /// <summary>
        /// Appends "?v=&lt;checksum&gt;" to each quoted .js or .css reference in every page, so the
        /// tag changes when the referenced file's byte sum mod 256 changes.
        /// </summary>
        private void VersioningScripts()
        {
            // One checksum is computed per JS or CSS file, keyed by its root-relative web path,
            // e.g. /assets/app.js.
            var checksumCollection = GetFiles(ProjectPath, new List<string> { ".js", ".css" }).Select(x => new { File = x.Replace(ProjectPath, "").Replace('\\', '/'), Checksum = CalculateChecksum(System.IO.File.ReadAllText(x)) }).ToList();
            // The pattern only matches values that end exactly in .css" or .js". A reference that
            // already carries ?v= no longer matches, so running again does not add a second tag.
            var scriptMatcher = new Regex("\"[^\"><]+\\.(css|js)\"");
            foreach (var htmlFile in GetFiles(ProjectPath, new List<string> { ".html" }))
            {
                string content = System.IO.File.ReadAllText(htmlFile);
                MatchCollection matches = scriptMatcher.Matches(content);
                foreach(Match script in matches)
                {
                    // Candidates are files whose path ends with the referenced path, ignoring
                    // case. When several files qualify, the first one after ordering supplies the
                    // checksum.
                    string checksum = checksumCollection.Where(x => x.File.ToLowerInvariant().EndsWith(script.Value.Trim('"').ToLowerInvariant())).OrderBy(x => x.File.ToLowerInvariant().Replace(script.Value.ToLowerInvariant(), "").Replace(htmlFile.Replace(ProjectPath, "").Replace('\\', '/'), "")).FirstOrDefault()?.Checksum;
                    if (!string.IsNullOrWhiteSpace(checksum))
                    {
                        // Example: "assets/app.js" becomes "assets/app.js?v=3F". Every identical
                        // occurrence in the page is replaced at once.
                        content = content.Replace(script.Value, $"\"{script.Value.Trim('"')}?v={checksum}\"");
                    }
                }
                System.IO.File.WriteAllText(htmlFile, content);
            }
        }

        /// <summary>
        /// Writes the worker script and the manifest from resources, fills in the manifest's {name}
        /// and {color} placeholders, then adds manifest and registration markup to each page that
        /// lacks it.
        /// </summary>
        private void AddServiceWorker()
        {
            System.IO.File.WriteAllText($"{ProjectPath}/service-worker.js", WebsiteHelper.Properties.Resources.service_worker);
            System.IO.File.WriteAllBytes($"{ProjectPath}/manifest.json", WebsiteHelper.Properties.Resources.manifest);
            string color = string.IsNullOrWhiteSpace(projectSettings.WebsiteSettings.PrimaryColor) ? "#3498db" : projectSettings.WebsiteSettings.PrimaryColor;
            string manifestContent = System.IO.File.ReadAllText($"{ProjectPath}/manifest.json");
            manifestContent = manifestContent.Replace("{name}", projectSettings.WebsiteSettings.Name);
            manifestContent = manifestContent.Replace("{color}", color);
            System.IO.File.WriteAllText($"{ProjectPath}/manifest.json", manifestContent);
            foreach (string htmlFile in GetFiles(ProjectPath, new List<string> { ".html" }))
            {
                string content = System.IO.File.ReadAllText(htmlFile);
                // A page that already links /manifest.json is skipped, so repeated saves do not
                // add the markup twice.
                if (content.Contains("<link rel=\"manifest\" href=\"/manifest.json\">")) continue;
                string registerScript = $"<body>" + Environment.NewLine + "<script>";
                registerScript +=
                "if ('serviceWorker' in navigator) {" +
                "\tnavigator.serviceWorker.register('/service-worker.js')" +
                "}";
                registerScript += "</script>";
                content = content.Replace("</head>", $"<meta name=\"theme-color\" content=\"{color}\"><link rel=\"manifest\" href=\"/manifest.json\">" + Environment.NewLine + "</head>");
                // The registration script replaces a bare "<body>" tag. A body tag with attributes
                // gets the manifest link but no registration script.
                content = content.Replace("<body>", registerScript);
                System.IO.File.WriteAllText(htmlFile, content);
            }
        }

        /// <summary>
        /// Builds the launcher: two 370-pixel buttons side by side at y=77, a file dialog for *.uep
        /// and *.whc, and a folder dialog for new projects. It also wires FormClosing, which
        /// maintains the recent list, and KeyDown, which opens the settings dialog.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Start));
            this.btn_createProject = new MaterialSkin.Controls.MaterialRaisedButton();
            this.btn_openProject = new MaterialSkin.Controls.MaterialRaisedButton();
            this.openProjectFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.createProjectFolderDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.lb_divider = new MaterialSkin.Controls.MaterialLabel();
            this.SuspendLayout();
            // 
            // btn_createProject
            // 
            this.btn_createProject.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btn_createProject.Depth = 0;
            this.btn_createProject.Location = new System.Drawing.Point(12, 77);
            this.btn_createProject.Margin = new System.Windows.Forms.Padding(4, 6, 4, 6);
            this.btn_createProject.MouseState = MaterialSkin.MouseState.HOVER;
            this.btn_createProject.Name = "btn_createProject";
            this.btn_createProject.Primary = true;
            this.btn_createProject.AutoSize = false;
            this.btn_createProject.Size = new System.Drawing.Size(370, 36);
            this.btn_createProject.TabIndex = 0;
            this.btn_createProject.Text = "Create new Url Project";
            this.btn_createProject.UseVisualStyleBackColor = true;
            this.btn_createProject.Click += new System.EventHandler(this.btn_createProject_Click);
            this.btn_createProject.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Start_KeyDown);
            // 
            // btn_openProject
            // 
            this.btn_openProject.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btn_openProject.Depth = 0;
            this.btn_openProject.Location = new System.Drawing.Point(401, 77);
            this.btn_openProject.Margin = new System.Windows.Forms.Padding(4, 6, 4, 6);
            this.btn_openProject.MouseState = MaterialSkin.MouseState.HOVER;
            this.btn_openProject.Name = "btn_openProject";
            this.btn_openProject.Primary = true;
            this.btn_openProject.AutoSize = false;
            this.btn_openProject.Size = new System.Drawing.Size(370, 36);
            this.btn_openProject.TabIndex = 1;
            this.btn_openProject.Text = "Open Url Project";
            this.btn_openProject.UseVisualStyleBackColor = false;
            this.btn_openProject.Click += new System.EventHandler(this.btn_openProject_Click);
            this.btn_openProject.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Start_KeyDown);
            // 
            // lb_divider
            // 
            this.lb_divider.Name = "lb_divider";
            this.lb_divider.Location = new System.Drawing.Point(10, 120);
            this.lb_divider.Text = string.Empty;
            this.lb_divider.AutoSize = false;
            this.lb_divider.Size = new System.Drawing.Size(730, 10);
            this.lb_divider.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lb_divider.BackColor = System.Drawing.Color.Azure;
            this.lb_divider.Depth = 0;
            // 
            // openProjectFileDialog
            // 
            this.openProjectFileDialog.Filter = "Project Files|*.uep;*.whc";
            this.openProjectFileDialog.InitialDirectory = "C:\\Publish\\Fenrilin";
            this.openProjectFileDialog.Title = "Projekt Ordner auswählen";
            // 
            // createProjectFolderDialog
            // 
            this.createProjectFolderDialog.Description = "Projekt Ordner auswählen";
            this.createProjectFolderDialog.SelectedPath = "C:\\Publish\\Fenrilin";
            // 
            // Start
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 126);
            this.Controls.Add(this.btn_openProject);
            this.Controls.Add(this.btn_createProject);
            this.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Start";
            this.Text = "PHP Url Engine Creator";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Start_FormClosing);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Start_KeyDown);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Holds one editor row per page: the file link, its URL box and its Active checkbox.
        /// Active_CheckedChanged finds the row by its checkbox, and saveProject reads all three
        /// controls.
        /// </summary>
        private class UrlEngineConfig
        {
            public LinkLabel FileControl { get; set; }
            public MaterialSingleLineTextField UrlControl { get; set; }
            public MaterialCheckBox Active { get; set; }
        }
    }
}
