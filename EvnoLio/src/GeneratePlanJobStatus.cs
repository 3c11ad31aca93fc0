/*
 * Defines four string constants for job status values: pending, generating unit plans, succeeded
 * and failed.
 */
namespace EvnoLio
{
    public static class GeneratePlanJobStatus
    {
        public const string Pending = "pending";
        public const string GeneratingUnitPlans = "generatingUnitPlans";
        public const string Succeeded = "succeeded";
        public const string Failed = "failed";
    }
}
