/*
 * Builds Graph registry rules from stored app-model rows, following the same pattern as the file
 * rule builder. Add matches the property key and the RequireRegistry or DetectRegistry names, then
 * gathers all rows for the OID into a name-to-value map. It fills the rule from that map,
 * converting the operation type here and the operator through FileRule.GetAppRuleOperator.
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
    public class RegistryAppRule
    {
        /// <summary>
        /// The stored string is matched against RegistryKeyRequirement descriptions. KeyExistence
        /// maps to Exists and KeyDoesNotExist to DoesNotExist. Each value type maps to its Graph
        /// type, and anything else gives NotConfigured.
        /// </summary>
        public static Win32LobAppRegistryRuleOperationType GetRegistryOperationType(string operatorType)
        {
            switch (GeneralUtilities.GetEnumValueFromDescription<RegistryKeyRequirement>(operatorType))
            {
                case RegistryKeyRequirement.KeyExistence:
                    return Win32LobAppRegistryRuleOperationType.Exists;
                case RegistryKeyRequirement.KeyDoesNotExist:
                    return Win32LobAppRegistryRuleOperationType.DoesNotExist;
                case RegistryKeyRequirement.StringValue:
                    return Win32LobAppRegistryRuleOperationType.String;
                case RegistryKeyRequirement.VersionValue:
                    return Win32LobAppRegistryRuleOperationType.Version;
                case RegistryKeyRequirement.IntegerValue:
                    return Win32LobAppRegistryRuleOperationType.Integer;
                default:
                    return Win32LobAppRegistryRuleOperationType.NotConfigured;
            }
        }

        /// <summary>
        /// Handles registry requirement and detection rules together. Rows with other property
        /// names are ignored.
        /// </summary>
        public static void Add(ICustomStorage intunewinAppModelStorage, Dictionary<string, object> propertyValueRow, KeyValuePair<int, string> property, List<Win32LobAppRule> rules)
        {
            if (Convert.ToInt32(propertyValueRow.GetPropertyValue("Property")) == property.Key)
            {
                if (property.Value.In(RequirementRuleType.RequireRegistry.ToString(), DetectionRuleType.DetectRegistry.ToString()))
                {
                    // Calling ToString on the string returns the same text. "RequireRegistry"
                    // gives Requirement and "DetectRegistry" gives Detection.
                    var ruleType = property.Value.ToString() == RequirementRuleType.RequireRegistry.ToString() ? Win32LobAppRuleType.Requirement : Win32LobAppRuleType.Detection;
                    Dictionary<string, string> registryRuleList = new Dictionary<string, string>();
                    int appModelId = Convert.ToInt32(propertyValueRow.GetPropertyValue("OID"));

                    // Rows that share a Property name under one app model make Dictionary.Add
                    // throw.
                    foreach (Dictionary<string, object> row in (List<Dictionary<string, object>>)intunewinAppModelStorage.Rows)
                    {
                        if (Convert.ToInt32(row.GetPropertyValue("AppModelId")) == appModelId)
                        {
                            registryRuleList.Add(Convert.ToString(row.GetPropertyValue("Property")), Convert.ToString(row.GetPropertyValue("Value")));
                        }
                    }
                    // ComparisonValue is always the raw "Value" string. Unlike file rules, no date
                    // reformatting is done here.
                    var registryRule = new Win32LobAppRegistryRule()
                    {
                        RuleType = ruleType,
                        KeyPath = registryRuleList.GetAppModelPropertyValue("KeyPath"),
                        ValueName = registryRuleList.GetAppModelPropertyValue("ValueName"),
                        Check32BitOn64System = Convert.ToBoolean(registryRuleList.GetAppModelPropertyValue("AssociatedWith64BitApplication")),
                        OperationType = GetRegistryOperationType(registryRuleList.GetAppModelPropertyValue("OperationType")),
                        Operator = FileRule.GetAppRuleOperator(registryRuleList.GetAppModelPropertyValue("Operator")),
                        ComparisonValue = registryRuleList.GetAppModelPropertyValue("Value")
                    };
                    rules.Add(registryRule);
                }
            }
        }
    }
}
