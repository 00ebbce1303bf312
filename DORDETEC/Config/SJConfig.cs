/*
 * Holds the application's stored settings: a user profile of general, window, OTR, sound and PGP
 * options, a sorted list of IM account profiles, and a list of per-account group expansion states,
 * all gathered in SJConfig and written to one binary-serialized file. Each class implements
 * ISerializable by passing its members through ReflectionHelper, so the stored key names come from
 * that helper rather than from per-field code. The static methods build every storage path from
 * one settings directory. That directory is the portable folder under the program directory when
 * that folder exists, and the per-user local application data folder otherwise. Reload reads the
 * file back into the live instance and Save writes it, while SetPortable moves the whole directory
 * between the two locations.
 */
#region Using Directives

using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using DORDETEC.Helper;


using DORDETEC.Main;
using DORDETEC.Main.Helpers;
using DORDETEC.Windows;

using BRAVOVEL.Base;


using System.Runtime.Serialization;
using SJ.Extensions;
using DORDETEC.SjException;

#endregion Using Directives

namespace DORDETEC.Config
{
    /// <summary>
    /// Per-user preferences kept in SJConfig.UserProfile. Each field's initializer is its value in
    /// a freshly created profile.
    /// </summary>
    [Serializable]
    public class SJUserProfile : ISerializable
    {
        public bool pgpConfigured;
        public string pgpPassword = string.Empty;

        public string RSASign = string.Empty;

        public MyState lastState = MyState.S_ONLINE;

        public bool autoStart = false;
        public bool topMost = false;
        public bool sendByEnter = false;
        public bool logHistory = true;
        public bool openChatWindow = false;
        public bool useTrayIcon = true;
        public string appLanguage = string.Empty;
        public bool sendCrashReports = true;

        // Main Window
        public bool showGroups = true;
        public bool showOffline = true;
        public bool showTyping = true;
        public bool showSmiles = true;
        public bool blinkTrayIcon = true;
        public bool showBalloon = true;
        public bool ignoreStrangers = true;
        public int baloonTime = 3;

        // OTR
        private AuthViewMode _otrAuthMode = AuthViewMode.SharedSecret;

        private bool _closeOtrSessionWhenWindowClose = true;
        private bool _closeOtrSessionWhenContactGoOffline = true;

        // Sounds
        public bool soundsEnabled = true;
        public string messageSound = "sounds/message.wav";
        public string encryptedSound = "sounds/cmessagw.wav";
        public string systemSound = "sounds/system.wav";

        /// <summary>
        /// BinaryFormatter calls this constructor when it deserializes. The three PGP/RSA keys are
        /// read one by one, each through WrapperExecute, and the reflection helper then fills the
        /// rest. Field initializers still run before this body, so any member the helpers do not
        /// assign keeps its declared default.
        /// </summary>
        private SJUserProfile(SerializationInfo info, StreamingContext ctxt)
        {
            ExecuteWrapperHelper.WrapperExecute(
                () => pgpConfigured = info.GetBoolean("PGPConfigured"));
            ExecuteWrapperHelper.WrapperExecute(
                () => pgpPassword = info.GetString("PGPPassword"));
            ExecuteWrapperHelper.WrapperExecute(
                () => RSASign = info.GetString("RSASign"));

            ReflectionHelper.SetLowerNameProperties(this, info);
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            // Each name/value pair from the helper is stored unchanged. These names must be the
            // ones the deserializing constructor reads back, or the values are lost on the next
            // load.
            var members = ReflectionHelper.GetObjectProperties(this);
            Array.ForEach(members.Keys.ToArray(), x => info.AddValue(x, members[x]));
        }

        #region Otr props
        public AuthViewMode DefaultAuthMode
        {
            get { return _otrAuthMode; }
            set { _otrAuthMode = value; }
        }

        public bool IsCloseOtrSessionWhenChatWindowClose
        {
            get { return _closeOtrSessionWhenWindowClose; }
            set { _closeOtrSessionWhenWindowClose = value; }
        }

        public bool IsCloseOtrSessionWhenContactGoOffline
        {
            get { return _closeOtrSessionWhenContactGoOffline; }
            set { _closeOtrSessionWhenContactGoOffline = value; }
        }
        #endregion

        public SJUserProfile(){}

        /// <summary>
        /// Makes a shallow copy by copying every instance field through reflection, public and
        /// private, including the OTR fields behind the properties. Value fields and strings end up
        /// independent, but any reference-typed field would be shared by both objects.
        /// </summary>
        public SJUserProfile Copy()
        {
            var up = new SJUserProfile();
            const System.Reflection.BindingFlags bindings =
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic;

            var fields = GetType().GetFields(bindings);
            Array.ForEach(fields, field => field.SetValue(up, field.GetValue(this)));
            return up;
        }
    }

    /// <summary>
    /// Remembers whether one contact group of one IM profile is expanded. SJConfig looks entries up
    /// by the pair of ProfileName and GroupName.
    /// </summary>
    [Serializable]
    public class GroupProfile : ISerializable
    {
        public string GroupName { get; set; }
        public string ProfileName { get; set; }
        public bool IsExpanded { get; set; }

        public GroupProfile()
        { }

        public GroupProfile(string profileName, string groupName, bool expanded)
        {
            ProfileName = profileName;
            GroupName = groupName;
            IsExpanded = expanded;
        }

        /// <summary>
        /// Restores the three auto-properties through the reflection helper, while the
        /// parameterless constructor leaves them null and false.
        /// </summary>
        private GroupProfile(SerializationInfo info, StreamingContext ctxt)
        {
            ReflectionHelper.SetLowerNameProperties(this, info);
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            var members = ReflectionHelper.GetObjectProperties(this);
            Array.ForEach(members.Keys.ToArray(), x => info.AddValue(x, members[x]));
        }
    }

    /// <summary>
    /// Connection settings for one IM account, stored as a value in SJConfig.ImProfileList. The
    /// port defaults to 5222, the usual XMPP client port.
    /// </summary>
    [Serializable]
    public class SJIMProfile : ISerializable
    {
        public string profileName = string.Empty;
        public string imId = string.Empty;

        public DORDETEC.Main.Protocols proto;

        public string host = string.Empty;
        public int port = 5222;
        public string userName = string.Empty;
        public string encryptedPassword = string.Empty;

        public bool useSSL;
        public bool useStartTLS;
        public MyState lastState = MyState.S_ONLINE;

        private bool _isExpanded = true;

        public SJIMProfile()
        { }

        private SJIMProfile(SerializationInfo info, StreamingContext ctxt)
        {
            ReflectionHelper.SetLowerNameProperties(this, info);
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            var members = ReflectionHelper.GetObjectProperties(this);
            Array.ForEach(members.Keys.ToArray(), x => info.AddValue(x, members[x]));
        }

        #region Proxy

        public bool useProxy { get; set; }
        public int proxyType { get; set; }
        public string proxyHost { get; set; }
        public string proxyPort { get; set; }
        public bool useProxyAuth { get; set; }
        public string proxyUser { get; set; }
        public string proxyPass { get; set; }

        #endregion

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { _isExpanded = value; }
        }

        /// <summary>
        /// Shallow copy done field by field, like SJUserProfile.Copy. The NonPublic scan also
        /// returns the hidden fields behind auto-properties, so the proxy settings are copied along
        /// with _isExpanded.
        /// </summary>
        public SJIMProfile Copy()
        {
            var ip = new SJIMProfile();
            const System.Reflection.BindingFlags bindings =
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic;

            var fields = GetType().GetFields(bindings);
            foreach (var field in fields)
            {
                field.SetValue(ip, field.GetValue(this));
            }
            return ip;
        }
    }

    /// <summary>
    /// Root object of profile.cfg. ImProfileList is a non-generic SortedList whose values are
    /// SJIMProfile, and GroupProfileList is an ArrayList of GroupProfile.
    /// </summary>
    [Serializable]
    public class SJConfig : ISerializable
    {
        public bool Configured;
        public SJUserProfile UserProfile = new SJUserProfile();

        public SortedList ImProfileList = new SortedList();
        public ArrayList GroupProfileList;

        public SJConfig()
        {
            GroupProfileList = new ArrayList();
        }

        /// <summary>
        /// Reads with SetProperties, not the lower-name variant the profile classes use.
        /// GetObjectData writes each key with its first character upper-cased, so any change to
        /// that casing must be matched here.
        /// </summary>
        private SJConfig(SerializationInfo info, StreamingContext ctxt)
        {
            ReflectionHelper.SetProperties(this, info);
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            var props = ReflectionHelper.GetObjectProperties(this);

            Array.ForEach(props.Keys.ToArray(), 
                          x => info.AddValue(x.FirstCharToUpper(), props[x]));
        }

        /// <summary>
        /// Returns null when the list is null or when no entry matches both names. SingleOrDefault
        /// throws InvalidOperationException if two entries share the same pair, so that pair must
        /// stay unique.
        /// </summary>
        public GroupProfile GetGroupProfileByName(string profileName, string groupName)
        {
            return GroupProfileList != null
                ? GroupProfileList.Cast<GroupProfile>().
                      SingleOrDefault(profile => profile.ProfileName == profileName && profile.GroupName == groupName)
                : null;
        }

        /// <summary>
        /// Matches on profileName rather than on the SortedList key, returns the first hit in key
        /// order, and returns null when nothing matches. ImProfileList is not null-checked here.
        /// </summary>
        public SJIMProfile GetProfileByName(string name)
        {
            return ImProfileList.Values.Cast<SJIMProfile>().
                FirstOrDefault(profile => profile.profileName == name);
        }

        #region Static Settings

        /// <summary>
        /// Uses LOCALAPPDATA when it is set, and otherwise USERPROFILE plus the older Local
        /// Settings\Application Data path. The + operator binds tighter than ??, so that suffix
        /// belongs only to the fallback. The result ends with a backslash, so callers append file
        /// names directly.
        /// </summary>
        public static string GetUserSettingsDir()
        {
            var appDataEnv = Environment.GetEnvironmentVariable("LOCALAPPDATA")
                             ?? Environment.GetEnvironmentVariable("USERPROFILE") +
                                "\\Local Settings\\Application Data";

            return appDataEnv + "\\SJ\\";
        }

        /// <summary>
        /// The portable folder wins whenever it exists, so creating or removing it switches every
        /// path below between the two locations.
        /// </summary>
        public static string GetSettingsDir()
        {
            if (Directory.Exists(GetPortablePath()))
            {
                return GetPortablePath();
            }
            
            return GetUserSettingsDir();
        }

        public static string GetProfilesDir()
        {
            return GetSettingsDir() + "Profiles";
        }

        public static string GetHistoryFileName()
        {
            return GetSettingsDir() + "history.db3";
        }

        public static string GetContactsFileName()
        {
            return GetSettingsDir() + "contacts.db3";
        }

        public static string GetDbConnectionString()
        {
            return "Data Source=" + GetHistoryFileName();
        }

        public static string GetContactsConnectionString()
        {
            // Unlike the history string, this one also sets Version=3 and enables pooling with at
            // most 25 connections.
            return "Data Source=" + GetContactsFileName() + ";Version=3;Pooling=True;Max Pool Size=25;";
        }

        public static string GetPublicKeyFileName()
        {
            var pbpPath = GetSettingsDir() + "public.asc";

            return pbpPath;
        }

        public static string GetPrivateKeyFileName()
        {
            var pbpPath = GetSettingsDir() + "private.asc";

            return pbpPath;
        }

        public static string GetConfigFileName()
        {
            return GetSettingsDir() + "profile.cfg";
        }

        public static string GetPortablePath()
        {
            return AppDomain.CurrentDomain.BaseDirectory + "portable\\";
        }

        public static bool CheckPortable()
        {
            if (Directory.Exists(GetPortablePath()))
                return true;
            return false;
        }

        /// <summary>
        /// Both database connections are closed first because their files live in the directory
        /// that may be moved. Nothing is moved unless the requested mode differs from the current
        /// one and the user confirms; a null answer counts as a refusal. The history connection is
        /// reopened at the end in every case, from wherever GetSettingsDir then points.
        /// </summary>
        public static void SetPortable(bool portable)
        {
            App.ContactManager.CloseConnection();
            App.Instance().historyWindow.DisconnectDb();
            if (portable)
            {
                if (!CheckPortable())
                {
                    var res = MBox.Confirm(Resources.CommonConfirm, Resources.PortableRequest, "", "");

                    if (res.GetValueOrDefault(false) && res != null)
                    {
                        try
                        {
                            // The config is saved before the move. Once the directory has moved,
                            // GetSettingsDir resolves to the new location.
                            App.SaveConfig();
                            FileSystemTools.MoveDirectory(GetUserSettingsDir(), GetPortablePath());
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // An access error is reported with the destination path, and other
                            // failures go to the generic error box. Either way, the method goes on
                            // to reconnect the database.
                            MBox.Show(Resources.CommonError, string.Format(Resources.UnauthorizedAccessError, GetPortablePath()));
                        }
                        catch (Exception ex)
                        {
                            MBox.Error(ex, ex.Message);
                        }
                    }
                }
            }
            else
            {
                if (CheckPortable())
                {
                    var res = MBox.Confirm(Resources.CommonConfirm, Resources.NonPortableRequest, "", "");

                    if (res.GetValueOrDefault(false) && res != null)
                    {
                        try
                        {
                            App.SaveConfig();
                            FileSystemTools.MoveDirectory(GetPortablePath(), GetUserSettingsDir());
                        }
                        catch (UnauthorizedAccessException)
                        {
                            MBox.Show(Resources.CommonError, string.Format(Resources.UnauthorizedAccessError, GetUserSettingsDir()));
                        }
                        catch (Exception ex)
                        {
                            MBox.Error(ex, ex.Message);
                        }
                    }
                }
            }
            App.Instance().historyWindow.ConnectDb();
        }

        #endregion Static Settings

        /// <summary>
        /// Does nothing when the file is absent. After loading, it takes over UserProfile and turns
        /// a null language into an empty string. It replaces ImProfileList, or clears it if the
        /// file held none. It replaces GroupProfileList only when the loaded list has entries;
        /// otherwise the current list is kept. Configured is not taken over. Any exception is
        /// logged and not rethrown.
        /// </summary>
        public void Reload()
        {
            var path = GetConfigFileName();

            if (File.Exists(path))
            {
                LogWindow.Log("Loading config from " + path);

                try
                {
                    SJConfig objUserSettings;

                    using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        // The custom binder is used only for reading, because Save serializes with
                        // a plain formatter.
                        var deserializer = new BinaryFormatter() { Binder = new SmartCompatibilityBinder() };
                        objUserSettings = deserializer.Deserialize(stream) as SJConfig;
                    }

                    if (objUserSettings != null)
                    {
                        UserProfile = objUserSettings.UserProfile;
                        UserProfile.appLanguage = 
                            UserProfile.appLanguage ?? string.Empty;

                        if (objUserSettings.ImProfileList != null)
                        {
                            ImProfileList =
                                objUserSettings.ImProfileList;
                        }
                        else
                        {
                            ImProfileList.Clear();
                        }

                        if (objUserSettings.GroupProfileList != null && objUserSettings.GroupProfileList.Count > 0)
                        {
                            GroupProfileList = objUserSettings.GroupProfileList;
                        }
                    }

                    LogWindow.Log("Loading config done");
                }
                catch (Exception ex)
                {
                    LogWindow.Log(string.Format("Error occured while loading config: {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// Creates the per-user directory when it is missing and applies
        /// ProcessHelper.SetDirectorySecurity to it. The portable folder is never created here,
        /// because portable mode means that folder already exists. FileMode.Create replaces the
        /// whole file, and IO or serialization errors reach the caller.
        /// </summary>
        public void Save()
        {
            var configPath = GetSettingsDir();
            var path = GetConfigFileName();

            if (!Directory.Exists(configPath) && !CheckPortable())
            {
                LogWindow.Log("Creating path " + configPath);
                Directory.CreateDirectory(configPath);

                ProcessHelper.SetDirectorySecurity(configPath);
            }

            LogWindow.Log("Saving config into " + path);
            using (Stream stream = File.Open(path, FileMode.Create))
            {
                var binFormatter = new BinaryFormatter();
                binFormatter.Serialize(stream, this);
            }
        }
    }
}
