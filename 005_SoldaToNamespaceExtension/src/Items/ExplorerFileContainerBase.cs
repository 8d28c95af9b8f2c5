/*
 * Base for folder-like shell items whose contents come from the remote API through
 * ExplorerRoot.ApiClient. GetChildren logs in when there is no client yet, fetches the children by
 * the item's full path and turns them into shell items with ItemFactory. When the session has
 * expired it logs in again and retries; on connection errors it shows a message and rethrows; on
 * denied access it logs in again and retries once. Menu and open requests skip files the API marks
 * as blocked and pass the rest to MenuManager and CommandManager. Subclasses supply the attributes
 * and the Parent.
 */
using LogicNP.EZNamespaceExtensions;
using SoldaTo.NamespaceExtension.Infrastructure;
using SoldaTo.NamespaceExtension.Services.FileSystemModel;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using static LogicNP.EZNamespaceExtensions.DisplayNameFlags;
using static SoldaTo.NamespaceExtension.Infrastructure.ItemSerializer;

namespace SoldaTo.NamespaceExtension.Items
{
    abstract internal class ExplorerFileContainerBase : NSEFolder, IExplorerItem
    {
        public ExplorerFileContainerBase( FileSystemItem item )
        {
            _item = item;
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
            writer.Serialize(this);
        }

        public override string GetDisplayName()
        {
            return Item.Info.Name;
        }

        public override NSEItemAttributes GetAttributes(NSEItemAttributes queriedAttributes)
        {
            // HASSUBFOLDER is always added, so the shell offers expansion without enumerating the
            // folder first.
            return GetAttributesImpl() | NSEItemAttributes.SFGAO_HASSUBFOLDER;
        }

        protected abstract NSEItemAttributes GetAttributesImpl();

        public override string GetInfoTip()
        {
            return Item.Info.FullName;
        }

        public override int[] GetXPTaskPaneColumnIndices()
        {
            return new int[1];
        }

        public override IEnumerable GetChildren(GetChildrenEventArgs e)
        {
            // Login is tried only when no client exists; a failed login shows the folder as empty.
            if (ExplorerRoot.ApiClient == null && !((ExplorerRoot)this.RootFolder).Login(true))
                return new NSEItem[0];

            // Make API call.
            try
            {
                var contents = ExplorerRoot.ApiClient.GetChildren(Item.Info.FullName);

                // Cleared on success so a later expiry starts the toggle afresh.
                _sessionExpiredFlag = false;
                return ItemFactory.Create(contents, true, true);

            }
            catch (Exception e1) when (e1.Message.Contains("Session is expired"))
            {
                // The flag alternates: the first expiry sets it true, and an expiry during the
                // recursive retry sets it false before LoginAfterSessionExpired is called again.
                _sessionExpiredFlag = _sessionExpiredFlag ? false : true;

                if (((ExplorerRoot)RootFolder).LoginAfterSessionExpired(_sessionExpiredFlag))
                {
                    // Retries the whole enumeration with the same arguments after the new login.
                    return GetChildren(e);
                }
                else
                {
                    return new NSEItem[0];
                }
            }
            catch (Exception ex) when (ex.Message.Contains("Unable to connect to the remote server") || ex.Message.Contains("The remote name could not be resolved") || ex.Message.Contains("Bad Gateway"))
            {
                MessageBox.Show("Unable to connect to SoldaTo, the Network or Server is Unavailable.", "SoldaTo DLP Namespace Extension", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // After informing the user, the exception is rethrown so the enumeration fails
                // rather than showing an empty folder.
                throw ex;
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show(ex.Message, "SoldaTo DLP Namespace Extension", MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (!((ExplorerRoot)RootFolder).Login(true))
                    return new NSEItem[0];

                // Retries once after a successful re-login. If access is still denied, the folder
                // shows as empty.
                try
                {
                    return ItemFactory.Create(ExplorerRoot.ApiClient.GetChildren(Item.Info.FullName), true, true);
                }
                catch (UnauthorizedAccessException)
                {
                    return new NSEItem[0];
                }
            }
        }

        public override NSEItem GetChildFromDisplayName(GetChildFromDisplayNameEventArgs e)
        {
            // Ignores the requested name and returns whatever ItemFactory builds from a null item.
            return ItemFactory.Create((FileSystemItem)null);
        }

        public override NSEItem DeserializeChild(BinaryReader reader)
        {
            return reader.Deserialize();
        }

        public override bool IsValid()
        {
            return true;
        }

        public override string GetDisplayNameEx(DisplayNameFlags flags)
        {
            return (flags & SIGDN_FORPARSING) != 0
                       ? _item.Info.Name
                       : base.GetDisplayNameEx(flags);
        }

        public override void GetMenuItems(GetMenuitemsEventArgs e)
        {
            // Selecting several items adds no custom menu items.
            if (e.Children.Length > 1)
                return;

            if (e.Children.Length == 1)
            {
                var file = e.Children[0] as ExplorerFile;
                // A single selected file that the API reports as blocked also gets no menu items.
                if (file != null && Services.Utils.IsFileBlocked(ExplorerRoot.ApiClient, file.Item))
                {
                    return;
                }
            }

            MenuManager.ConfigureMenuItems(this, e);
        }

        public override void OnExecuteMenuItem(ExecuteMenuitemsEventArgs e)
        {
            var selection = e.Children.OfType<IExplorerItem>().ToArray();
            // With nothing selected, such as a click on the folder background, the command acts on
            // this folder itself.
            CommandManager.ExecuteCommand(e.MenuItem.Verb, selection.Length > 0 ? selection : new[] { this });
        }

        public override bool OnOpen(ExecuteMenuitemsEventArgs e)
        {
            // Only a single selection is handled: a non-file returns false, and a blocked file
            // returns true without running any command.
            if (e.Children.Length == 1)
            {
                var file = e.Children[0] as ExplorerFile;
                if (file == null)
                    return false;
                if (Services.Utils.IsFileBlocked(ExplorerRoot.ApiClient, file.Item))
                {
                    return true;
                }

                var verb = "open";

                var selection = new IExplorerItem[] { file };
                CommandManager.ExecuteCommand(verb, selection);
            }

            return true;
        }

        public ItemType Type
        {
            get { return _item.Type; }
        }

        public FileSystemItem Item
        {
            get { return _item; }
        }

        public abstract IExplorerItem Parent { get; }

        private readonly FileSystemItem _item;

        /// <summary>
        /// Records whether the last enumeration hit an expired session; it drives the alternation
        /// in GetChildren.
        /// </summary>
        private bool _sessionExpiredFlag;
    }
}
