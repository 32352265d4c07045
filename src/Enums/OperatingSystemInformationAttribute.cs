/*
 * Description attribute that also carries an operating system name and a separate value; the name
 * is passed to the base description too, so description-based lookups find it.
 */
using System;
using System.ComponentModel;

namespace IntunePlugin.Enums
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class OperatingSystemInformationAttribute : DescriptionAttribute
    {
        public OperatingSystemInformationAttribute(string description, string value)
            : base(description)
        {
            OperatingSystem = description;
            OperatingSystemValue = value;
        }

        public string OperatingSystem { get; set; }
        public string OperatingSystemValue { get; set; }
    }
}
