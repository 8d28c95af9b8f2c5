/*
 * Settings for the operation-rate watcher: the on/off flag, the operation limit and the window
 * length in seconds. Instances come from the public parameterless constructor or from the Create
 * factory, which wraps the private constructor that sets all three values.
 */
using Newtonsoft.Json;

namespace AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.ExceedsAllowedFileOperationsFeature
{
    public class ExceedsAllowedFileOperationsParameters
    {
        public bool Activated { get; set; }
        public int NumberOfFileOperations { get; set; }
        public int NumberOfSeconds { get; set; }

        public ExceedsAllowedFileOperationsParameters()
        {
        }
        private ExceedsAllowedFileOperationsParameters(bool activated, int numberOfFileOperations, int numberOfSeconds)
        {
            Activated = activated;
            NumberOfFileOperations = numberOfFileOperations;
            NumberOfSeconds = numberOfSeconds;
        }

        /// <summary>
        /// Returns a default instance without reading any file: Activated is false and both numbers
        /// are 0, so the factory will pick the no-op watcher.
        /// </summary>
        public static ExceedsAllowedFileOperationsParameters CreateFromFile()
        {
            return new ExceedsAllowedFileOperationsParameters();
        }

        public static ExceedsAllowedFileOperationsParameters Create(bool activated, int numberOfFileOperations, int numberOfSeconds)
        {
            return new ExceedsAllowedFileOperationsParameters(activated, numberOfFileOperations, numberOfSeconds);
        }
    }
}
