/*
 * Presents a share group: a folder whose children are built from the name strings in its
 * FileSystemItem's Children. Columns, cell values, menus and commands are handed to ColumnManager,
 * MenuManager and CommandManager. On an expired session or an access error, it forces a fresh
 * login through the root and retries.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using LogicNP.EZNamespaceExtensions;
using SoldaTo.NamespaceExtension.Infrastructure;
using SoldaTo.NamespaceExtension.Services.FileSystemModel;

namespace SoldaTo.NamespaceExtension.Items
{
	internal class ExplorerShareStack : NSEFolder, IExplorerItem
	{
		public ExplorerShareStack(FileSystemItem item)
		{
			_item = item;
		}

		public override int CompareTo(NSEItem otherItem, ShellColumn column)
		{
			if (column.Index == 0)
			{
				return string.Compare(GetDisplayName(), otherItem.GetDisplayName(), StringComparison.OrdinalIgnoreCase);
			}

			return 0;
		}

		public override void GetIconFileAndIndex(GetIconFileAndIndexEventArgs e)
		{
			e.IconExtractMode = IconExtractMode.ViaIconHandler;
			e.IconFile = Path.Combine(Environment.SystemDirectory, "imageres.dll");
			e.IconIndex = -33;
		}

		public override ShellColumn[] GetColumns()
		{
			return ColumnManager.GetColumns(this);
		}

		public override bool GetColumnValueEx(ref VARIANT value, ShellColumn column)
		{
			return ColumnManager.GetColumnValue(ref value, column, _item);
		}

		public override void Serialize(BinaryWriter writer)
		{
			ItemSerializer.Serialize(writer, this);
		}

		public override string GetDisplayName()
		{
			return _item.Info.Name;
		}

		/// <summary>
		/// Returns the same attributes whatever is queried.
		/// </summary>
		public override NSEItemAttributes GetAttributes(NSEItemAttributes queriedAttributes)
		{
			return NSEItemAttributes.Folder | NSEItemAttributes.HasSubFolder;
		}

		public override string GetInfoTip()
		{
			return _item.Info.FullName;
		}

		public override int[] GetXPTaskPaneColumnIndices()
		{
			// A one-element array holding 0, so only the Name column is listed.
			return new int[1];
		}

		public override IEnumerable GetChildren(GetChildrenEventArgs e)
		{
			try
			{
                // Each child name becomes a new FileSystemItem and is passed to ItemFactory with
                // the same flags ExplorerRoot uses for a share's children.
                return ItemFactory.Create(_item.Children.Select(c => new FileSystemItem(c)).ToArray(), true, true);
			}
			catch (Exception ex) when (ex.Message.Contains("Session is expired"))
			{
				System.Windows.Forms.MessageBox.Show("Session expired", "SoldaTo [restricted]",
							System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);

				// Passing relogin as true wipes the stored session, so the user has to log in
				// again through the client.
				var loginSuccessful = ((ExplorerRoot)RootFolder).Login(true);

				if (!loginSuccessful)
				{
					// A failed login yields an empty listing instead of an exception.
					return new NSEItem[0];
				}

				return GetChildren(e);
			}
			catch (UnauthorizedAccessException ex)
			{
				System.Windows.Forms.MessageBox.Show(ex.Message, "SoldaTo DLP Namespace Extension", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);

				var loginSuccessful = ((ExplorerRoot)RootFolder).Login(true);
				if (!loginSuccessful)
				{
					return new NSEItem[0];
				}

				// An access error also forces a new login and then retries the same way.
				return GetChildren(e);
			}
		}

		public override NSEItem GetChildFromDisplayName(GetChildFromDisplayNameEventArgs e)
		{
			return ItemFactory.Create((FileSystemItem)null);
		}

		public override NSEItem DeserializeChild(BinaryReader reader)
		{
			return ItemSerializer.Deserialize(reader);
		}

		public override bool IsValid()
		{
			return true;
		}

		public override string GetDisplayNameEx(DisplayNameFlags flags)
		{
			// The parsing name is the bare item name; other flags use the library's default.
			if ((flags & DisplayNameFlags.ForParsing) != 0)
				return _item.Info.Name;
			return base.GetDisplayNameEx(flags);
		}

		public override void GetMenuItems(GetMenuitemsEventArgs e)
		{
			MenuManager.ConfigureMenuItems(this, e);
		}

		public override void OnExecuteMenuItem(ExecuteMenuitemsEventArgs e)
		{
			// Unlike the root, commands run only on the selected children, with no fallback to
			// this folder.
			CommandManager.ExecuteCommand(e.MenuItem.Verb, e.Children.OfType<IExplorerItem>().ToArray());
		}

		public override bool OnOpen(ExecuteMenuitemsEventArgs e)
		{
			if (e.Children.Length == 1)
			{
				var file = e.Children[0] as ExplorerFile;
				const string verb = "open";
				var items = new[] { file };

				CommandManager.ExecuteCommand(verb, items);
			}
			return true;
		}

		public ItemType Type => _item.Type;
		public FileSystemItem Item => _item;
		public IExplorerItem Parent => null;

		private readonly FileSystemItem _item;
	}
}
