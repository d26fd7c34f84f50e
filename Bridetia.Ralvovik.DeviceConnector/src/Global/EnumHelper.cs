using System;

namespace Bridetia.Ralvovik.DeviceConnector.Global
{
    public static class EnumHelper
    {
        /// <summary>
        /// Finds the member whose name equals value, ignoring case. Without a match result is
        /// defaultValue and the answer is false.
        /// </summary>
        public static bool ConvertEnumByStringComparison<T>(string value, out T result, T defaultValue) where T : struct, Enum
        {
            foreach (T member in Enum.GetValues<T>())
            {
                if (string.Equals(member.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    result = member;
                    return true;
                }
            }

            result = defaultValue;
            return false;
        }
    }
}
