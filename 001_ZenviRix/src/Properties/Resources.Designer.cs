namespace ZenviRix.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        internal Resources() {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ZenviRix.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        public static string An_update_is_available {
            get {
                return ResourceManager.GetString("An update is available", resourceCulture);
            }
        }
        public static string Application_Name {
            get {
                return ResourceManager.GetString("Application Name", resourceCulture);
            }
        }
        public static string Are_you_sure_you_wish_to_remove_this_document_without_checking_in_ {
            get {
                return ResourceManager.GetString("Are you sure you wish to remove this document without checking in?", resourceCulture);
            }
        }
        public static string Authentication_Error {
            get {
                return ResourceManager.GetString("Authentication Error", resourceCulture);
            }
        }
        public static string Authentication_Error___0_ {
            get {
                return ResourceManager.GetString("Authentication Error: {0}", resourceCulture);
            }
        }
        public static string Authentication_invalid_or_expired__click_OK_to_login_again___ {
            get {
                return ResourceManager.GetString("Authentication invalid or expired, click OK to login again...", resourceCulture);
            }
        }
        public static string Authentication_Timeout {
            get {
                return ResourceManager.GetString("Authentication Timeout", resourceCulture);
            }
        }
        public static string Automatically_start_with_Windows {
            get {
                return ResourceManager.GetString("Automatically start with Windows", resourceCulture);
            }
        }
        public static string Available_to_Edit {
            get {
                return ResourceManager.GetString("Available to Edit", resourceCulture);
            }
        }
        public static string Browse {
            get {
                return ResourceManager.GetString("Browse", resourceCulture);
            }
        }
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        public static string Cannot_find_OneDrive_directory_location__please_ensure_it_is_currently_installed {
            get {
                return ResourceManager.GetString("Cannot find OneDrive directory location, please ensure it is currently installed", resourceCulture);
            }
        }
        public static string Check_In {
            get {
                return ResourceManager.GetString("Check In", resourceCulture);
            }
        }
        public static string Check_in_via_web_may_be_delayed_ {
            get {
                return ResourceManager.GetString("Check-in via web may be delayed.", resourceCulture);
            }
        }
        public static string Checked_In {
            get {
                return ResourceManager.GetString("Checked In", resourceCulture);
            }
        }
        public static string Choose_Login_Method {
            get {
                return ResourceManager.GetString("Choose Login Method", resourceCulture);
            }
        }
        public static string Click_here_to_login {
            get {
                return ResourceManager.GetString("Click here to login", resourceCulture);
            }
        }
        public static string Copy {
            get {
                return ResourceManager.GetString("Copy", resourceCulture);
            }
        }
        public static string Currently_offline__try_logging_in_or_try_again_later {
            get {
                return ResourceManager.GetString("Currently offline, try logging in or try again later", resourceCulture);
            }
        }
        public static string Custom_protocol_registry_key_not_present__please_run_the_installer_again {
            get {
                return ResourceManager.GetString("Custom protocol registry key not present, please run the installer again", resourceCulture);
            }
        }
        public static string Debug {
            get {
                return ResourceManager.GetString("Debug", resourceCulture);
            }
        }
        public static string Details {
            get {
                return ResourceManager.GetString("Details", resourceCulture);
            }
        }
        public static string Document_Settings {
            get {
                return ResourceManager.GetString("Document Settings", resourceCulture);
            }
        }
        public static string Documents_Path_ {
            get {
                return ResourceManager.GetString("Documents Path:", resourceCulture);
            }
        }
        public static string Downloading {
            get {
                return ResourceManager.GetString("Downloading", resourceCulture);
            }
        }
        public static string Downloading_application_update___ {
            get {
                return ResourceManager.GetString("Downloading application update...", resourceCulture);
            }
        }
        public static string Downloading_document___ {
            get {
                return ResourceManager.GetString("Downloading document...", resourceCulture);
            }
        }
        public static string Downloading_document___0_ {
            get {
                return ResourceManager.GetString("Downloading document: {0}", resourceCulture);
            }
        }
        public static string Enabled {
            get {
                return ResourceManager.GetString("Enabled", resourceCulture);
            }
        }
        public static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        public static string Error_accessing_file__ensure_file_is_not_in_use_and_file_permissions_are_correct_and_try_again___ {
            get {
                return ResourceManager.GetString("Error accessing file, ensure file is not in-use and file permissions are correct a" +
                        "nd try again...", resourceCulture);
            }
        }
        public static string Error_downloading_document___0_ {
            get {
                return ResourceManager.GetString("Error downloading document: {0}", resourceCulture);
            }
        }
        public static string Error_downloading_document_file {
            get {
                return ResourceManager.GetString("Error downloading document file", resourceCulture);
            }
        }
        public static string Error_downloading_update___ {
            get {
                return ResourceManager.GetString("Error downloading update...", resourceCulture);
            }
        }
        public static string Error_downloading_update_manifest__Status_code___0_ {
            get {
                return ResourceManager.GetString("Error downloading update manifest. Status code: {0}", resourceCulture);
            }
        }
        public static string Error_occurred_checking_in_document {
            get {
                return ResourceManager.GetString("Error occurred checking in document", resourceCulture);
            }
        }
        public static string Error_occurred_downloading_application_update___ {
            get {
                return ResourceManager.GetString("Error occurred downloading application update...", resourceCulture);
            }
        }
        public static string Exit {
            get {
                return ResourceManager.GetString("Exit", resourceCulture);
            }
        }
        public static string Failed_to_fetch_document_information {
            get {
                return ResourceManager.GetString("Failed to fetch document information", resourceCulture);
            }
        }
        public static string File_currently_in_use__close_the_file_and_try_again {
            get {
                return ResourceManager.GetString("File currently in use, close the file and try again", resourceCulture);
            }
        }
        public static string File_found_in_OneDrive__opening_with_default_application___ {
            get {
                return ResourceManager.GetString("File found in OneDrive, opening with default application...", resourceCulture);
            }
        }
        public static string File_not_found_in_OneDrive__opening_link_in_web_browser___ {
            get {
                return ResourceManager.GetString("File not found in OneDrive, opening link in web browser...", resourceCulture);
            }
        }
        public static string Finished_Editing {
            get {
                return ResourceManager.GetString("Finished Editing", resourceCulture);
            }
        }
        public static string ZENMEREX {
            get {
                return ResourceManager.GetString("ZENMEREX", resourceCulture);
            }
        }
        public static string ZENMEREX_Desktop_must_be_updated_before_you_can_login_Click_OK_to_restart_ZENMEREX_Desktop {
            get {
                return ResourceManager.GetString("ZENMEREX Desktop must be updated before you can login Click OK to restart ZENMEREX Desktop", resourceCulture);
            }
        }
        public static string Host_ {
            get {
                return ResourceManager.GetString("Host:", resourceCulture);
            }
        }
        public static string Installing_additional_components__please_wait___ {
            get {
                return ResourceManager.GetString("Installing additional components, please wait...", resourceCulture);
            }
        }
        public static string Local_file_deleted_or_file_access_error {
            get {
                return ResourceManager.GetString("Local file deleted or file access error", resourceCulture);
            }
        }
        public static string Local_file_with_the_same_path_already_exists {
            get {
                return ResourceManager.GetString("Local file with the same path already exists", resourceCulture);
            }
        }
        public static string Log_file_doesn_t_exist {
            get {
                return ResourceManager.GetString("Log file doesn\'t exist", resourceCulture);
            }
        }
        public static string Logged_In {
            get {
                return ResourceManager.GetString("Logged In", resourceCulture);
            }
        }
        public static string Login_cancelled {
            get {
                return ResourceManager.GetString("Login cancelled", resourceCulture);
            }
        }
        public static string Login_Method_ {
            get {
                return ResourceManager.GetString("Login Method:", resourceCulture);
            }
        }
        public static string Login_With_Windows {
            get {
                return ResourceManager.GetString("Login With Windows", resourceCulture);
            }
        }
        public static string Login_With_Xero {
            get {
                return ResourceManager.GetString("Login With Xero", resourceCulture);
            }
        }
        public static string Logout {
            get {
                return ResourceManager.GetString("Logout", resourceCulture);
            }
        }
        public static string Minimize {
            get {
                return ResourceManager.GetString("Minimize", resourceCulture);
            }
        }
        public static string More_options {
            get {
                return ResourceManager.GetString("More options", resourceCulture);
            }
        }
        public static string New_version__0__is_available_ {
            get {
                return ResourceManager.GetString("New version {0} is available.", resourceCulture);
            }
        }
        public static string No_documents_checked_out {
            get {
                return ResourceManager.GetString("No documents checked out", resourceCulture);
            }
        }
        public static string Not_Logged_In {
            get {
                return ResourceManager.GetString("Not Logged In", resourceCulture);
            }
        }
        public static string Offline {
            get {
                return ResourceManager.GetString("Offline", resourceCulture);
            }
        }
        public static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }
        public static string Open {
            get {
                return ResourceManager.GetString("Open", resourceCulture);
            }
        }
        public static string Opening_document___ {
            get {
                return ResourceManager.GetString("Opening document...", resourceCulture);
            }
        }
        public static string Password_ {
            get {
                return ResourceManager.GetString("Password:", resourceCulture);
            }
        }
        public static string Pending {
            get {
                return ResourceManager.GetString("Pending", resourceCulture);
            }
        }
        public static System.Drawing.Icon plane {
            get {
                object obj = ResourceManager.GetObject("plane", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        public static System.Drawing.Icon plane_alert {
            get {
                object obj = ResourceManager.GetObject("plane_alert", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        public static System.Drawing.Icon plane_red {
            get {
                object obj = ResourceManager.GetObject("plane_red", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        public static System.Drawing.Icon plane_update {
            get {
                object obj = ResourceManager.GetObject("plane_update", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        public static string Port_ {
            get {
                return ResourceManager.GetString("Port:", resourceCulture);
            }
        }
        public static string Proxy_Settings {
            get {
                return ResourceManager.GetString("Proxy Settings", resourceCulture);
            }
        }
        public static string Remove {
            get {
                return ResourceManager.GetString("Remove", resourceCulture);
            }
        }
        public static string Remove_Document {
            get {
                return ResourceManager.GetString("Remove Document", resourceCulture);
            }
        }
        public static string Restart {
            get {
                return ResourceManager.GetString("Restart", resourceCulture);
            }
        }
        public static string Restart_ZENMEREX_Desktop {
            get {
                return ResourceManager.GetString("Restart ZENMEREX Desktop", resourceCulture);
            }
        }
        public static string restart_now {
            get {
                return ResourceManager.GetString("restart now", resourceCulture);
            }
        }
        public static string Retry {
            get {
                return ResourceManager.GetString("Retry", resourceCulture);
            }
        }
        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        public static string Select_login_method___ {
            get {
                return ResourceManager.GetString("Select login method...", resourceCulture);
            }
        }
        public static string Select_the_folder_to_store_documents {
            get {
                return ResourceManager.GetString("Select the folder to store documents", resourceCulture);
            }
        }
        public static string Settings {
            get {
                return ResourceManager.GetString("Settings", resourceCulture);
            }
        }
        public static string Show_Log {
            get {
                return ResourceManager.GetString("Show Log", resourceCulture);
            }
        }
        public static string Time_out_downloading_document__restart_ZENMEREX_Desktop_and_try_again_ {
            get {
                return ResourceManager.GetString("Time-out downloading document, restart ZENMEREX Desktop and try again.", resourceCulture);
            }
        }
        public static string Unable_to_check_in__local_file_has_been_removed {
            get {
                return ResourceManager.GetString("Unable to check-in, local file has been removed", resourceCulture);
            }
        }
        public static string Unknown_error__please_try_again_later {
            get {
                return ResourceManager.GetString("Unknown error, please try again later", resourceCulture);
            }
        }
        public static string Uploading {
            get {
                return ResourceManager.GetString("Uploading", resourceCulture);
            }
        }
        public static string Username_ {
            get {
                return ResourceManager.GetString("Username:", resourceCulture);
            }
        }
        public static string Warning {
            get {
                return ResourceManager.GetString("Warning", resourceCulture);
            }
        }
        public static string Welcome_to_ZENMEREX_Desktop {
            get {
                return ResourceManager.GetString("Welcome to ZENMEREX Desktop", resourceCulture);
            }
        }
        public static string Windows {
            get {
                return ResourceManager.GetString("Windows", resourceCulture);
            }
        }
        public static string Xero {
            get {
                return ResourceManager.GetString("Xero", resourceCulture);
            }
        }
        public static string Xero_Login {
            get {
                return ResourceManager.GetString("Xero Login", resourceCulture);
            }
        }

        public static string You_are_currently_logged_out__would_you_like_to_login_now_ {
            get {
                return ResourceManager.GetString("You are currently logged out, would you like to login now?", resourceCulture);
            }
        }
    }
}
