/*
 * Runs a Windows Forms setup wizard for the desktop client. It can be driven by a person or run
 * silently by a caller. The constructor shows the license panel, reads the version and preselects
 * options. Accepting the license and pressing Install (or Continue, then Install from the advanced
 * panel) runs Install_Click. Install_Click makes sure no MappedDrive client process is running,
 * then calls BLL.Installer.InstallStep1; InstallStep2 applies the options, installs the Edge
 * WebView2 runtime when it is missing, reports the outcome and prepares the logo file. The install
 * options live in string fields holding bool.TrueString, bool.FalseString or "None", and each step
 * creates a fresh BLL.Installer from them, so the setters must run before Install_Click. In silent
 * mode, SilentInstall fills the fields and calls Install_Click directly, and each finishing path
 * calls Exit_Click so the form closes without the cancel prompt.
 */
using SoldaTo.Client.Windows.Desktop.ElleVio.ApplicationSettings;
using SoldaTo.Client.Windows.Desktop.ElleVio.OS.Registry;
using SoldaTo.Installer.Offline.BLL;
using SoldaTo.Installer.Offline.Properties;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace SoldaTo.Installer.Offline
{
    public partial class Main : Form
    {
        #region Private Members
        /// <summary>
        /// Only Exit_Click sets this. While it is false, Main_FormClosing asks the user to confirm
        /// any close, so Cancel and the title-bar close button always prompt.
        /// </summary>
        private bool allowExitWithoutConfirmation = false;
        /// <summary>
        /// Chooses which settings call InstallStep2 makes (command-line values or checkbox values).
        /// It also skips the "close running client" dialog and TopMost. When set, every finishing
        /// path calls Exit_Click.
        /// </summary>
        private bool isSilent = false;
        /// <summary>
        /// Set when InstallEdgeWebView2 returns false. ShowReminderPanel reads it later to add the
        /// WebView2 warning and its link.
        /// </summary>
        private bool edgeInstallFailed = false;
        /// <summary>
        /// Only shown inside the error messages. string.Format turns a null value into an empty
        /// string, so an unset path shows as "()".
        /// </summary>
        public string LogPath { get; set; }
        /// <summary>
        /// The option fields hold strings, not bools. Those later read with bool.TryParse treat
        /// "None" or any other unparsable text as false; for example, _mapAtStartUp = "None" skips
        /// MapClientAtStartUp.
        /// </summary>
        private string _mapAtStartUp = bool.FalseString;
        private string _showExplorer = "None";
        private string _rememberMe = bool.FalseString;
        private string _openOfficeFilesWithRALTEZAClient = bool.FalseString;
        private string _showRecentFilesAndFolders = "None";
        /// <summary>
        /// These two default to True. The constructor mirrors them into their checkboxes, and the
        /// checkbox handlers write the user's choice back here as "True" or "False".
        /// </summary>
        private string _enableDlp = bool.TrueString;
        private string _createShortcut = bool.TrueString;
        private string _addExplorerMenu = bool.TrueString;
        /// <summary>
        /// In silent mode, SilentInstall overwrites this and the next fields before Install_Click
        /// reads them. The interactive path never passes them to the installer.
        /// </summary>
        private string _serverUrl = "None";
        private string _userMode = "None";
        private string _driveLetter = "None";
        private string _cacheExpiresIn = "None";
        private string _cacheItemsExpireIn = "None";
        private string _timeoutRequestIn = "None";
        /// <summary>
        /// Stays true while the constructor sets the Office checkbox from disk, so that change does
        /// not raise the confirmation dialog. The constructor clears it at its end.
        /// </summary>
        bool suppressCheckChanged = true;
        #endregion

        #region Public Methods
        /// <summary>
        /// IsSilent is stored for the later steps. It also reaches the BLL.Installer built here,
        /// which is used only to read the version for the title and welcome text.
        /// </summary>
        public Main(bool IsSilent)
        {
            // Must run first, because every control used below is created by InitializeComponent.
            this.InitializeComponent();

            // Only the license panel is shown at start. Progress and advanced panels appear after
            // the user moves on.
            this.panelProgress.Hide();
            this.panelAdvanced.Hide();
            this.panelLicenseAgreement.Show();
            this.panelLicenseAgreement.BringToFront();

            isSilent = IsSilent;
            // This installer instance is discarded after the version lookup. Install_Click and
            // InstallStep2 each create their own.
            SoldaTo.Installer.Offline.BLL.Installer installer = new BLL.Installer(IsSilent);
            var version = installer.GetVersionDetails();
            var title = "{0} {1}";
            // The window title becomes the product name, a space and the version string returned
            // by GetVersionDetails.
            this.Text = string.Format(title, "SoldaTo Client for Windows", version);
            // "{version}" must be replaced before string.Format runs, because Format throws
            // FormatException on that non-numeric placeholder. The designer text "Welcome to the
            // setup wizard for {0} {version}." becomes "Welcome to the setup wizard for SoldaTo
            // Client for Windows <version>."
            this.WelcomeLabel.Text = this.WelcomeLabel.Text.Replace("{version}", version);
            // By now only "{0}" remains in the text, so Format can insert the product name safely.
            this.WelcomeLabel.Text = string.Format(this.WelcomeLabel.Text, "SoldaTo Client for Windows");
            SetLicenseAgreementText();

            // Both buttons stay disabled until LicenseAgreementCheckBox is ticked; its
            // CheckedChanged handler enables them together.
            Continue.Enabled = Install.Enabled = false;

            // Continue shares Install's position (395,361) and is only shown while the
            // advanced-options box is ticked.
            this.Continue.Visible = false;

            // The designer gives each panel a different position. All three are moved to one point
            // so they stack, and Show/Hide picks which one the user sees.
            Point locationPoint = new Point(23, 93);
            this.panelLicenseAgreement.Location = locationPoint;
            this.panelProgress.Location = locationPoint;
            this.panelMessage.Location = locationPoint;

            // The logo bitmap is read from the assembly's resources by name. The cast assumes the
            // resource exists and is a Bitmap.
            ResourceManager rm = new ResourceManager("SoldaTo.Installer.Offline.Properties.Resources", typeof(Main).Assembly);

            object objLogo = rm.GetObject("RALTEZA_logo");
            this.Logo.BackgroundImage = (Bitmap)objLogo;

            // BLL.OS supplies the 32-bit Program Files folder used to find an existing client
            // install.
            BLL.OS os = new BLL.OS();
            // Builds <Program Files
            // (x86)>\<folder>\SoldaTo-Client-Windows\SoldaTo.Client.Windows.Desktop\office_settings.json.
            var officeSettingsConfigPath = Path.Combine(string.Format(@"{0}\{1}\SoldaTo-Client-Windows",
                    os.PathProgramFilesx86(), "Dalradex"),
                    "SoldaTo.Client.Windows.Desktop", "office_settings.json");

            // If an earlier install left office_settings.json, the Office checkbox starts ticked.
            // This runs while suppressCheckChanged is still true, so the handler does not prompt.
            if (File.Exists(officeSettingsConfigPath))
            {
                this.chkOpenOfficeFilesWithClient.Checked = true;
            }
            else
            {
                this.chkOpenOfficeFilesWithClient.Checked = false;
            }

            // Setting Checked raises the CheckedChanged handlers, which write the same value back
            // as "True" or "False". That normalizes both fields to exact bool strings.
            this.chkEnableDlp.Checked = _enableDlp == bool.TrueString ? true : false;
            this.chkCreateShortcut.Checked = _createShortcut == bool.TrueString ? true : false;
            // From here on, ticking the Office checkbox asks the user to confirm.
            this.suppressCheckChanged = false;



            // Pressing Enter triggers Install. AdvancedOptionsCheckBox_CheckedChanged_1 later
            // moves this to whichever of Install or Continue is visible.
            this.AcceptButton = Install;
        }

        /// <summary>
        /// Lets a caller override the DLP option before the install starts. The comparison is exact
        /// and case-sensitive, so "true" unchecks the box. If that changes the checkbox, its
        /// handler rewrites the field as "False"; if the box was already unchecked, no event fires
        /// and the field keeps "true".
        /// </summary>
        public void SetEnableDlp(string enableDlp)
        {
            this._enableDlp = enableDlp;
            this.chkEnableDlp.Checked = this._enableDlp == bool.TrueString ? true : false;
        }

        /// <summary>
        /// Works like SetEnableDlp: the value is stored and mirrored into the checkbox. A checkbox
        /// change then rewrites it as "True" or "False".
        /// </summary>
        public void SetCreateShortcut(string createShortcut)
        {
            this._createShortcut = createShortcut;
            this.chkCreateShortcut.Checked = this._createShortcut == bool.TrueString ? true : false;
        }

        /// <summary>
        /// Has no checkbox. The value is only stored and later passed to the installer by
        /// Install_Click and InstallStep2.
        /// </summary>
        public void SetAddExplorerMenu(string addExplorerMenu)
        {
            this._addExplorerMenu = addExplorerMenu;
        }

        /// <summary>
        /// Entry point for unattended runs. It copies every argument into the option fields and
        /// then starts the install as if Install had been clicked, without the license checkbox
        /// being ticked. The useNamespace argument is what ends up in _enableDlp.
        /// </summary>
        public void SilentInstall(string ServerUrl, string UserMode, string DriveLetter, string mapAtStartUp, string rememberMe, string openOfficeFilesWithRALTEZAClient, string showRecentFilesAndFolders, string showExplorer, string useNamespace, string createShortcut, string addExplorerMenu, string cacheExpiresIn, string cacheItemsExpireIn, string timeoutRequestIn)
        {
            _serverUrl = ServerUrl;
            _userMode = UserMode;
            _driveLetter = DriveLetter;
            _mapAtStartUp = mapAtStartUp;
            _rememberMe = rememberMe;
            _openOfficeFilesWithRALTEZAClient = openOfficeFilesWithRALTEZAClient;
            _showRecentFilesAndFolders = showRecentFilesAndFolders;
            _enableDlp = useNamespace;
            _createShortcut = createShortcut;
            _addExplorerMenu = addExplorerMenu;
            _showExplorer = showExplorer;
            _cacheExpiresIn = cacheExpiresIn;
            _cacheItemsExpireIn = cacheItemsExpireIn;
            _timeoutRequestIn = timeoutRequestIn;
            // Runs the whole install synchronously on the calling thread. Because isSilent was set
            // in the constructor, each ending path inside closes the form through Exit_Click.
            Install_Click(Install, System.EventArgs.Empty);
        }

        /// <summary>
        /// Fills the license box with the agreement text built into the code. The box is made
        /// read-only with a vertical scrollbar so the full text can be read but not changed.
        /// </summary>
        void SetLicenseAgreementText()
        {

            string licenseAgreement = @"SOLDATO, LLC SUBSCRIPTION AGREEMENT

THE SERVICES ARE PROVIDED ONLY ON THE CONDITION THAT THE SUBSCRIBER AGREES TO THE TERMS AND CONDITIONS IN THIS SUBSCRIPTION AGREEMENT (“AGREEMENT”) BETWEEN SUBSCRIBER AND SOLDATO. BY ACCEPTING THIS AGREEMENT OR BY USING THE SERVICES, SUBSCRIBER ACKNOWLEDGES IT HAS READ, UNDERSTANDS, AND AGREES TO BE BOUND BY THIS AGREEMENT.
1.0 Definitions.
“Order” means a purchase commitment mutually agreed upon between (1) SoldaTo and Subscriber, or (2) a SoldaTo authorized reseller and Subscriber.
“Office Online” means Microsoft Office Online subject to Microsoft’s terms of use and privacy policy.
“Permitted Capacity” means the Permitted Number of users for SoldaTo web file access
“Portal” means a web-based facility that is used by Subscriber to configure and manage the Services.
“Services” means SoldaTo File Web Access & Relay.
“Software” means SoldaTo’s proprietary software applications.
“Software Upgrades” means certain modifications or revisions to the Software or services.
“Subscriber” means the individual, company, jointly owned subsidiaries and their parent company, or other legal entity that has placed an Order and registered its details on the SoldaTo Portal at: https://www.vendor.example/login
“Subscription” means a non-exclusive, nontransferable right to use SoldaTo File Share Remote Access software in accordance with this Agreement and the Order.
“Subscription Fees” means the agreed upon fees in an Order.
“Subscription Term” means the agreed upon time period in an Order.
“Virus” or “Malware” means computer software or program code that is designed to damage or reduce the performance or security of a computer program or data.
“SoldaTo” means SoldaTo, LLC., a North Carolina Limited Liability company doing business as SoldaTo with offices located at 100 Example Road, Suite 1 Sampletown, ST 00000, USA.

“SoldaTo Entities” means SoldaTo, its parent entity, their affiliates, and their licensors and/or resellers, including but not limited to their employees, contractors, officers and directors.
“Average Bandwidth Per Seat” means the total bandwidth used in the performance of SoldaTo hosting divided by the number of Seats.
“Permitted Number of Seats” means the number of Seats displayed as “Users” within the Subscription area of the Portal for SoldaTo Service.
“SoldaTo” means the SoldaTo file cloud hosting transfer service including Software, Connectors , Relays, Networks and Software together with applicable documentation and media.
“Seat” means each user that is authorized to access or use the Service, directly or indirectly.
“Web Content” means any data and requests for data processed by SoldaTo including but not restricted to that accessed using the Internet protocols HTTPS and SSH.

2.0 Subscription and Grant of Right to Use. Subject to the terms and conditions of this Agreement, SoldaTo will provide Subscriber the Subscription at the Permitted Capacity set forth in the Order for the Subscription Term. Subscriber may use SoldaTo solely for Subscriber’s own internal business operations (not for the benefit of any other person or entity) during the Subscription Term, provided Subscriber has paid and continues to pay the Subscription Fees. SoldaTo may terminate provision of the Service at the end of a Subscription Term unless Subscriber continues to pay Subscription Fees for the Service. Subscription Fees are nonrefundable. SoldaTo may audit Subscriber’s systems to confirm Subscriber’s authorized use of the Services. You agree to complete any request for information within ten (10) business days of the request for audit in a form and format reasonably satisfactory to us. You warrant to us that all information provided in the course of the audit is true, accurate and complete. You agree to immediately remit to us any shortfall in payment disclosed by such software audit including any late charges. In lieu of such audit, and upon written request at any time, you will certify your compliance with the terms of this Agreement in writing, signed by an officer or senior executive. SoldaTo will limit any requests for audit or a certification of compliance to no more than once per calendar year . Subscriber may not rent, lease or timeshare the Services or provide subscription services for the Services or permit others to do so. Subject to the terms of this Agreement, Subscriber may allow its agents and independent contractors to use the Services solely for the benefit of Subscriber; provided, however, Subscriber remains responsible for any breach of this Agreement. Any other use of the Services by any other entity is forbidden and a violation of this Agreement.

3.0 Provision of Services.
3.1 SoldaTo will use commercially reasonable efforts to provide the Services for the Subscription Term. SoldaTo makes no service commitment for SoldaTo hosting that is determined by SoldaTo to be excessive or made available as an open file transfer site or that does not meet our minimum security requirements; (1) require a minimum password length of 8 characters for all domain users and (2) meet’s Microsoft’s definition of complexity as defined in default domain policy. Failure to meet these requirements may cause Services to be throttled or shut down by SoldaTo without notice. SoldaTo makes no service commitment for SoldaTo Cloud Connector Relay Service or Microsoft Office 365 Online file editing services.
3.2 If SoldaTo determines that the security or proper function of the Services would be compromised due to, hacking, denial of service attacks or other activities originating from or directed at Subscriber’s network, SoldaTo may immediately suspend the Services until the problem is resolved. SoldaTo will promptly notify and work with Subscriber to resolve the issues.
3.3 If the Services are suspended or terminated, SoldaTo will reverse all configuration changes made during Service enrollment. It is Subscriber’s responsibility to make the server configuration changes necessary to remove SoldaTo software from all servers and client devices.
3.4 SoldaTo may modify, enhance, terminate, replace, or make additions to the Services at any time. SoldaTo may use Tunneling, Relay, reverse proxy’s, SSH, SSL, and other information passing through the Services for the purposes of provisioning, developing, analyzing, maintaining, reporting on, and enhancing the SoldaTo Services and products. SoldaTo may collect statistical information for reporting purposes on the number of user logins and bandwidth utilization to assess compliance with subscription licensing including: number of users logged in daily, weekly, monthly and annually, data uploaded/downloaded daily, weekly, monthly, annually.
Subscriber understands SoldaTo does not access, store, house or control customer data at any time. All files remain on Subscriber’s own servers and all authentication is done locally by Subscriber’s internal active directory. SoldaTo has no access to any logins, back-doors or authentication mechanisms to Subscriber’s SoldaTo server or files and is unable to comply with any legal requests for Subscriber’s data. If Subscriber does choose to enable our Microsoft Office Online Edit feature or Cloud Connector (optional) then and only then, will any data traverse our network which is in an encrypted TLS 1.2 data stream. Access to this data is locked down to Subscriber’s Microsoft Office 365 hosts and is available only during that Office file edit session. Any files edited in Office 365 are stored in temporary storage on Microsoft’s servers and are removed when file editing is complete. SoldaTo reserves the right to (i) modify, alter or terminate the Microsoft Office Online Edit feature or Cloud Connector service at any time and (ii) offer it separately ‘paid only’ service in the future. All the terms of service for SoldaTo, including, without limitation, ’No Warranty’, ‘Indemnification’, ‘Limitation of Liability’ terms apply to SoldaTo cloud connector and Office 365 Online Service.
3.5 Prior to enrollment in SoldaTo and at any time during the Subscription Term, SoldaTo may test whether Subscriber’s SoldaTo system is acting as an Open file share site. If SoldaTo finds the system to be acting as an Open Relay through its relay network, SoldaTo will inform Subscriber and may suspend the Service until the problem is resolved.
3.6 If Subscriber is using the Services to distribute Spam or Malware, SoldaTo may suspend the Services until the problem is resolved.
3.7 If in any one (1) calendar month the number of connections to SoldaTo secure relay network is greater than thirty thousand (30,000), SoldaTo may terminate Subscriber’s relay connection immediately until resolved by Subscriber.
3.8 If in any one (1) calendar month the Average Bandwidth Per Seat flowing through the SoldaTo secure relay network (Office 365 relay or Cloud Connector *.relay.example) is greater than 1.00Mbps, SoldaTo may terminate Subscriber’s relay connection immediately until resolved by Subscriber.

4.0 Subscriber Obligations.
4.1 Subscriber will (a) comply with all applicable laws, statutes, regulations and ordinances, (b) only use the Services for legitimate business purposes which may include sending and receiving business and personal email or Web Content by its employees, and (c) not use the Services to transmit Spam, Malware or Circumvent any third-party licensing requirements.
4.2 Subscriber must (a) have the authority, rights, or permissions to use all servers registered to the Services, (b) obtain any necessary consents from its management.
4.3 Subscriber will defend, indemnify and hold SoldaTo Entities harmless against any loss, damage or costs (including settlement costs and reasonable attorneys’ fees) incurred in connection with any claims, demands, suits, or proceedings (“Claims”) made or brought against SoldaTo Entities by a third party alleging or related to Subscriber’s (i) violation of its obligations in this Agreement; (ii) infringement of intellectual property rights; (iii) civil or criminal offenses; (iv) transmission or posting of obscene, indecent, or pornographic materials; (v) transmission or posting of any material which is slanderous, defamatory, offensive or abusive..

5.0 Intellectual Property Rights. The Services and all related intellectual property rights are the exclusive property of SoldaTo or its licensors. All right, title and interest in and to the Services, any modifications, translations, or derivatives thereof, even if unauthorized, and all applicable rights in patents, copyrights, trade secrets, trademarks and all intellectual property rights in the Services remain exclusively with SoldaTo or its licensors. The Services are valuable, proprietary, and unique, and Subscriber agrees to be bound by and observe the proprietary nature of the Services. The Services contain material that is protected by patent, copyright and trade secret law, and by international treaty provisions. Subscriber may not remove any proprietary notices of SoldaTo or any third party. The Services include software products licensed from third parties. Such third parties have no obligations or liability to Subscriber under this Agreement but are third party beneficiaries of this Agreement. All rights not granted to Subscriber in this Agreement are reserved to SoldaTo. No ownership of the Services passes to Subscriber. SoldaTo may make changes to the Services at any time without notice. Except as otherwise expressly provided, SoldaTo grants no express or implied right under SoldaTo patents, copyrights, trademarks, or other intellectual property rights.

6.0 Protection and Restrictions.
6.1 Each party (the “Disclosing Party”) may disclose to the other (the “Receiving Party”) certain confidential technical and business information which the Disclosing Party desires the Receiving Party to treat as confidential. “Confidential Information” means any information disclosed by either party to the other party, either directly or indirectly, in writing, orally, electronically or by inspection of tangible objects (including without limitation documents, prototypes, equipment, technical data, trade secrets and know-how, product plans, services, suppliers, customer lists and customer information, prices and costs, markets, software, databases, developments, inventions, processes, formulas, technology, employee information, designs, drawings, engineering, hardware configuration information, marketing, licenses, finances, budgets and other business information), which is designated as “Confidential,” “Proprietary” or some similar designation at or prior to the time of disclosure, or which should otherwise reasonably be considered confidential by the Receiving Party. Confidential Information may also include information disclosed to a Disclosing Party by third parties. Confidential Information shall not, however, include any information which the Receiving Party can document (i) was publicly known and made generally available prior to the time of disclosure by the Disclosing Party or an authorized third party; (ii) becomes publicly known and made generally available after disclosure through no action or inaction of the Receiving Party in violation of any obligation of confidentiality; (iii) is already in the possession of the Receiving Party at the time of disclosure; (iv) is lawfully obtained by the Receiving Party from a third party without a breach of such third party’s obligations of confidentiality; or (v) is independently developed by the Receiving Party without use of or reference to the Disclosing Party’s Confidential Information.
6.2 Subscriber will take all reasonable steps to safeguard the Services to ensure that no unauthorized person has access and that no unauthorized copy, publication, disclosure or distribution, in any form is made. The Services contain valuable, confidential information and trade secrets and unauthorized use or copying is harmful to SoldaTo. Subscriber may not directly or indirectly transfer, assign, publish, display, disclose, rent, lease, modify, loan, distribute, or create derivative works based on the Services or any part thereof. Subscriber may not reverse engineer (except as required by law in order to ensure interoperability), decompile, translate, adapt, or disassemble the Services, nor shall Subscriber attempt to create the source code from the object code for the Software. Any third party software included in the Services may only be used in conjunction with the Services, and not independently from the Services. Subscriber may not, and shall not allow third parties to, publish, distribute or disclose the results of any benchmark tests performed on the Services without SoldaTo’s prior written approval. Subscriber understands that Office 365 Online is a Microsoft service and use of Microsoft 365 Office Online is subject to Microsoft’s terms of use, licensing and privacy policies. Subscriber is solely responsible to ensure they are fully licensed for all SoldaTo users utilizing Office 365 Online and that they are not in violation of any Microsoft licenses, terms, conditions, laws, rules and/or regulations.

7.0 Limited Warranty.
7.1 For the duration of the Subscription Term, SoldaTo warrants that Services will operate in substantial conformance with the then current SoldaTo published documentation under normal use. SoldaTo does not warrant that: (A) the Services will be free of defects, (ii) satisfy Subscriber’s requirements, (iii) operate without interruption or error, (iv) always allow or block access to the transmission of all desired connections, Malware, applications and/or files, or (v) identify every transmission or file that should potentially be allowed or blocked.
7.2 SoldaTo will use reasonable efforts to remedy any significant non-conformance in Services which is reported to SoldaTo and that SoldaTo can reasonably identify and confirm. SoldaTo at its discretion will repair or replace any such non-conforming or defective Services, or refund a pro-rata portion of the unused Subscription Fees paid for the remainder of the then current term. This paragraph sets forth Subscriber’s sole and exclusive remedy and SoldaTo’s entire liability for any breach of warranty or other duty related to the Services. Any unauthorized modification of the Services, tampering with the Services, use of the Services inconsistent with the accompanying documentation, or related breach of this Agreement voids the warranty. EXCEPT AS EXPLICITLY STATED AND TO THE EXTENT ALLOWED BY LAW, THERE ARE NO OTHER WARRANTIES, EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO, THE IMPLIED WARRANTIES OF MERCHANTABILITY, NON-INFRINGEMENT, TITLE OR FITNESS FOR A PARTICULAR PURPOSE WITH RESPECT TO THE SERVICES. YOU ACKNOWLEDGE AND AGREE THAT YOU HAVE NOT RELIED ON ANY WARRANTIES.

8.0 Limitation of Liability. EXCEPT AS REQUIRED UNDER APPLICABLE LAW, SOLDATO ENTITIES, WILL NOT BE LIABLE FOR ANY DIRECT, INDIRECT, CONSEQUENTIAL, SPECIAL, PUNITIVE OR INCIDENTAL DAMAGES, WHETHER FORESEEABLE OR UNFORESEEABLE, ARISING OUT OF OR RELATED TO THIS AGREEMENT INCLUDING, BUT NOT LIMITED TO CLAIMS FOR LOSS OF DATA, GOODWILL, OPPORTUNITY, REVENUE, PROFITS, OR USE OF THE SERVICES, INTERRUPTION IN USE OR AVAILABILITY OF DATA, STOPPAGE OF OTHER WORK OR IMPAIRMENT OF OTHER ASSETS, PRIVACY, ACCESS TO OR USE OF ANY ADDRESSES, EXECUTABLES OR FILES THAT SHOULD HAVE BEEN LOCATED OR BLOCKED, NEGLIGENCE, BREACH OF CONTRACT, TORT OR OTHERWISE AND THIRD PARTY CLAIMS, EVEN IF SOLDATO HAS BEEN ADVISED OF THE POSSIBILITY OF SUCH DAMAGES. EXCEPT AS REQUIRED UNDER APPLICABLE LAW, IN NO EVENT WILL SOLDATO’S AGGREGATE LIABILITY ARISING OUT OF OR RELATED TO THIS AGREEMENT EXCEED THE TOTAL AMOUNT ACTUALLY PAID TO SOLDATO FOR THE APPLICABLE SERVICES OVER THE PRECEDING 12 MONTH PERIOD PRIOR TO THE EVENT OUT OF WHICH THE CLAIM AROSE FOR THE SERVICES THAT DIRECTLY CAUSED THE LIABILITY.

9.0 Termination. This Agreement is effective until the end of the Subscription Term, or until terminated by either party. Service evaluation subscriptions are available for a period of up to thirty (30) days and are subject to the terms and conditions of this Agreement. Evaluation subscriptions may only be used to evaluate and facilitate Subscriber’s decision to purchase a subscription to Services. At the end of the evaluation period, Subscriber must either pay the applicable Subscription Fees or this Agreement terminates as related to the evaluation. Subscriber’s continued use of the Services after an evaluation period is subject to this Agreement. Subscriber may terminate this Agreement at any time upon notice to SoldaTo’s address for all written notices required under this Agreement as listed below (“Notice Address”), or by emailing support@vendor.example.
Notice Address:
SoldaTo, LLC
PO Box 0000
Sampletown, ST 00000
However in no event shall Subscriber be entitled to a refund of any prepaid or other fees. SoldaTo may terminate this Agreement if SoldaTo finds that Subscriber has violated the Agreement. Upon notification of termination by either party, Subscriber must uninstall any Software, cease using and destroy or return all copies of the Services to SoldaTo, and certify in writing that all known copies thereof, including backup copies, have been destroyed. Sections 1, 5-9, and 13 shall survive the termination of this Agreement.

10.0 Data Privacy. Subscriber will comply with all applicable laws and regulations, including those of other jurisdictions that may apply to Subscriber, concerning the protection of personal data. Subscriber must obtain any required employee consents addressing the interception, reading, copying or filtering of documents. Neither party will use any data obtained via the Service for any unlawful purpose.

11.0 Government Restricted Rights. The Services are provided with “RESTRICTED RIGHTS.” Use, duplication, or disclosure by the U.S. Government is subject to restrictions as set forth in FAR52.227-14 and DFAR252.227-7013 et seq. or its successor. Use of the Services by the U.S. Government constitutes acknowledgment of SoldaTo’s proprietary rights therein.

12.0 Export. Certain Services are subject to export controls of the United States and other countries (“Export Controls”). Export or diversion in violation of U.S. law is prohibited. U.S. law prohibits export or re-export of the software or technology to specified countries or to a resident or national of those countries (“Prohibited Country” or “Prohibited Countries”). It also prohibits export or re-export of the software or technology to any person or entity on the U.S. Department of Commerce Denied Persons List, Entities List or Unverified List; the U.S. Department of State Debarred List; or any of the lists administered by the U.S. Department of Treasury, including lists of Specially Designated Nationals, Specially Designated Terrorists or Specially Designated Narcotics Traffickers (collectively, the “Lists”). U.S. law also prohibits use of the software or technology with chemical, biological or nuclear weapons, or with missiles (“Prohibited Uses”). Subscriber represents and warrants that it is not located in, or a resident or national, of any Prohibited Country; that it is not on any Lists; that it will not use the software or technology for any Prohibited Uses; and that it will comply with Export Controls.

13.0 General. For the purposes of customer service, technical support, and as a means of facilitating interactions with its subscribers, SoldaTo may periodically send Subscriber messages of an informational or advertising nature via email, and provide account information to related third-parties. Subscriber may choose to “opt-out” of receiving these messages or information sharing by sending an email to support@vendor.example requesting the opt-out. Subscriber acknowledges and agrees that by sending such email and “opting out” it will not receive emails containing messages concerning upgrades and enhancements to Services. However, SoldaTo may still send emails of a technical nature. Subscriber acknowledges that SoldaTo may use Subscriber’s company name only in a general list of SoldaTo customers. SoldaTo owns any suggestions, ideas, enhancement requests, feedback, or recommendations provided by Subscriber relating to the Services. Subscriber may not transfer any of Subscriber’s rights to use the Services or assign this Agreement to another person or entity, without first obtaining prior written approval from SoldaTo. Any dispute arising out of or relating to this Agreement or the breach thereof shall be governed by the federal laws of the United States and the laws of the State of North Carolina, USA; without regard to or application of choice of laws, rules or principles. Both parties hereby consent to the exclusive jurisdiction of the state and federal courts in North Carolina, USA, for all claims. The parties expressly waive any objections or defense based upon lack of personal jurisdiction or venue. The application of Uniform Computer Information Transactions Act (UCITA), the Uniform Commercial Code (UCC) or the United Nations Convention on Contracts for the International Sale of Goods is expressly excluded. Except for payment of fees, neither party will be liable for any delay or failure in performance to the extent the delay or failure is caused by events beyond the party’s reasonable control, including, fire, flood, acts of God, explosion, war or the engagement of hostilities, strike, embargo, labor dispute, government requirement, civil disturbances, civil or military authority, disturbances to the Internet, and inability to secure materials or transportation facilities. This Agreement constitutes the entire agreement between the parties regarding the subject matter herein and the parties have not relied on any promise, representation, or warranty, express or implied, that is not in this Agreement. Any waiver or modification of this Agreement is only effective if it is in writing and signed by both parties or posted by SoldaTo at https://www.vendor.example/terms-of-service. The waiver or failure of a party to exercise in any respect any rights provided for in this Agreement shall not be deemed a waiver of any further right under this Agreement. If any provision of this Agreement is declared by a court of competent jurisdiction to be invalid, illegal, or unenforceable, such provision shall be severed from this Agreement and the other provisions shall remain in full force and effect, if part of this Agreement is found invalid or unenforceable by a court of competent jurisdiction, the remainder of this Agreement shall be interpreted so as reasonably to affect the intention of the parties. SoldaTo is not obligated under any other agreements unless they are in writing and signed by an authorized representative of SoldaTo.";
            // The designer sets the box to Multiline, so the line breaks in the verbatim string
            // show as separate lines.
            LicenseAgreementTextBox.Text = licenseAgreement;
            LicenseAgreementTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            LicenseAgreementTextBox.ReadOnly = true;
        }

        /// <summary>
        /// Puts the wizard into its finished state: the progress bar is filled, and Install and
        /// Cancel are replaced by Exit, which the designer places where Cancel was. Exit closes
        /// without the cancel prompt, unlike Cancel.
        /// </summary>
        private void ShowExitButton()
        {
            this.progressBar.Value = this.progressBar.Maximum;
            this.Exit.Visible = true;
            this.Install.Visible = false;
            this.Cancel.Visible = false;
        }

        /// <summary>
        /// The second and last install stage. It applies the options to a new BLL.Installer, runs
        /// InstallStep2, makes sure the WebView2 runtime exists and shows the result. In silent
        /// mode it also configures the client and closes the form. Any exception is logged and
        /// shown as the generic error, so callers never see it thrown.
        /// </summary>
        private void InstallStep2()
        {
            try
            {
                // A new instance does not share state with the one used in Install_Click, so every
                // option is applied again before InstallStep2.
                var installer = new BLL.Installer(isSilent);
                if (isSilent)
                {
                    // Silent mode passes all fields, including server URL, user mode and drive
                    // letter, in one call. The order of arguments differs from SilentInstall's
                    // parameter order and must match this method's signature.
                    installer.SetMwdCommandLineArgumentsForSilentInstall(_serverUrl, _userMode, _driveLetter, _mapAtStartUp, _rememberMe, _showRecentFilesAndFolders, _openOfficeFilesWithRALTEZAClient, _showExplorer, _enableDlp, _createShortcut, _addExplorerMenu, _cacheExpiresIn, _cacheItemsExpireIn, _timeoutRequestIn);
                }
                else
                {
                    // The interactive path reads the Office checkbox at this moment, so its state
                    // when the install runs wins over any earlier field value. Server URL, user
                    // mode and drive letter are not sent on this path.
                    installer.EnableDlp(this._enableDlp);
                    _openOfficeFilesWithRALTEZAClient = chkOpenOfficeFilesWithClient.Checked ? bool.TrueString : bool.FalseString;
                    installer.SetOpenOfficeFiles(_openOfficeFilesWithRALTEZAClient);
                    installer.SetCreateShortcut(_createShortcut);
                    installer.SetAddExplorerMenu(_addExplorerMenu);
                    installer.SetCacheExpiresIn(_cacheExpiresIn);
                    installer.SetCacheItemsExpireIn(_cacheItemsExpireIn);
                    installer.SetTimeoutRequestIn(_timeoutRequestIn);

                }

                // The result is kept and only examined after the WebView2 step, so the runtime
                // check runs even when the main install failed.
                var installationResult = installer.InstallStep2();


                if (!installer.IsWebView2Installed())
                {
                    // The flag is only raised here. When the runtime was already present, it keeps
                    // its initial false.
                    edgeInstallFailed = !installer.InstallEdgeWebView2();

                }
                else
                {
                    Trace.TraceInformation("Edge runtime already installed");
                }


                if (!isSilent)
                {
                    // Brings the wizard above other windows so the user sees the outcome after the
                    // long install step.
                    TopMost = true;
                }

                if (installationResult.Success)
                {
                    // A successful install can still need a reboot. In that case the user is told
                    // to restart and gets only the Exit button.
                    if (installationResult.RebootRequiredAfterInstallation)
                    {
                        this.progressLabel.Text = "First part of installation is completed. Please restart your computer to complete installation.";

                        ShowExitButton();
                    }
                    else
                    {
                        // Without a reboot, every button is hidden except btnReminder ("Next"),
                        // which opens the reminder panel. Closing the window at this point still
                        // goes through the cancel prompt, because allowExitWithoutConfirmation is
                        // still false.
                        progressLabel.Text = "Installation is completed.";
                        this.progressBar.Value = this.progressBar.Maximum;
                        this.Continue.Visible = false;
                        this.Install.Visible = false;
                        this.Cancel.Visible = false;
                        this.Exit.Visible = false;
                        this.btnReminder.Visible = true;

                    }
                }
                else
                {
                    // A failed result shows the log path and ends the wizard with Exit. In silent
                    // mode the block below still runs.
                    this.progressLabel.Text = string.Format("Unexpected error! Please provide log files ({0}) to help resolve this error.", LogPath);

                    ShowExitButton();
                }


                if (isSilent)
                {
                    // Silent mode writes the client settings after the install attempt. This
                    // happens whatever the result was.
                    installer.ConfigureMWDClient(_serverUrl, _userMode, _driveLetter, _mapAtStartUp, _rememberMe, _showRecentFilesAndFolders, _showExplorer, _addExplorerMenu, _cacheExpiresIn, _cacheItemsExpireIn, _timeoutRequestIn);
                    // Any non-empty URL triggers the logo download from that server.
                    if (_serverUrl.Length > 0)
                    {
                        installer.PullLogoFromServer(_serverUrl);
                    }
                }
                // Logo image
                var raltezaLogoFullPath = Path.Combine(MWDGlobals.SoldaToLogo, "logoImage.png");
                // The logo folder is created if missing so the file below can be written.
                if (!Directory.Exists(MWDGlobals.SoldaToLogo))
                {
                    Directory.CreateDirectory(MWDGlobals.SoldaToLogo);

                }
                // When no logo has been downloaded or left from before, a zero-length file is
                // written so the file exists for GrantAccess. A write failure is only logged, and
                // the File.Exists check after it then skips the permission change.
                if (!File.Exists(raltezaLogoFullPath))
                {
                    byte[] content = new byte[0];
                    try
                    {
                        using (BinaryWriter bw = new BinaryWriter(File.OpenWrite(raltezaLogoFullPath)))
                        {
                            bw.Write(content);
                        }
                    }
                    catch (Exception ex)
                    {
                        //Logging for the exception
                        Log.LogException(ex);

                    }
                }
                if (File.Exists(raltezaLogoFullPath))
                {
                    GrantAccess(raltezaLogoFullPath);
                }


                // Map At Startup
                if (isSilent)
                {
                    // TryParse leaves mapAtStartup false on any text other than "True" or "False"
                    // (case-insensitive), so "None" skips mapping.
                    var setMapAtStartup = bool.TryParse(_mapAtStartUp, out bool mapAtStartup);
                    if (mapAtStartup)
                    {
                        installer.MapClientAtStartUp();
                    }
                    // Silent runs always end here on the normal path; interactive runs stay open
                    // for the user.
                    Exit_Click(Exit, System.EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                //Logging for the exception
                Log.LogException(ex);

                // Reached for any exception thrown in the steps above. The user sees the same
                // message as a failed install result.
                this.progressLabel.Text = string.Format("Unexpected error! Please provide log files ({0}) to help resolve this error.", LogPath);

                ShowExitButton();
                // A silent run must not be left waiting on the cancel prompt, so it closes through
                // Exit_Click.
                if (isSilent)
                {
                    Exit_Click(Exit, System.EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// This and the next two setters only store the value. InstallStep2 passes it to the
        /// installer on both the silent and the interactive path.
        /// </summary>
        internal void SetCacheExpiresIn(string cacheExpiresIn)
        {
            _cacheExpiresIn = cacheExpiresIn;
        }

        internal void SetCacheItemsExpireIn(string cacheItemsExpireIn)
        {
            _cacheItemsExpireIn = cacheItemsExpireIn;
        }

        internal void SetTimeoutRequestIn(string timeoutRequestIn)
        {
            _timeoutRequestIn = timeoutRequestIn;
        }

        /// <summary>
        /// Adds one Allow rule for the Authenticated Users SID to the path's access control list.
        /// The rule grants read and write of data, attributes and extended attributes, plus read of
        /// permissions. Existing rules are kept; this only adds. The inheritance flags are
        /// container and object inherit with NoPropagateInherit, and the path is opened through
        /// DirectoryInfo.
        /// </summary>
        private void GrantAccess(string fullPath)
        {
            DirectoryInfo dInfo = new DirectoryInfo(fullPath);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), FileSystemRights.ReadData | FileSystemRights.WriteData | System.Security.AccessControl.FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.NoPropagateInherit, System.Security.AccessControl.AccessControlType.Allow));


            // Writes the changed list back to the file system. Without this call the new rule
            // exists only in the in-memory DirectorySecurity object.
            dInfo.SetAccessControl(dSecurity);


        }

        #endregion

        #region Helper/Presentation Methods
        /// <summary>
        /// Switches to the progress view. Install stays visible but disabled, so it cannot be
        /// pressed again while the install runs on the UI thread.
        /// </summary>
        private void ShowPanelProgress()
        {
            this.panelLicenseAgreement.Hide();
            this.panelMessage.Hide();
            this.panelAdvanced.Hide();
            this.panelProgress.Visible = true;
            this.panelProgress.Show();
            this.Continue.Visible = false;
            this.Install.Visible = true;
            this.Install.Enabled = false;

        }

        /// <summary>
        /// Shows the advanced-options checkboxes. Install is re-enabled and made the Enter-key
        /// button, because this panel is where the user starts the install after choosing options.
        /// </summary>
        private void ShowPanelAdvanced()
        {
            this.panelLicenseAgreement.Hide();
            this.panelMessage.Hide();
            this.panelAdvanced.Visible = true;
            this.panelAdvanced.Show();
            this.panelAdvanced.BringToFront();
            this.Continue.Visible = false;
            this.Install.Visible = true;
            this.Install.Enabled = true;
            this.AcceptButton = Install;
        }

        private void ShowPanelMessage(string message)
        {
            this.labelMessage.Text = message;
            this.panelLicenseAgreement.Hide();
            this.panelProgress.Hide();
            this.panelMessage.BringToFront();
            this.panelMessage.Visible = true;
            this.panelMessage.Show();
            this.labelMessage.Visible = true;
            this.Continue.Visible = true;
            this.Install.Visible = false;
        }

        /// <summary>
        /// Final screen after a successful install without a reboot. It reuses panelMessage and
        /// adds link labels at runtime, each placed 10 pixels below its label. btnReminder is
        /// hidden at the end, so it runs only once.
        /// </summary>
        private void ShowReminderPanel()
        {
            this.WelcomeLabel.Text = "SoldaTo Client Setup Completed";
            this.labelMessage.Text = "Reminder: Set any Antivirus software to exclude SoldaTo Program and mapped drive folders";

            LinkLabel lnkLabel = new LinkLabel();
            lnkLabel.Text = "Support Article";
            // This handles Click, not LinkClicked, so a click anywhere on the label opens the
            // support page through the shell.
            lnkLabel.Click += (o, e) =>
            {
                ((LinkLabel)o).LinkVisited = true;
                Process.Start("https://www.vendor.example/support/desktop-clients-admin/");
            };
            // The message label is AutoSize, so its Height after the new text sets where the link
            // goes.
            lnkLabel.Top = labelMessage.Top + labelMessage.Height + 10;
            lnkLabel.Left = labelMessage.Left;

            labelMessage.Parent.Controls.Add(lnkLabel);

            // Only when WebView2 failed to install: the hidden designer warning label is filled
            // and shown, and a second link goes under it.
            if (this.edgeInstallFailed)
            {
                this.lblWarning.Text = "Warning: Microsoft Edge WebView installation is incomplete. Please visit www.vendor.example/support for additional information.";
                this.lblWarning.Visible = true;
                
                lnkLabel = new LinkLabel();
                lnkLabel.Text = "Support";
                lnkLabel.Click += (o, e) =>
                {
                    ((LinkLabel)o).LinkVisited = true;
                    Process.Start(new ProcessStartInfo { FileName = "https://www.vendor.example/support/microsoft-edge-webview2/#Edge_WebView_did_not_install_correctly_what_should_I_do", UseShellExecute = true });
                };
                lnkLabel.Top = lblWarning.Top + lblWarning.Height + 10;
                lnkLabel.Left = lblWarning.Left;

                lblWarning.Parent.Controls.Add(lnkLabel);
            }

            // panelAdvanced is not hidden here. BringToFront puts panelMessage above it, since all
            // panels can share the same spot.
            this.panelLicenseAgreement.Hide();
            this.panelProgress.Hide();
            this.panelMessage.BringToFront();
            this.panelMessage.Visible = true;
            this.panelMessage.Show();
            this.labelMessage.Visible = true;
            this.btnReminder.Visible = false;
            // Ends on Exit, so closing from here skips the cancel prompt.
            ShowExitButton();
        }
        #endregion

        #region Event Handlers & Co
        /// <summary>
        /// Starts the install. It is called by the Install button and directly by SilentInstall. It
        /// makes sure no MappedDrive client process is running, runs InstallStep1 and then picks
        /// one of three outcomes. Every failure path shows Exit, and in silent mode it also closes
        /// the form.
        /// </summary>
        private void Install_Click(object sender, EventArgs e)
        {
            try
            {
                Trace.TraceInformation("Install_Click");
                // The progress helper is tied to this form's bar and label before any step reports
                // progress.
                BLL.ProgressBar.Init(progressBar, progressLabel);
                ShowPanelProgress();

                //Report we are about to start processing
                progressLabel.Text = string.Format("{0} Processes running...", "SoldaTo Client for Windows");
                //Check if MapDrive instances are running
                if (!IsMapDriveClientInstanceClosed())
                {
                    //Map Drive instances are running
                    progressLabel.Text = string.Format("{0} Processes is running", "SoldaTo Client for Windows");

                    // Silent mode never shows the dialog. OK is assumed, so running client
                    // processes are always killed.
                    DialogResult dialogResult = DialogResult.OK;
                    if (!isSilent)
                    {
                        dialogResult = MessageBox.Show("RALTEZA Client is running in the background, would you like the installer to close it?", "SoldaTo", MessageBoxButtons.OKCancel);
                    }

                    if (dialogResult == DialogResult.OK)
                    {

                        progressLabel.Text = string.Format("{0} Closing background process", "SoldaTo Client for Windows");
                        //Close Map Drive instances
                        if (!CloseAllMapDriveInstances())
                        {
                            //Map Drive instances yet to be closed
                            ShowExitButton();
                            progressLabel.Text = "Please close any working instances of RALTEZA Client and start installer again.";
                            if (isSilent)
                            {
                                Exit_Click(Exit, EventArgs.Empty);
                            }
                            return;
                        }
                    }
                    else
                    {
                        ShowExitButton();
                        progressLabel.Text = "Please close any working instances of RALTEZA Client and start installer again.";
                        if (isSilent)
                        {
                            Exit_Click(Exit, EventArgs.Empty);
                        }
                        return;
                    }
                }

                // Options come from the fields at this moment. Set them through the setters or
                // checkboxes before this point.
                var installer = new BLL.Installer(isSilent);
                installer.EnableDlp(this._enableDlp);
                installer.SetCreateShortcut(this._createShortcut);
                installer.SetAddExplorerMenu(this._addExplorerMenu);
                BLL.Installer.InstallStep1Reponse installationStep1Response = installer.InstallStep1();

                // Three outcomes. Success without reboot goes on to InstallStep2. An unsuccessful
                // step reports running processes, even if a reboot was also flagged. A successful
                // step that needs a reboot asks the user to restart and run the installer again.
                if (!installationStep1Response.RebootRequiredToContinueInstallation && installationStep1Response.InstallStepFinishedSuccesfully)
                {
                    //Last step of install
                    InstallStep2();
                    // Runs after InstallStep2 returns, even when that step reported an error,
                    // because InstallStep2 handles its own exceptions. "None" or other unparsable
                    // text turns into false.
                    bool.TryParse(_showRecentFilesAndFolders, out bool showRecentFilesAndFolders);
                    WinReg.FrequentlyUsedFilesAndFolders(showRecentFilesAndFolders);

                }
                else if (!installationStep1Response.InstallStepFinishedSuccesfully)
                {
                    progressLabel.Text = string.Format("{0} Processes still running. Please close them and start the setup again.", "SoldaTo Client for Windows");
                    ShowExitButton();
                    if (isSilent)
                    {
                        Exit_Click(Exit, EventArgs.Empty);
                    }

                }
                else
                {
                    progressLabel.Text = "Please restart your computer and start installer again.";
                    ShowExitButton();
                    if (isSilent)
                    {
                        Exit_Click(Exit, EventArgs.Empty);
                    }

                }
            }
            catch (Exception ex)
            {
                //Logging for the exception
                Log.LogException(ex);

                progressLabel.Text = string.Format("Unexpected error! Please provide log files ({0}) to help resolve this error.", LogPath);

                ShowExitButton();
                if (isSilent)
                {
                    Exit_Click(Exit, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Runs tasklist through cmd.exe in a hidden window, filtered to the client's image name,
        /// and inspects the captured output.
        /// </summary>
        private bool IsMapDriveClientInstanceClosed()
        {
            //Fetch Output from tasklist
            Process p = new Process();
            ProcessStartInfo info = new ProcessStartInfo();
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.FileName = "cmd.exe";
            info.Arguments = "/C tasklist /fi \"imagename eq MappedDrive.Client.Windows.Desktop.exe\"";
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            p.StartInfo = info;
            p.Start();
            // Reading all of standard output before WaitForExit keeps the child from blocking on a
            // full output pipe.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();

            // A match is printed as a table whose header has a PID column, so either substring
            // means the client is still running. Only output with neither counts as closed.
            return !output.Contains("MappedDrive.Client.Window") && !output.Contains("PID");
        }

        /// <summary>
        /// Force-kills every process with the client's image name through taskkill /F /IM. It
        /// returns true only on exit code 0. Output is read only to drain the pipe before waiting.
        /// </summary>
        private bool CloseAllMapDriveInstances()
        {
            Process p = new Process();
            ProcessStartInfo info = new ProcessStartInfo();
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.FileName = "cmd.exe";
            info.Arguments = "/C taskkill /F /IM MappedDrive.Client.Windows.Desktop.exe";
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            p.StartInfo = info;
            p.Start();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();

            return p.ExitCode == 0;
        }

        /// <summary>
        /// Every close passes through here. Unless Exit_Click set the flag, the user must confirm.
        /// The message format indexes the product name as {1} and the version as {0}, so the name
        /// comes first in the text.
        /// </summary>
        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!allowExitWithoutConfirmation)
            {
                var installer = new BLL.Installer(isSilent);
                string productVersion = installer.GetVersion();
                if (MessageBox.Show(this, string.Format("Are you sure you want to cancel {1} {0} installation?", productVersion, "SoldaTo"), string.Format("{1} {0}", productVersion, "SoldaTo"), MessageBoxButtons.YesNo) == DialogResult.No)
                {
                    // Answering No cancels the close and the wizard stays where it was.
                    e.Cancel = true;
                }
                else
                {
                    // Answering Yes cancels any pending operation registered with
                    // OutstandingOperation, and the form then closes.
                    OutstandingOperation.CancelOutstandingOperation();
                }
            }
        }

        private void Cancel_Click(object sender, EventArgs e)
        {
            // Does not set allowExitWithoutConfirmation, so this close always asks for
            // confirmation.
            Close();
        }

        private void Exit_Click(object sender, EventArgs e)
        {
            // The flag must be set before Close, because Close raises FormClosing synchronously
            // and that handler reads the flag.
            allowExitWithoutConfirmation = true;
            Close();
        }

        /// <summary>
        /// Continue is normally visible only while the advanced box is ticked, which leads to the
        /// advanced panel. The other branch goes straight to InstallStep2 and skips Install_Click's
        /// process check and InstallStep1.
        /// </summary>
        private void Continue_Click(object sender, EventArgs e)
        {
            Trace.TraceInformation("Continue_Click");
            if (this.chkShowAdvancedOptions.Checked)
            {
                ShowPanelAdvanced();
            }
            else
            {
                ShowPanelProgress();
                InstallStep2();
            }
        }

        private void LicenseAgreementCheckBox_CheckedChanged_1(object sender, EventArgs e)
        {
            // Unticking the license box disables both buttons again. The two always share one
            // state.
            Continue.Enabled = Install.Enabled = LicenseAgreementCheckBox.Checked;
        }

        private void AdvancedOptionsCheckBox_CheckedChanged_1(object sender, EventArgs e)
        {
            // Install and Continue sit at the same spot. The checkbox decides which one is shown,
            // and the Enter key follows the visible one.
            Continue.Visible = chkShowAdvancedOptions.Checked;
            Install.Visible = !chkShowAdvancedOptions.Checked;
            this.AcceptButton = Install.Visible ? Install : Continue;
        }

        private void chkEnableDlp_CheckedChanged(object sender, EventArgs e)
        {
            // Keeps the field as the exact string "True" or "False" that BLL.Installer.EnableDlp
            // receives.
            this._enableDlp = this.chkEnableDlp.Checked ? bool.TrueString : bool.FalseString;
        }

        private void chkCreateShortcut_CheckedChanged(object sender, EventArgs e)
        {
            // Same normalization for the shortcut option, read later by SetCreateShortcut on the
            // installer.
            this._createShortcut = this.chkCreateShortcut.Checked ? bool.TrueString : bool.FalseString;
        }

        #endregion

        private void WelcomeLabel_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Asks only when the box becomes ticked after construction. Answering No unticks it; that
        /// raises this handler again with Checked false, so no second dialog appears. Unticking
        /// never asks.
        /// </summary>
        private void chkOpenOfficeFilesWithClient_CheckedChanged(object sender, EventArgs e)
        {
            if (this.chkOpenOfficeFilesWithClient.Checked && this.suppressCheckChanged == false)
            {
                var result = MessageBox.Show("Are you sure you want all office files to open in Office Online instead of locally", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (result == DialogResult.No)
                {
                    this.chkOpenOfficeFilesWithClient.Checked = false;
                }
            }
        }

        private void btnReminder_Click_1(object sender, EventArgs e)
        {
            // btnReminder is shown only after a successful install that needs no reboot, and
            // ShowReminderPanel hides it again.
            ShowReminderPanel();
        }
    }
}
