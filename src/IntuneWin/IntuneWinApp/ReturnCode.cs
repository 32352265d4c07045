/*
 * Converts a stored return-code row into a Graph Win32LobAppReturnCode and appends it to the
 * caller's list. Unlike the rule builders, it reads no other storage rows: the code number comes
 * from this row's own "Value". The property name picks the return-code type.
 */
using System;
using System.Collections.Generic;
using AdminStudio.Utilities.Provider;
using Microsoft.Graph;
using static AdminStudio.Utilities.ExtensionMethods;
using static IntunePlugin.Extensions.ImportDataExtensions;

namespace IntunePlugin.IntuneWinApp
{
    public class ReturnCode
    {
        public static void Add(Dictionary<string, object> propertyValueRow, KeyValuePair<int, string> property, List<Win32LobAppReturnCode> returnCodes)
        {
            if (Convert.ToInt32(propertyValueRow.GetPropertyValue("Property")) == property.Key)
            {
                // Only the five IntunePropertyIndex names listed here, compared by enum name,
                // produce an entry.
                if (property.Value.In(IntunePropertyIndex.Failed.ToString(), IntunePropertyIndex.HardReboot.ToString(), IntunePropertyIndex.SoftReboot.ToString(), IntunePropertyIndex.Retry.ToString(), IntunePropertyIndex.Success.ToString()))
                {
                    // Non-numeric text throws FormatException, and a value outside the Int32 range
                    // throws OverflowException.
                    var returnCode = Convert.ToInt32(propertyValueRow.GetPropertyValue("Value"));
                    returnCodes.Add(new Win32LobAppReturnCode { ReturnCode = returnCode, Type = GetReturnCodeType(property.Value) });
                }
            }
        }

        /// <summary>
        /// Looks the name up by enum description, whereas the filter in Add compares enum names.
        /// Any value without a case here falls back to Success.
        /// </summary>
        private static Win32LobAppReturnCodeType GetReturnCodeType(string propertyName)
        {
            switch (GeneralUtilities.GetEnumValueFromDescription<IntunePropertyIndex>(propertyName))
            {
                case IntunePropertyIndex.Failed:
                    return Win32LobAppReturnCodeType.Failed;
                case IntunePropertyIndex.Success:
                    return Win32LobAppReturnCodeType.Success;
                case IntunePropertyIndex.HardReboot:
                    return Win32LobAppReturnCodeType.HardReboot;
                case IntunePropertyIndex.SoftReboot:
                    return Win32LobAppReturnCodeType.SoftReboot;
                case IntunePropertyIndex.Retry:
                    return Win32LobAppReturnCodeType.Retry;
                default:
                    return Win32LobAppReturnCodeType.Success;
            }
        }
    }
}
