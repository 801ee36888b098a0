// Stand-in for ILRuntime: the conversion a binding applies to a value read off the stack.
using System;

namespace ILRuntime.CLR.Utils
{
    public static class Extensions
    {
        [Flags]
        public enum TypeFlags
        {
            Default = 0,
            IsDelegate = 8,
        }

        /// <summary>
        /// Turns a stack value into the parameter type: an int slot into bool/char/short/byte/enum,
        /// numbers into the declared width; objects pass through as they are.
        /// </summary>
        public static object CheckCLRTypes(this Type pt, object obj, TypeFlags flags = TypeFlags.Default)
        {
            if (obj == null || pt == typeof(object) || pt.IsInstanceOfType(obj))
                return obj;
            if (pt.IsEnum)
                return Enum.ToObject(pt, obj);
            if (pt == typeof(bool))
                return Convert.ToInt32(obj) != 0;
            if (pt.IsPrimitive)
                return Convert.ChangeType(obj, pt);
            return obj;
        }
    }
}
