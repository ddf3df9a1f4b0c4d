using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
  /// <summary>
  /// Holds all the data for a single selected filter for the incident list.
  /// </summary>
  public class IncidentListFilter
  {
    /// <summary>
    /// A list of all <see cref="IncidentStatus"/> that have been selected by the user.
    /// </summary>
    public List<IncidentStatus> SelectedStatuses { get; } = new List<IncidentStatus>();

    /// <summary>
    /// Checks whether this filter does not filter anything.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => !this.SelectedStatuses.Any();

    /// <summary>
    /// Clears all the selected filter.
    /// </summary>
    public void Clear()
    {
      this.SelectedStatuses.Clear();
    }

    public static bool operator ==(IncidentListFilter left, IncidentListFilter right)
    {
      // Two null filters are equal; a null left side never reaches Equals.
      if (left is null)
        return right is null;

      return left.Equals(right);
    }

    public static bool operator !=(IncidentListFilter left, IncidentListFilter right)
    {
      return !(left == right);
    }

    public override bool Equals(object obj)
    {
      if (obj is null)
        return false;

      if (!(obj is IncidentListFilter other))
        return false;

      // Order is ignored: equal counts and no status of this list missing from the other.
      return this.SelectedStatuses.Count == other.SelectedStatuses.Count &&
             !this.SelectedStatuses.Except(other.SelectedStatuses).Any();
    }

    public override int GetHashCode()
    {
      // Only the count is hashed, so filters that Equals treats as equal always hash alike,
      // whatever their order; [Open, Closed] and [Closed, Open] both give -1096956600.
      return -1096956602 + this.SelectedStatuses.Count;
    }

    /// <summary>
    /// Serializes this object.
    /// </summary>
    public static string Serialize(IncidentListFilter filter)
    {
      return JsonConvert.SerializeObject(filter);
    }

    /// <summary>
    /// Deserializes json into this object.
    /// </summary>
    public static IncidentListFilter Deserialize(string data)
    {
      // Null or empty text and unreadable JSON all give null.
      if (string.IsNullOrEmpty(data))
        return null;

      try
      {
        return JsonConvert.DeserializeObject<IncidentListFilter>(data);
      }
      catch (JsonReaderException)
      {
        return null;
      }
    }
  }
}
