/*
 * Gathers the constants the virtual-drive layer shares: byte-size multipliers and a transfer cap,
 * Win32-style error codes, bit flags for access rights, attributes and share modes, a sector size,
 * two GUID strings and a file-time base date. Only mGuid and ZERO_FILETIME are fields. Every other
 * member is a compile-time constant, so its value is copied into each assembly that uses it, and
 * those assemblies must be rebuilt to pick up a change here.
 */
using System;

namespace AlviZa.VirtualDriveBLL.DriveConstants
{
	public static class VirtualDriveConstants
	{
		/// <summary>
		/// This is 1024 * 1024. GB_MULTIPLIER is 1024 * 1024 * 1024, which still fits in int
		/// (maximum 2147483647), whereas 2 GB would not.
		/// </summary>
		public const int MB_MULTIPLIER = 1048576;
		public const int GB_MULTIPLIER = 1073741824;
		public const long MAX_TRANSFER_MB = 20L;
		/// <summary>
		/// The 20L operand makes the product long, so 20 * 1048576 = 20971520 bytes is computed in
		/// 64-bit arithmetic and a larger cap would not overflow int.
		/// </summary>
		public const long MAX_TRANSFER_BYTES = 20L * MB_MULTIPLIER;

		/// <summary>
		/// Unlike the members around it, this is a static field rather than a const, so it is read
		/// at run time and can be reassigned.
		/// </summary>
		public static string mGuid = "{3DF4EED5-7CEE-422B-8933-4A9AF145B60B}";

		/// <summary>
		/// These positive values carry the names of Win32 system error codes; ERROR_PENDING is the
		/// only negative value in the group.
		/// </summary>
		public const int ERROR_INVALID_FUNCTION = 1;
		public const int ERROR_FILE_NOT_FOUND = 2;
		public const int ERROR_PATH_NOT_FOUND = 3;
		public const int ERROR_ACCESS_DENIED = 5;
		public const int ERROR_INVALID_HANDLE = 6;
		public const int ERROR_INVALID_DRIVE = 15;
		public const int ERROR_WRITE_PROTECT = 19;
		public const int ERROR_SHARING_VIOLATION = 32;
		public const int ERROR_LOCK_VIOLATION = 33;
		public const int ERROR_HANDLE_EOF = 38;
		public const int ERROR_HANDLE_DISK_FULL = 39;
		public const int ERROR_NOT_SUPPORTED = 50;
		public const int ERROR_UNEXP_NET_ERR = 59;
		public const int ERROR_CAN_NOT_MAKE = 82;
		public const int ERROR_INVALID_PARAMETER = 87;
		public const int ERROR_INSUFFICIENT_BUFFER = 122;
		public const int ERROR_INVALID_NAME = 123;
		public const int ERROR_DIR_NOT_EMPTY = 145;
		public const int ERROR_LOCK_FAILED = 167;
		public const int ERROR_CANCEL_VIOLATION = 173;
		public const int ERROR_ALREADY_EXISTS = 183;
		public const int ERROR_FILENAME_EXCED_RANGE = 206;
		public const int ERROR_DELETE_PENDING = 303;
		public const int ERROR_CLOUD_FILE_IN_USE = 391;
		public const int ERROR_OPERATION_ABORTED = 995;
		public const int ERROR_CAN_NOT_COMPLETE = 1003;
		public const int ERROR_FILE_INVALID = 1006;
		public const int ERROR_NO_MEDIA_IN_DRIVE = 1112;
		public const int ERROR_TOO_MANY_LINKS = 1142;
		public const int ERROR_CONNECTION_ABORTED = 1236;
		public const int ERROR_DISK_QUOTA_EXCEEDED = 1295;
		public const int ERROR_PRIVILEGE_NOT_HELD = 1314;
		public const int ERROR_INTERNAL_ERROR = 1359;
		public const int ERROR_FILE_CORRUPT = 1392;
		public const int ERROR_PENDING = -2147483638;

		public const uint FILE_READ_DATA = 0x00000001;
		public const uint FILE_WRITE_DATA = 0x00000002;
		public const uint FILE_APPEND_DATA = 0x00000004;
		public const uint FILE_READ_EA = 0x00000008;
		public const uint FILE_WRITE_EA = 0x00000010;
		public const uint FILE_READ_ATTRIBUTES = 0x00000080;
		public const uint FILE_WRITE_ATTRIBUTES = 0x00000100;
		public const uint SYNCHRONIZE = 0x00100000;
		public const uint READ_CONTROL = 0x00020000;
		public const uint STANDARD_RIGHTS_READ = 0x00020000;
		public const uint STANDARD_RIGHTS_WRITE = 0x00020000;
		/// <summary>
		/// Worked value: 0x00020000 | 0x1 | 0x8 | 0x80 | 0x00100000 = 0x00120089, and GENERIC_WRITE
		/// comes to 0x00120116. READ_CONTROL and both STANDARD_RIGHTS values are the same bit,
		/// 0x00020000.
		/// </summary>
		public const uint GENERIC_READ = STANDARD_RIGHTS_READ | FILE_READ_DATA | FILE_READ_EA | FILE_READ_ATTRIBUTES | SYNCHRONIZE;
		public const uint GENERIC_WRITE = STANDARD_RIGHTS_WRITE | FILE_WRITE_ATTRIBUTES | FILE_WRITE_EA | FILE_WRITE_DATA | FILE_APPEND_DATA | SYNCHRONIZE;

		public const string DlpExtensionGuid = "{9EEABDA1-F165-4097-AD59-70D7060D2581}";

		public const int SECTOR_SIZE = 512;

		public const uint FILE_ATTRIBUTE_READONLY = 0x00000001;
		public const int FILE_ATTRIBUTE_HIDDEN = 0x00000002;
		public const uint FILE_ATTRIBUTE_SYSTEM = 0x00000004;
		public const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
		public const uint FILE_ATTRIBUTE_ARCHIVE = 0x00000020;
		public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
		public const uint FILE_ATTRUBUTE_OFFLINE = 0x00001000;
		public const uint FILE_ATTRIBUTE_SPARSE_FILE = 0x00000200;
		public const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;
		public const uint FILE_ATTRIBUTE_COMPRESSED = 0x00000800;
		public const uint FILE_ATTRIBUTE_ENCRYPTED = 0x00004000;

		/// <summary>
		/// These repeat the access bits above under longer names, so FILE_READ_DATA and
		/// FILE_ACCESS_RIGHT_FILE_READ_DATA are both 0x1. They add execute, delete-child, delete,
		/// WRITE_DAC and WRITE_OWNER rights.
		/// </summary>
		public const uint FILE_ACCESS_RIGHT_FILE_READ_DATA = 0x00000001;
		public const uint FILE_ACCESS_RIGHT_FILE_WRITE_DATA = 0x00000002;
		public const uint FILE_ACCESS_RIGHT_FILE_APPEND_DATA = 0x00000004;
		public const uint FILE_ACCESS_RIGHT_FILE_READ_EA = 0x00000008;
		public const uint FILE_ACCESS_RIGHT_FILE_WRITE_EA = 0x00000010;
		public const uint FILE_ACCESS_RIGHT_FILE_EXECUTE = 0x00000020;
		public const uint FILE_ACCESS_RIGHT_FILE_DELETE_CHILD = 0x00000040;
		public const uint FILE_ACCESS_RIGHT_FILE_READ_ATTRIBUTES = 0x00000080;
		public const uint FILE_ACCESS_RIGHT_FILE_WRITE_ATTRIBUTES = 0x00000100;
		public const uint FILE_ACCESS_RIGHT_DELETE = 0x00010000;
		public const uint FILE_ACCESS_RIGHT_READ_CONTROL = 0x00020000;
		public const uint FILE_ACCESS_RIGHT_WRITE_DAC = 0x00040000;
		public const uint FILE_ACCESS_RIGHT_WRITE_OWNER = 0x00080000;
		public const uint FILE_ACCESS_RIGHT_SYNCHRONIZE = 0x00100000;

		public const uint FILE_SHARE_READ = 0x00000001; /* Enables subsequent open operations on an object to request read access. */
		public const uint FILE_SHARE_WRITE = 0x00000002; /* Enables subsequent open operations on an object to request write access. */
		public const uint FILE_SHARE_DELETE = 0x00000004; /* Enables subsequent open operations on an object to request delete access. */
		/// <summary>
		/// The combined share masks come to 0x1 | 0x2 = 0x3 and 0x1 | 0x4 = 0x5.
		/// </summary>
		public const uint FILE_SHARE_READ_WRITE = FILE_SHARE_READ | FILE_SHARE_WRITE;
		public const uint FILE_SHARE_READ_DELETE = FILE_SHARE_READ | FILE_SHARE_DELETE;

		/// <summary>
		/// This is static readonly because a DateTime cannot be const. 1601-01-01 UTC is the
		/// Windows FILETIME epoch, so a FILETIME of zero corresponds to this value.
		/// </summary>
		public readonly static DateTime ZERO_FILETIME = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
	}
}
