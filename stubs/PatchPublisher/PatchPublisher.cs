// Stand-in for the host program, Patch Publisher, which loads the Intune plug-in and hands it these types.
// It holds only what the plug-in uses; the real host is not part of this repository.
using System;

namespace Welrotec.PatchPublisher.Core.Model.Intune
{
    public class IntuneAssignmentsModel
    {
        public int Intent { get; set; }

        public int GroupCategory { get; set; }

        public int GroupIncludeExclude { get; set; }

        public string GroupId { get; set; }
    }
}

namespace Welrotec.PatchPublisher.Core.Model.SPS
{
    public class AdditionalPackage
    {
    }
}

namespace Welrotec.PatchPublisher.Logging
{
    public static class Logging
    {
        public static class Logger
        {
            public static void Info(string message)
            {
                Console.WriteLine("INFO  " + message);
            }

            public static void Error(string message)
            {
                Console.Error.WriteLine("ERROR " + message);
            }
        }
    }
}

namespace Welrotec.PatchPublisher.Plugin.Core.DistributionSystem
{
    public interface IDistributionSystemData
    {
        string Data { get; }
    }
}

namespace Welrotec.PatchPublisher.Plugin.Core.DistributionSystem.Intune
{
    public class IntuneDistributionSystem
    {
        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string TenantId { get; set; }

        public string AppCategory { get; set; }
    }

    public class IntuneActionData
    {
        public string Data { get; set; }
    }
}
