using System;
using System.ComponentModel;

namespace Cytebex.Services.Platform.Logging.Shared
{
    public static class LogEnumerator
    {
        /// <summary>
        /// This reads the Description attribute of the enum field and falls back to the member name
        /// when there is none.
        /// </summary>
        private static string GetValueAsString(this LogEnum logEnum)
        {
            // For an undefined numeric enum value this field lookup returns null, and the next
            // line throws.
            var fi = logEnum.GetType().GetField(logEnum.ToString());
            
            var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes.Length > 0)
            {
                return attributes[0].Description;
            }
            else
            {
                return logEnum.ToString();
            }
        }


        /// <summary>
        /// Fetch the string to log.  Insert arguments so that you string can be parameterized.  Argugements should be used for things like id's (i.e. user, record, group)
        /// </summary>
        /// <param name="logEnum"></param>
        /// <param name="Args"></param>
        /// <returns>A string to log with any arguments inserted</returns>
        public static string decodeLogEnum(this LogEnum logEnum, object[] Args)
        {
            string logEventDetail;
            logEventDetail = GetValueAsString(logEnum);

            try
            {
                if (Args != null && Args.Length > 0)
                {
                    // A format error, such as too few Args for the placeholders, is caught, and
                    // the unformatted description is returned.
                    logEventDetail = string.Format(logEventDetail, Args);

                }

            }
            catch (Exception e)
            {
                // This logs through Log while formatting. If P0053 itself fails to format, the
                // logging recurses.
                Log.Debug(LogEnum.P0053, args: new object[] { logEnum, e.Message });
            }

            return logEventDetail;

        }



        /// <summary>
        /// Fetch the string to log.  Insert arguments so that you string can be parameterized.  Argugements should be used for things like id's (i.e. user, record, group).  
        /// If the logEnumString does not match a logEnum, the logEnumString is returned.  This allows to log message that are not logEnumeration.
        /// </summary>
        /// <param name="logEnum"></param>
        /// <param name="Args"></param>
        /// <returns>A string to log with any arguments inserted</returns>
        public static string decodeLogEnum(this string logEnumString, object[] Args)
        {
            LogEnum logEnum;
            string logEventDetail;
            // Any string that does not parse as a LogEnum name is returned as is, and its Args are
            // ignored.
            var success = Enum.TryParse(logEnumString, out logEnum);

            if (!success || !Enum.IsDefined(typeof(LogEnum), logEnum))
            {
                return logEnumString;
            }

            logEventDetail = GetValueAsString(logEnum);

            try
            {
                if (Args != null && Args.Length > 0)
                {
                    logEventDetail = string.Format(logEventDetail, Args);

                }

            }
            catch (Exception e)
            {
                //unlikely to add string checks for invalid logenum input, becasue tryparse just works
                Log.Debug(LogEnum.P0115, args: new object[] { logEnumString, e.Message });
            }

            return logEventDetail;
        }



    }

}
