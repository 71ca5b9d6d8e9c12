using ImageMagick;
using MaterialSkin.Controls;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WebsiteHelper.Properties;
using Xunit;

namespace WebsiteHelper.Tests
{
    public class SaveTests
    {
        static readonly string Minifier = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("MINIFIER_PORT") ?? "8089");

        /// <summary>
        /// The code is wrapped in double quotes as one command-line argument, so the PHP passed in
        /// uses only single quotes.
        /// </summary>
        static string Php(string site, string code) => Site.Run("php", $"-r \"{code}\"", site);

        /// <summary>
        /// Runs inside the Route folder. The default host starts with www, which the www redirect
        /// tests rely on.
        /// </summary>
        static string Request(string site, string uri, string host = "www.school.example") => Php(Path.Combine(site, "Route"), $"$_SERVER['HTTP_HOST'] = '{host}'; $_SERVER['REQUEST_URI'] = '{uri}'; include 'Engine.php';");

        [Fact]
        public void SaveWritesTheRoutingFilesWithChecksumsAndTheEngineServesPagesByUrl()
        {
            string site = Site.Create();
            using (var editor = Editor.Open(Path.Combine(site, "site.whc")))
            {
                editor.Form.Controls.OfType<MaterialRadioButton>().First(x => x.Text == "Text").Checked = true;
                editor.Type("ErrorSettings.Value", "Nothing's here");
                editor.Save();
            }

            foreach (var file in new[] { "Route/Engine.php", "Route/Route.php", "Route/RouteConfig.php" })
            {
                // Each routing file ends with a //CHECKSUM: line holding two uppercase hex digits,
                // and php -l must find no syntax errors in it.
                Assert.Matches(@"\n//CHECKSUM:[0-9A-F]{2}$", Site.Read(site, file));
                Assert.Contains("No syntax errors", Site.Run("php", "-l " + file, site));
            }
            // In .htaccess the checksum follows the rewrite rule to Engine.php as a # comment.
            Assert.Matches(@"RewriteRule .*Route/Engine\.php[^\n]*\s+#CHECKSUM:[0-9A-F]{2}$", Site.Read(site, ".htaccess"));
            Assert.Contains("About page", Request(site, "/about"));
            // The query string does not stop the URL from matching.
            Assert.Contains("Sub page", Request(site, "/sub/page?x=1"));
            // An unknown URL gets the Content error text. The apostrophe checks that the text is
            // escaped inside the PHP string.
            Assert.Equal("Nothing's here", Request(site, "/nowhere").Trim());
        }

        [Fact]
        public void TheEngineAndHtaccessFollowTheChosenOptions()
        {
            string site = Site.Create();
            // The de and en folders give the language list checked for multi-language.
            Site.Write(site, "de/index.html", "Deutsch");
            Site.Write(site, "en/index.html", "English");
            using (var editor = Editor.Open(Path.Combine(site, "site.whc")))
            {
                editor.Check("UseAlwaysHttps");
                editor.Check("UseAlwaysWWW");
                editor.Check("IsDebug");
                editor.Check("UseBrowserCache");
                editor.Check("NotAccessibleIndexPage");
                // An error value that is a root path ends up as an include from the document root,
                // as checked below.
                editor.Type("ErrorSettings.Value", "/404.html");
                editor.Save();
                string engine = Site.Read(site, "Route/Engine.php"), htaccess = Site.Read(site, ".htaccess");
                Assert.Contains("$isNonWWW", engine);
                Assert.Contains("ini_set('display_errors', 1);", engine);
                Assert.Contains("include($_SERVER['DOCUMENT_ROOT'].'/404.html');", engine);
                Assert.Contains("ExpiresActive On", htaccess);
                Assert.Contains("<FilesMatch \"\\.(gif|jpe?g|png|ico|css|js|swf)$\">", htaccess);
                // NotAccessibleIndexPage adds a 302 redirect from each .html file to its URL.
                Assert.Contains("Redirect 302 /about.html /about", htaccess);

                editor.Check("UseAlwaysWWW", false);
                editor.Check("IsDebug", false);
                editor.Check("UseBrowserCache", false);
                editor.Check("NotAccessibleIndexPage", false);
                editor.Save();
                engine = Site.Read(site, "Route/Engine.php");
                htaccess = Site.Read(site, ".htaccess");
                // HTTPS is still on, so the plain HTTPS check remains while the other options
                // disappear.
                Assert.Contains("if ($_SERVER[\"HTTPS\"] != \"on\")", engine);
                Assert.DoesNotContain("$isNonWWW", engine);
                Assert.DoesNotContain("display_errors", engine);
                Assert.DoesNotContain("ExpiresActive", htaccess);
                Assert.DoesNotContain("Redirect 302", htaccess);

                editor.Check("UseAlwaysHttps", false);
                editor.Check("UseAlwaysWWW");
                editor.Check("MultiLanguageSettings.Active");
                editor.Type("MultiLanguageSettings.DefaultLanguage", "de");
                editor.Type($"UrlSettings[{Site.Page("index.html")}]", "/home");
                editor.Save();
            }
            string multi = Site.Read(site, "Route/Engine.php");
            // With multi-language active, the HTTPS handling takes the $https_set form and the
            // plain check is absent.
            Assert.Contains("$https_set", multi);
            Assert.DoesNotContain("\"HTTPS\"] != \"on\"", multi);
            // The languages come from the site's folders: de and en.
            Assert.Contains("$possibleLanguages = array(\"de\", \"en\");", multi);
            Assert.Contains("$lang = \"de\";", multi);
            Assert.Contains("English", Request(site, "/en/index"));
            // Without www in the host, the English page is not served.
            Assert.DoesNotContain("English", Request(site, "/en/index", "school.example"));
        }

        [Fact]
        public void LinksAndSitemapLocationsToAPageGetItsUrlAndFollowItWhenItChanges()
        {
            string site = Site.Create(), project = Path.Combine(site, "site.whc");
            using (var editor = Editor.Open(project))
            {
                editor.Type($"UrlSettings[{Site.Page("about.html")}]", "/ueber-uns");
                editor.Type($"UrlSettings[{Site.Page("sub/page.html")}]", "/page");
                editor.Save();
            }
            // Links now point to the page's URL, not its file. The link back to index.html#top
            // becomes /#top and keeps its fragment.
            Assert.Contains("<a href=\"/ueber-uns\">About</a>", Site.Read(site, "index.html"));
            Assert.Contains("<a href=\"/#top\">Home</a>", Site.Read(site, "about.html"));
            // The sitemap location keeps its host and takes the new path.
            Assert.Contains("<loc>https://example.com/ueber-uns</loc>", Site.Read(site, "sitemap.xml"));
            // A relative image on the sub page becomes a root path, /sub/pic.png, so it still
            // resolves under the page's new URL.
            Assert.Contains("<img src=\"/sub/pic.png\">", Site.Read(site, "sub/page.html"));

            // The links now hold /ueber-uns, not about.html, so this checks that they follow a
            // second URL change.
            using (var editor = Editor.Open(project))
            {
                editor.Type($"UrlSettings[{Site.Page("about.html")}]", "/about-us");
                editor.Save();
            }
            Assert.Contains("<a href=\"/about-us\">About</a>", Site.Read(site, "index.html"));
            Assert.Contains("<loc>https://example.com/about-us</loc>", Site.Read(site, "sitemap.xml"));
        }

        [Fact]
        public void CleaningAMobiriseProjectRenamesItsFilesAndReplacesMobiriseInThePages()
        {
            string site = Site.Create();
            // These publisher values replace the attribution link asserted below.
            Settings.Default.PublisherName = "Publisher";
            Settings.Default.PublisherUrl = "https://publisher.example";
            using (var editor = Editor.Open(Path.Combine(site, "site.whc")))
            {
                editor.Type("WebsiteSettings.BaseUrl", "https://example.com/");
                editor.Type("MultiLanguageSettings.DefaultLanguage", "de");
                editor.Check("CleanMobiriseProject");
                editor.Check("AddLangTag");
                editor.Check("CheckCanonical");
                editor.Save();
            }
            // The script folder gets a new name, and the script is written as a .min.js file
            // there.
            Assert.True(File.Exists(Path.Combine(site, "fenrilin", "x.min.js")));
            string index = Site.Read(site, "index.html");
            Assert.Contains("<script src=\"fenrilin/x.min.js\"></script>", index);
            Assert.Contains("href=\"fenrilin/style.min.css\"", index);
            // The sub page's relative path follows the renamed folder, ../ included.
            Assert.Contains("href=\"../fenrilin/style.min.css\"", Site.Read(site, "sub/page.html"));
            Assert.Contains("Made with <a href=\"https://publisher.example\">Publisher</a>", index);
            Assert.Contains("lang=\"de\"", index);
            // The relative canonical ./index.html is made absolute with the BaseUrl.
            Assert.Contains("<link rel=\"canonical\" href=\"https://example.com/index.html\">", index);
        }

        [Fact]
        public void MinifyJavascriptWritesTheMinifiedScriptAndLinksThePageToIt()
        {
            string site = Site.Create();
            // The first minifier service points at the local server's /compile endpoint.
            Settings.Default.ClosureCompilerUrl = Minifier + "/compile";
            using (var editor = Editor.Open(Path.Combine(site, "site.whc")))
            {
                editor.Check("MinifyJS");
                editor.Save();
            }
            // The exact output shows the comment and whitespace removed, parameters renamed and
            // the last semicolon dropped.
            Assert.Equal("function add(n,t){return n+t}add(1,2)", Site.Read(site, "mobirise/x.min.js"));
            Assert.Contains("<script src=\"mobirise/x.min.js\"></script>", Site.Read(site, "index.html"));
        }

        [Fact]
        public void MinifyJavascriptFallsBackToTheSecondServiceWhenTheFirstDoesNotAnswer()
        {
            string site = Site.Create();
            // Nothing listens on port 1 on loopback, so the first service fails and the second URL
            // is used.
            Settings.Default.ClosureCompilerUrl = "http://127.0.0.1:1/compile";
            Settings.Default.JavascriptMinifierUrl = Minifier + "/raw";
            File.Delete(Path.Combine(site, "assets", "formoid", "formoid.min.js"));
            using (var editor = Editor.Open(Path.Combine(site, "site.whc")))
            {
                editor.Check("MinifyJS");
                editor.Save();
            }
            Assert.Equal("function add(n,t){return n+t}add(1,2)", Site.Read(site, "mobirise/x.min.js"));
        }

        [Fact]
        public void MinifyCssWritesTheMinifiedStyle()
        {
            string site = Site.Create();
            using (var editor = Editor.Open(Path.Combine(site, "site.whc")))
            {
                editor.Check("MinifyCSS");
                editor.Save();
            }
            // The comment and whitespace go, 0px becomes 0, and the colour is kept as written.
            Assert.Equal("body{color:#000000;margin:0}", Site.Read(site, "mobirise/style.min.css"));
            Assert.Contains("href=\"mobirise/style.min.css\"", Site.Read(site, "index.html"));
        }

        [Fact]
        public void TheDirectContactFormPostsToAMailScriptWithTheWebsitesAddresses()
        {
            string site = Site.Create();
            // The rewritten form script also goes through the minifier, hence the compact var
            // API_URL= form checked below.
            Settings.Default.ClosureCompilerUrl = Minifier + "/compile";
            using (var editor = Editor.Open(Path.Combine(site, "site.whc")))
            {
                // The double quotes in the name check escaping in the generated PHP, as \"Site\".
                editor.Type("WebsiteSettings.Name", "My \"Site\"");
                editor.Type("WebsiteSettings.Email", "info@example.com");
                editor.Type("WebsiteSettings.ContactSender", "contact@example.com");
                editor.Check("InsertDirectFrom");
                editor.Save();
            }
            Assert.Contains("var API_URL=\"mailscript.php\"", Site.Read(site, "assets/formoid/formoid.min.js"));
            string mailscript = Site.Read(site, "mailscript.php");
            Assert.Contains("$empfaengerName = \"My \\\"Site\\\"\";", mailscript);
            Assert.Contains("$empfaengerEmail = \"info@example.com\";", mailscript);
            Assert.Contains("$senderEmail = \"contact@example.com\";", mailscript);
            // No PHPMailer zip is left in the site folder.
            Assert.False(File.Exists(Path.Combine(site, "PHPMailer-5.2-stable.zip")));
            // A post with only an email address makes the mail script answer with an error.
            Assert.Contains("\"error\"", Php(site, "$_POST = array('email' => 'max@example.com'); include 'mailscript.php';"));
        }

        [Fact]
        public void ServiceWorkerVersionsAndLazyLoadingAreAddedToThePages()
        {
            string site = Site.Create();
            using (var editor = Editor.Open(Path.Combine(site, "site.whc")))
            {
                editor.Type("WebsiteSettings.Name", "My Site");
                editor.Type("WebsiteSettings.PrimaryColor", "#ff0000");
                editor.Check("AddServiceWorker");
                editor.Check("VersioningScripts");
                editor.Check("UseLazyLoadForScriptAndStyles");
                editor.Save();
            }
            string index = Site.Read(site, "index.html");
            Assert.Contains("\"name\": \"My Site\"", Site.Read(site, "manifest.json"));
            Assert.Contains("\"theme_color\": \"#ff0000\"", Site.Read(site, "manifest.json"));
            Assert.True(File.Exists(Path.Combine(site, "service-worker.js")));
            Assert.Contains("<meta name=\"theme-color\" content=\"#ff0000\"><link rel=\"manifest\" href=\"/manifest.json\">", index);
            Assert.Contains("navigator.serviceWorker.register('/service-worker.js')", index);
            // Versioning adds ?v= with two hex digits. Each lazy load also gets a 36-character
            // GUID id.
            Assert.Matches(@"loadScript\('mobirise/x\.js\?v=[0-9A-F]{2}', '[-0-9a-f]{36}'\);", index);
            Assert.Matches(@"loadStyle\('mobirise/style\.css\?v=[0-9A-F]{2}', '[-0-9a-f]{36}'\);", index);
            // Lazy loading replaces every script tag. The loader appears only with ultimate lazy
            // loading.
            Assert.DoesNotContain("<script src=", index);
            Assert.DoesNotContain("loader-div-lazy", index);
            // The sub page keeps its own relative path to the style.
            Assert.Contains("loadStyle('../mobirise/style.css', '", Site.Read(site, "sub/page.html"));
        }

        [Fact]
        public void UltimateLazyLoadingShowsALoaderInThePrimaryColourAndPreloadsFonts()
        {
            string site = Site.Create();
            // A .woff2 font adds a second preload. theme.html links assets/theme/style.css, and
            // the page that links it gets the important-for-showing div.
            Site.Write(site, "assets/fonts/other.woff2", "font");
            Site.Write(site, "theme.html", "<html><head><link href=\"assets/theme/style.css\" rel=\"stylesheet\"></head><body></body></html>");
            using (var editor = Editor.Open(Path.Combine(site, "site.whc")))
            {
                editor.Type("WebsiteSettings.PrimaryColor", "#00ff00");
                editor.Check("UseLazyLoadForScriptAndStyles");
                editor.Check("UseUltimateLazyLoadForScriptAndStyles");
                editor.Check("PreloadFonts");
                editor.Save();
            }
            string page = Site.Read(site, "sub/page.html");
            // The loader's border takes the primary colour.
            Assert.Contains("border-top: 16px solid #00ff00;", page);
            Assert.Contains("<div class=\"loader-div-lazy\"><div class=\"loader-lazy\"></div></div>", page);
            Assert.Matches("<div id=\"[-0-9a-f]{36}\" class=\"important-for-showing\"></div>", Site.Read(site, "theme.html"));
            // Fonts under assets/fonts are preloaded with root-absolute hrefs, whatever the font
            // type.
            Assert.Contains("<link rel=\"preload\" href=\"/assets/fonts/font.ttf\" as=\"font\">", page);
            Assert.Contains("<link rel=\"preload\" href=\"/assets/fonts/other.woff2\" as=\"font\">", page);
        }

        [Fact]
        public void OptimizingImagesShrinksThemAndKeepsTheOriginals()
        {
            string site = Site.Create();
            Directory.CreateDirectory(Path.Combine(site, "images"));
            // A 2000 by 1500 image is saved as a JPEG, a PNG and a favicon.
            using (var image = new Bitmap(2000, 1500))
            {
                using (var graphics = Graphics.FromImage(image)) graphics.FillEllipse(Brushes.Orange, 100, 100, 1500, 1200);
                image.Save(Path.Combine(site, "images", "big.jpg"), ImageFormat.Jpeg);
                image.Save(Path.Combine(site, "images", "big.png"), ImageFormat.Png);
                image.Save(Path.Combine(site, "images", "favicon.png"), ImageFormat.Png);
            }
            using (var editor = Editor.Open(Path.Combine(site, "site.whc")))
            {
                editor.Check("OptimizeImages");
                editor.Save();
            }
            foreach (var name in new[] { "big.jpg", "big.png" })
            {
                var optimized = new MagickImageInfo(Path.Combine(site, "images", name));
                // Both resized images must fit within 1530 by 1080.
                Assert.True(optimized.Width <= 1530 && optimized.Height <= 1080);
                // The full-size original is kept beside each image, with Original- before its
                // name.
                Assert.Equal(2000u, new MagickImageInfo(Path.Combine(site, "images", "Original-" + name)).Width);
            }
            // The JPEG is written at quality 60.
            Assert.Equal(60u, new MagickImageInfo(Path.Combine(site, "images", "big.jpg")).Quality);
            // The favicon is left alone, so no original copy of it is made.
            Assert.False(File.Exists(Path.Combine(site, "images", "Original-favicon.png")));
        }

        [Fact]
        public void PublishToFtpUploadsEveryFileOfTheProjectInItsFolders()
        {
            string site = Site.Create(), server = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"))).FullName;
            // Port 0 lets the system choose a free port. The listener is stopped after reading the
            // port so the FTP server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // pyftpdlib serves the folder with write access (-w) for the given user and password.
            // BeginErrorReadLine keeps reading its standard error.
            var ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -w -d {server} -u user -P secret") { UseShellExecute = false, RedirectStandardError = true });
            ftp.BeginErrorReadLine();
            try
            {
                // Waits up to about five seconds until the server accepts connections.
                for (int i = 0; i < 50 && !Listening(port); i++) Thread.Sleep(100);
                using (var editor = Editor.Open(Path.Combine(site, "site.whc")))
                {
                    editor.Check("FTPSettings.Active");
                    editor.Type("FTPSettings.Host", $"127.0.0.1:{port}");
                    editor.Type("FTPSettings.UserName", "user");
                    editor.Type("FTPSettings.PasswordPlain", "secret");
                    editor.Save();
                }
                // Paths relative to each root, sorted, so the two folder trees can be compared
                // directly.
                Func<string, string[]> files = folder => Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(x => x.Substring(folder.Length)).OrderBy(x => x).ToArray();
                Assert.Contains(Site.Page("sub/page.html"), files(server));
                // The lists must match exactly, so every file in the site folder, including those
                // in subfolders, is on the server and nothing else is.
                Assert.Equal(files(site), files(server));
            }
            finally
            {
                // The server is stopped even when an assertion fails.
                ftp.Kill();
            }
        }

        static bool Listening(int port)
        {
            // Connecting succeeds once the server listens. Until then the attempt is refused with
            // a SocketException.
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }
    }
}
