/*
 * ProcessFileBusyException signals a file held by another process, optionally carrying public and
 * private key file paths.
 */
using System;
using System.Runtime.Serialization;

namespace DORDETEC.SjException
{
    [Serializable]
    public class ProcessFileBusyException : Exception
    {
        private readonly string _privateKeyFile;
        private readonly string _publicKeyFile;

        public string PathToLockedFile
        {
            get
            {
                // Prefers the public key path, else the private one; null when neither path was
                // given.
                return _publicKeyFile ?? _privateKeyFile;
            }
        }

        /// <summary>
        /// Only base exception data is restored, so both paths are null after deserialization.
        /// </summary>
        protected ProcessFileBusyException(SerializationInfo info, StreamingContext ctxt) : base(info, ctxt) { }

        public ProcessFileBusyException(string message) : base(message) { }

        public ProcessFileBusyException(string message, Exception innerException) : base(message, innerException) { }

        public ProcessFileBusyException(string message, Exception innerException, string publicKeyFile, string privateKeyFile = null) : base(message, innerException)
        {
            _publicKeyFile = publicKeyFile;
            _privateKeyFile = privateKeyFile;
        }
    }
}
