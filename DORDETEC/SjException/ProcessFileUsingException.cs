/*
 * Exception carrying the path of a file held by a process, set by the public constructor along
 * with the message and inner exception. Both path properties return that same stored value.
 */
using System;
using System.Runtime.Serialization;

namespace DORDETEC.SjException
{
    [Serializable]
    public class ProcessFileUsingException : Exception
    {
        private readonly string _pathToFile;

        public string PathToLockedFile
        {
            get { return _pathToFile; }
        }

        public string LockedFileName
        {
            get { return _pathToFile; }
        }

        // This constructor is needed for serialization.
        protected ProcessFileUsingException(SerializationInfo info, StreamingContext ctxt)
            : base(info, ctxt)
        { }

        public ProcessFileUsingException(string message, Exception innerException, string pathToFile)
            : base(message, innerException)
        {
            _pathToFile = pathToFile;
        }
    }
}
