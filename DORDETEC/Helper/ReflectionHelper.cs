/*
 * Copies the public fields and properties of an object to and from name-keyed storage.
 * GetObjectProperties builds a dictionary keyed by each member name passed through
 * FirstCharToLower, and SetLowerNameProperties reads SerializationInfo entries under the same
 * keys, so the two line up. SetProperties reads under the unchanged member names.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SJ.Extensions;

namespace DORDETEC.Helper
{
    internal class ReflectionHelper
    {
        public static Dictionary<string, object> GetObjectProperties(object objeto)
        {
            var result = new Dictionary<string, object>();

            Type tipo = objeto.GetType();
            FieldInfo[] campos = tipo.GetFields();
            PropertyInfo[] propiedades = tipo.GetProperties();

            // Properties go in before fields; Dictionary.Add throws ArgumentException if two
            // members yield the same key.
            Array.ForEach(propiedades, x => result.Add(x.Name.FirstCharToLower(), x.GetValue(objeto, null)));
            Array.ForEach(campos, x => result.Add(x.Name.FirstCharToLower(), x.GetValue(objeto)));

            return result;
        }

        public static void SetLowerNameProperties(object obj, SerializationInfo info)
        {
            Type tipo = obj.GetType();
            FieldInfo[] campos = tipo.GetFields();
            PropertyInfo[] propiedades = tipo.GetProperties();

            // Each member is set in its own WrapperExecute call, so a missing entry (GetValue
            // throws SerializationException) or a read-only property reaches that wrapper
            // separately for each member.
            Array.ForEach(propiedades, x => ExecuteWrapperHelper.WrapperExecute(()
                => x.SetValue(obj, info.GetValue(x.Name.FirstCharToLower(), x.PropertyType), null)));
            Array.ForEach(campos, x => ExecuteWrapperHelper.WrapperExecute(()
                => x.SetValue(obj, info.GetValue(x.Name.FirstCharToLower(), x.FieldType))));
        }


        public static void SetProperties(object obj, SerializationInfo info)
        {
            Type tipo = obj.GetType();
            FieldInfo[] campos = tipo.GetFields();
            PropertyInfo[] propiedades = tipo.GetProperties();

            Array.ForEach(propiedades, x => ExecuteWrapperHelper.WrapperExecute(()
                => x.SetValue(obj, info.GetValue(x.Name, x.PropertyType), null)));
            Array.ForEach(campos, x => ExecuteWrapperHelper.WrapperExecute(()
                => x.SetValue(obj, info.GetValue(x.Name, x.FieldType))));
        }
    }
}
