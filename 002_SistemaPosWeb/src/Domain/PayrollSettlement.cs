namespace SistemaPos.Web.Domain;

/// <summary>A payroll payment, commission settlement or employee loan movement for one operator.</summary>
public class PayrollSettlement : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public int OperatorId { get; set; }
    public string OperatorName { get; set; } = "";
    public DateTime PeriodStartUtc { get; set; }
    public DateTime PeriodEndUtc { get; set; }
    public decimal HoursWorked { get; set; }
    public long HourlyRateCents { get; set; }
    /// <summary>Negative for a loan collection ("Cobro préstamo").</summary>
    public long GrossCents { get; set; }
    public string PaymentMethod { get; set; } = "";
    /// <summary>"Préstamo" and "Cobro préstamo" mark loans; other settlements are paid payroll.</summary>
    public string Status { get; set; } = "Pagado";
    public DateTime PaidUtc { get; set; } = DateTime.UtcNow;
    public string Note { get; set; } = "";
}
