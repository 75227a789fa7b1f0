/*
 * Supplies user-interface text by three-digit string key, building a shared table once on first
 * lookup and rebuilding it after the language file changes. GetValue creates the static Dictionary
 * when it is null, fills it with built-in English defaults through AddDefaultItems, then reads a
 * language file from a lang folder beside the application and replaces the default values whose
 * keys it recognizes. Later lookups read the cached Dictionary directly. Setting LanguageFile
 * stores the new file name, sets Dictionary to null so the next GetValue call reloads, and calls
 * Invalidate on the Translator instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using WindowsFirewallControl.Converters;

namespace WindowsFirewallControl.Services
    {
    /// <summary>
    /// All state is static, so every caller in the process shares one language table and one
    /// selected file name; nothing here creates instances.
    /// </summary>
    class TranslationService
        {
        #region Static members

        #region Public methods

        /// <summary>
        /// Get the text associated with a specific language element
        /// </summary>
        /// <param name="key">The lookup key for the requested text</param>
        internal static string GetValue(string key)
            {
            // A null Dictionary is the only trigger for loading, both on first use and after
            // LanguageFile is set. Once it is non-null it is never rebuilt here, even if the file
            // on disk changes.
            if (Dictionary == null)
                {
                // The table is created before AddDefaultItems runs because that method adds
                // straight into this field; it must be new and empty, or the first repeated key
                // would make Add throw.
                Dictionary = new Dictionary<string, string>();

                // Populate language dictionary
                AddDefaultItems();

                // Takes the folder of App.ApplicationLocation and appends "lang" and the file
                // name. For a location of C:\Apps\Wfc\wfc.exe and the default name this gives
                // C:\Apps\Wfc\lang\wfcEN.lng. Path.GetDirectoryName returns null for a null or
                // root path, and then App.AppDefaultInstallationFolder is used as the base
                // instead.
                string file = Path.Combine(Path.GetDirectoryName(App.ApplicationLocation) ?? App.AppDefaultInstallationFolder, "lang", LanguageFile);
                // With no file present the table keeps only the built-in English defaults, and no
                // error is reported to the caller.
                if (File.Exists(file))
                    {
                    // The using block closes the reader even when a read throws. An exception
                    // still leaves GetValue, but Dictionary is already non-null by then, so later
                    // calls use whatever defaults and overrides were loaded and do not try the
                    // file again.
                    using (StreamReader sr = new StreamReader(file))
                        {
                        string line;
                        // ReadLine returns null only at end of file, so each physical line is read
                        // exactly once, in file order.
                        while ((line = sr.ReadLine()) != null)
                            {
                            // Blank or whitespace-only lines are skipped, and so is any line whose
                            // first character is a slash. The check looks at the untrimmed line,
                            // so an indented "// note" is not skipped here; it goes on to the
                            // split, where it is usually dropped because it holds no single '=' or
                            // its key is unknown.
                            if (string.IsNullOrWhiteSpace(line) || line[0] == '/') continue;
                            // Splitting on every '=' means a line needs exactly one '=' to be
                            // used. For "045 = Continue? a=b" the split gives three parts, the
                            // line is ignored, and key 045 keeps its English default.
                            string[] keyValue = line.Split('=');
                            // Lines with no '=' give one part and lines with several give more
                            // than two; both are ignored.
                            if (keyValue.Length == 2)
                                {
                                // Spaces around the key are removed, so "001 = Oui" and "001=Oui"
                                // set the same entry. Keys compare exactly, case-sensitive and
                                // with leading zeros, so "1" does not match "001".
                                string k = keyValue[0].Trim();
                                // Trimming removes spaces at both ends, so a value cannot start or
                                // end with a space through the file.
                                string v = keyValue[1].Trim();
                                // Only keys already added by AddDefaultItems can be set, so a file
                                // cannot add keys, and an entry whose value trims to empty keeps
                                // its English default. When a key appears twice in the file, the
                                // later line wins because each match overwrites the current value.
                                if (Dictionary.ContainsKey(k) && v.Length > 0)
                                    {
                                    // The indexer replaces the default value in place; the key set
                                    // stays exactly the one built by AddDefaultItems.
                                    Dictionary[k] = v;
                                    }
                                }
                            }
                        }
                    }
                }

            // return requested value
            if (!Dictionary.ContainsKey(key))
                {
                // An unknown key gives null rather than an exception or the key itself, so callers
                // must handle null, for example for a number with no default such as "014" or
                // "020".
                return null;
                }
            // Returns either the file's text for this key or, when the file had no usable line for
            // it, the English default.
            return Dictionary[key];
            }

        /// <summary>
        /// Fills the empty table with every key GetValue can ever return, in English. Because Add
        /// throws on a repeated key, each key may appear only once in this method, and a new key
        /// must be added here before any language file can translate it.
        /// </summary>
        private static void AddDefaultItems()
            {
            // add default values to language dictionary
            Dictionary.Add("000", "English");
            // Keys are three-digit strings grouped in ranges by screen or feature, and gaps in the
            // numbering are allowed. Key 000 holds the name of the language itself, and a file
            // replaces it like any other key.
            Dictionary.Add("001", "Yes");
            Dictionary.Add("002", "No");
            Dictionary.Add("003", "OK");
            Dictionary.Add("004", "Exit");
            Dictionary.Add("005", "Main Panel");
            Dictionary.Add("006", "Rules Panel");
            // tray icon menu
            Dictionary.Add("007", "Browse for the program that you want to allow");
            Dictionary.Add("008", "Browse for the program that you want to block");
            Dictionary.Add("009", "Click on a program window to allow connecting");
            Dictionary.Add("010", "Click on a program window to block connecting");
            Dictionary.Add("011", "Or click on this dialog to cancel this operation");
            Dictionary.Add("012", "A new rule was successfully created to allow connections for");
            Dictionary.Add("013", "A new rule was successfully created to block connections for");
            // context menu
            Dictionary.Add("016", "A complete policy was successfully imported from");
            Dictionary.Add("017", "A complete policy was successfully exported to");
            Dictionary.Add("018", "The default policy was successfully restored");
            Dictionary.Add("019", "Profile changed to");
            Dictionary.Add("021", "Specify the full path of the file that this rule matches");
            Dictionary.Add("022", "A partial policy was successfully imported from");
            Dictionary.Add("023", "A partial policy was successfully exported to");
            Dictionary.Add("024", "Failed to import the policy file");
            Dictionary.Add("025", "Failed to export the policy file");
            Dictionary.Add("028", "Connected to location");
            // Main title bar
            Dictionary.Add("029", "Get more information");
            Dictionary.Add("030", "Lock the state of Windows Firewall");
            Dictionary.Add("031", "Unlock the state of Windows Firewall");
            Dictionary.Add("032", "Lock");
            Dictionary.Add("033", "Unlock");
            Dictionary.Add("034", "Cancel");
            Dictionary.Add("035", "Please set your password");
            Dictionary.Add("036", "Enter password to unlock");
            Dictionary.Add("037", "Invalid password");
            Dictionary.Add("038", "Show password");
            Dictionary.Add("039", "Open the website");
            Dictionary.Add("040", "Manage Windows Firewall rules");
            // prompt dialogs
            Dictionary.Add("042", "Are you sure you want to disable Windows Firewall protection?");
            Dictionary.Add("043", "Do not show again");
            Dictionary.Add("044", "Read Only");
            Dictionary.Add("045", "Inbound rules with EdgeTraversal set to 'Defer to user' support only limited customization, therefore some properties will be disabled. Do you want to continue?");
            Dictionary.Add("046", "Are you sure you want to delete these rules?");

            // rule edit window
            Dictionary.Add("050", "Extended properties");
            // Keys 050 to 053 label the rule edit window.
            Dictionary.Add("051", "This rule contains extra properties which are configurable only from WFwAS");
            Dictionary.Add("052", "Count");
            Dictionary.Add("053", "None");
            // Settings tab
            Dictionary.Add("060", "Settings");
            Dictionary.Add("061", "Auto refresh on open");
            Dictionary.Add("062", "Skip loopback and multicast");
            // Dashboard tab
            Dictionary.Add("070", "Dashboard");
            Dictionary.Add("071", "Try Draberia Premium");
            Dictionary.Add("072", "Open Draberia");
            Dictionary.Add("073", "Windows Firewall state");
            Dictionary.Add("074", "On");
            Dictionary.Add("075", "Off");
            Dictionary.Add("076", "Inbound connections");
            Dictionary.Add("077", "Outbound connections");
            Dictionary.Add("078", "Allow all");
            Dictionary.Add("079", "Allow");
            Dictionary.Add("080", "Block");
            Dictionary.Add("081", "Block all");
            // Keys 090 and 091 are the two labels of one elevation toggle, and 311 names the
            // hotkey that switches between them.
            Dictionary.Add("090", "Request elevation");
            Dictionary.Add("091", "Remove elevation");
            // ProfileTab
            Dictionary.Add("100", "Profiles");
            // NotificationsTab
            Dictionary.Add("200", "Notifications");
            // OptionsTab
            Dictionary.Add("300", "Options");
            // RulesTab
            Dictionary.Add("400", "Rules");
            // ToolsTab
            Dictionary.Add("500", "Tools");
            // AboutTab
            Dictionary.Add("600", "About");

            // Insertion order does not affect lookups, so this block for keys 101 to 114 can
            // follow the tab names added above it. Keys 102 to 109 pair each filtering profile
            // name with its description text.
            Dictionary.Add("101", "Filtering level specifies which connections should be blocked and which connections should be allowed");
            Dictionary.Add("102", "High Filtering");
            Dictionary.Add("103", "All outbound and inbound connections are blocked. This profile blocks all attempts to connect to and from your computer.");
            Dictionary.Add("104", "Medium Filtering (recommended)");
            Dictionary.Add("105", "Outbound connections that do not match a rule are blocked. Only the programs with an allow rule are allowed.");
            Dictionary.Add("106", "Low Filtering");
            Dictionary.Add("107", "Outbound connections that do not match a rule are allowed. Only the programs with a block rule are blocked.");
            Dictionary.Add("108", "No Filtering");
            Dictionary.Add("109", "Windows Firewall is turned off. Avoid using this setting unless you have another firewall running.");
            Dictionary.Add("110", "Medium Filtering");
            Dictionary.Add("111", "Specify the profile that will be reverted in case it is switched to a lower filtering profile for installing/updating purposes");
            Dictionary.Add("112", "Automatically set");
            // Keys 112, 113 and 114 are sentence fragments put together with a number in between,
            // so a translation must keep them in an order that still reads well when joined.
            Dictionary.Add("113", "after");
            Dictionary.Add("114", "minutes");

            // Keys 201 to 225 hold notification texts; 204 to 209 pair each notification mode name
            // with its description, and 211 and 212 surround a number of seconds.
            Dictionary.Add("201", "Notifications mode specifies which blocked outbound connections should be displayed to the user");
            Dictionary.Add("204", "Display notifications");
            Dictionary.Add("205", "Display notifications for all blocked outbound connections but do not display them for the programs defined as exceptions below");
            Dictionary.Add("206", "Learning mode");
            Dictionary.Add("207", "Automatically create outbound allow rules for digitally signed programs and display notifications only for unsigned programs. In non elevated mode, no rule is created automatically and notifications are always displayed.");
            Dictionary.Add("208", "Disabled");
            Dictionary.Add("209", "Do not display notifications");
            Dictionary.Add("210", "Notifications options");
            Dictionary.Add("211", "Automatically close a notification in");
            Dictionary.Add("212", "seconds");
            Dictionary.Add("213", "Custom timeout for temporary rules is");
            Dictionary.Add("214", "Play a sound when a new notification is generated");
            Dictionary.Add("215", "Play default sound");
            Dictionary.Add("216", "Play custom sound");
            Dictionary.Add("217", "Please select a custom notification sound");
            Dictionary.Add("220", "Display notifications on top of other windows");
            Dictionary.Add("221", "Advanced notifications settings");
            Dictionary.Add("222", "Reset default advanced settings");
            Dictionary.Add("223", "Use allow rules when searching for matching rules. Recommended for compatibility with other security programs if duplicate notifications are displayed.");
            Dictionary.Add("224", "Use generic block rules when searching for matching rules. If a block rule that apply to all programs matches the blocked connection, the notifications will not be displayed.");
            Dictionary.Add("225", "Use disabled rules when searching for matching rules. If a matching disabled rule is found the notifications will not be displayed.");

            // Keys 230 to 235 are whole sentences ending in a period, unlike most labels in this
            // table.
            Dictionary.Add("230", "Rule created by Learning mode.");
            Dictionary.Add("231", "Rule created from Connections Log.");
            Dictionary.Add("232", "Rule created from shell integration.");
            Dictionary.Add("233", "Rule created by browsing the file.");
            Dictionary.Add("234", "Rule created by clicking on the program window.");
            Dictionary.Add("235", "Rule created from the notification dialog.");

            // Keys 240 to 251 cover the notification exceptions list and its edit actions.
            Dictionary.Add("240", "Define below the programs and folders for which the notifications should not be displayed");
            Dictionary.Add("241", "Notifications exceptions");
            Dictionary.Add("242", "Add exception");
            Dictionary.Add("243", "Remove exception");
            Dictionary.Add("244", "Define here a new exception");
            Dictionary.Add("245", "Add to notifications exceptions");
            Dictionary.Add("246", "Exclude file");
            Dictionary.Add("247", "Exclude folder");
            Dictionary.Add("248", "Exclude full path");
            Dictionary.Add("249", "Edit exception");
            Dictionary.Add("250", "Convert to lowercase");
            Dictionary.Add("251", "Convert to UPPERCASE");

            // Keys 301 to 331 are the options tab texts, including shell integration, startup,
            // hotkeys and settings import and export.
            Dictionary.Add("301", "Specify below the options to apply for all user accounts from the local computer");
            Dictionary.Add("302", "Shell Integration");
            Dictionary.Add("303", "Integrate the program into the context menu of the executable files and the shortcuts of executable files");
            Dictionary.Add("304", "Start automatically at user logon");
            Dictionary.Add("305", "When using Fast User Switching feature, this option applies for the first logon of the user");

            Dictionary.Add("308", "Global HotKeys");
            Dictionary.Add("309", "Global HotKeys are keyboard shortcuts that you can use from within any running application");
            Dictionary.Add("310", "Toggle between filtering profiles");
            Dictionary.Add("311", "Toggle Request elevation / Remove elevation");
            Dictionary.Add("321", "High Filtering profile is enabled. Network connections are blocked until the profile is switched manually.");
            Dictionary.Add("324", "Import, export or restore the user settings");
            Dictionary.Add("325", "Import user settings from file");
            Dictionary.Add("326", "Export user settings to a file");
            Dictionary.Add("327", "Reset all settings to the default values");
            Dictionary.Add("328", "User settings were successfully exported to");
            Dictionary.Add("329", "After confirming this action, the program will restart in order to reload all the settings. Are you sure you want to continue?");

            Dictionary.Add("330", "Allow through Windows Firewall");
            Dictionary.Add("331", "Block through Windows Firewall");

            // A single key labels the language choice; setting LanguageFile is what later reloads
            // every text in this table.
            Dictionary.Add("340", "User interface language");

            // Keys 401 to 408 hold the default rule direction choices; 402 to 407 pair each choice
            // with its description.
            Dictionary.Add("401", "Specify the direction for which a new rule is applied when creating a new rule:");
            Dictionary.Add("402", "Outbound (recommended)");
            Dictionary.Add("403", "By default create only outbound rules when creating new rules to allow or block applications.");
            Dictionary.Add("404", "Inbound");
            Dictionary.Add("405", "By default create only inbound rules. Use this option with caution. Inbound access is usually required for server applications.");
            Dictionary.Add("406", "Outbound and inbound");
            Dictionary.Add("407", "By default create both types of rules. Not recommended.");
            Dictionary.Add("408", "Specify the locations for which a new rule is applied when creating a new rule:");
            Dictionary.Add("409", "Import, export or restore firewall rules");
            Dictionary.Add("410", "Import Windows Firewall rules from a file");
            Dictionary.Add("411", "Export Windows Firewall rules to a file");
            Dictionary.Add("412", "Restore Windows Firewall default set of rules");
            Dictionary.Add("413", "Restore Windows Firewall Control recommended rules");
            // Several texts here are long warnings that end in a question, shown before operations
            // that replace, add or reset rules.
            Dictionary.Add("414", "Importing firewall rules from this file will overwrite all current Windows Firewall rules. If you wish to save a copy of your current rules, you should first export them to a file. Do you want to import firewall rules from the selected file?");
            Dictionary.Add("415", "Restoring the default set of rules will reset all changes to settings of Windows Firewall that you have made since Windows was installed. This may cause some programs to stop working. Do you want to continue?");
            Dictionary.Add("416", "Import from file...");
            Dictionary.Add("417", "Export to file...");
            Dictionary.Add("418", "WFC recommended rules were recreated successfully");
            Dictionary.Add("420", "This action will erase all the current records from the Windows Firewall log. Are you sure you want to continue?");
            Dictionary.Add("421", "Importing firewall rules from this file will leave your current rules unchanged and the rules contained in this file will be added on top of your current set of rules. Do you want to import firewall rules from the selected file?");
            Dictionary.Add("422", "Import failed! The file is not accessible or has an invalid format.");
            Dictionary.Add("423", "Restoring the WFC recommended rules will recreate these rules again. The current existing rules will remain unchanged. Do you want to continue?");
            // Keys 450 to 479 hold the security features, each name followed by its description,
            // such as 452 with 453 and 454 with 455.
            Dictionary.Add("450", "Security");
            Dictionary.Add("451", "Specify below the security enhancements that will be enforced by Draberia Windows Firewall Control");
            Dictionary.Add("452", "Secure Boot");
            Dictionary.Add("453", "Automatically set High Filtering profile at system shut down. At Windows start-up, all network connections will be blocked until the user manually changes the profile.");
            Dictionary.Add("454", "Secure Rules");
            Dictionary.Add("455", "Enable protection against firewall rules that are not created in the authorized groups defined below. This applies to the newly created firewall rules and to existing ones.");
            Dictionary.Add("456", "Authorized groups");
            Dictionary.Add("457", "Add group");
            Dictionary.Add("458", "Remove group");
            Dictionary.Add("459", "Define here a new authorized group");
            Dictionary.Add("460", "Warning. All firewall rules, including Windows Firewall default firewall rules, which have the group name different than the authorized groups defined will be deleted or disabled. Creating a backup copy of your current rules is recommended. Are you sure you want to continue?");
            Dictionary.Add("461", "Import group names from the current existing rules");
            Dictionary.Add("466", "Rules with no group defined were detected. To preserve them, do you want to add these rules to Windows Firewall Control group before enabling Secure rules?");
            Dictionary.Add("467", "Authorize group");

            Dictionary.Add("470", "Secure Profile");
            Dictionary.Add("471", "Protect Windows Firewall state from external tampering. When this feature is enabled, importing firewall rules and changing the filtering mode can be done only through this software.");
            Dictionary.Add("475", "Delete unauthorized rules");
            Dictionary.Add("476", "Disable unauthorized rules");
            Dictionary.Add("477", "Allow Windows Store rules");

            Dictionary.Add("478", "Secure Access");
            Dictionary.Add("479", "Require elevated privileges for write access. Keep this enabled for improved security or disabled for convenience.");

            // Keys 501 to 521 are the tools tab texts: shortcut names and the labels for the
            // configurable URL fields.
            Dictionary.Add("501", "Use the shortcuts below to launch various system utilities");
            Dictionary.Add("502", "Windows Firewall with Advanced Security");
            Dictionary.Add("503", "Event Viewer");
            Dictionary.Add("504", "Resource Monitor");
            Dictionary.Add("505", "Windows Firewall Control Panel applet");
            Dictionary.Add("510", "Specify below the URL services used for various online verifications");
            Dictionary.Add("511", "URL to check an IP address reputation");
            Dictionary.Add("512", "URL to check a file based on the SHA256 hash of the file");
            Dictionary.Add("513", "URL to start a WHOIS query");
            Dictionary.Add("514", "URL to read more about a specific port");
            Dictionary.Add("520", "Copy...");
            Dictionary.Add("521", "All");

            // Keys 601 to 612 are the about tab and update-check messages, including the timeout
            // and unexpected-response texts.
            Dictionary.Add("601", "About the program");
            Dictionary.Add("602", "Check now if a new version is available");
            Dictionary.Add("603", "The returned response is a captive portal/DNS/VPN redirect which does not match the expected format.");
            Dictionary.Add("604", "Operation has timed out. Please retry later or you can also try to manually download and execute the new installer.");
            Dictionary.Add("605", "You are using the latest available version. A new version is not available at this time.");
            Dictionary.Add("606", "A new version of Draberia Windows Firewall Control is available");
            Dictionary.Add("607", "Would you like to download the new installer and execute it from the following location?");
            Dictionary.Add("608", "View change log");
            Dictionary.Add("610", "All rights reserved.");
            Dictionary.Add("611", "Third-party notices");
            Dictionary.Add("612", "End User License Agreement (EULA)");
            // AddRule window
            Dictionary.Add("621", "Interface types");
            Dictionary.Add("622", "All interface types");
            Dictionary.Add("623", "Specific interface types");
            Dictionary.Add("624", "Local Area Network");
            Dictionary.Add("625", "Remote Access");
            Dictionary.Add("626", "Wireless");
            Dictionary.Add("627", "In");
            Dictionary.Add("628", "Out");
            Dictionary.Add("629", "Both");

            Dictionary.Add("640", "Edge traversal");
            Dictionary.Add("641", "ICMP settings");
            Dictionary.Add("642", "Freeze first column");

            Dictionary.Add("680", "Entries");
            Dictionary.Add("681", "All entries");
            Dictionary.Add("682", "Last entry");

            // Keys 690 to 696 are update and proxy settings, including the proxy address, username
            // and password field labels.
            Dictionary.Add("690", "Automatic check for updates");
            Dictionary.Add("691", "Use proxy configuration");
            Dictionary.Add("692", "Proxy configuration");
            Dictionary.Add("693", "Address");
            Dictionary.Add("694", "Username");
            Dictionary.Add("695", "Password");
            Dictionary.Add("696", "Include beta updates");

            // Keys 699 to 716 read as column and field labels for processes and rules, followed by
            // list actions from 717 on.
            Dictionary.Add("699", "Parent process");
            Dictionary.Add("700", "Process ID");
            Dictionary.Add("701", "Name");
            Dictionary.Add("702", "Group");
            Dictionary.Add("703", "Program");
            Dictionary.Add("704", "Location");
            Dictionary.Add("705", "Enabled");
            Dictionary.Add("706", "Action");
            Dictionary.Add("707", "Direction");
            Dictionary.Add("708", "Local addresses");
            Dictionary.Add("709", "Local ports");
            Dictionary.Add("710", "Remote addresses");
            Dictionary.Add("711", "Remote ports");
            Dictionary.Add("712", "Protocol");
            Dictionary.Add("713", "Service");
            Dictionary.Add("714", "Description");
            Dictionary.Add("715", "Time generated");
            Dictionary.Add("716", "Actions");
            Dictionary.Add("717", "Refresh list");
            Dictionary.Add("718", "Show invalid rules");
            Dictionary.Add("719", "Clear log");
            Dictionary.Add("720", "Search rules");

            // Keys 721 to 799 cover the connections log, rule list filters, policy import and
            // export and rule creation commands.
            Dictionary.Add("721", "Connections Log");
            Dictionary.Add("722", "View Windows Firewall connections log");
            Dictionary.Add("723", "View");
            Dictionary.Add("724", "Display");
            Dictionary.Add("725", "Last 100 connections");
            Dictionary.Add("726", "Last 500 connections");
            Dictionary.Add("727", "All connections");
            Dictionary.Add("728", "connections");
            Dictionary.Add("729", "Columns configuration");
            Dictionary.Add("730", "Display");
            Dictionary.Add("731", "rules");
            Dictionary.Add("732", "All rules");
            Dictionary.Add("733", "Inbound rules");
            Dictionary.Add("734", "Outbound rules");
            Dictionary.Add("735", "User created rules");
            Dictionary.Add("736", "Filter");
            Dictionary.Add("737", "No filter");
            Dictionary.Add("738", "Filter by enabled");
            Dictionary.Add("739", "Filter by disabled");
            Dictionary.Add("740", "Search");
            Dictionary.Add("741", "Log connections");
            Dictionary.Add("742", "Policies");
            Dictionary.Add("743", "Import rules from a file");
            Dictionary.Add("744", "Export all rules");
            Dictionary.Add("745", "Export selected rules");
            Dictionary.Add("746", "Restore default rules");
            Dictionary.Add("747", "Restore recommended rules");
            Dictionary.Add("748", "Allowed connections");
            Dictionary.Add("749", "Blocked connections");
            Dictionary.Add("750", "Create new rule");
            Dictionary.Add("751", "Browse to allow");
            Dictionary.Add("752", "Click to allow");
            Dictionary.Add("753", "Browse to block");
            Dictionary.Add("754", "Click to block");
            Dictionary.Add("755", "Allow this program");
            Dictionary.Add("756", "Block this program");
            Dictionary.Add("757", "Blank rule");
            Dictionary.Add("758", "Customize and create");
            Dictionary.Add("759", "Disabling the logging for blocked connections will also disable the notifications. Are you sure you want to continue?");
            Dictionary.Add("760", "Options");
            Dictionary.Add("761", "Allow");
            Dictionary.Add("762", "Block");
            Dictionary.Add("763", "Enable");
            Dictionary.Add("764", "Disable");
            Dictionary.Add("765", "Delete");
            Dictionary.Add("766", "Properties");
            Dictionary.Add("767", "Create duplicate");
            Dictionary.Add("768", "General");
            Dictionary.Add("769", "Advanced");
            Dictionary.Add("770", "Apply");
            Dictionary.Add("771", "Protocols and ports");
            Dictionary.Add("772", "Local and remote IP addresses");
            Dictionary.Add("773", "Inbound");
            Dictionary.Add("774", "Outbound");
            Dictionary.Add("775", "Domain");
            Dictionary.Add("776", "Private");
            Dictionary.Add("777", "Public");
            Dictionary.Add("778", "All");
            Dictionary.Add("779", "Create");
            Dictionary.Add("780", "Any");
            Dictionary.Add("781", "All Ports");
            Dictionary.Add("782", "Custom Ports");
            Dictionary.Add("783", "Custom Addresses");
            Dictionary.Add("784", "All programs");
            Dictionary.Add("785", "This program");
            Dictionary.Add("786", "Browse...");
            // Keys 787 and 788 are example hints written into input fields; a translation replaces
            // them like any other text.
            Dictionary.Add("787", "Eg: 80,443,9-29");
            Dictionary.Add("788", "Eg: 203.0.113.5");
            Dictionary.Add("789", "Application package");
            Dictionary.Add("791", "Group by...");
            Dictionary.Add("792", "Use Refresh button, Ctrl+R or F5 key to load data");
            Dictionary.Add("793", "Please wait...");
            Dictionary.Add("794", "Add to group");
            Dictionary.Add("795", "Reset sorting and grouping");
            Dictionary.Add("796", "Connections");
            Dictionary.Add("797", "Recently blocked");
            Dictionary.Add("798", "Recently allowed");
            Dictionary.Add("799", "Show duplicate rules");
            // Keys 800 to 842 are the blocked-connection notification and its detail and action
            // texts, including temporary allow and block choices.
            Dictionary.Add("800", "Outgoing connection blocked");
            Dictionary.Add("801", "Source");
            Dictionary.Add("802", "Remote");
            Dictionary.Add("803", "Signed");
            Dictionary.Add("804", "Remote IP");
            Dictionary.Add("805", "Customize this rule before creating it");
            Dictionary.Add("806", "Allow this program");
            Dictionary.Add("807", "Always allow this program to access the Internet");
            Dictionary.Add("808", "Block this program");
            Dictionary.Add("809", "Always block this program to access the Internet");
            Dictionary.Add("810", "Block for now and ask me later");
            Dictionary.Add("812", "Check this file");
            Dictionary.Add("813", "Start a WHOIS query");
            Dictionary.Add("814", "Verify this IP address");
            Dictionary.Add("815", "Open file location");
            Dictionary.Add("816", "Open file properties");
            Dictionary.Add("817", "Copy path to clipboard");
            Dictionary.Add("818", "Read more about port");
            Dictionary.Add("819", "Back to rule details");
            Dictionary.Add("823", "Allow temporarily");
            Dictionary.Add("824", "Block temporarily");
            Dictionary.Add("825", "Until WFC restart");
            Dictionary.Add("827", "Open Task Manager");
            Dictionary.Add("830", "Merge rules");
            Dictionary.Add("831", "Merged rule");
            Dictionary.Add("840", "Apply to all programs and services");
            Dictionary.Add("841", "Apply to services only");
            Dictionary.Add("842", "Apply to application packages only");
            // add invalid tokens
            Dictionary.Add("850", "Source address");
            // Keys 850 to 861 are labels grouped under the comment about invalid tokens just
            // above.
            Dictionary.Add("851", "Source port");
            Dictionary.Add("852", "Destination address");
            Dictionary.Add("853", "Destination port");
            Dictionary.Add("860", "Not valid");
            Dictionary.Add("861", "Local user owner");
            // validation messages:
            Dictionary.Add("920", "Please enter a rule name");
            Dictionary.Add("921", "Empty spaces are not allowed");
            // Only the wording of the message lives here; the range it states is not checked
            // anywhere in this table.
            Dictionary.Add("922", "Port must be a value between 0 and 65535");
            Dictionary.Add("923", "Please enter a valid IP range");
            Dictionary.Add("924", "Please enter a valid IP address");
            Dictionary.Add("925", "Duplicate parameters are not allowed");
            Dictionary.Add("926", "Empty parameters are not allowed");
            Dictionary.Add("927", "Negative parameters are not allowed");
            Dictionary.Add("928", "Invalid port range");
            Dictionary.Add("929", "Field can not be empty");
            Dictionary.Add("930", "This file does not exist");
            Dictionary.Add("931", "Supported extensions");
            // The two numeric-range messages at 932 and 934 carry their limits inside the text, so
            // a translation has to keep the same numbers.
            Dictionary.Add("932", "This field must be a numeric value between 0 and 999");
            Dictionary.Add("933", "Invalid subnet mask");
            Dictionary.Add("934", "This field must be a numeric value between 1 and 300");
            Dictionary.Add("935", "Required field");
            Dictionary.Add("936", "The program path is not accessible or does not exist");
            Dictionary.Add("937", "Property can not contain special character |");
            // Key 940 is the one message here about failing to reach a service.
            Dictionary.Add("940", "Can't connect to Draberia Windows Firewall Control service");

            // Keys 950 to 958 are the uninstall dialog texts: three cleanup choices from 952 to
            // 954 and the blocked-uninstall message.
            Dictionary.Add("950", "Uninstall");
            Dictionary.Add("951", "This will remove the program from your computer. Please choose what you would like to do with the current Windows Firewall settings:");
            Dictionary.Add("952", "Reset to the default Windows Firewall settings. All user created firewall rules will be deleted and only Windows Firewall default rules will be kept.");
            Dictionary.Add("953", "Restore to the state before installing this program. All previous firewall rules that were found at program installation will be restored.");
            Dictionary.Add("954", "Keep the current firewall rules and settings. Remove the program only and keep all other settings and firewall rules like they are at this moment.");
            Dictionary.Add("956", "Disable Windows Firewall logging");
            Dictionary.Add("957", "Uninstall in progress...");
            Dictionary.Add("958", "Uninstall is not allowed while the program is locked with a password. Please unlock the program and then try again. Do not attempt to force the uninstall by using a 3rd party software because you will make Windows Firewall unusable.");
            }

        #endregion Public methods

        #region Static fields
        /// <summary>
        /// File name inside the lang folder, used when nothing has set LanguageFile.
        /// </summary>
        private static string m_LanguageFile = "wfcEN.lng";
        /// <summary>
        /// Null means not loaded yet; GetValue builds it on demand. It is internal, so other code
        /// in the assembly can read it directly, and reading it before any GetValue call finds it
        /// null.
        /// </summary>
        internal static Dictionary<string, string> Dictionary;

        #endregion Static fields

        #region Language details
        /// <summary>
        /// Changing this property is the only path here that forces a reload of all texts from a
        /// new file.
        /// </summary>
        internal static string LanguageFile
            {
            get { return m_LanguageFile; }
            set
                {
                // The new name is stored before the table is cleared, so a reload started by any
                // later GetValue call opens the new file.
                m_LanguageFile = value;
                // Clearing the table here makes the next GetValue call rebuild it from defaults
                // plus the new file. It is set even when the name has not changed, so assigning
                // the same value still forces a reload.
                Dictionary = null;
                // Called after the table is cleared, so any lookup that follows through GetValue
                // reloads from the new file instead of returning old cached text.
                Translator.Instance.Invalidate();
                }
            }

        #endregion Language details
        #endregion Static members
        }
    }
