// Stand-in for the ClickOnce API of System.Deployment (empty in Mono): there is no deployment host here,
// so the program is not network-deployed unless a test's own call to Deploy makes it one with an update on offer.
using System.ComponentModel;

namespace System.Deployment.Application
{
    public class ApplicationDeployment
    {
        private Version availableVersion;
        private long updateSizeBytes;

        public static bool IsNetworkDeployed => CurrentDeployment != null;
        /// <summary>
        /// Stays null until Deploy is called, whereas the real ClickOnce property throws
        /// InvalidDeploymentException when the application is not network-deployed.
        /// </summary>
        public static ApplicationDeployment CurrentDeployment { get; private set; }
        public Version CurrentVersion { get; private set; }

        public event CheckForUpdateCompletedEventHandler CheckForUpdateCompleted;
        public event AsyncCompletedEventHandler UpdateCompleted;

        public static void Deploy(Version currentVersion, Version availableVersion, long updateSizeBytes)
        {
            CurrentDeployment = new ApplicationDeployment { CurrentVersion = currentVersion, availableVersion = availableVersion, updateSizeBytes = updateSizeBytes };
        }

        /// <summary>
        /// Raises CheckForUpdateCompleted synchronously before returning, unlike the real method,
        /// which completes later.
        /// </summary>
        public void CheckForUpdateAsync()
        {
            CheckForUpdateCompleted?.Invoke(this, new CheckForUpdateCompletedEventArgs(availableVersion > CurrentVersion, availableVersion, updateSizeBytes));
        }

        public void UpdateAsync()
        {
            CurrentVersion = availableVersion;
            UpdateCompleted?.Invoke(this, new AsyncCompletedEventArgs(null, false, null));
        }
    }

    public delegate void CheckForUpdateCompletedEventHandler(object sender, CheckForUpdateCompletedEventArgs e);

    public class CheckForUpdateCompletedEventArgs : AsyncCompletedEventArgs
    {
        public CheckForUpdateCompletedEventArgs(bool updateAvailable, Version availableVersion, long updateSizeBytes) : base(null, false, null)
        {
            UpdateAvailable = updateAvailable;
            AvailableVersion = availableVersion;
            UpdateSizeBytes = updateSizeBytes;
        }

        public bool UpdateAvailable { get; }
        public Version AvailableVersion { get; }
        public long UpdateSizeBytes { get; }
    }
}
