/*
 * Throws on null or empty values and flattens an exception chain into a single text for failed
 * responses.
 */
namespace IntunePlugin.Extensions
{
    using System;
    using System.Text;
    
    public static class ExceptionExtensions
    {
        public static void ThrowIfNull(this object entity, string message)
        {
            if (entity == null)
            {
                // ArgumentNullException's single-string constructor treats the text as the
                // parameter name, so it appears after the framework's default message.
                throw new ArgumentNullException(message);
            }
        }

        public static Response ToErrorResponse<T>(this Exception e) where T : Response, new()
        {
            return new T { Success = false, ErrorMessage = e.GetAllMessages() };
        }

        /// <summary>
        /// Walks the InnerException chain, skipping empty messages and joining the rest with single
        /// spaces; an outer "Failed" wrapping an inner "Timeout" gives "Failed Timeout".
        /// </summary>
        public static string GetAllMessages(this Exception ex)
        {
            StringBuilder builder = new StringBuilder();
            while (ex != null)
            {
                if (!string.IsNullOrEmpty(ex.Message))
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(" ");
                    }
                    builder.Append(ex.Message);
                }

                ex = ex.InnerException;
            }
            return builder.ToString();
        }

        internal static string ThrowExceptionIfNullorEmpty(this string property, string propertyName)
        {
            if (string.IsNullOrEmpty(property))
            {
                // As in ThrowIfNull, the combined name and error text becomes the parameter name
                // of the exception.
                throw new ArgumentNullException(propertyName + " " + Constants.MandatoryPropertyError);
            }
            return property;
        }
    }
}
