using System;
using System.Runtime.Serialization;

namespace DORDETEC.Helper
{
    /// <summary>
    /// Reads profile.cfg written by other builds: the program's own types are taken from this
    /// assembly whatever its version, under the names SJConfig/SJUserProfile/SJIMProfile also when the
    /// file names them SjConfig/SjUserProfile/SjImProfile. Other types bind as usual.
    /// </summary>
    public class SmartCompatibilityBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (!typeName.StartsWith("DORDETEC."))
                return null;

            typeName = typeName.Replace(".SjConfig", ".SJConfig")
                .Replace(".SjUserProfile", ".SJUserProfile")
                .Replace(".SjImProfile", ".SJIMProfile");
            return typeof(SmartCompatibilityBinder).Assembly.GetType(typeName);
        }
    }
}
