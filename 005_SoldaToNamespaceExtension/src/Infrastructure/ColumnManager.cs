/*
 * Supplies the shell column set and the per-item cell values for the extension's folder views.
 * GetColumns picks which of the Name, Date Modified, Type and Size columns a folder shows.
 * GetColumnValue fills one cell for a FileSystemItem by matching the column's Name text, so the
 * names used in both methods must stay identical.
 */
using System;
using System.Globalization;
using LogicNP.EZNamespaceExtensions;
using SoldaTo.NamespaceExtension.Items;
using SoldaTo.NamespaceExtension.Services.FileSystemModel;

namespace SoldaTo.NamespaceExtension.Infrastructure
{
	internal static class ColumnManager
	{
		public static ShellColumn[] GetColumns(NSEItem item)
		{
			var nameColumn = new ShellColumn("Name")
			{
				FormatIdentifier = new Guid("b725f130-47ef-101a-a5f1-02608c9eebac"),
				PropertyIdentifier = 10
			};

			var modifiedColumn = new ShellColumn("Date Modified")
			{
				Width = 20
			};

			var typeColumn = new ShellColumn("Type")
			{
				Width = 35
			};
			var sizeColumn = new ShellColumn("Size")
			{
				Width = 15
			};
			var explorerRoot = item as ExplorerRoot;
			if (explorerRoot != null)
			{
				// A root whose target path marks it as opened from the Windows client shows all
				// four columns; any other root shows only Name and Type.
				var columns = explorerRoot.CalledFromWindowsClient ? new[] { nameColumn, modifiedColumn, typeColumn, sizeColumn } : new[] { nameColumn, typeColumn };
				return columns;
			}
			else if (item is ExplorerShareStack || item is ExplorerShare || item is ExplorerFolder)
			{
				return new[] { nameColumn, modifiedColumn, typeColumn, sizeColumn };
			}
			else
			{
				// A null item is rejected too, and its type slot in the message is then empty.
				throw new ArgumentException(string.Format("Type {0} is not supported by {1}", item?.GetType(), nameof(ColumnManager)));
			}
		}

		/// <summary>
		/// Returns false when no value is set: for an unknown column, for Date Modified when
		/// LastWriteTimeUtc is DateTime.MinValue, or for Size on anything but a file.
		/// </summary>
		public static bool GetColumnValue(ref VARIANT value, ShellColumn column, FileSystemItem fileSystemItem)
		{
			if (column.Name == "Name")
			{
				value.SetValue(fileSystemItem.Info.Name);
				return true;
			}

			if (column.Name == "Type")
			{
				if (fileSystemItem.Type == ItemType.ShareStack)
				{
					value.SetValue("Share Group");
				}
				else if (fileSystemItem.Type != ItemType.File)
				{
					value.SetValue(fileSystemItem.Type.ToString());
				}
				else
				{
					value.SetValue(Utils.GetFileTypeFromExtension(fileSystemItem.Extension));
				}
				return true;
			}

			if (column.Name == "Date Modified" && fileSystemItem.Info.LastWriteTimeUtc != DateTime.MinValue)
			{
				var dateTimeUtc = fileSystemItem.Info.LastWriteTimeUtc;
				var personalizedDateTimeFromUtc = dateTimeUtc.ToLocalTime();
				// Converted to local time and formatted with the current culture's short date and
				// time pattern.
				value.SetValue(personalizedDateTimeFromUtc.ToString("g", CultureInfo.CurrentCulture));
				return true;
			}
			
			if (column.Name == "Size" && fileSystemItem.Type == ItemType.File)
			{
				var fileSize = SizeToString(fileSystemItem.Info.Length);
				value.SetValue(fileSize);
				return true;
			}
			
			return false;
		}

		private static string SizeToString(long size)
		{
			// Sizes under 1024 bytes are shown exactly; larger ones are rounded up to whole
			// kilobytes, so 1500 gives about 1.46, then 2, then "2 KB".
			if (size < 1024L)
			{
				return $"{size} B";
			}
			size = (long)Math.Ceiling(size / 1024d);
			return $"{size:N0} KB";
		}
	}
}
