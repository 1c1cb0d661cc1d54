namespace Ralsalio.Plugin
{
    /// <summary>
    /// Whether the user may run one more conversion. AuthorizeAsync (the authorize-run function)
    /// fills CanProceed, Used, Limit, DenyReason, IsTrialExpired, Plan and ReservationId;
    /// CheckUsageLimitAsync adds Allowed, CurrentUsage and MaxLimit from the plan usage RPC.
    /// </summary>
    public class UsageLimitResult
    {
        public UsageLimitResult()
        {
        }

        /// <summary>Copies the authorize-run part of another result.</summary>
        public UsageLimitResult(UsageLimitResult authorized)
        {
            CanProceed = authorized.CanProceed;
            Used = authorized.Used;
            Limit = authorized.Limit;
            DenyReason = authorized.DenyReason;
            IsTrialExpired = authorized.IsTrialExpired;
            Plan = authorized.Plan;
            ReservationId = authorized.ReservationId;
        }

        /// <summary>The decision of authorize-run: false on any failure.</summary>
        public bool CanProceed { get; set; }
        public int Used { get; set; }
        public int Limit { get; set; }
        /// <summary>A message for the user when the run is refused; null when it is allowed.</summary>
        public string DenyReason { get; set; }
        public bool IsTrialExpired { get; set; }
        public string Plan { get; set; }
        /// <summary>The reservation authorize-run made for this run, sent on with the AI requests.</summary>
        public string ReservationId { get; set; }

        /// <summary>The plan usage RPC's own answer (informative; CanProceed decides).</summary>
        public bool Allowed { get; set; }
        public long CurrentUsage { get; set; }
        public long MaxLimit { get; set; }
    }
}
