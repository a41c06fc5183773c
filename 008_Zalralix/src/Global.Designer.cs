namespace Zalralix {
    using System;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Global {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Global() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Zalralix.Resources.Global", typeof(Global).Assembly);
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

        public static string Importing_Measurements {
            get {
                return ResourceManager.GetString("Importing Measurements", resourceCulture);
            }
        }
        
        public static string May_take_some_time {
            get {
                return ResourceManager.GetString("May take some time", resourceCulture);
            }
        }
        
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        public static string Import_Measurements {
            get {
                return ResourceManager.GetString("Import Measurements", resourceCulture);
            }
        }
        
        public static string No_Measurements {
            get {
                return ResourceManager.GetString("No Measurements", resourceCulture);
            }
        }
        
        public static string Version {
            get {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }
        
        public static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }
        
        public static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        public static string Only_Raa_Files {
            get {
                return ResourceManager.GetString("Only Raa Files", resourceCulture);
            }
        }
        
        public static string Settings {
            get {
                return ResourceManager.GetString("Settings", resourceCulture);
            }
        }
        
        public static string Language {
            get {
                return ResourceManager.GetString("Language", resourceCulture);
            }
        }
        
        public static string English {
            get {
                return ResourceManager.GetString("English", resourceCulture);
            }
        }
        
        public static string German {
            get {
                return ResourceManager.GetString("German", resourceCulture);
            }
        }
        
        public static string Attached_Measurements {
            get {
                return ResourceManager.GetString("Attached Measurements", resourceCulture);
            }
        }
        
        public static string Take_screenshot {
            get {
                return ResourceManager.GetString("Take screenshot", resourceCulture);
            }
        }
        
        public static string Meta_Index {
            get {
                return ResourceManager.GetString("Meta_Index", resourceCulture);
            }
        }
        
        public static string Meta_Batch {
            get {
                return ResourceManager.GetString("Meta_Batch", resourceCulture);
            }
        }
        
        public static string Meta_Comments {
            get {
                return ResourceManager.GetString("Meta_Comments", resourceCulture);
            }
        }
        
        public static string Update_Available {
            get {
                return ResourceManager.GetString("Update Available", resourceCulture);
            }
        }
        
        public static string Update_Now {
            get {
                return ResourceManager.GetString("Update Now", resourceCulture);
            }
        }
        
        public static string Update_Downloading {
            get {
                return ResourceManager.GetString("Update Downloading", resourceCulture);
            }
        }
        
        public static string Update_Applying {
            get {
                return ResourceManager.GetString("Update Applying", resourceCulture);
            }
        }
        
        public static string Dismiss {
            get {
                return ResourceManager.GetString("Dismiss", resourceCulture);
            }
        }
        
        public static string Click_to_switch {
            get {
                return ResourceManager.GetString("Click to switch", resourceCulture);
            }
        }
        
        public static string Recently_Opened {
            get {
                return ResourceManager.GetString("Recently Opened", resourceCulture);
            }
        }
        
        public static string More {
            get {
                return ResourceManager.GetString("More", resourceCulture);
            }
        }
        
        public static string Total_Measurements {
            get {
                return ResourceManager.GetString("Total Measurements", resourceCulture);
            }
        }
        
        public static string No_measurement_selected {
            get {
                return ResourceManager.GetString("No measurement selected", resourceCulture);
            }
        }
        
        public static string Click_on_a_measurement_in_the_table_to_view_the_details_ {
            get {
                return ResourceManager.GetString("Click on a measurement in the table to view the details.", resourceCulture);
            }
        }
        
        public static string Not_a_valid_File {
            get {
                return ResourceManager.GetString("Not a valid File", resourceCulture);
            }
        }
        
        public static string Only_RAA___CSV_Files_are_supported {
            get {
                return ResourceManager.GetString("Only RAA & CSV Files are supported", resourceCulture);
            }
        }
        
        public static string Rename {
            get {
                return ResourceManager.GetString("Rename", resourceCulture);
            }
        }
        
        public static string Rename_this_measurement_bundle {
            get {
                return ResourceManager.GetString("Rename this measurement bundle", resourceCulture);
            }
        }
        
        public static string Remove {
            get {
                return ResourceManager.GetString("Remove", resourceCulture);
            }
        }
        
        public static string Area_Histogram {
            get {
                return ResourceManager.GetString("Area Histogram", resourceCulture);
            }
        }
        
        public static string Visibility_Histogram {
            get {
                return ResourceManager.GetString("Visibility Histogram", resourceCulture);
            }
        }
        
        public static string Hue_Histogram {
            get {
                return ResourceManager.GetString("Hue Histogram", resourceCulture);
            }
        }
        
        public static string Brightness_Histogram {
            get {
                return ResourceManager.GetString("Brightness Histogram", resourceCulture);
            }
        }
        
        public static string Scratch_Lengths {
            get {
                return ResourceManager.GetString("Scratch Lengths", resourceCulture);
            }
        }
        
        public static string Scratch_Visibility {
            get {
                return ResourceManager.GetString("Scratch Visibility", resourceCulture);
            }
        }
        
        public static string Gloss {
            get {
                return ResourceManager.GetString("Gloss", resourceCulture);
            }
        }
        
        public static string LED_Image {
            get {
                return ResourceManager.GetString("LED Image", resourceCulture);
            }
        }
        
        public static string Grain_Image {
            get {
                return ResourceManager.GetString("Grain Image", resourceCulture);
            }
        }
        
        public static string Surface {
            get {
                return ResourceManager.GetString("Surface", resourceCulture);
            }
        }
        
        public static string Cross_Cut {
            get {
                return ResourceManager.GetString("Cross-Cut", resourceCulture);
            }
        }
        
        public static string Scratch_Image {
            get {
                return ResourceManager.GetString("Scratch Image", resourceCulture);
            }
        }
        
        public static string Reference_Tolerances {
            get {
                return ResourceManager.GetString("Reference Tolerances", resourceCulture);
            }
        }
        
        public static string Browse_saved_references {
            get {
                return ResourceManager.GetString("Browse saved references", resourceCulture);
            }
        }
        
        public static string Add_manual_reference {
            get {
                return ResourceManager.GetString("Add manual reference", resourceCulture);
            }
        }
        
        public static string No_references_yet {
            get {
                return ResourceManager.GetString("No references yet", resourceCulture);
            }
        }
        
        public static string Use_as_reference {
            get {
                return ResourceManager.GetString("Use as reference", resourceCulture);
            }
        }
        
        public static string Copy_value {
            get {
                return ResourceManager.GetString("Copy value", resourceCulture);
            }
        }
        
        public static string Copy_row {
            get {
                return ResourceManager.GetString("Copy row", resourceCulture);
            }
        }
        
        public static string Copy_row_with_headers {
            get {
                return ResourceManager.GetString("Copy row with headers", resourceCulture);
            }
        }
        
        public static string Right_click_a_row_to_use_it_as_reference__or_add_a_manual_one_above {
            get {
                return ResourceManager.GetString("Right-click a row to use it as reference, or add a manual one above", resourceCulture);
            }
        }
        
        public static string Manual {
            get {
                return ResourceManager.GetString("Manual", resourceCulture);
            }
        }
        
        public static string Linked {
            get {
                return ResourceManager.GetString("Linked", resourceCulture);
            }
        }
        
        public static string Move_up {
            get {
                return ResourceManager.GetString("Move up", resourceCulture);
            }
        }
        
        public static string Move_down {
            get {
                return ResourceManager.GetString("Move down", resourceCulture);
            }
        }
        
        public static string Collapse {
            get {
                return ResourceManager.GetString("Collapse", resourceCulture);
            }
        }
        
        public static string Expand {
            get {
                return ResourceManager.GetString("Expand", resourceCulture);
            }
        }
        
        public static string Remove_metric {
            get {
                return ResourceManager.GetString("Remove metric", resourceCulture);
            }
        }
        
        public static string Store_in_Database {
            get {
                return ResourceManager.GetString("Store in Database", resourceCulture);
            }
        }
        
        public static string Add {
            get {
                return ResourceManager.GetString("Add", resourceCulture);
            }
        }
        
        public static string Added {
            get {
                return ResourceManager.GetString("Added", resourceCulture);
            }
        }
        
        public static string Import {
            get {
                return ResourceManager.GetString("Import", resourceCulture);
            }
        }
        
        public static string Search_reference_tolerances {
            get {
                return ResourceManager.GetString("Search reference tolerances", resourceCulture);
            }
        }
        
        public static string Export {
            get {
                return ResourceManager.GetString("Export", resourceCulture);
            }
        }
        
        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        public static string View_Options {
            get {
                return ResourceManager.GetString("View Options", resourceCulture);
            }
        }
        
        public static string Show_values_as {
            get {
                return ResourceManager.GetString("Show values as", resourceCulture);
            }
        }
        
        public static string Toggle_profile_slice_orientation {
            get {
                return ResourceManager.GetString("Toggle profile slice orientation", resourceCulture);
            }
        }
        
        public static string Gloss_HDR_preview_unavailable__needs_gloss_GU_and_Pd3D0002_height_data__ {
            get {
                return ResourceManager.GetString("Gloss HDR preview unavailable (needs gloss GU and Pd3D0002 height data).", resourceCulture);
            }
        }
        
        public static string OpenAI_Key_Required {
            get {
                return ResourceManager.GetString("OpenAI Key Required", resourceCulture);
            }
        }
        
        public static string To_use_AI_powered_analysis_features__please_enter_your_OpenAI_API_key__You_can_obtain_an_API_key_from {
            get {
                return ResourceManager.GetString("To use AI-powered analysis features, please enter your OpenAI API key. You can obtain an API k" +
                        "ey from", resourceCulture);
            }
        }
        
        public static string OpenAI_s_website {
            get {
                return ResourceManager.GetString("OpenAI\'s website", resourceCulture);
            }
        }
        
        public static string API_Key {
            get {
                return ResourceManager.GetString("API Key", resourceCulture);
            }
        }
        
        public static string Your_API_key_will_be_encrypted_and_stored_locally_on_your_device__Never_share_your_API_key_with_others_ {
            get {
                return ResourceManager.GetString("Your API key will be encrypted and stored locally on your device. Never share your API key wi" +
                        "th others.", resourceCulture);
            }
        }
        
        public static string Saving___ {
            get {
                return ResourceManager.GetString("Saving...", resourceCulture);
            }
        }
        
        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        
        public static string Security_Note {
            get {
                return ResourceManager.GetString("Security Note", resourceCulture);
            }
        }
        
        public static string OpenAI_API_Key {
            get {
                return ResourceManager.GetString("OpenAI API Key", resourceCulture);
            }
        }
        
        public static string Required_for_AI_powered_analysis_features__Your_key_is_encrypted_and_stored_locally_ {
            get {
                return ResourceManager.GetString("Required for AI-powered analysis features. Your key is encrypted and stored locally.", resourceCulture);
            }
        }
        
        public static string Never_share_your_API_key_with_others__Get_your_key_from {
            get {
                return ResourceManager.GetString("Never share your API key with others. Get your key from", resourceCulture);
            }
        }
        
        public static string Clear {
            get {
                return ResourceManager.GetString("Clear", resourceCulture);
            }
        }
        
        public static string AI_Analysis {
            get {
                return ResourceManager.GetString("AI Analysis", resourceCulture);
            }
        }
        
        public static string Analyse {
            get {
                return ResourceManager.GetString("Analyse", resourceCulture);
            }
        }
        
        public static string New_Chat {
            get {
                return ResourceManager.GetString("New Chat", resourceCulture);
            }
        }
        
        public static string Select_some_measurements_to_get_started {
            get {
                return ResourceManager.GetString("Select some measurements to get started", resourceCulture);
            }
        }
        
        public static string thinking___ {
            get {
                return ResourceManager.GetString("thinking...", resourceCulture);
            }
        }
        
        public static string Importing_Measurements_from_Appearance_Elements {
            get {
                return ResourceManager.GetString("Importing Measurements from Appearance Elements", resourceCulture);
            }
        }
        
        public static string Elements_Hub {
            get {
                return ResourceManager.GetString("Elements Hub", resourceCulture);
            }
        }
        
        public static string Connect_measurement_devices_through_the_locally_installed_Jalsavo_Elements_Hub_ {
            get {
                return ResourceManager.GetString("Connect measurement devices through the locally installed Jalsavo Elements Hub.", resourceCulture);
            }
        }
        
        public static string Test_Connection {
            get {
                return ResourceManager.GetString("Test Connection", resourceCulture);
            }
        }
        
        public static string Connected_to_Elements_Hub__version__0__ {
            get {
                return ResourceManager.GetString("Connected to Elements Hub (version {0})", resourceCulture);
            }
        }
        
        public static string Elements_Hub_is_not_reachable_at__0_ {
            get {
                return ResourceManager.GetString("Elements Hub is not reachable at {0}", resourceCulture);
            }
        }
        
        public static string Device_Class {
            get {
                return ResourceManager.GetString("Device Class", resourceCulture);
            }
        }
        
        public static string Scan_for_Devices {
            get {
                return ResourceManager.GetString("Scan for Devices", resourceCulture);
            }
        }
        
        public static string Scanning___ {
            get {
                return ResourceManager.GetString("Scanning...", resourceCulture);
            }
        }
        
        public static string Available_Devices {
            get {
                return ResourceManager.GetString("Available Devices", resourceCulture);
            }
        }
        
        public static string No_devices_found {
            get {
                return ResourceManager.GetString("No devices found", resourceCulture);
            }
        }
        
        public static string Connect {
            get {
                return ResourceManager.GetString("Connect", resourceCulture);
            }
        }
        
        public static string Disconnect {
            get {
                return ResourceManager.GetString("Disconnect", resourceCulture);
            }
        }
        
        public static string Connected_Devices {
            get {
                return ResourceManager.GetString("Connected Devices", resourceCulture);
            }
        }
        
        public static string Trigger_Measurement {
            get {
                return ResourceManager.GetString("Trigger Measurement", resourceCulture);
            }
        }
        
        public static string Measurement_failed {
            get {
                return ResourceManager.GetString("Measurement failed", resourceCulture);
            }
        }
        
        public static string No_licensed_measurement_profile_is_available_for_this_device_ {
            get {
                return ResourceManager.GetString("No licensed measurement profile is available for this device.", resourceCulture);
            }
        }
        
        public static string Hub {
            get {
                return ResourceManager.GetString("Hub", resourceCulture);
            }
        }
        
        public static string Devices {
            get {
                return ResourceManager.GetString("Devices", resourceCulture);
            }
        }
        
        public static string Connect_Device {
            get {
                return ResourceManager.GetString("Connect Device", resourceCulture);
            }
        }
        
        public static string Checking_Elements_Hub_connection___ {
            get {
                return ResourceManager.GetString("Checking Elements Hub connection...", resourceCulture);
            }
        }
        
        public static string Hub_address {
            get {
                return ResourceManager.GetString("Hub address", resourceCulture);
            }
        }
        
        public static string Retry {
            get {
                return ResourceManager.GetString("Retry", resourceCulture);
            }
        }
        
        public static string Select_device_class {
            get {
                return ResourceManager.GetString("Select device class", resourceCulture);
            }
        }
        
        public static string Back {
            get {
                return ResourceManager.GetString("Back", resourceCulture);
            }
        }
        
        public static string Search_again {
            get {
                return ResourceManager.GetString("Search again", resourceCulture);
            }
        }
        
        public static string Stop_search {
            get {
                return ResourceManager.GetString("Stop search", resourceCulture);
            }
        }
        
        public static string Done {
            get {
                return ResourceManager.GetString("Done", resourceCulture);
            }
        }
        
        public static string Close {
            get {
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }
        
        public static string No_devices_connected {
            get {
                return ResourceManager.GetString("No devices connected", resourceCulture);
            }
        }
        
        public static string Devices_connected___0_ {
            get {
                return ResourceManager.GetString("Devices connected: {0}", resourceCulture);
            }
        }
        
        public static string Trigger_with_options___ {
            get {
                return ResourceManager.GetString("Trigger with options...", resourceCulture);
            }
        }
        
        public static string Calibrate___ {
            get {
                return ResourceManager.GetString("Calibrate...", resourceCulture);
            }
        }
        
        public static string Calibrate {
            get {
                return ResourceManager.GetString("Calibrate", resourceCulture);
            }
        }
        
        public static string Calibrating___ {
            get {
                return ResourceManager.GetString("Calibrating...", resourceCulture);
            }
        }
        
        public static string Calibrations {
            get {
                return ResourceManager.GetString("Calibrations", resourceCulture);
            }
        }
        
        public static string No_calibrations_available {
            get {
                return ResourceManager.GetString("No calibrations available", resourceCulture);
            }
        }
        
        public static string Calibration_executed {
            get {
                return ResourceManager.GetString("Calibration executed", resourceCulture);
            }
        }
        
        public static string Last_calibration___0_ {
            get {
                return ResourceManager.GetString("Last calibration: {0}", resourceCulture);
            }
        }
        
        public static string Not_calibrated {
            get {
                return ResourceManager.GetString("Not calibrated", resourceCulture);
            }
        }
        
        public static string Valid {
            get {
                return ResourceManager.GetString("Valid", resourceCulture);
            }
        }
        
        public static string Recommended {
            get {
                return ResourceManager.GetString("Recommended", resourceCulture);
            }
        }
        
        public static string Overdue {
            get {
                return ResourceManager.GetString("Overdue", resourceCulture);
            }
        }
        
        public static string MCP_Server {
            get {
                return ResourceManager.GetString("MCP Server", resourceCulture);
            }
        }
        
        public static string Expose_Zalralix_to_external_AI_assistants_over_a_local_Model_Context_Protocol_server__Listens_on_localhost_only_and_is_off_by_default_ {
            get {
                return ResourceManager.GetString("Expose Zalralix to external AI assistants over a local Model Context Protocol server. Listens" +
                        " on localhost only and is off by default.", resourceCulture);
            }
        }
        
        public static string Enable_MCP_server {
            get {
                return ResourceManager.GetString("Enable MCP server", resourceCulture);
            }
        }
        
        public static string Port {
            get {
                return ResourceManager.GetString("Port", resourceCulture);
            }
        }
        
        public static string Allow_read_tools__measurements__device_discovery_ {
            get {
                return ResourceManager.GetString("Allow read tools (measurements, device discovery)", resourceCulture);
            }
        }
        
        public static string Allow_mutating_tools__connect__trigger__calibrate_ {
            get {
                return ResourceManager.GetString("Allow mutating tools (connect, trigger, calibrate)", resourceCulture);
            }
        }
        
        public static string The_local_server_is_unauthenticated__Mutating_tools_let_a_connected_AI_control_and_calibrate_devices_ {
            get {
                return ResourceManager.GetString("The local server is unauthenticated. Mutating tools let a connected AI control and calibrate" +
                        " devices.", resourceCulture);
            }
        }
        
        public static string Apply {
            get {
                return ResourceManager.GetString("Apply", resourceCulture);
            }
        }
        
        public static string Applying___ {
            get {
                return ResourceManager.GetString("Applying...", resourceCulture);
            }
        }
        
        public static string Running_on {
            get {
                return ResourceManager.GetString("Running on", resourceCulture);
            }
        }
        
        public static string Stopped {
            get {
                return ResourceManager.GetString("Stopped", resourceCulture);
            }
        }
        
        public static string MCP_server_is_running_on_port__0__ {
            get {
                return ResourceManager.GetString("MCP server is running on port {0}.", resourceCulture);
            }
        }
        
        public static string MCP_server_is_stopped_ {
            get {
                return ResourceManager.GetString("MCP server is stopped.", resourceCulture);
            }
        }
        
        public static string Please_enter_a_port_between_1024_and_65535_ {
            get {
                return ResourceManager.GetString("Please enter a port between 1024 and 65535.", resourceCulture);
            }
        }
        
        public static string Pin_row {
            get {
                return ResourceManager.GetString("Pin row", resourceCulture);
            }
        }
        
        public static string Unpin_row {
            get {
                return ResourceManager.GetString("Unpin row", resourceCulture);
            }
        }
        
        public static string Pin_column {
            get {
                return ResourceManager.GetString("Pin column", resourceCulture);
            }
        }
        
        public static string Unpin_column {
            get {
                return ResourceManager.GetString("Unpin column", resourceCulture);
            }
        }
        
        public static string General {
            get {
                return ResourceManager.GetString("General", resourceCulture);
            }
        }

        public static string Appearance {
            get {
                return ResourceManager.GetString("Appearance", resourceCulture);
            }
        }

        public static string AI_Assistant {
            get {
                return ResourceManager.GetString("AI Assistant", resourceCulture);
            }
        }

        public static string Light {
            get {
                return ResourceManager.GetString("Light", resourceCulture);
            }
        }

        public static string Dark {
            get {
                return ResourceManager.GetString("Dark", resourceCulture);
            }
        }

        public static string Appearance_System {
            get {
                return ResourceManager.GetString("Appearance System", resourceCulture);
            }
        }

        public static string Choose_how_Zalralix_looks__System_follows_the_appearance_of_your_operating_system_ {
            get {
                return ResourceManager.GetString("Choose how Zalralix looks. System follows the appearance of your operating system.", resourceCulture);
            }
        }

        public static string Change_the_display_language_of_the_user_interface_ {
            get {
                return ResourceManager.GetString("Change the display language of the user interface.", resourceCulture);
            }
        }

        public static string Remove_reference {
            get {
                return ResourceManager.GetString("Remove reference", resourceCulture);
            }
        }

        public static string ReferenceToleranceTableName {
            get {
                return ResourceManager.GetString("ReferenceToleranceTableName", resourceCulture);
            }
        }
    }
}
