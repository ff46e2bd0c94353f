/*
 * Helpers called from the converters and the enum helper in Mux_UI.cs.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Utils
{
    public static class Utils
    {
        private static readonly string[] ByteUnits = { "GB", "MB", "KB" };

        /// <summary>
        /// Scales a byte count to the largest of GB, MB and KB (powers of 1024) that it reaches, as
        /// "&lt;number&gt; &lt;unit&gt;": 1572864 gives "1.5 MB". A count below 1 KB stays "&lt;n&gt; bytes".
        /// </summary>
        public static string ScaleBytes(object value)
        {
            double bytes = Convert.ToDouble(value);
            for (int i = 0; i < ByteUnits.Length; i++)
            {
                double scale = Math.Pow(1024.0, ByteUnits.Length - i);
                if (bytes >= scale)
                {
                    return string.Format("{0:0.##} {1}", bytes / scale, ByteUnits[i]);
                }
            }
            return string.Format("{0} bytes", bytes);
        }

        /// <summary>
        /// The text of the member's Description attribute, or null when it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            if (field == null)
            {
                return null;
            }

            DescriptionAttribute attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return (attribute == null) ? null : attribute.Description;
        }

        /// <summary>
        /// False for a value that names no member of its enum.
        /// </summary>
        public static bool IsValidEnumValue(this Enum value)
        {
            return Enum.IsDefined(value.GetType(), value);
        }
    }
}
