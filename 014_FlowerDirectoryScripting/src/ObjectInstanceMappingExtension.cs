using Flower.Services;
using Flower.Services.Data;
using Jurassic;
using Jurassic.Library;
using System;
using System.Collections.Generic;
using System.Text;

namespace Flower.Directory.Scripting
{
    /// <summary>
    /// Moves values between script objects and directory data, treating a missing property, a
    /// script null and an empty value in the ways each getter shows.
    /// </summary>
    static class ObjectInstanceMappingExtension
    {
        #region JS type names

        /// <summary>
        /// Gives a script-style name for error messages; a CLR null is reported as "undefined"
        /// because that is how a missing property reads.
        /// </summary>
        static string GetJsTypeName(object obj)
        {
            if (obj == null) return "undefined";
            if (obj is Null) return "null";

            if (obj is StringInstance) return "String";
            if (obj is NumberInstance) return "Number";
            if (obj is BooleanInstance) return "Boolean";
            if (obj is ArrayInstance) return "Array";
            if (obj is DateInstance) return "Date";
            if (obj is RegExpInstance) return "RegEx";
            if (obj is FunctionInstance) return "Function";

            if (obj is ObjectInstance) return "Object";

            return obj.GetType().FullName;
        }

        #endregion

        #region set

        /// <summary>
        /// Set an property as an object.
        /// </summary>
        public static ObjectInstance Set(this ObjectInstance obj, string propertyName, ObjectInstance value)
        {
            obj[propertyName] = value;
            return obj;
        }

        /// <summary>
        /// Set an property as a string.
        /// </summary>
        public static ObjectInstance Set(this ObjectInstance obj, string propertyName, string value)
        {
            // A null string is stored as script null, so GetString maps it back to null.
            obj[propertyName] = (value == null ? (object)Null.Value : value);
            return obj;
        }

        /// <summary>
        /// Set an property as a string array.
        /// </summary>
        public static ObjectInstance Set(this ObjectInstance obj, string propertyName, ICollection<string> value)
        {
            // A null collection throws in the loop; an empty one gives an empty array. A null
            // entry is stored as script null, so GetStrings maps it back to null.
            var arrayObj = obj.Engine.Array.Construct();

            foreach (var str in value)
            {
                arrayObj.Push(str ?? (object)Null.Value);
            }

            obj[propertyName] = arrayObj;

            return obj;
        }

        /// <summary>
        /// Set an property as a bool array.
        /// </summary>
        public static ObjectInstance Set(this ObjectInstance obj, string propertyName, ICollection<bool> value)
        {
            var arrayObj = obj.Engine.Array.Construct();

            foreach (var b in value)
            {
                arrayObj.Push(b);
            }

            obj[propertyName] = arrayObj;

            return obj;
        }

        /// <summary>
        /// Set an property as an integer array.
        /// </summary>
        public static ObjectInstance Set(this ObjectInstance obj, string propertyName, ICollection<int> value)
        {
            var arrayObj = obj.Engine.Array.Construct();

            foreach (var i in value)
            {
                arrayObj.Push(i);
            }

            obj[propertyName] = arrayObj;

            return obj;
        }

        /// <summary>
        /// Set an property as a floating point number array.
        /// </summary>
        public static ObjectInstance Set(this ObjectInstance obj, string propertyName, ICollection<double> value)
        {
            var arrayObj = obj.Engine.Array.Construct();

            foreach (double d in value)
            {
                arrayObj.Push(d);
            }

            obj[propertyName] = arrayObj;

            return obj;
        }

        /// <summary>
        /// Set an property as an integer.
        /// </summary>
        public static ObjectInstance Set(this ObjectInstance obj, string propertyName, int value)
        {
            obj[propertyName] = value;
            return obj;
        }

        /// <summary>
        /// Set an property as a bool.
        /// </summary>
        public static ObjectInstance Set(this ObjectInstance obj, string propertyName, bool value)
        {
            obj[propertyName] = value;
            return obj;
        }

        /// <summary>
        /// Set an property as a floating point number.
        /// </summary>
        public static ObjectInstance Set(this ObjectInstance obj, string propertyName, double value)
        {
            obj[propertyName] = value;
            return obj;
        }

        /// <summary>
        /// Set an property as a date time.
        /// </summary>
        public static ObjectInstance Set(this ObjectInstance obj, string propertyName, DateTime value)
        {
            // The month is lowered by one because script months count from 0: March, month 3, is
            // stored as 2. Ticks below a millisecond are dropped.
            obj[propertyName] = obj.Engine.Date.Construct(
                value.Year, value.Month - 1, value.Day,
                value.Hour, value.Minute, value.Second, value.Millisecond);

            return obj;
        }

        /// <summary>
        /// Set an property as an access control list.
        /// </summary>
        public static ObjectInstance Set(this ObjectInstance obj, string propertyName, ICollection<AccessControlEntry> value)
        {
            var arrayObj = obj.Engine.Array.Construct();

            foreach (var entry in value)
            {
                // Each entry becomes an object with "role" and a numeric "permission", which is
                // the shape GetAccessControlList reads.
                var entryObj = obj.Engine.Object.Construct();

                entryObj.Set("role", entry.Role);
                entryObj.Set("permission", (int)entry.Permission);

                arrayObj.Push(entryObj);
            }

            obj[propertyName] = arrayObj;

            return obj;
        }

        /// <summary>
        /// Set an property as a blob.
        /// </summary>
        public static ObjectInstance Set(this ObjectInstance obj, string propertyName, Blob value)
        {
            // The blob is wrapped as an XmlObject, and GetBlob accepts only that type back.
            obj[propertyName] =
                value == null ?
                (object)Null.Value :
                new XmlObject(obj.Engine.Object.InstancePrototype, value);

            return obj;
        }

        #endregion

        #region get

        /// <summary>
        /// Get an property as a string.
        /// </summary>
        public static string GetString(this ObjectInstance obj, string propertyName)
        {
            object value = obj.GetPropertyValue(propertyName);

            if (value == null)
                return null;

            if (value is Null)
                return null;

            var str = value as string;

            if (str != null)
                return str;

            var strInst = value as StringInstance;

            if (strInst != null)
                return strInst.Value;

            // The engine can hold a joined string as a ConcatenatedString, so it has to be turned
            // into a plain string.
            var concatStr = value as ConcatenatedString;

            if (concatStr != null)
                return concatStr.ToString();

            throw new PropertyMappingException(propertyName, typeof(string), GetJsTypeName(value));
        }

        /// <summary>
        /// Get an property as a string array.
        /// </summary>
        public static ICollection<string> GetStrings(this ObjectInstance obj, string propertyName)
        {
            object value = obj.GetPropertyValue(propertyName);

            if (value == null)
                return null;

            if (value is Null)
                return null;

            var arrayObj = value as ArrayInstance;

            if (arrayObj != null)
            {
                var list = new List<string>();

                foreach (var v in arrayObj.ElementValues)
                {
                    // A script null element stays a null entry, and a ConcatenatedString element
                    // is turned into a plain string, as in GetString.
                    if (v is Null)
                    {
                        list.Add(null);
                    }
                    else
                    {
                        var str = v as string ?? (v as ConcatenatedString)?.ToString();

                        if (str != null)
                        {
                            list.Add(str);
                        }
                        else
                        {
                            var strInst = v as StringInstance;

                            if (strInst != null)
                            {
                                list.Add(strInst.Value);
                            }
                            else
                            {
                                throw new PropertyMappingException(propertyName, typeof(string), GetJsTypeName(v));
                            }
                        }
                    }
                }

                return list;
            }

            throw new PropertyMappingException(propertyName, typeof(List<string>), GetJsTypeName(value));
        }

        /// <summary>
        /// Get an property as an integer.
        /// </summary>
        public static int GetInt(this ObjectInstance obj, string propertyName)
        {
            object value = obj.GetPropertyValue(propertyName);

            // A missing property gives 0, but an explicit null throws.
            if (value == null)
                return 0;

            if (value is Null)
                throw new PropertyMappingException(propertyName, typeof(int), GetJsTypeName(value));

            if (value is int)
                return (int)value;

            // The engine holds most numbers, such as the result of 10 / 2, as a plain double.
            if (value is double)
                return (int)(double)value;

            var number = value as NumberInstance;

            // A fractional number is truncated toward zero, so 3.7 becomes 3.
            if (number != null)
                return (int)number.Value;

            throw new PropertyMappingException(propertyName, typeof(int), GetJsTypeName(value));
        }

        /// <summary>
        /// Get an property as a date time.
        /// </summary>
        public static DateTime GetDateTime(this ObjectInstance obj, string propertyName)
        {
            object value = obj.GetPropertyValue(propertyName);

            // A missing property gives DateTime.MinValue, but an explicit null throws.
            if (value == null)
                return default(DateTime);

            if (value is Null)
                throw new PropertyMappingException(propertyName, typeof(DateTime), GetJsTypeName(value));

            var date = value as DateInstance;

            if (date != null) return date.Value;

            throw new PropertyMappingException(propertyName, typeof(DateTime), GetJsTypeName(value));
        }

        /// <summary>
        /// Get an property as an access control list.
        /// </summary>
        public static ICollection<AccessControlEntry> GetAccessControlList(this ObjectInstance obj, string propertyName)
        {
            object value = obj.GetPropertyValue(propertyName);

            // A missing or null list becomes an empty list, never null.
            if (value == null)
                return new List<AccessControlEntry>();

            if (value is Null)
                return new List<AccessControlEntry>();

            var arrayObj = value as ArrayInstance;

            if (arrayObj != null)
            {
                var acl = new List<AccessControlEntry>();

                foreach (var v in arrayObj.ElementValues)
                {
                    var o = v as ObjectInstance;

                    if (o == null)
                        throw new PropertyMappingException(propertyName, typeof(AccessControlEntry), GetJsTypeName(v));

                    acl.Add(new AccessControlEntry()
                    {
                        Role = o.GetString("role"),
                        Permission = (Permission)o.GetInt("permission")
                    });
                }

                return acl;
            }

            throw new PropertyMappingException(propertyName, typeof(List<AccessControlEntry>), GetJsTypeName(value));
        }

        /// <summary>
        /// Get an property as a blob.
        /// </summary>
        public static Blob GetBlob(this ObjectInstance obj, string propertyName)
        {
            object value = obj.GetPropertyValue(propertyName);

            if (value == null)
                return null;

            if (value is Null)
                return null;

            var xmlObj = value as XmlObject;

            if (xmlObj != null)
                return xmlObj.ToBlob();

            throw new PropertyMappingException(propertyName, typeof(Blob), GetJsTypeName(value));
        }

        #endregion
    }
}
