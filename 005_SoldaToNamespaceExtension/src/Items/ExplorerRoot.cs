/*
 * Implements the root shell folder: it registers with COM, lists the server's shares as child
 * items and runs the login flow that creates the shared ApiClient. GetChildren logs in on first
 * use, then reads shares through a 10-second MemoryCache entry before turning them into shell
 * items with ItemFactory. When opened from the Windows client, it reads one share's children the
 * same way. Login state lives in static members shared by every instance, and ApiClient is built
 * from a pipe-separated string held in a memory-mapped file. When the session has expired,
 * GetChildren logs in again and calls itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Caching;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using SoldaTo.Client.Windows.Desktop.BLL;
using SoldaTo.Client.Windows.Desktop.ElleVio.Services;
using SoldaTo.Client.Windows.Desktop.Views;
using SoldaTo.NamespaceExtension.Infrastructure;
using SoldaTo.NamespaceExtension.Services;
using SoldaTo.NamespaceExtension.Services.FileSystemModel;
using LogicNP.EZNamespaceExtensions;
using NLog;
using Utils = SoldaTo.NamespaceExtension.Services.Utils;

namespace SoldaTo.NamespaceExtension.Items
{
	[Guid("9EEABDA1-F165-4097-AD59-70D7060D2581")]
	public class ExplorerRoot : NSEFolder, IExplorerItem
	{
		/// <summary>
		/// Runs once, before the type is first used: it hooks the logout and AppDomain events, sets
		/// up NLog, starts with an empty clipboard and creates a fresh SSO cookie container.
		/// </summary>
		static ExplorerRoot()
		{
			DlpEventsClient.Instance.LoggedOut += LoggedOut;
			AppDomain.CurrentDomain.AssemblyResolve += AppDomainEvents.AssemblyResolve;
			AppDomain.CurrentDomain.DomainUnload += DomainUnload;
			AppDomain.CurrentDomain.ProcessExit += DomainUnload;
			AppDomain.CurrentDomain.UnhandledException += AppDomainEvents.UnhandledException;

			LoggerConfiguration.Init();
			Logger = NLog.LogManager.GetCurrentClassLogger();
			Logger.Info("Application started.");

			Clipboard = new NSEItem[0];

			CookieContainerSSO.AuthCookies = new CookieContainer();
		}

		// List of dll dependencies:
		// MappedDrive.Client.Windows.Desktop.dll
		// SoldaTo.Client.Windows.Desktop.ElleVio.dll
		// System.Runtime.Caching.dll

		private static readonly Logger Logger;
		/// <summary>
		/// Toggled on each expired-session failure in GetChildren, so consecutive expiries
		/// alternate between reusing the stored session and forcing a fresh interactive login.
		/// </summary>
		private bool _sessionExpiredFlag;

		/// <summary>
		/// Handles the client's logout event by ending the API session and clearing ApiClient, so
		/// the next GetChildren call starts a login.
		/// </summary>
		private static void LoggedOut()
		{
			ApiClient?.Logout();
			ApiClient = null;
		}

		/// <summary>
		/// Serves both DomainUnload and ProcessExit, and detaches the handlers added in the static
		/// constructor, including itself from both events.
		/// </summary>
		private static void DomainUnload(object sender, EventArgs e)
		{
			AppDomain.CurrentDomain.AssemblyResolve -= AppDomainEvents.AssemblyResolve;
			AppDomain.CurrentDomain.UnhandledException -= AppDomainEvents.UnhandledException;
			AppDomain.CurrentDomain.DomainUnload -= DomainUnload;
			AppDomain.CurrentDomain.ProcessExit -= DomainUnload;
		}

		/// <summary>
		/// Runs during COM registration of the assembly and registers the type as a namespace
		/// extension with the library; Unregister undoes this.
		/// </summary>
		[ComRegisterFunction]
		private static void Register(Type type)
		{
			NSEFolder.RegisterExtension(typeof(ExplorerRoot));
		}

		[ComUnregisterFunction]
		private static void Unregister(Type type)
		{
			NSEFolder.UnregisterExtension(typeof(ExplorerRoot));
		}

		public override NSETargetInfo[] GetNSETargetInfoEx()
		{
			// Declares a single target, a browsable folder with subfolders, that uses icon index 1
			// of this assembly.
			var targetInfo = new NSETargetInfo(
				"SoldaTo [restricted]", 
				NSETarget.Pidl, 
				NSEItemAttributes.Folder | NSEItemAttributes.HasSubFolder | NSEItemAttributes.Browsable)
			{
				IconFile = Assembly.GetExecutingAssembly().Location,
				IconIndex = 1,
				InfoTip = "Browse SoldaTo [restricted] shares"
			};
			return new[] { targetInfo };
		}

		public override IEnumerable GetChildren(GetChildrenEventArgs e)
		{
			// Only folders are listed here, so a request that excludes folders gets an empty set.
			if ((e.ChildrenType & NSEItemChildrenType.Folders) == 0)
			{
				return new NSEItem[] {};
			}

			try
			{
				if (ApiClient == null)
				{
					//first access to MappedDrive. Trigger login.
					if (!Login())
					{
						// This empty exception lands in the general catch below, which logs it and
						// rethrows it.
						throw new Exception();
					}
					//After login reinitialize cache
					_cache = MemoryCache.Default;
				}
				// The share list is cached under the key "this" for 10 seconds;
				// MemoryCache.Default is process-wide, so every instance reads the same entry.
				FileSystemItem[] shares = _cache["this"] as FileSystemItem[];
				if (shares == null)
				{
					shares = ApiClient.GetShares();
					//set Absoluteexpiration so that each method doesnt need to call getshare api everytime
					_cache.Set("this", shares, new CacheItemPolicy() { AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(10) });
				}
				if (CalledFromWindowsClient)
				{
					// Takes the second backslash-separated segment of the target and strips the
					// marker suffix; for example, "C:\Docs
					// [restricted].{9EEABDA1-F165-4097-AD59-70D7060D2581}" yields "Docs".
					var shareName = TargetFileOrFolder.Split(new[] { "\\" }, StringSplitOptions.None)[1]
						.Replace(" [restricted].{9EEABDA1-F165-4097-AD59-70D7060D2581}", "");
						
					// Tries the top-level share names first, then the child names of every share;
					// SingleOrDefault throws if more than one entry matches.
					var parentShareItm = shares.SingleOrDefault(c =>
						c.Info.Name.Equals(shareName, StringComparison.OrdinalIgnoreCase))
						?? shares.SelectMany(c => c.Children).Where(c => c.Equals(shareName, StringComparison.OrdinalIgnoreCase)).Select(c => new FileSystemItem(c)).SingleOrDefault();//To Support Sharename from Children property(i.e., When user directly clicked the mapped drive name in dropbox sidebar)

					if (parentShareItm == null)
					{
						MessageBox.Show(
							string.Format("Share {0} was not found.", shareName),
							"SoldaTo [restricted]",
							MessageBoxButtons.OK, MessageBoxIcon.Warning,
							MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);

						throw new Exception();
					}
					else
					{
						//x:\ => Share explores as a container, Only if required
						var containerShare =
							(NSEFolder) ItemFactory.Create(new[] {parentShareItm}, true, false).Single();
						// Each share's children are cached under its lowercased full name.
						shares = _cache[parentShareItm.Info.FullName.ToLowerInvariant()] as FileSystemItem[];
						if (shares == null)
						{
							shares = ApiClient.GetChildren(parentShareItm.Info.FullName);
							//set Absoluteexpiration so that each method doesnt need to call getchildren api everytime
							_cache.Set(parentShareItm.Info.FullName.ToLowerInvariant(), shares, new CacheItemPolicy() { AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(10) });
						}

						// In this mode the listing is the chosen share's children, not the share
						// list.
						return ItemFactory.Create(shares, true, true);
					}
				}

				//No Shares Found
				if (shares != null && shares.Length == 0)
				{
					MessageBox.Show(
						"There are no Restricted Shares.",
						"SoldaTo [restricted]",
						MessageBoxButtons.OK, MessageBoxIcon.Exclamation,
						MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
					//Exception is thrown here to prevent internal caching
					throw new Exception();
				}
			
				return ItemFactory.Create(shares, true, false);
			}
			catch (Exception ex) when (ex.Message.Contains("Session is expired"))
			{
				// For the Windows client, login is handed to the client, which also reopens
				// Explorer, and the failure still propagates.
				if (CalledFromWindowsClient)
				{
					DlpEventsClient.Instance.LoginRequestAndOpenExplorer();
					throw;
				}

				// On the first expiry the flag becomes true, so LoginAfterSessionExpired tries the
				// stored session; if that session has expired too, the next pass sets it false,
				// which wipes storage and forces an interactive login.
				if (_sessionExpiredFlag)
				{
					_sessionExpiredFlag = false;
				}
				else
				{
					_sessionExpiredFlag = true;
				}
				var loginSuccessful = ((ExplorerRoot)RootFolder).LoginAfterSessionExpired(_sessionExpiredFlag);

				if (!loginSuccessful)
				{
					throw;
				}

				// Starts again from the top and repeats after each expiry until a login fails.
				return GetChildren(e);
			}
			catch (UnauthorizedAccessException ex)
			{
				MessageBox.Show(ex.Message, "SoldaTo [restricted]", MessageBoxButtons.OK, MessageBoxIcon.Error);
				throw;
			}
			catch (OperationCanceledException)
			{
				// Cancellation is rethrown here, so it skips the logging in the general catch.
				throw;
			}
			catch (Exception ex)
			{
				Logger.Error(string.Format("Failed to get top-level items: {0}", ex));
				// This text matches the message of ArgumentNullException, such as the one LINQ
				// throws when shares is null.
				if(ex.Message.Contains("Value cannot be null"))
				{
					MessageBox.Show(
						"There are no Restricted Shares.",
						"SoldaTo [restricted]",
						MessageBoxButtons.OK, MessageBoxIcon.Exclamation,
						MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
				}
				throw;					
			}
		}

		/// <summary>
		/// With true, the stored session is tried, falling back to an interactive login if its file
		/// is missing; with false, the stored session is wiped, the user is told, and an
		/// interactive login is forced.
		/// </summary>
		public bool LoginAfterSessionExpired(bool tryToReadSharedFile)
		{
			bool loginSuccessful;

			if (tryToReadSharedFile)
			{
				try
				{
					loginSuccessful = TriggerLogin(tryToReadSharedFile);
				}
				catch (FileNotFoundException)
				{
					MessageBox.Show("Session expired", "SoldaTo [restricted]",
						MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					loginSuccessful = TriggerLogin(false);
				}
			}
			else
			{
				Utils.ClearMemoryMappedFile();
				MessageBox.Show("Session expired", "SoldaTo [restricted]",
					MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				loginSuccessful = TriggerLogin(false);
			}

			return loginSuccessful;
		}

		/// <summary>
		/// Without relogin the stored session is tried first; with relogin it is wiped and the user
		/// must log in through the client. A successful login refreshes the viewer-supported
		/// extension list used by the menus.
		/// </summary>
		public bool Login(bool relogin = false)
		{
			if (relogin)
			{
				Utils.ClearMemoryMappedFile();
			}

			var isLoggedIn = false;

			try
			{
				isLoggedIn = TriggerLogin(!relogin);
			}
			catch (FileNotFoundException)
			{
				// The message appears only if a client existed before; a first login goes straight
				// to the prompt.
				if (ApiClient != null)
				{
					MessageBox.Show("Session expired",
						"SoldaTo [restricted]", MessageBoxButtons.OK,
						MessageBoxIcon.Exclamation);
				}
				isLoggedIn = TriggerLogin(false);
			}

			if (isLoggedIn)
			{
				OnLogIn();
			}

			return isLoggedIn;
		}

		private void OnLogIn()
		{
			MenuManager.ViewerSupportedExtensions = ApiClient.GetViewerSupportedExtensions();
		}

		/// <summary>
		/// Builds ApiClient from the stored login string, or falls back to an interactive login
		/// when no string is stored.
		/// </summary>
		private static bool ReadFromSessionStorage()
		{
			var loginInfo = Utils.ReadLoginInfoFromMemoryMappedFile();

			if (string.IsNullOrEmpty(loginInfo) && ApiClient != null)
			{
				MessageBox.Show("Session expired", "SoldaTo [restricted]",
					MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return TriggerLogin(false);
			}

			if (string.IsNullOrEmpty(loginInfo) && ApiClient == null)
			{
				return TriggerLogin(false);
			}

			// The fields are server|sessionId|useSSL|domain|deviceClientName, and missing trailing
			// fields default to empty or false. For example, "srv|abc|true" gives SSL on with an
			// empty domain and device name. bool.Parse throws if the third field is not true or
			// false.
			var loginInfoArray = loginInfo.Split('|');
			var server = loginInfoArray.Length > 0 ? loginInfoArray[0] : string.Empty;
			var sessionId = loginInfoArray.Length > 1 ? loginInfoArray[1] : string.Empty;
			var useSSL = loginInfoArray.Length > 2 ? bool.Parse(loginInfoArray[2]) : false;
			var domain = loginInfoArray.Length > 3 ? loginInfoArray[3] : string.Empty;
			var deviceClientName = loginInfoArray.Length > 4 ? loginInfoArray[4] : string.Empty;

			var mwdServer = new MwdServer(server, useSSL, domain);
			// An empty session id leaves MwdServer's own SessionId unchanged.
			if (sessionId != string.Empty)
			{
				mwdServer.SessionId = sessionId;
			}
			ApiClient = new SoldaToApiClient(mwdServer, deviceClientName);
			return true;
		}

		/// <summary>
		/// With true, the stored session is read. With false, the client is started if needed and
		/// asked to log in, and the call blocks for up to 180000 ms (three minutes) waiting for the
		/// logged-in or cancelled event.
		/// </summary>
		private static bool TriggerLogin(bool readSessionStorage)
		{
			if (readSessionStorage)
			{
				return ReadFromSessionStorage();
			}

			StartWindowsClientIfItIsNotRunning();

			DlpEventsClient.Instance.LoginRequest();
			var response = WaitHandle.WaitAny(new WaitHandle[] { DlpEventsClient.Instance.LoggedInEvent, DlpEventsClient.Instance.LoginCancelledEvent }, 180000);
			// Index 0 is LoggedInEvent; a cancellation or WaitHandle.WaitTimeout both end in the
			// failure branch.
			if (response == 0)
			{
				return ReadFromSessionStorage();
			}
			else
			{
				MessageBox.Show("You need to be logged in to view files.",
					"SoldaTo [restricted]", MessageBoxButtons.OK,
					MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
				return false;
			}
		}

		private static void StartWindowsClientIfItIsNotRunning()
		{
			ApplicationServices appServices = new ApplicationServices();

			var mwdClientExeFileName = appServices.AppPathsService.MwdClientExeFileName;
			var mwdClientExeFilePath = appServices.AppPathsService.MwdClientExeFilePath;
			// GetProcessesByName expects the process name without its extension.
			var mwdClientExeFileNameWithoutExtension = Path.GetFileNameWithoutExtension(mwdClientExeFileName);

			var processes =
				Process.GetProcessesByName(mwdClientExeFileNameWithoutExtension);

			if (processes.Length == 0)
			{
				Process.Start(mwdClientExeFilePath, "/q");
			}
		}

		public override NSEItem DeserializeChild(BinaryReader reader)
		{
			return ItemSerializer.Deserialize(reader);
		}

		public override ShellColumn[] GetColumns()
		{
			return ColumnManager.GetColumns(this);
		}

		public override void GetMenuItems(GetMenuitemsEventArgs e)
		{
			MenuManager.ConfigureMenuItems(this, e);
		}

		public override void OnExecuteMenuItem(ExecuteMenuitemsEventArgs e)
		{
			// If nothing is selected, the command runs against the root itself.
			var selectedItems = e.Children.OfType<IExplorerItem>().ToArray();
			CommandManager.ExecuteCommand(e.MenuItem.Verb, selectedItems.Length > 0 ? selectedItems : new IExplorerItem[] { this });
		}

		public override bool OnOpen(ExecuteMenuitemsEventArgs e)
		{
			if (e.Children.Length == 1)
			{
				// If the single child is not an ExplorerFile, the open is left to default
				// processing so the folder is browsed.
				var file = e.Children[0] as ExplorerFile;
				if (file == null)
				{
					return false;
				}

				// A blocked file is reported as handled, so nothing opens.
				if (Utils.IsFileBlocked(ApiClient, file.Item))
				{
					return true;
				}
				const string verb = "open";
				var items = new[] { file };

				CommandManager.ExecuteCommand(verb, items);
			}
			// When zero or several children are selected, the open is reported as handled and
			// nothing is done.
			return true;
		}

		/// <summary>
		/// Shared by every instance; ReadFromSessionStorage sets it and LoggedOut clears it.
		/// </summary>
		public static SoldaToApiClient ApiClient { get; private set; }
		internal static NSEItem[] Clipboard { get; set; }
		internal static ClipboardOperation ClipboardOperation { get; set; }

		private ObjectCache _cache = MemoryCache.Default;
		/// <summary>
		/// True when the target path contains the "[restricted]" marker; this selects the
		/// single-share listing in GetChildren and the four-column set in ColumnManager.
		/// </summary>
		internal bool CalledFromWindowsClient => TargetFileOrFolder.Contains("[restricted]");

		public FileSystemItem Item => null;
		public ItemType Type => ItemType.Root;
		public IExplorerItem Parent => null;
	}
}
