/*
 * Turns a stored script requirement into a Graph PowerShell script requirement rule. Add is called
 * for every property-value row and rule property, but it acts only when the row belongs to that
 * property's OID and the property is named Script. It then gathers the app model rows whose
 * AppModelId equals the row's OID into a name/value map and fills the rule from that map, with a
 * comparison value formatted for the chosen output type.
 */
using System;
using System.Collections.Generic;
using AdminStudio.ApplicationFramework.Shared.Classes.Intune;
using AdminStudio.Utilities.Provider;
using IntunePlugin.Extensions;
using Microsoft.Graph;
using PluginInfo;
using RequirementRuleType = AdminStudio.ApplicationFramework.Shared.Classes.Intune.RequirementRuleType;
using RunAsAccountType = Microsoft.Graph.RunAsAccountType;
using Win32LobAppPowerShellScriptRuleOperationType = Microsoft.Graph.Win32LobAppPowerShellScriptRuleOperationType;
using Win32LobAppRule = Microsoft.Graph.Win32LobAppRule;
using Win32LobAppRuleOperator = Microsoft.Graph.Win32LobAppRuleOperator;
using Win32LobAppRuleType = Microsoft.Graph.Win32LobAppRuleType;

namespace IntunePlugin.IntuneWinApp
{
    public class ScriptAppRule
    {
        /// <summary>
        /// The description text is mapped to the local enum through GetEnumValueFromDescription and
        /// then to the Graph type; any value outside the listed cases falls back to String.
        /// </summary>
        public static Win32LobAppPowerShellScriptRuleOperationType GetScriptOperationType(string operatorType)
        {
            PowerShellScriptRuleOperationType operationType = GeneralUtilities.GetEnumValueFromDescription<PowerShellScriptRuleOperationType>(operatorType);
            switch (operationType)
            {
                case PowerShellScriptRuleOperationType.String:
                    return Win32LobAppPowerShellScriptRuleOperationType.String;
                case PowerShellScriptRuleOperationType.DateTime:
                    return Win32LobAppPowerShellScriptRuleOperationType.DateTime;
                case PowerShellScriptRuleOperationType.Integer:
                    return Win32LobAppPowerShellScriptRuleOperationType.Integer;
                case PowerShellScriptRuleOperationType.Float:
                    return Win32LobAppPowerShellScriptRuleOperationType.Float;
                case PowerShellScriptRuleOperationType.Version:
                    return Win32LobAppPowerShellScriptRuleOperationType.Version;
                case PowerShellScriptRuleOperationType.Boolean:
                    return Win32LobAppPowerShellScriptRuleOperationType.Boolean;
            }

            return Win32LobAppPowerShellScriptRuleOperationType.String;
        }

        public static void Add(ICustomStorage intunewinAppModelStorage,
            Dictionary<string, object> propertyValueRow,
            KeyValuePair<int, string> property,
            List<Win32LobAppRule> rules)
        {
            // Rows that belong to another property are skipped; every builder is offered every
            // row.
            if (Convert.ToInt32(ImportDataExtensions.GetPropertyValue(propertyValueRow, "Property")) != property.Key)
            {
                return;
            }

            if (property.Value != RequirementRuleType.Script.ToString())
            {
                return;
            }

            // Add throws if one script has two settings with the same name.
            Dictionary<string, string> scriptProperties = new Dictionary<string, string>();
            int ScriptOid = Convert.ToInt32(ImportDataExtensions.GetPropertyValue(propertyValueRow, "OID"));
            foreach (Dictionary<string, object> row in (List<Dictionary<string, object>>)intunewinAppModelStorage.Rows)
            {
                if (Convert.ToInt32(ImportDataExtensions.GetPropertyValue(row, "AppModelId")) != ScriptOid)
                {
                    continue;
                }

                scriptProperties.Add(
                    Convert.ToString(ImportDataExtensions.GetPropertyValue(row, "Property")),
                    Convert.ToString(ImportDataExtensions.GetPropertyValue(row, "Value")));
            }

            // Missing settings read as null, and Convert.ToBoolean turns a null string into false.
            // RunAsAccount becomes User only when LoggedOnCredential equals "True" exactly; "true"
            // or a missing value gives System. The operator uses the same mapping as FileRule.
            Win32LobAppPowerShellScriptRule rule = new Win32LobAppPowerShellScriptRule
            {
                RuleType = Win32LobAppRuleType.Requirement,
                DisplayName = ImportDataExtensions.GetAppModelPropertyValue(scriptProperties, "ScriptName"),
                ScriptContent = ImportDataExtensions.GetAppModelPropertyValue(scriptProperties, "ScriptContent"),
                RunAs32Bit = Convert.ToBoolean(ImportDataExtensions.GetAppModelPropertyValue(scriptProperties, "AssociatedWith64BitClient")),
                RunAsAccount = ImportDataExtensions.GetAppModelPropertyValue(scriptProperties, "LoggedOnCredential") == bool.TrueString
                    ? RunAsAccountType.User
                    : RunAsAccountType.System,
                EnforceSignatureCheck = Convert.ToBoolean(ImportDataExtensions.GetAppModelPropertyValue(scriptProperties, "SignatureCheck")),
                Operator = FileRule.GetAppRuleOperator(ImportDataExtensions.GetAppModelPropertyValue(scriptProperties, "Operator")),
                OperationType = GetScriptOperationType(ImportDataExtensions.GetAppModelPropertyValue(scriptProperties, "OutputDataType"))
            };

            switch (rule.OperationType)
            {
                case Win32LobAppPowerShellScriptRuleOperationType.DateTime:
                    {
                        // DateValue and TimeValue are joined with a space, parsed under the
                        // current culture, and rewritten in the sortable yyyy-MM-ddTHH:mm:ss form.
                        string str = ImportDataExtensions.GetAppModelPropertyValue(scriptProperties, "DateValue") + " " +
                                     ImportDataExtensions.GetAppModelPropertyValue(scriptProperties, "TimeValue");
                        rule.ComparisonValue = Convert.ToDateTime(str).ToString("yyyy-MM-ddTHH:mm:ss");

                    }
                    break;
                case Win32LobAppPowerShellScriptRuleOperationType.Boolean:
                    // Only the exact text "Yes" gives "true"; any other value, including a missing
                    // one, gives "false".
                    rule.ComparisonValue = ImportDataExtensions.GetAppModelPropertyValue(scriptProperties, "BooleanValue") == "Yes" ? "true" : "false";
                    break;
                default:
                    // Other output types pass the stored Value string through unchanged.
                    rule.ComparisonValue = ImportDataExtensions.GetAppModelPropertyValue(scriptProperties, "Value");
                    break;
            }

            // One rule is added for each matching value row, so two Script value rows give two
            // rules.
            rules.Add(rule);
        }
    }
}
