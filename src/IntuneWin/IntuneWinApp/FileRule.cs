/*
 * Builds Graph file-system rules from stored app-model rows and holds the string-to-Graph enum
 * mappings for them. GetAppRuleOperator is also used by the MSI and registry rule builders. Add
 * filters on the property key and on the RequireFile or DetectFile names, then collects all rows
 * for the app model's OID. It converts the operation type and operator strings, then sets the
 * comparison value according to the operation type.
 */
using System;
using System.Collections.Generic;
using AdminStudio.ApplicationFramework.Shared.Classes.Intune;
using AdminStudio.Utilities.Provider;
using Microsoft.Graph;
using PluginInfo;
using static AdminStudio.Utilities.ExtensionMethods;
using static IntunePlugin.Extensions.ImportDataExtensions;

namespace IntunePlugin.IntuneWinApp
{
    public class FileRule
    {
        /// <summary>
        /// The string is resolved by enum description through GetEnumValueFromDescription, not by
        /// enum name. Size maps to SizeInMB. Any FileSystemOperationType value without a case here
        /// yields NotConfigured.
        /// </summary>
        public static Win32LobAppFileSystemOperationType GetAppFileSystemOperationType(string operatorType)
        {
            switch (GeneralUtilities.GetEnumValueFromDescription<FileSystemOperationType>(operatorType))
            {
                case FileSystemOperationType.ModifiedDate:
                    return Win32LobAppFileSystemOperationType.ModifiedDate;
                case FileSystemOperationType.Version:
                    return Win32LobAppFileSystemOperationType.Version;
                case FileSystemOperationType.Size:
                    return Win32LobAppFileSystemOperationType.SizeInMB;
                case FileSystemOperationType.CreatedDate:
                    return Win32LobAppFileSystemOperationType.CreatedDate;
                case FileSystemOperationType.Exists:
                    return Win32LobAppFileSystemOperationType.Exists;
                default:
                    return Win32LobAppFileSystemOperationType.NotConfigured;
            }
        }

        /// <summary>
        /// A null operator returns NotConfigured before the description lookup is tried. Any
        /// resolved IntuneOperator value without a case below also yields NotConfigured.
        /// </summary>
        public static Win32LobAppRuleOperator GetAppRuleOperator(string operatorValue)
        {
            if (operatorValue == null)
            {
                return Win32LobAppRuleOperator.NotConfigured;
            }
            switch (GeneralUtilities.GetEnumValueFromDescription<IntuneOperator>(operatorValue))
            {
                case IntuneOperator.Equal:
                    return Win32LobAppRuleOperator.Equal;
                case IntuneOperator.NotEqual:
                    return Win32LobAppRuleOperator.NotEqual;
                case IntuneOperator.LessThan:
                    return Win32LobAppRuleOperator.LessThan;
                case IntuneOperator.GreaterThan:
                    return Win32LobAppRuleOperator.GreaterThan;
                case IntuneOperator.GeaterThanOrEqual:
                    return Win32LobAppRuleOperator.GreaterThanOrEqual;
                case IntuneOperator.LessThanOrEqual:
                    return Win32LobAppRuleOperator.LessThanOrEqual;
                default:
                    return Win32LobAppRuleOperator.NotConfigured;
            }
        }
        /// <summary>
        /// One method serves both requirement and detection file rules. The property name alone
        /// decides which one it builds.
        /// </summary>
        public static void Add(ICustomStorage intunewinAppModelStorage, Dictionary<string, object> propertyValueRow, KeyValuePair<int, string> property, List<Win32LobAppRule> rules)
        {
            if (Convert.ToInt32(propertyValueRow.GetPropertyValue("Property")) == property.Key)
            {
                if (property.Value.In(RequirementRuleType.RequireFile.ToString(), DetectionRuleType.DetectFile.ToString()))
                {
                    // For example, "RequireFile" gives Requirement and "DetectFile" gives
                    // Detection. No other names get past the check above.
                    var ruleType = property.Value == RequirementRuleType.RequireFile.ToString() ? Win32LobAppRuleType.Requirement : Win32LobAppRuleType.Detection;
                    Dictionary<string, string> filesRuleList = new Dictionary<string, string>();
                    int appModelId = Convert.ToInt32(propertyValueRow.GetPropertyValue("OID"));

                    // A repeated Property name for the same app model makes Dictionary.Add throw
                    // ArgumentException.
                    foreach (Dictionary<string, object> row in (List<Dictionary<string, object>>)intunewinAppModelStorage.Rows)
                    {
                        if (Convert.ToInt32(row.GetPropertyValue("AppModelId")) == appModelId)
                        {
                            filesRuleList.Add(Convert.ToString(row.GetPropertyValue("Property")), Convert.ToString(row.GetPropertyValue("Value")));
                        }
                    }
                    // Check32BitOn64System is read from the AssociatedWith64BitApplication entry.
                    // Convert.ToBoolean throws on text other than true or false.
                    var fileSystemRule = new Win32LobAppFileSystemRule()
                    {
                        RuleType = ruleType,
                        Path = filesRuleList.GetAppModelPropertyValue("Path"),
                        FileOrFolderName = filesRuleList.GetAppModelPropertyValue("FileOrFolderName"),
                        Check32BitOn64System = Convert.ToBoolean(filesRuleList.GetAppModelPropertyValue("AssociatedWith64BitApplication")),
                        OperationType = GetAppFileSystemOperationType(filesRuleList.GetAppModelPropertyValue("OperationType")),
                        Operator = GetAppRuleOperator(filesRuleList.GetAppModelPropertyValue("Operator"))
                    };
                    // OperationType is nullable on the Graph model, so the generic In is called
                    // with the nullable type. Only the two date operations take the date branch.
                    if (fileSystemRule.OperationType.In<Win32LobAppFileSystemOperationType?>(Win32LobAppFileSystemOperationType.ModifiedDate, Win32LobAppFileSystemOperationType.CreatedDate))
                    {
                        // The date and time entries are joined with a space and parsed by
                        // Convert.ToDateTime under the current culture. Unparseable text throws
                        // FormatException. The result is rewritten in the fixed form
                        // yyyy-MM-ddTHH:mm:ss, with no time-zone offset.
                        string date = $"{filesRuleList.GetAppModelPropertyValue("DateValue")} {filesRuleList.GetAppModelPropertyValue("TimeValue")}";
                        fileSystemRule.ComparisonValue = Convert.ToDateTime(date).ToString("yyyy-MM-ddTHH:mm:ss");
                    }
                    else
                    {
                        // Size, version, existence and unmapped operations pass the stored "Value"
                        // string through unchanged.
                        fileSystemRule.ComparisonValue = filesRuleList.GetAppModelPropertyValue("Value");
                    }
                    rules.Add(fileSystemRule);
                }
            }
        }
    }
}
