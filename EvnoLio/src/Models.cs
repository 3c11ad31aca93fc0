/*
 * JSON shapes of the API's user record, its subscription and its plan.
 */
using EvnoLio.Geometry;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EvnoLio { 
  public class ZensavoUser
  {
    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("memberships")]
    public List<Membership> Memberships { get; set; }

    /// <summary>
    /// AuthHelper.SetFeatures grants the superuser flag only when this equals "superuser" exactly.
    /// </summary>
    [JsonProperty("role")]
    public string Role { get; set; }

    [JsonProperty("subscription")]
    public Subscription Subscription { get; set; }
  }

  public class Subscription
  {
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("plan")]
    public Plan Plan { get; set; }
  }

  public class Plan
  {
    /// <summary>
    /// Copied by SetFeatures into User.PlanFeatures, where HasUploadPlanObjectAccess looks for
    /// "uploadPlanObject".
    /// </summary>
    [JsonProperty("features")]
    public List<string> Features { get; set; }

    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }
  }
}
