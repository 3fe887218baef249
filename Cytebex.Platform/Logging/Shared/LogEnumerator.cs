using System;
using System.ComponentModel;
using System.Reflection;

namespace Cytebex.Platform.Logging.Shared
{
    /// <summary>
    ///  This is a custom attribute to provide a description and category for the log message.
    ///  The category is used to filter the logs.
    ///  The description is used for the log message.
    ///  Take care of the format of the description as it is used in the log message.
    /// </summary>
    public sealed class LogDescription : DescriptionAttribute
    {
        public LogCategoryEnum Category
        {
            get { return CategoryValue; }
        }

        private LogCategoryEnum CategoryValue { get; set; }

        /// <summary>
        /// Initializes a new instance of the LogDescription class with the specified category and description.
        /// </summary>
        public LogDescription(LogCategoryEnum category, string description)
            : base(description) //pass description to the ancestor
        {
            this.CategoryValue = category;
        }
        /// <summary>
        /// Initializes a new instance of the LogDescription class with the specified description and default category.
        /// </summary>
        public LogDescription(string description)
            : base(description) //pass description to the ancestor
        {
            this.CategoryValue = LogCategoryEnum.GENERAL;
        }
    }

    /// <summary>
    /// This class provides an extension method (decodeLogEnum) 
    /// to decode the LogEnum and format the message with the given arguments.
    /// </summary>

    public static class LogEnumerator
    {
        /// <summary>
        /// function for extracting an attribute value
        /// </summary>
        private static string GetValueAsDescription(this LogEnum logEnum)
        {
            // GetField returns null for a value that is not a named member (e.g. a cast integer),
            // so GetCustomAttributes would throw; callers catch that only in some paths.
            Type type = logEnum.GetType();
            string name = logEnum.ToString();
            object[] attribs = type.GetField(name).GetCustomAttributes(typeof(DescriptionAttribute), false);
            // Falls back to the member name when no description attribute is present.
            return attribs.Length > 0 ? ((DescriptionAttribute)attribs[0]).Description : logEnum.ToString();
        }

        /// <summary>
        /// Fetches the LogCategory from Custom Attribute associated with the LogEnum string
        /// </summary>
        private static string GetValueAsCategory(this LogEnum logEnum)
        {
            Type type = logEnum.GetType();
            string name = logEnum.ToString();
            // Only LogDescription carries a category; a plain DescriptionAttribute falls back to
            // the member name.
            object[] attribs = type.GetField(name).GetCustomAttributes(typeof(LogDescription), false);
            if (attribs.Length > 0)
            {
                return ((LogDescription)attribs[0]).Category.ToString();
            }
            else
            {
                return logEnum.ToString();
            }
        }

        /// <summary>
        /// Decodes the log enumeration and formats the message with the given arguments.
        /// </summary>
        /// <param name="logEnum">The log enumeration.</param>
        /// <param name="Args">The arguments to format the message.</param>
        /// <returns>The decoded and formatted log message.</returns>
        public static string decodeLogEnum(this LogEnum logEnum, object[] Args)
        {
            string logval = GetValueAsDescription(logEnum);
            try
            {
                // Format errors are logged at Debug and the unformatted description is returned.
                if (Args != null && Args.Length != 0)
                {
                    logval = string.Format(logval, Args);
                }
            }
            catch (Exception ex)
            {
                Log.Debug(LogEnum.P0053, null, args: new object[] { logEnum, ex.Message });
            }
            return logval;
        }

        /// <summary>
        /// Decodes the log enum.
        /// </summary>
        /// <param name="logEnumString">The log enum string.</param>
        /// <param name="Args">The arguments.</param>
        /// <returns>The decoded log enum.</returns>
        public static string decodeLogEnum(this string logEnumString, object[] Args)
        {
            LogEnum logEnum;
            if (Enum.TryParse(logEnumString, out logEnum) && Enum.IsDefined(typeof(LogEnum), logEnum))
            {
                string logval = GetValueAsDescription(logEnum);
                try
                {
                    if (Args != null && Args.Length != 0)
                    {
                        logval = string.Format(logval, Args);
                    }
                    else
                    {
                        if (Args is null || Args.Length == 0)
                        {
                            // With no args, a template such as "Level set: {0}" is cut to "Level
                            // set" so raw placeholders are not shown.
                            if (logval.Contains('{', StringComparison.Ordinal))
                            {
                                // Cuts at the first colon anywhere in the text, even if it comes
                                // after the placeholder.
                                logval = logval.Split(':')[0];
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(LogEnum.P0115, null, args: new object[] { logEnumString, ex.Message });
                }
                return logval;
            }
            else
                return logEnumString;
        }
        /// <summary>
        /// Decodes the log enum.
        /// </summary>
        /// <param name="logEnumString">The log enum string.</param>
        /// <returns>The decoded log enum.</returns>
        public static string decodeLogEnum(this string logEnumString)
        {
            // This overload returns the category name, not the description; it feeds the header
            // bracket in LogEntry.FormattedMessage.
            LogEnum logEnum;
            if (Enum.TryParse(logEnumString, out logEnum))
            {
                string logCategory = "";
                try
                {
                    logCategory = GetValueAsCategory(logEnum);
                }
                catch (Exception ex)
                {
                    Log.Debug(LogEnum.P0115, null, args: new object[] { logEnumString, ex.Message });
                }
                // Returns an empty string if the category lookup threw.
                return logCategory;
            }
            else
                return logEnumString;
        }

    }
}
