/*
 * Holds the callback watcher for exceeding the allowed number of file operations in an immutable
 * object that can only be built through Create, which exposes that same instance through a
 * read-only property.
 */
using AlviZa.VirtualDriveBLL.VirtualDrivePrincipalService.Features.VirtualDriveCallbackWatcherFeature;

namespace AlviZa.VirtualDriveBLL.Types
{
	public class VirtualDriveCallbackFeatures
	{
		public IVirtualDriveCallbackWatcher ExceedsAllowedFileOperationNumber
			=> _exceedsAllowedFileOperationNumber;

		private readonly IVirtualDriveCallbackWatcher _exceedsAllowedFileOperationNumber;

		private VirtualDriveCallbackFeatures(
				IVirtualDriveCallbackWatcher exceedsAllowedFileOperationNumber
			)
		{
			// Assign dependencies
			_exceedsAllowedFileOperationNumber = exceedsAllowedFileOperationNumber;
		}

		/// <summary>
		/// This is the only way to construct the object; the argument is stored as given, with no
		/// null check.
		/// </summary>
		public static VirtualDriveCallbackFeatures Create(
			IVirtualDriveCallbackWatcher exceedsAllowedFileOperationNumber
		)
		{
			return new VirtualDriveCallbackFeatures(
				exceedsAllowedFileOperationNumber
				);
		}
	}
}
