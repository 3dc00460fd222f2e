namespace SistemaPos.Web.Domain;

/// <summary>A booking of a table (or its join group) for a time slot.</summary>
public class RestaurantReservation : ITenantOwned
{
    /// <summary>Longest booking DiningRoom accepts, in minutes.</summary>
    public const int MaxDurationMinutes = 600;

    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public int TableId { get; set; }
    public RestaurantTable? Table { get; set; }
    public string GuestName { get; set; } = "";
    public string Phone { get; set; } = "";
    public int Guests { get; set; }
    public DateTime StartsUtc { get; set; }
    public DateTime EndsUtc { get; set; }
    public string Status { get; set; } = "Confirmada";
    public string Note { get; set; } = "";
    /// <summary>Idempotency key of the request that created the booking.</summary>
    public Guid? RequestId { get; set; }
    public Guid? LocalId { get; set; }
    public Guid Version { get; set; } = Guid.NewGuid();
}
