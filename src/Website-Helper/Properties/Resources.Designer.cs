namespace WebsiteHelper.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("WebsiteHelper.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static string Config_php => ResourceManager.GetString("Config_php");

        internal static string htaccess => ResourceManager.GetString("htaccess");

        internal static byte[] manifest => (byte[])ResourceManager.GetObject("manifest");

        internal static string mailscript_php => ResourceManager.GetString("mailscript_php");

        internal static byte[] PHPMailer_5_2_stable => (byte[])ResourceManager.GetObject("PHPMailer_5_2_stable");

        internal static string Route_php => ResourceManager.GetString("Route_php");

        internal static string service_worker => ResourceManager.GetString("service_worker");
    }
}
