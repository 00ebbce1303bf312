/*
 * Wraps an SJUserProfile and passes every setting straight through to it. Reading or writing a
 * property here reads or writes the same field on the wrapped profile, with nothing cached or
 * checked in between. Changes made through this object and through the profile itself therefore
 * always agree. Every accessor dereferences instance, so the wrapper needs a non-null profile
 * before any property is used.
 */
using System;

namespace DORDETEC.Config
{
    public class SJProfileReflection
    {
        /// <summary>
        /// Holds the caller's profile by reference, so both sides share one set of settings. If it
        /// is null, every property access throws NullReferenceException.
        /// </summary>
        public SJUserProfile instance = null;

        /// <summary>
        /// Takes no copy and does not check for null; a null source only fails at the first
        /// property access.
        /// </summary>
        public SJProfileReflection(SJUserProfile source)
        {
            instance = source;
        }

        public Boolean pgpConfigured
        {
            get { return instance.pgpConfigured; }
            set { instance.pgpConfigured = value; }
        }

        /// <summary>
        /// Stored and returned unchanged, with no transformation in either direction.
        /// </summary>
        public String pgpPassword
        {
            get { return instance.pgpPassword; }
            set { instance.pgpPassword = value; }
        }

        public MyState lastState
        {
            get { return instance.lastState; }
            set { instance.lastState = value; }
        }

        public Boolean autoStart
        {
            get { return instance.autoStart; }
            set { instance.autoStart = value; }
        }

        public Boolean logHistory
        {
            get { return instance.logHistory; }
            set { instance.logHistory = value; }
        }

        public Boolean useTrayIcon
        {
            get { return instance.useTrayIcon; }
            set { instance.useTrayIcon = value; }
        }

        public String appLanguage
        {
            get { return instance.appLanguage; }
            set { instance.appLanguage = value; }
        }

        public Boolean sendCrashReports
        {
            get { return instance.sendCrashReports; }
            set { instance.sendCrashReports = value; }
        }

        public Boolean showGroups
        {
            get { return instance.showGroups; }
            set { instance.showGroups = value; }
        }

        public Boolean showOffline
        {
            get { return instance.showOffline; }
            set { instance.showOffline = value; }
        }

        public Boolean topMost
        {
            get { return instance.topMost; }
            set { instance.topMost = value; }
        }

        public Boolean showTyping
        {
            get { return instance.showTyping; }
            set { instance.showTyping = value; }
        }

        /// <summary>
        /// The profile flag decides what plain Enter does in the chat input: true sends and false
        /// inserts a new line, and Ctrl+Enter then does the opposite.
        /// </summary>
        public Boolean sendByEnter
        {
            get { return instance.sendByEnter; }
            set { instance.sendByEnter = value; }
        }

        public Boolean showSmiles
        {
            get { return instance.showSmiles; }
            set { instance.showSmiles = value; }
        }

        public Boolean blinkTrayIcon
        {
            get { return instance.blinkTrayIcon; }
            set { instance.blinkTrayIcon = value; }
        }

        public Boolean openChatWindow
        {
            get { return instance.openChatWindow; }
            set { instance.openChatWindow = value; }
        }

        public Boolean showBalloon
        {
            get { return instance.showBalloon; }
            set { instance.showBalloon = value; }
        }

        public Boolean ignoreStrangers
        {
            get { return instance.ignoreStrangers; }
            set { instance.ignoreStrangers = value; }
        }

        /// <summary>
        /// Passed through as is; no range is enforced on either side.
        /// </summary>
        public Int32 baloonTime
        {
            get { return instance.baloonTime; }
            set { instance.baloonTime = value; }
        }

        public Boolean soundsEnabled
        {
            get { return instance.soundsEnabled; }
            set { instance.soundsEnabled = value; }
        }

        public String messageSound
        {
            get { return instance.messageSound; }
            set { instance.messageSound = value; }
        }

        public String encryptedSound
        {
            get { return instance.encryptedSound; }
            set { instance.encryptedSound = value; }
        }

        public String systemSound
        {
            get { return instance.systemSound; }
            set { instance.systemSound = value; }
        }
    }
}
