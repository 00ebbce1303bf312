namespace BRAVOVEL.Properties {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс создан автоматически при помощи StronglyTypedResourceBuilder
    // класс с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("BRAVOVEL.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string AccountLogin {
            get {
                return ResourceManager.GetString("AccountLogin", resourceCulture);
            }
        }
        
        public static string AccountPreferencesTitle {
            get {
                return ResourceManager.GetString("AccountPreferencesTitle", resourceCulture);
            }
        }
        
        public static string AddAccountTitle {
            get {
                return ResourceManager.GetString("AddAccountTitle", resourceCulture);
            }
        }
        
        public static string CapsError {
            get {
                return ResourceManager.GetString("CapsError", resourceCulture);
            }
        }
        
        public static string CapsWarnin {
            get {
                return ResourceManager.GetString("CapsWarnin", resourceCulture);
            }
        }
        
        public static string ChatSessionEncrypted {
            get {
                return ResourceManager.GetString("ChatSessionEncrypted", resourceCulture);
            }
        }
        
        public static string ChatSessionNotEncrypted {
            get {
                return ResourceManager.GetString("ChatSessionNotEncrypted", resourceCulture);
            }
        }
        
        public static string CheckAccountDataWait {
            get {
                return ResourceManager.GetString("CheckAccountDataWait", resourceCulture);
            }
        }
        
        public static string CommonAbout {
            get {
                return ResourceManager.GetString("CommonAbout", resourceCulture);
            }
        }
        
        public static string CommonAccountCheckComplete {
            get {
                return ResourceManager.GetString("CommonAccountCheckComplete", resourceCulture);
            }
        }
        
        public static string CommonAccountName {
            get {
                return ResourceManager.GetString("CommonAccountName", resourceCulture);
            }
        }
        
        public static string CommonAccountPassword {
            get {
                return ResourceManager.GetString("CommonAccountPassword", resourceCulture);
            }
        }
        
        public static string CommonAccounts {
            get {
                return ResourceManager.GetString("CommonAccounts", resourceCulture);
            }
        }
        
        public static string CommonAdd {
            get {
                return ResourceManager.GetString("CommonAdd", resourceCulture);
            }
        }
        
        public static string CommonAddContact {
            get {
                return ResourceManager.GetString("CommonAddContact", resourceCulture);
            }
        }
        
        public static string CommonAddContactTo {
            get {
                return ResourceManager.GetString("CommonAddContactTo", resourceCulture);
            }
        }
        
        public static string CommonAddNewGroup {
            get {
                return ResourceManager.GetString("CommonAddNewGroup", resourceCulture);
            }
        }
        
        public static string CommonAddToIgnoreList {
            get {
                return ResourceManager.GetString("CommonAddToIgnoreList", resourceCulture);
            }
        }
        
        public static string CommonAdvancedSettings {
            get {
                return ResourceManager.GetString("CommonAdvancedSettings", resourceCulture);
            }
        }
        
        public static string CommonAlsoDeleteHistory {
            get {
                return ResourceManager.GetString("CommonAlsoDeleteHistory", resourceCulture);
            }
        }
        
        public static string CommonAnonymous {
            get {
                return ResourceManager.GetString("CommonAnonymous", resourceCulture);
            }
        }
        
        public static string CommonApplication {
            get {
                return ResourceManager.GetString("CommonApplication", resourceCulture);
            }
        }
        
        public static string CommonApply {
            get {
                return ResourceManager.GetString("CommonApply", resourceCulture);
            }
        }
        
        public static string CommonArchivingProgressState {
            get {
                return ResourceManager.GetString("CommonArchivingProgressState", resourceCulture);
            }
        }
        
        public static string CommonArmoredKeys {
            get {
                return ResourceManager.GetString("CommonArmoredKeys", resourceCulture);
            }
        }
        
        public static string CommonAuthorize {
            get {
                return ResourceManager.GetString("CommonAuthorize", resourceCulture);
            }
        }
        
        public static string CommonBack {
            get {
                return ResourceManager.GetString("CommonBack", resourceCulture);
            }
        }
        
        public static string CommonBirthday {
            get {
                return ResourceManager.GetString("CommonBirthday", resourceCulture);
            }
        }
        
        public static string CommonBlinkTrayOnMessage {
            get {
                return ResourceManager.GetString("CommonBlinkTrayOnMessage", resourceCulture);
            }
        }
        
        public static string CommonBrowse {
            get {
                return ResourceManager.GetString("CommonBrowse", resourceCulture);
            }
        }
        
        public static string CommonCancel {
            get {
                return ResourceManager.GetString("CommonCancel", resourceCulture);
            }
        }
        
        public static string CommonChangePassPhrase {
            get {
                return ResourceManager.GetString("CommonChangePassPhrase", resourceCulture);
            }
        }
        
        public static string CommonChat {
            get {
                return ResourceManager.GetString("CommonChat", resourceCulture);
            }
        }
        
        public static string CommonClear {
            get {
                return ResourceManager.GetString("CommonClear", resourceCulture);
            }
        }
        
        public static string CommonClickToOpenBrowser {
            get {
                return ResourceManager.GetString("CommonClickToOpenBrowser", resourceCulture);
            }
        }
        
        public static string CommonClose {
            get {
                return ResourceManager.GetString("CommonClose", resourceCulture);
            }
        }
        
        public static string CommonColseAfterDone {
            get {
                return ResourceManager.GetString("CommonColseAfterDone", resourceCulture);
            }
        }
        
        public static string CommonCommentsAs {
            get {
                return ResourceManager.GetString("CommonCommentsAs", resourceCulture);
            }
        }
        
        public static string CommonConfirm {
            get {
                return ResourceManager.GetString("CommonConfirm", resourceCulture);
            }
        }
        
        public static string CommonConfirmExit {
            get {
                return ResourceManager.GetString("CommonConfirmExit", resourceCulture);
            }
        }
        
        public static string CommonConfirmFileOverwrite {
            get {
                return ResourceManager.GetString("CommonConfirmFileOverwrite", resourceCulture);
            }
        }
        
        public static string CommonConfirmIgnoreUser {
            get {
                return ResourceManager.GetString("CommonConfirmIgnoreUser", resourceCulture);
            }
        }
        
        public static string CommonConfirmStopUpload {
            get {
                return ResourceManager.GetString("CommonConfirmStopUpload", resourceCulture);
            }
        }
        
        public static string CommonContactCommentsFor {
            get {
                return ResourceManager.GetString("CommonContactCommentsFor", resourceCulture);
            }
        }
        
        public static string CommonContactExport {
            get {
                return ResourceManager.GetString("CommonContactExport", resourceCulture);
            }
        }
        
        public static string CommonContactImport {
            get {
                return ResourceManager.GetString("CommonContactImport", resourceCulture);
            }
        }
        
        public static string CommonCopyJID {
            get {
                return ResourceManager.GetString("CommonCopyJID", resourceCulture);
            }
        }
        
        public static string CommonCopyKeyAndPay {
            get {
                return ResourceManager.GetString("CommonCopyKeyAndPay", resourceCulture);
            }
        }
        
        public static string CommonCopyLink {
            get {
                return ResourceManager.GetString("CommonCopyLink", resourceCulture);
            }
        }
        
        public static string CommonCopyToClipboard {
            get {
                return ResourceManager.GetString("CommonCopyToClipboard", resourceCulture);
            }
        }
        
        public static string CommonCreateKeyWait {
            get {
                return ResourceManager.GetString("CommonCreateKeyWait", resourceCulture);
            }
        }
        
        public static string CommonCurrentPassword {
            get {
                return ResourceManager.GetString("CommonCurrentPassword", resourceCulture);
            }
        }
        
        public static string CommonDelete {
            get {
                return ResourceManager.GetString("CommonDelete", resourceCulture);
            }
        }
        
        public static string CommonDescription {
            get {
                return ResourceManager.GetString("CommonDescription", resourceCulture);
            }
        }
        
        public static string CommonDown {
            get {
                return ResourceManager.GetString("CommonDown", resourceCulture);
            }
        }
        
        public static string CommonEMail {
            get {
                return ResourceManager.GetString("CommonEMail", resourceCulture);
            }
        }
        
        public static string CommonEnable {
            get {
                return ResourceManager.GetString("CommonEnable", resourceCulture);
            }
        }
        
        public static string CommonEnableAutoStart {
            get {
                return ResourceManager.GetString("CommonEnableAutoStart", resourceCulture);
            }
        }
        
        public static string CommonEnableHistory {
            get {
                return ResourceManager.GetString("CommonEnableHistory", resourceCulture);
            }
        }
        
        public static string CommonEnableLogging {
            get {
                return ResourceManager.GetString("CommonEnableLogging", resourceCulture);
            }
        }
        
        public static string CommonEnableSounds {
            get {
                return ResourceManager.GetString("CommonEnableSounds", resourceCulture);
            }
        }
        
        public static string CommonEnableTrayIcon {
            get {
                return ResourceManager.GetString("CommonEnableTrayIcon", resourceCulture);
            }
        }
        
        public static string CommonEncryptedMessage {
            get {
                return ResourceManager.GetString("CommonEncryptedMessage", resourceCulture);
            }
        }
        
        public static string CommonEncryptiConnection {
            get {
                return ResourceManager.GetString("CommonEncryptiConnection", resourceCulture);
            }
        }
        
        public static string CommonEncryptingHistoryWait {
            get {
                return ResourceManager.GetString("CommonEncryptingHistoryWait", resourceCulture);
            }
        }
        
        public static string CommonError {
            get {
                return ResourceManager.GetString("CommonError", resourceCulture);
            }
        }
        
        public static string CommonEvents {
            get {
                return ResourceManager.GetString("CommonEvents", resourceCulture);
            }
        }
        
        public static string CommonExclude {
            get {
                return ResourceManager.GetString("CommonExclude", resourceCulture);
            }
        }
        
        public static string CommonExit {
            get {
                return ResourceManager.GetString("CommonExit", resourceCulture);
            }
        }
        
        public static string CommonExporting {
            get {
                return ResourceManager.GetString("CommonExporting", resourceCulture);
            }
        }
        
        public static string CommonExportKeys {
            get {
                return ResourceManager.GetString("CommonExportKeys", resourceCulture);
            }
        }
        
        public static string CommonExportOk {
            get {
                return ResourceManager.GetString("CommonExportOk", resourceCulture);
            }
        }
        
        public static string CommonFetchingvCardWait {
            get {
                return ResourceManager.GetString("CommonFetchingvCardWait", resourceCulture);
            }
        }
        
        public static string CommonFile {
            get {
                return ResourceManager.GetString("CommonFile", resourceCulture);
            }
        }
        
        public static string CommonFind {
            get {
                return ResourceManager.GetString("CommonFind", resourceCulture);
            }
        }
        
        public static string CommonFindContact {
            get {
                return ResourceManager.GetString("CommonFindContact", resourceCulture);
            }
        }
        
        public static string CommonFrom {
            get {
                return ResourceManager.GetString("CommonFrom", resourceCulture);
            }
        }
        
        public static string CommonFullName {
            get {
                return ResourceManager.GetString("CommonFullName", resourceCulture);
            }
        }
        
        public static string CommonGroup {
            get {
                return ResourceManager.GetString("CommonGroup", resourceCulture);
            }
        }
        
        public static string CommonHelp {
            get {
                return ResourceManager.GetString("CommonHelp", resourceCulture);
            }
        }
        
        public static string CommonHistory {
            get {
                return ResourceManager.GetString("CommonHistory", resourceCulture);
            }
        }
        
        public static string CommonHistoryUnencrypted {
            get {
                return ResourceManager.GetString("CommonHistoryUnencrypted", resourceCulture);
            }
        }
        
        public static string CommonIgnoreList {
            get {
                return ResourceManager.GetString("CommonIgnoreList", resourceCulture);
            }
        }
        
        public static string CommonIgnoreStrangers {
            get {
                return ResourceManager.GetString("CommonIgnoreStrangers", resourceCulture);
            }
        }
        
        public static string CommonImportFromFile {
            get {
                return ResourceManager.GetString("CommonImportFromFile", resourceCulture);
            }
        }
        
        public static string CommonImporting {
            get {
                return ResourceManager.GetString("CommonImporting", resourceCulture);
            }
        }
        
        public static string CommonInfo {
            get {
                return ResourceManager.GetString("CommonInfo", resourceCulture);
            }
        }
        
        public static string CommonInputNewGroupName {
            get {
                return ResourceManager.GetString("CommonInputNewGroupName", resourceCulture);
            }
        }
        
        public static string CommonInterfaceLanguage {
            get {
                return ResourceManager.GetString("CommonInterfaceLanguage", resourceCulture);
            }
        }
        
        public static string CommonJabberID {
            get {
                return ResourceManager.GetString("CommonJabberID", resourceCulture);
            }
        }
        
        public static string CommonKeySignature {
            get {
                return ResourceManager.GetString("CommonKeySignature", resourceCulture);
            }
        }
        
        public static string CommonLogin {
            get {
                return ResourceManager.GetString("CommonLogin", resourceCulture);
            }
        }
        
        public static string CommonLogMessages {
            get {
                return ResourceManager.GetString("CommonLogMessages", resourceCulture);
            }
        }
        
        public static string CommonMatchCase {
            get {
                return ResourceManager.GetString("CommonMatchCase", resourceCulture);
            }
        }
        
        public static string CommonMessage {
            get {
                return ResourceManager.GetString("CommonMessage", resourceCulture);
            }
        }
        
        public static string CommonModify {
            get {
                return ResourceManager.GetString("CommonModify", resourceCulture);
            }
        }
        
        public static string CommonMoveContactToGroup {
            get {
                return ResourceManager.GetString("CommonMoveContactToGroup", resourceCulture);
            }
        }
        
        public static string CommonMustRestartApp {
            get {
                return ResourceManager.GetString("CommonMustRestartApp", resourceCulture);
            }
        }
        
        public static string CommonName {
            get {
                return ResourceManager.GetString("CommonName", resourceCulture);
            }
        }
        
        public static string CommonNewPassword {
            get {
                return ResourceManager.GetString("CommonNewPassword", resourceCulture);
            }
        }
        
        public static string CommonNext {
            get {
                return ResourceManager.GetString("CommonNext", resourceCulture);
            }
        }
        
        public static string CommonNickName {
            get {
                return ResourceManager.GetString("CommonNickName", resourceCulture);
            }
        }
        
        public static string CommonNo {
            get {
                return ResourceManager.GetString("CommonNo", resourceCulture);
            }
        }
        
        public static string CommonNoHistoryForContact {
            get {
                return ResourceManager.GetString("CommonNoHistoryForContact", resourceCulture);
            }
        }
        
        public static string CommonOK {
            get {
                return ResourceManager.GetString("CommonOK", resourceCulture);
            }
        }
        
        public static string CommonOpenChatOnMessage {
            get {
                return ResourceManager.GetString("CommonOpenChatOnMessage", resourceCulture);
            }
        }
        
        public static string CommonOpenLinkInBrowser {
            get {
                return ResourceManager.GetString("CommonOpenLinkInBrowser", resourceCulture);
            }
        }
        
        public static string CommonOpinion {
            get {
                return ResourceManager.GetString("CommonOpinion", resourceCulture);
            }
        }
        
        public static string CommonOrganization {
            get {
                return ResourceManager.GetString("CommonOrganization", resourceCulture);
            }
        }
        
        public static string CommonPassword {
            get {
                return ResourceManager.GetString("CommonPassword", resourceCulture);
            }
        }
        
        public static string CommonPersonalDetails {
            get {
                return ResourceManager.GetString("CommonPersonalDetails", resourceCulture);
            }
        }
        
        public static string CommonPGP {
            get {
                return ResourceManager.GetString("CommonPGP", resourceCulture);
            }
        }
        
        public static string CommonPGPAssignPublicKey {
            get {
                return ResourceManager.GetString("CommonPGPAssignPublicKey", resourceCulture);
            }
        }
        
        public static string CommonPGPCopyPublicKey {
            get {
                return ResourceManager.GetString("CommonPGPCopyPublicKey", resourceCulture);
            }
        }
        
        public static string CommonPGPEncryption {
            get {
                return ResourceManager.GetString("CommonPGPEncryption", resourceCulture);
            }
        }
        
        public static string CommonPGPKeyLenght {
            get {
                return ResourceManager.GetString("CommonPGPKeyLenght", resourceCulture);
            }
        }
        
        public static string CommonPGPRemovePublicKey {
            get {
                return ResourceManager.GetString("CommonPGPRemovePublicKey", resourceCulture);
            }
        }
        
        public static string CommonPGPSendPublicKey {
            get {
                return ResourceManager.GetString("CommonPGPSendPublicKey", resourceCulture);
            }
        }
        
        public static string CommonPGPSettings {
            get {
                return ResourceManager.GetString("CommonPGPSettings", resourceCulture);
            }
        }
        
        public static string CommonPort {
            get {
                return ResourceManager.GetString("CommonPort", resourceCulture);
            }
        }
        
        public static string CommonPortableVersion {
            get {
                return ResourceManager.GetString("CommonPortableVersion", resourceCulture);
            }
        }
        
        public static string CommonProxyType {
            get {
                return ResourceManager.GetString("CommonProxyType", resourceCulture);
            }
        }
        
        public static string CommonRegistrationError {
            get {
                return ResourceManager.GetString("CommonRegistrationError", resourceCulture);
            }
        }
        
        public static string CommonRegistrationSuccessful {
            get {
                return ResourceManager.GetString("CommonRegistrationSuccessful", resourceCulture);
            }
        }
        
        public static string CommonRemove {
            get {
                return ResourceManager.GetString("CommonRemove", resourceCulture);
            }
        }
        
        public static string CommonRename {
            get {
                return ResourceManager.GetString("CommonRename", resourceCulture);
            }
        }
        
        public static string CommonRepeatPassword {
            get {
                return ResourceManager.GetString("CommonRepeatPassword", resourceCulture);
            }
        }
        
        public static string CommonRequestAuthorization {
            get {
                return ResourceManager.GetString("CommonRequestAuthorization", resourceCulture);
            }
        }
        
        public static string CommonResolve {
            get {
                return ResourceManager.GetString("CommonResolve", resourceCulture);
            }
        }
        
        public static string CommonResolvingWait {
            get {
                return ResourceManager.GetString("CommonResolvingWait", resourceCulture);
            }
        }
        
        public static string CommonRole {
            get {
                return ResourceManager.GetString("CommonRole", resourceCulture);
            }
        }
        
        public static string CommonRoster {
            get {
                return ResourceManager.GetString("CommonRoster", resourceCulture);
            }
        }
        
        public static string CommonRosterAlwaysOnTop {
            get {
                return ResourceManager.GetString("CommonRosterAlwaysOnTop", resourceCulture);
            }
        }
        
        public static string CommonSave {
            get {
                return ResourceManager.GetString("CommonSave", resourceCulture);
            }
        }
        
        public static string CommonSaveAsFile {
            get {
                return ResourceManager.GetString("CommonSaveAsFile", resourceCulture);
            }
        }
        
        public static string CommonSavePassword {
            get {
                return ResourceManager.GetString("CommonSavePassword", resourceCulture);
            }
        }
        
        public static string CommonSavingVcardWait {
            get {
                return ResourceManager.GetString("CommonSavingVcardWait", resourceCulture);
            }
        }
        
        public static string CommonSearchDirection {
            get {
                return ResourceManager.GetString("CommonSearchDirection", resourceCulture);
            }
        }
        
        public static string CommonSearchEverywhere {
            get {
                return ResourceManager.GetString("CommonSearchEverywhere", resourceCulture);
            }
        }
        
        public static string CommonSearchRange {
            get {
                return ResourceManager.GetString("CommonSearchRange", resourceCulture);
            }
        }
        
        public static string CommonSearchText {
            get {
                return ResourceManager.GetString("CommonSearchText", resourceCulture);
            }
        }
        
        public static string CommonSelf {
            get {
                return ResourceManager.GetString("CommonSelf", resourceCulture);
            }
        }
        
        public static string CommonSend {
            get {
                return ResourceManager.GetString("CommonSend", resourceCulture);
            }
        }
        
        public static string CommonSendByEnter {
            get {
                return ResourceManager.GetString("CommonSendByEnter", resourceCulture);
            }
        }
        
        public static string CommonSendFileSendSpace {
            get {
                return ResourceManager.GetString("CommonSendFileSendSpace", resourceCulture);
            }
        }
        
        public static string CommonSendFileSJ {
            get {
                return ResourceManager.GetString("CommonSendFileSJ", resourceCulture);
            }
        }
        
        public static string CommonSendMessage {
            get {
                return ResourceManager.GetString("CommonSendMessage", resourceCulture);
            }
        }
        
        public static string CommonSendToAll {
            get {
                return ResourceManager.GetString("CommonSendToAll", resourceCulture);
            }
        }
        
        public static string CommonSendToGroup {
            get {
                return ResourceManager.GetString("CommonSendToGroup", resourceCulture);
            }
        }
        
        public static string CommonServer {
            get {
                return ResourceManager.GetString("CommonServer", resourceCulture);
            }
        }
        
        public static string CommonSettings {
            get {
                return ResourceManager.GetString("CommonSettings", resourceCulture);
            }
        }
        
        public static string CommonShowBalloons {
            get {
                return ResourceManager.GetString("CommonShowBalloons", resourceCulture);
            }
        }
        
        public static string CommonShowGraphicSmileys {
            get {
                return ResourceManager.GetString("CommonShowGraphicSmileys", resourceCulture);
            }
        }
        
        public static string CommonShowGroups {
            get {
                return ResourceManager.GetString("CommonShowGroups", resourceCulture);
            }
        }
        
        public static string CommonShowOfflineContacts {
            get {
                return ResourceManager.GetString("CommonShowOfflineContacts", resourceCulture);
            }
        }
        
        public static string CommonShowTyping {
            get {
                return ResourceManager.GetString("CommonShowTyping", resourceCulture);
            }
        }
        
        public static string CommonSJUploadMessage {
            get {
                return ResourceManager.GetString("CommonSJUploadMessage", resourceCulture);
            }
        }
        
        public static string CommonSocketError {
            get {
                return ResourceManager.GetString("CommonSocketError", resourceCulture);
            }
        }
        
        public static string CommonSoundFiles {
            get {
                return ResourceManager.GetString("CommonSoundFiles", resourceCulture);
            }
        }
        
        public static string CommonSounds {
            get {
                return ResourceManager.GetString("CommonSounds", resourceCulture);
            }
        }
        
        public static string CommonSoundSwitch {
            get {
                return ResourceManager.GetString("CommonSoundSwitch", resourceCulture);
            }
        }
        
        public static string CommonStatus {
            get {
                return ResourceManager.GetString("CommonStatus", resourceCulture);
            }
        }
        
        public static string CommonStatusAway {
            get {
                return ResourceManager.GetString("CommonStatusAway", resourceCulture);
            }
        }
        
        public static string CommonStatusDnD {
            get {
                return ResourceManager.GetString("CommonStatusDnD", resourceCulture);
            }
        }
        
        public static string CommonStatusNA {
            get {
                return ResourceManager.GetString("CommonStatusNA", resourceCulture);
            }
        }
        
        public static string CommonStatusOffline {
            get {
                return ResourceManager.GetString("CommonStatusOffline", resourceCulture);
            }
        }
        
        public static string CommonStatusOnline {
            get {
                return ResourceManager.GetString("CommonStatusOnline", resourceCulture);
            }
        }
        
        public static string CommonStreamError {
            get {
                return ResourceManager.GetString("CommonStreamError", resourceCulture);
            }
        }
        
        public static string CommonSystemMessage {
            get {
                return ResourceManager.GetString("CommonSystemMessage", resourceCulture);
            }
        }
        
        public static string CommonTitleNewGroup {
            get {
                return ResourceManager.GetString("CommonTitleNewGroup", resourceCulture);
            }
        }
        
        public static string CommonTitleSendBulkMessage {
            get {
                return ResourceManager.GetString("CommonTitleSendBulkMessage", resourceCulture);
            }
        }
        
        public static string CommonTitleSendFile {
            get {
                return ResourceManager.GetString("CommonTitleSendFile", resourceCulture);
            }
        }
        
        public static string CommonTo {
            get {
                return ResourceManager.GetString("CommonTo", resourceCulture);
            }
        }
        
        public static string CommonUnexpectedError {
            get {
                return ResourceManager.GetString("CommonUnexpectedError", resourceCulture);
            }
        }
        
        public static string CommonUp {
            get {
                return ResourceManager.GetString("CommonUp", resourceCulture);
            }
        }
        
        public static string CommonUploadComplete {
            get {
                return ResourceManager.GetString("CommonUploadComplete", resourceCulture);
            }
        }
        
        public static string CommonUploadingProgressState {
            get {
                return ResourceManager.GetString("CommonUploadingProgressState", resourceCulture);
            }
        }
        
        public static string CommonURL {
            get {
                return ResourceManager.GetString("CommonURL", resourceCulture);
            }
        }
        
        public static string CommonUseAuth {
            get {
                return ResourceManager.GetString("CommonUseAuth", resourceCulture);
            }
        }
        
        public static string CommonUsePassword {
            get {
                return ResourceManager.GetString("CommonUsePassword", resourceCulture);
            }
        }
        
        public static string CommonUseProxy {
            get {
                return ResourceManager.GetString("CommonUseProxy", resourceCulture);
            }
        }
        
        public static string CommonUser {
            get {
                return ResourceManager.GetString("CommonUser", resourceCulture);
            }
        }
        
        public static string CommonUseSSL {
            get {
                return ResourceManager.GetString("CommonUseSSL", resourceCulture);
            }
        }
        
        public static string CommonvCardSaved {
            get {
                return ResourceManager.GetString("CommonvCardSaved", resourceCulture);
            }
        }
        
        public static string CommonViewContactComments {
            get {
                return ResourceManager.GetString("CommonViewContactComments", resourceCulture);
            }
        }
        
        public static string CommonViewContactInfo {
            get {
                return ResourceManager.GetString("CommonViewContactInfo", resourceCulture);
            }
        }
        
        public static string CommonWaitPoints {
            get {
                return ResourceManager.GetString("CommonWaitPoints", resourceCulture);
            }
        }
        
        public static string CommonWholeWord {
            get {
                return ResourceManager.GetString("CommonWholeWord", resourceCulture);
            }
        }
        
        public static string CommonXMLConsole {
            get {
                return ResourceManager.GetString("CommonXMLConsole", resourceCulture);
            }
        }
        
        public static string CommonYes {
            get {
                return ResourceManager.GetString("CommonYes", resourceCulture);
            }
        }
        
        public static string CommonYourPublicKey {
            get {
                return ResourceManager.GetString("CommonYourPublicKey", resourceCulture);
            }
        }
        
        public static string CommonZeroPGPPassPhareRequest {
            get {
                return ResourceManager.GetString("CommonZeroPGPPassPhareRequest", resourceCulture);
            }
        }
        
        public static string ConfirmDeleteAccount {
            get {
                return ResourceManager.GetString("ConfirmDeleteAccount", resourceCulture);
            }
        }
        
        public static string ConfirmManualPGPPublicKeyChange {
            get {
                return ResourceManager.GetString("ConfirmManualPGPPublicKeyChange", resourceCulture);
            }
        }
        
        public static string ConfirmPGPPublicKeyChange {
            get {
                return ResourceManager.GetString("ConfirmPGPPublicKeyChange", resourceCulture);
            }
        }
        
        public static string ConfirmPGPPublicKeyNegotiation {
            get {
                return ResourceManager.GetString("ConfirmPGPPublicKeyNegotiation", resourceCulture);
            }
        }
        
        public static string ConfirmPGPPublicKeyRemove {
            get {
                return ResourceManager.GetString("ConfirmPGPPublicKeyRemove", resourceCulture);
            }
        }
        
        public static string ConnectingWait {
            get {
                return ResourceManager.GetString("ConnectingWait", resourceCulture);
            }
        }
        
        public static string ContactInfoTitle {
            get {
                return ResourceManager.GetString("ContactInfoTitle", resourceCulture);
            }
        }
        
        public static string CreatePGPKeyTitle {
            get {
                return ResourceManager.GetString("CreatePGPKeyTitle", resourceCulture);
            }
        }
        
        public static string DeleteContactRequest {
            get {
                return ResourceManager.GetString("DeleteContactRequest", resourceCulture);
            }
        }
        
        public static string DeleteHistoryRequest {
            get {
                return ResourceManager.GetString("DeleteHistoryRequest", resourceCulture);
            }
        }
        
        public static string EncryptedMessageBody {
            get {
                return ResourceManager.GetString("EncryptedMessageBody", resourceCulture);
            }
        }
        
        public static string ErroPGPCreateKeyPair {
            get {
                return ResourceManager.GetString("ErroPGPCreateKeyPair", resourceCulture);
            }
        }
        
        public static string ErrorAccountAlreadyExists {
            get {
                return ResourceManager.GetString("ErrorAccountAlreadyExists", resourceCulture);
            }
        }
        
        public static string ErrorAccountCheck {
            get {
                return ResourceManager.GetString("ErrorAccountCheck", resourceCulture);
            }
        }
        
        public static string ErrorAddContactMustBeOnline {
            get {
                return ResourceManager.GetString("ErrorAddContactMustBeOnline", resourceCulture);
            }
        }
        
        public static string ErrorAppAlreadyRunning {
            get {
                return ResourceManager.GetString("ErrorAppAlreadyRunning", resourceCulture);
            }
        }
        
        public static string ErrorAuthorization {
            get {
                return ResourceManager.GetString("ErrorAuthorization", resourceCulture);
            }
        }
        
        public static string ErrorBulkMessageMustBeConnected {
            get {
                return ResourceManager.GetString("ErrorBulkMessageMustBeConnected", resourceCulture);
            }
        }
        
        public static string ErrorChangePGPPassPhrase {
            get {
                return ResourceManager.GetString("ErrorChangePGPPassPhrase", resourceCulture);
            }
        }
        
        public static string ErrorContactAlreadyInList {
            get {
                return ResourceManager.GetString("ErrorContactAlreadyInList", resourceCulture);
            }
        }
        
        public static string ErrorCreatingDirectory {
            get {
                return ResourceManager.GetString("ErrorCreatingDirectory", resourceCulture);
            }
        }
        
        public static string ErrorDBMS {
            get {
                return ResourceManager.GetString("ErrorDBMS", resourceCulture);
            }
        }
        
        public static string ErrorDBMSNotConnected {
            get {
                return ResourceManager.GetString("ErrorDBMSNotConnected", resourceCulture);
            }
        }
        
        public static string ErrorDecryptingMessage {
            get {
                return ResourceManager.GetString("ErrorDecryptingMessage", resourceCulture);
            }
        }
        
        public static string ErrorDecyptingData {
            get {
                return ResourceManager.GetString("ErrorDecyptingData", resourceCulture);
            }
        }
        
        public static string ErrorDeletingProfileDir {
            get {
                return ResourceManager.GetString("ErrorDeletingProfileDir", resourceCulture);
            }
        }
        
        public static string ErrorEmptyAccountName {
            get {
                return ResourceManager.GetString("ErrorEmptyAccountName", resourceCulture);
            }
        }
        
        public static string ErrorEncryptAndSaveAccountData {
            get {
                return ResourceManager.GetString("ErrorEncryptAndSaveAccountData", resourceCulture);
            }
        }
        
        public static string ErrorEncryptingData {
            get {
                return ResourceManager.GetString("ErrorEncryptingData", resourceCulture);
            }
        }
        
        public static string ErrorEncryptingMessage {
            get {
                return ResourceManager.GetString("ErrorEncryptingMessage", resourceCulture);
            }
        }
        
        public static string ErrorExportingContacts {
            get {
                return ResourceManager.GetString("ErrorExportingContacts", resourceCulture);
            }
        }
        
        public static string ErrorFatalConfig {
            get {
                return ResourceManager.GetString("ErrorFatalConfig", resourceCulture);
            }
        }
        
        public static string ErrorHTTPBadResponse {
            get {
                return ResourceManager.GetString("ErrorHTTPBadResponse", resourceCulture);
            }
        }
        
        public static string ErrorInternalCantFindClient {
            get {
                return ResourceManager.GetString("ErrorInternalCantFindClient", resourceCulture);
            }
        }
        
        public static string ErrorInvalidAccountName {
            get {
                return ResourceManager.GetString("ErrorInvalidAccountName", resourceCulture);
            }
        }
        
        public static string ErrorInvalidJID {
            get {
                return ResourceManager.GetString("ErrorInvalidJID", resourceCulture);
            }
        }
        
        public static string ErrorInvalidKeyEmail {
            get {
                return ResourceManager.GetString("ErrorInvalidKeyEmail", resourceCulture);
            }
        }
        
        public static string ErrorInvalidKeyName {
            get {
                return ResourceManager.GetString("ErrorInvalidKeyName", resourceCulture);
            }
        }
        
        public static string ErrorInvalidKeySignature {
            get {
                return ResourceManager.GetString("ErrorInvalidKeySignature", resourceCulture);
            }
        }
        
        public static string ErrorInvalidPassword {
            get {
                return ResourceManager.GetString("ErrorInvalidPassword", resourceCulture);
            }
        }
        
        public static string ErrorInvalidPGPPassword {
            get {
                return ResourceManager.GetString("ErrorInvalidPGPPassword", resourceCulture);
            }
        }
        
        public static string ErrorInvalidServerName {
            get {
                return ResourceManager.GetString("ErrorInvalidServerName", resourceCulture);
            }
        }
        
        public static string ErrorNoPGPKeyExchange {
            get {
                return ResourceManager.GetString("ErrorNoPGPKeyExchange", resourceCulture);
            }
        }
        
        public static string ErrorNovCardFoundFor {
            get {
                return ResourceManager.GetString("ErrorNovCardFoundFor", resourceCulture);
            }
        }
        
        public static string ErrorOpenFile {
            get {
                return ResourceManager.GetString("ErrorOpenFile", resourceCulture);
            }
        }
        
        public static string ErrorPasswordMatch {
            get {
                return ResourceManager.GetString("ErrorPasswordMatch", resourceCulture);
            }
        }
        
        public static string ErrorPGPCantExtractPrivateKey {
            get {
                return ResourceManager.GetString("ErrorPGPCantExtractPrivateKey", resourceCulture);
            }
        }
        
        public static string ErrorPGPCantExtractPublicKey {
            get {
                return ResourceManager.GetString("ErrorPGPCantExtractPublicKey", resourceCulture);
            }
        }
        
        public static string ErrorPGPImportKeys {
            get {
                return ResourceManager.GetString("ErrorPGPImportKeys", resourceCulture);
            }
        }
        
        public static string ErrorPGPImportKeysFromFile {
            get {
                return ResourceManager.GetString("ErrorPGPImportKeysFromFile", resourceCulture);
            }
        }
        
        public static string ErrorPGPInvalidPublicKey {
            get {
                return ResourceManager.GetString("ErrorPGPInvalidPublicKey", resourceCulture);
            }
        }
        
        public static string ErrorPGPNoKeysInKeyRing {
            get {
                return ResourceManager.GetString("ErrorPGPNoKeysInKeyRing", resourceCulture);
            }
        }
        
        public static string ErrorPGPPrivateKeyFileExists {
            get {
                return ResourceManager.GetString("ErrorPGPPrivateKeyFileExists", resourceCulture);
            }
        }
        
        public static string ErrorPGPPublicKeyFileExists {
            get {
                return ResourceManager.GetString("ErrorPGPPublicKeyFileExists", resourceCulture);
            }
        }
        
        public static string ErrorPlayingMedia {
            get {
                return ResourceManager.GetString("ErrorPlayingMedia", resourceCulture);
            }
        }
        
        public static string ErrorProfileMustBeConnected {
            get {
                return ResourceManager.GetString("ErrorProfileMustBeConnected", resourceCulture);
            }
        }
        
        public static string ErrorRegistration {
            get {
                return ResourceManager.GetString("ErrorRegistration", resourceCulture);
            }
        }
        
        public static string ErrorShortKeyPassword {
            get {
                return ResourceManager.GetString("ErrorShortKeyPassword", resourceCulture);
            }
        }
        
        public static string ErrorUnknownIQ {
            get {
                return ResourceManager.GetString("ErrorUnknownIQ", resourceCulture);
            }
        }
        
        public static string ErrorUploadError {
            get {
                return ResourceManager.GetString("ErrorUploadError", resourceCulture);
            }
        }
        
        public static string ErrorUploadingFile {
            get {
                return ResourceManager.GetString("ErrorUploadingFile", resourceCulture);
            }
        }
        
        public static string ErrorvCardNotSaved {
            get {
                return ResourceManager.GetString("ErrorvCardNotSaved", resourceCulture);
            }
        }
        
        public static string ErrorWritingFile {
            get {
                return ResourceManager.GetString("ErrorWritingFile", resourceCulture);
            }
        }
        
        public static string ExportPGPKeyTitle {
            get {
                return ResourceManager.GetString("ExportPGPKeyTitle", resourceCulture);
            }
        }
        
        public static string InsertPGPPublicKeyFor {
            get {
                return ResourceManager.GetString("InsertPGPPublicKeyFor", resourceCulture);
            }
        }
        
        public static string NetworkSettingsTitle {
            get {
                return ResourceManager.GetString("NetworkSettingsTitle", resourceCulture);
            }
        }
        
        public static string NewVersionAvailableRequest {
            get {
                return ResourceManager.GetString("NewVersionAvailableRequest", resourceCulture);
            }
        }
        
        public static string NoGroupName {
            get {
                return ResourceManager.GetString("NoGroupName", resourceCulture);
            }
        }
        
        public static string NonPortableRequest {
            get {
                return ResourceManager.GetString("NonPortableRequest", resourceCulture);
            }
        }
        
        public static string PGPCreateNewKeys {
            get {
                return ResourceManager.GetString("PGPCreateNewKeys", resourceCulture);
            }
        }
        
        public static string PGPImportExistingKeys {
            get {
                return ResourceManager.GetString("PGPImportExistingKeys", resourceCulture);
            }
        }
        
        public static string PGPKeyActionQuestion {
            get {
                return ResourceManager.GetString("PGPKeyActionQuestion", resourceCulture);
            }
        }
        
        public static string PGPKeyExchangeRequest {
            get {
                return ResourceManager.GetString("PGPKeyExchangeRequest", resourceCulture);
            }
        }
        
        public static string PGPKeyImportedFromFile {
            get {
                return ResourceManager.GetString("PGPKeyImportedFromFile", resourceCulture);
            }
        }
        
        public static string PGPKeyImportedFromText {
            get {
                return ResourceManager.GetString("PGPKeyImportedFromText", resourceCulture);
            }
        }
        
        public static string PGPKeyImportTitle {
            get {
                return ResourceManager.GetString("PGPKeyImportTitle", resourceCulture);
            }
        }
        
        public static string PGPKeyPasswordTitle {
            get {
                return ResourceManager.GetString("PGPKeyPasswordTitle", resourceCulture);
            }
        }
        
        public static string PGPKeysCreatedMessage {
            get {
                return ResourceManager.GetString("PGPKeysCreatedMessage", resourceCulture);
            }
        }
        
        public static string PGPKeysImportTitle {
            get {
                return ResourceManager.GetString("PGPKeysImportTitle", resourceCulture);
            }
        }
        
        public static string PGPKeyWizardTitle {
            get {
                return ResourceManager.GetString("PGPKeyWizardTitle", resourceCulture);
            }
        }
        
        public static string PGPNegotiationComplete {
            get {
                return ResourceManager.GetString("PGPNegotiationComplete", resourceCulture);
            }
        }
        
        public static string PGPNegotiationFail {
            get {
                return ResourceManager.GetString("PGPNegotiationFail", resourceCulture);
            }
        }
        
        public static string PGPPrivateKey {
            get {
                return ResourceManager.GetString("PGPPrivateKey", resourceCulture);
            }
        }
        
        public static string PGPPublicKey {
            get {
                return ResourceManager.GetString("PGPPublicKey", resourceCulture);
            }
        }
        
        public static string PGPPublicKeyChanged {
            get {
                return ResourceManager.GetString("PGPPublicKeyChanged", resourceCulture);
            }
        }
        
        public static string PGPPublicKeyExchangeText {
            get {
                return ResourceManager.GetString("PGPPublicKeyExchangeText", resourceCulture);
            }
        }
        
        public static string PGPPublicKeyNotYetAssigned {
            get {
                return ResourceManager.GetString("PGPPublicKeyNotYetAssigned", resourceCulture);
            }
        }
        
        public static string PGPSavePasswordWarning {
            get {
                return ResourceManager.GetString("PGPSavePasswordWarning", resourceCulture);
            }
        }
        
        public static string PGPWillBeEncrypted {
            get {
                return ResourceManager.GetString("PGPWillBeEncrypted", resourceCulture);
            }
        }
        
        public static string PortableRequest {
            get {
                return ResourceManager.GetString("PortableRequest", resourceCulture);
            }
        }
        
        public static string RegisteringWait {
            get {
                return ResourceManager.GetString("RegisteringWait", resourceCulture);
            }
        }
        
        public static string RegisterNewAccount {
            get {
                return ResourceManager.GetString("RegisterNewAccount", resourceCulture);
            }
        }
        
        public static string SendAuthRequestMessage {
            get {
                return ResourceManager.GetString("SendAuthRequestMessage", resourceCulture);
            }
        }
        
        public static string SJWelcomeMessage {
            get {
                return ResourceManager.GetString("SJWelcomeMessage", resourceCulture);
            }
        }
        
        public static string StatusAwayMessage {
            get {
                return ResourceManager.GetString("StatusAwayMessage", resourceCulture);
            }
        }
        
        public static string StatusDNDMessage {
            get {
                return ResourceManager.GetString("StatusDNDMessage", resourceCulture);
            }
        }
        
        public static string StatusNAMessage {
            get {
                return ResourceManager.GetString("StatusNAMessage", resourceCulture);
            }
        }
        
        public static string StatusNotSignedMessage {
            get {
                return ResourceManager.GetString("StatusNotSignedMessage", resourceCulture);
            }
        }
        
        public static string StatusOfflineMessage {
            get {
                return ResourceManager.GetString("StatusOfflineMessage", resourceCulture);
            }
        }
        
        public static string StatusOnlineMessage {
            get {
                return ResourceManager.GetString("StatusOnlineMessage", resourceCulture);
            }
        }
        
        public static string StopAppRequest {
            get {
                return ResourceManager.GetString("StopAppRequest", resourceCulture);
            }
        }
        
        public static string StopImportProcessRequest {
            get {
                return ResourceManager.GetString("StopImportProcessRequest", resourceCulture);
            }
        }
        
        public static string SubscriptionRequestConfirm {
            get {
                return ResourceManager.GetString("SubscriptionRequestConfirm", resourceCulture);
            }
        }
        
        public static string TitleComments {
            get {
                return ResourceManager.GetString("TitleComments", resourceCulture);
            }
        }
        
        public static string TitleContactComments {
            get {
                return ResourceManager.GetString("TitleContactComments", resourceCulture);
            }
        }
        
        public static string XEPErrorBadRequest {
            get {
                return ResourceManager.GetString("XEPErrorBadRequest", resourceCulture);
            }
        }
        
        public static string XEPErrorConflict {
            get {
                return ResourceManager.GetString("XEPErrorConflict", resourceCulture);
            }
        }
        
        public static string XEPErrorNotAcceptable {
            get {
                return ResourceManager.GetString("XEPErrorNotAcceptable", resourceCulture);
            }
        }
        
        public static string XEPErrorNotAllowed {
            get {
                return ResourceManager.GetString("XEPErrorNotAllowed", resourceCulture);
            }
        }
        
        public static string XEPErrorUnauthorized {
            get {
                return ResourceManager.GetString("XEPErrorUnauthorized", resourceCulture);
            }
        }
        
        public static string XEPErrorUnknown {
            get {
                return ResourceManager.GetString("XEPErrorUnknown", resourceCulture);
            }
        }
        
        public static string XMLConsoleTitle {
            get {
                return ResourceManager.GetString("XMLConsoleTitle", resourceCulture);
            }
        }
    }
}
