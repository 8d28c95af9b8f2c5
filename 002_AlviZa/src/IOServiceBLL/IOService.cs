/*
 * Builds the file, directory and path services from one configuration; the path service is created
 * first and that same instance is handed to the file and directory services, so all three share
 * its path handling.
 */
using AlviZa.IOServiceBLL.Services;
using AlviZa.IOServiceBLL.Types;

namespace AlviZa.IOServiceBLL
{
    public class IOService
    {
        public FileService FileService { get; }
        public DirectoryService DirectoryService => _directoryService;

        private DirectoryService _directoryService;

        public PathService PathService => _pathService;

        private PathService _pathService;

        public IOService(IOServiceConfiguration iOServiceConfiguration)
        {
            _pathService = new PathService(iOServiceConfiguration);
            FileService = new FileService(_pathService);
            _directoryService = new DirectoryService(_pathService);
        }
    }
}
