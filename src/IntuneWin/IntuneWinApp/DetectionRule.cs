/*
 * Turns stored app-model property rows into Microsoft Graph Win32 LOB detection rules and appends
 * them to a list the caller supplies. Each method first checks that the row's "Property" id equals
 * the given property key and that the property name selects its rule kind. If either check fails,
 * the method adds nothing. Otherwise it gathers every storage row whose AppModelId equals this
 * row's OID into a name-to-value dictionary. It then reads the rule's fields from that dictionary
 * by name.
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
    public class DetectionRule
    {
        /// <summary>
        /// Builds a PowerShell script detection rule only when property.Value is exactly
        /// "CustomDetectionScript". This is a literal string, unlike the enum-name comparison used
        /// for the MSI rule below.
        /// </summary>
        public static void AddCustomDetectionScript(ICustomStorage intunewinAppModelStorage, Dictionary<string, object> propertyValueRow, KeyValuePair<int, string> property, List<Win32LobAppRule> rules)
        {
            if (Convert.ToInt32(propertyValueRow.GetPropertyValue("Property")) == property.Key && property.Value == "CustomDetectionScript")
            {
                Dictionary<string, string> scriptRuleList = new Dictionary<string, string>();
                int appModelId = Convert.ToInt32(propertyValueRow.GetPropertyValue("OID"));

                // Rows must really be a List<Dictionary<string, object>> or the cast throws.
                // Dictionary.Add throws ArgumentException if two rows of the same app model share
                // a Property name.
                foreach (Dictionary<string, object> row in (List<Dictionary<string, object>>)intunewinAppModelStorage.Rows)
                {
                    if (Convert.ToInt32(row.GetPropertyValue("AppModelId")) == appModelId)
                    {
                        scriptRuleList.Add(Convert.ToString(row.GetPropertyValue("Property")), Convert.ToString(row.GetPropertyValue("Value")));
                    }
                }
                // Convert.ToBoolean returns false for null and accepts "True" or "False" in any
                // case. Any other text throws FormatException. RunAs32Bit takes the
                // AssociatedWith64BitClient value.
                Win32LobAppPowerShellScriptRule scriptRule = new Win32LobAppPowerShellScriptRule()
                {
                    RuleType = Win32LobAppRuleType.Detection,
                    ScriptContent = scriptRuleList.GetAppModelPropertyValue("ScriptContent"),
                    EnforceSignatureCheck = Convert.ToBoolean(scriptRuleList.GetAppModelPropertyValue("SignatureCheck")),
                    RunAs32Bit = Convert.ToBoolean(scriptRuleList.GetAppModelPropertyValue("AssociatedWith64BitClient"))
                };
                rules.Add(scriptRule);
            }
        }

        /// <summary>
        /// Builds an MSI product-code detection rule when the property name equals
        /// DetectionRuleType.DetectMsi's enum name.
        /// </summary>
        public static void AddMsiDetectionRule(ICustomStorage intunewinAppModelStorage, Dictionary<string, object> propertyValueRow, KeyValuePair<int, string> property, List<Win32LobAppRule> rules)
        {
            if (Convert.ToInt32(propertyValueRow.GetPropertyValue("Property")) == property.Key)
            {
                if (property.Value == AdminStudio.ApplicationFramework.Shared.Classes.Intune.DetectionRuleType.DetectMsi.ToString())
                {
                    Dictionary<string, string> filesRuleList = new Dictionary<string, string>();
                    int appModelId = Convert.ToInt32(propertyValueRow.GetPropertyValue("OID"));

                    foreach (Dictionary<string, object> row in (List<Dictionary<string, object>>)intunewinAppModelStorage.Rows)
                    {
                        if (Convert.ToInt32(row.GetPropertyValue("AppModelId")) == appModelId)
                        {
                            filesRuleList.Add(Convert.ToString(row.GetPropertyValue("Property")), Convert.ToString(row.GetPropertyValue("Value")));
                        }
                    }
                    // The operator string goes through FileRule.GetAppRuleOperator, so a null
                    // Operator gives NotConfigured. ProductVersion is read from the "Value" entry.
                    Win32LobAppProductCodeRule productCodeRule = new Win32LobAppProductCodeRule()
                    {
                        RuleType = Win32LobAppRuleType.Detection,
                        ProductCode = filesRuleList.GetAppModelPropertyValue("ProductCode"),
                        ProductVersionOperator = FileRule.GetAppRuleOperator(filesRuleList.GetAppModelPropertyValue("Operator")),
                        ProductVersion = filesRuleList.GetAppModelPropertyValue("Value")
                    };
                    rules.Add(productCodeRule);
                }
            }
        }
    }
}
