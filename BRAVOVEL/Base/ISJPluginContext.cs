/*
 * Defines the host side of an add-on: an abstract context a host implements to expose the contact,
 * protected storage, build and version strings and message sending, plus public handler fields
 * that add-ons may assign.
 */
namespace BRAVOVEL.Base
{
    using System;

    public abstract class ISJPluginContext
    {
        public OnStartup onStartupHandler = null;
        public OnShutdown onShutdownHandler = null;
        public OnMessage onMessageHandler = null;

        /// <summary>
        /// Any handler must assign messageOut before returning, as C# requires of out parameters.
        /// </summary>
        public delegate void OnMessage(ISJPluginContext context, ISJContact from, bool encrypted, string messageIn, out string messageOut);

        public delegate void OnShutdown(ISJPluginContext context);

        public delegate void OnStartup(ISJPluginContext context);

        protected ISJPluginContext()
        {
        }

        public abstract string Build { get; }

        public abstract ISJContact Contact { get; }

        public abstract ISJProtectedStorage Storage { get; }

        public abstract void SendMessage(ISJPluginContext context, ISJContact to, bool encrypt, string message);

        public abstract string Version { get; }
    }
}
