namespace GalneLor.Resources {
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Strings() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GalneLor.Resources.Strings", typeof(Strings).Assembly);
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
        
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        public static string ConnectionBlocked_Message {
            get {
                return ResourceManager.GetString("ConnectionBlocked_Message", resourceCulture);
            }
        }
        
        public static string ConnectionLost {
            get {
                return ResourceManager.GetString("ConnectionLost", resourceCulture);
            }
        }
        
        public static string CrossPartitionCopyComplete {
            get {
                return ResourceManager.GetString("CrossPartitionCopyComplete", resourceCulture);
            }
        }
        
        public static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        public static string ErrorCode {
            get {
                return ResourceManager.GetString("ErrorCode", resourceCulture);
            }
        }
        
        public static string ErrorConnectingDAM {
            get {
                return ResourceManager.GetString("ErrorConnectingDAM", resourceCulture);
            }
        }
        
        public static string ErrorDAMDrive {
            get {
                return ResourceManager.GetString("ErrorDAMDrive", resourceCulture);
            }
        }
        
        public static string ErrorMoveOfflinePath {
            get {
                return ResourceManager.GetString("ErrorMoveOfflinePath", resourceCulture);
            }
        }
        
        public static string ErrorNoValidSynchronizationPath {
            get {
                return ResourceManager.GetString("ErrorNoValidSynchronizationPath", resourceCulture);
            }
        }
        
        public static string ErrorResettingSynchronization {
            get {
                return ResourceManager.GetString("ErrorResettingSynchronization", resourceCulture);
            }
        }
        
        public static string ErrorStartingSynchronization {
            get {
                return ResourceManager.GetString("ErrorStartingSynchronization", resourceCulture);
            }
        }
        
        public static string ErrorUnmapping {
            get {
                return ResourceManager.GetString("ErrorUnmapping", resourceCulture);
            }
        }
        
        public static string FileDoesNotExist {
            get {
                return ResourceManager.GetString("FileDoesNotExist", resourceCulture);
            }
        }
        
        public static string FileSystemAdjustment {
            get {
                return ResourceManager.GetString("FileSystemAdjustment", resourceCulture);
            }
        }
        
        public static string FolderIsNotEmpty {
            get {
                return ResourceManager.GetString("FolderIsNotEmpty", resourceCulture);
            }
        }
        
        public static string Information {
            get {
                return ResourceManager.GetString("Information", resourceCulture);
            }
        }
        
        public static string IsLoading_CopyingFiles_Hint {
            get {
                return ResourceManager.GetString("IsLoading_CopyingFiles_Hint", resourceCulture);
            }
        }
        
        public static string LoginFailed {
            get {
                return ResourceManager.GetString("LoginFailed", resourceCulture);
            }
        }
        
        public static string LoginFailed_Title {
            get {
                return ResourceManager.GetString("LoginFailed_Title", resourceCulture);
            }
        }
        
        public static string Message_UploadFailed {
            get {
                return ResourceManager.GetString("Message_UploadFailed", resourceCulture);
            }
        }
        
        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        public static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }
        
        public static string Options_EditSettingsWhileLoggedInText {
            get {
                return ResourceManager.GetString("Options_EditSettingsWhileLoggedInText", resourceCulture);
            }
        }
        
        public static string Options_EditSettingsWhileLoggedInTitle {
            get {
                return ResourceManager.GetString("Options_EditSettingsWhileLoggedInTitle", resourceCulture);
            }
        }
        
        public static string PrivilegeDelete {
            get {
                return ResourceManager.GetString("PrivilegeDelete", resourceCulture);
            }
        }
        
        public static string Progress {
            get {
                return ResourceManager.GetString("Progress", resourceCulture);
            }
        }
        
        public static string QuotaError {
            get {
                return ResourceManager.GetString("QuotaError", resourceCulture);
            }
        }
        
        public static string ReallyDeleteFileInCloud {
            get {
                return ResourceManager.GetString("ReallyDeleteFileInCloud", resourceCulture);
            }
        }
        
        public static string ReallyDeleteFolderInCloud {
            get {
                return ResourceManager.GetString("ReallyDeleteFolderInCloud", resourceCulture);
            }
        }
        
        public static string ResetOfflineQuestion {
            get {
                return ResourceManager.GetString("ResetOfflineQuestion", resourceCulture);
            }
        }
        
        public static string StartupMessage {
            get {
                return ResourceManager.GetString("StartupMessage", resourceCulture);
            }
        }
        
        public static string Status_PreparingSynchronization {
            get {
                return ResourceManager.GetString("Status_PreparingSynchronization", resourceCulture);
            }
        }
        
        public static string Status_Synchronized {
            get {
                return ResourceManager.GetString("Status_Synchronized", resourceCulture);
            }
        }
        
        public static string Status_Synchronizing {
            get {
                return ResourceManager.GetString("Status_Synchronizing", resourceCulture);
            }
        }
        
        public static string Sync_FormatText {
            get {
                return ResourceManager.GetString("Sync_FormatText", resourceCulture);
            }
        }
        
        public static string Title {
            get {
                return ResourceManager.GetString("Title", resourceCulture);
            }
        }
        
        public static string Title_Options {
            get {
                return ResourceManager.GetString("Title_Options", resourceCulture);
            }
        }
        
        public static string Update_NoNewUpdate {
            get {
                return ResourceManager.GetString("Update_NoNewUpdate", resourceCulture);
            }
        }
        
        public static string VersionCheck_Deprecated {
            get {
                return ResourceManager.GetString("VersionCheck_Deprecated", resourceCulture);
            }
        }
        
        public static string VersionCheck_Expired {
            get {
                return ResourceManager.GetString("VersionCheck_Expired", resourceCulture);
            }
        }
        
        public static string Warning {
            get {
                return ResourceManager.GetString("Warning", resourceCulture);
            }
        }
        
        public static string Warning_ConflictsOccurred {
            get {
                return ResourceManager.GetString("Warning_ConflictsOccurred", resourceCulture);
            }
        }
        
        public static string Warning_ConnectionLoginAlreadyExisting {
            get {
                return ResourceManager.GetString("Warning_ConnectionLoginAlreadyExisting", resourceCulture);
            }
        }
        
        public static string Warning_ConnectionLoginChange {
            get {
                return ResourceManager.GetString("Warning_ConnectionLoginChange", resourceCulture);
            }
        }
        
        public static string Warning_ConnectionLost {
            get {
                return ResourceManager.GetString("Warning_ConnectionLost", resourceCulture);
            }
        }
        
        public static string Warning_ConnectionNameAlreadyExisting {
            get {
                return ResourceManager.GetString("Warning_ConnectionNameAlreadyExisting", resourceCulture);
            }
        }
        
        public static string Warning_ConnectionNameInvalidChars {
            get {
                return ResourceManager.GetString("Warning_ConnectionNameInvalidChars", resourceCulture);
            }
        }
        
        public static string Warning_ConnectionNameMoveError {
            get {
                return ResourceManager.GetString("Warning_ConnectionNameMoveError", resourceCulture);
            }
        }
        
        public static string Warning_ElementInUse {
            get {
                return ResourceManager.GetString("Warning_ElementInUse", resourceCulture);
            }
        }
        
        public static string Warning_ElementLocked {
            get {
                return ResourceManager.GetString("Warning_ElementLocked", resourceCulture);
            }
        }
        
        public static string Warning_InvalidFileCharacter {
            get {
                return ResourceManager.GetString("Warning_InvalidFileCharacter", resourceCulture);
            }
        }
        
        public static string Warning_MissingPrivileges {
            get {
                return ResourceManager.GetString("Warning_MissingPrivileges", resourceCulture);
            }
        }
        
        public static string Warning_NotEnoughDiskSpace {
            get {
                return ResourceManager.GetString("Warning_NotEnoughDiskSpace", resourceCulture);
            }
        }
        
        public static string Warning_NotFound {
            get {
                return ResourceManager.GetString("Warning_NotFound", resourceCulture);
            }
        }
        
        public static string Warning_PathTooLong {
            get {
                return ResourceManager.GetString("Warning_PathTooLong", resourceCulture);
            }
        }
        
        public static string Warning_SpacesInElement {
            get {
                return ResourceManager.GetString("Warning_SpacesInElement", resourceCulture);
            }
        }
        
        public static string Warning_Unauthorized {
            get {
                return ResourceManager.GetString("Warning_Unauthorized", resourceCulture);
            }
        }
        
        public static string Warning_UnexpectedError {
            get {
                return ResourceManager.GetString("Warning_UnexpectedError", resourceCulture);
            }
        }
        
        public static string Wizard_Closing {
            get {
                return ResourceManager.GetString("Wizard_Closing", resourceCulture);
            }
        }
        
        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
    }
}
