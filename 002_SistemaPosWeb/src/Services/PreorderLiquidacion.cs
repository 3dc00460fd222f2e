/*
 * Builds and records the daily settlement of preorder payments. The summary record derives
 * collected, non-cash and pending cash totals from its movement list, and Close turns the
 * still-unsettled movements of a day into one PreorderSettlement plus one source row per movement.
 * Close must receive the Revision from a fresh Summary of the same day and user key, and it
 * rejects a changed revision or an empty pending set. Repeating Close with the same request id and
 * identical inputs returns the stored settlement instead of creating another, and View flattens a
 * summary into the shape sent to clients.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace SistemaPos.Web.Services;

/// <summary>Resumen financiero exacto de las ventas preventivas del día local.</summary>
public sealed record PreorderDaySummary(
    DateTime Day,
    string UserKey,
    string Revision,
    int OrdersCreated,
    int DeliveryMovements,
    int Returns,
    long ReturnCreditCents,
    int OpenOrders,
    long BalanceCents,
    List<PreorderDayMovement> Movements,
    List<PreorderSettlement> History)
{
  /// <summary>
  /// Refunds are left out, so this is gross of refunds, and settled and unsettled movements both
  /// count.
  /// </summary>
  public long CollectedCents => Movements.Where(m => !m.Refund).Sum(m => m.AmountCents);
  public long NonCashCents => Movements.Where(m => !m.Refund && !m.Cash).Sum(m => m.AmountCents);
  /// <summary>
  /// Only unsettled cash counts, and refunds are subtracted: cash 3000 and a cash refund of 1000
  /// give 2000. The result goes negative when refunds exceed cash taken.
  /// </summary>
  public long PendingCashCents =>
      Movements.Where(m => m.SettlementId is null && m.Cash)
          .Sum(m => m.Refund ? -m.AmountCents : m.AmountCents);
  public int PendingMovements => Movements.Count(m => m.SettlementId is null);
}

/// <summary>
/// Liquidación diaria de pedidos y efectivo. Cubre el plazo de apartado y las
/// entregas posteriores; conserva historial inmutable, separado del turno de caja.
/// </summary>
public sealed partial class PreorderDayClose
{
  private readonly PosDbContext db;
  public PreorderDayClose(PosDbContext db) => this.db = db;

  /// <summary>
  /// Fingerprints a request as the uppercase hex SHA-256 of its JSON form. Property order in the
  /// anonymous object shapes the JSON, so reordering fields makes replays of earlier requests
  /// mismatch.
  /// </summary>
  private static string Hash(object value) =>
      Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
          JsonSerializer.Serialize(value))));
  /// <summary>La fecha ausente significa hoy local; una fecha inválida se rechaza.</summary>
  public static DateTime Day(string? text)
  {
    if (string.IsNullOrWhiteSpace(text)) return DeliveryService.LocalToday;
    // Only the exact yyyy-MM-dd form is accepted, regardless of the server culture.
    if (!DateTime.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out var day))
      throw new CheckoutException("Selecciona una fecha válida.");
    ValidateDay(day);
    return day.Date;
  }

  /// <summary>Evita escanear rangos gigantes en tiendas de entrada, al mismo tiempo que permite cierres atrasados.</summary>
  private static void ValidateDay(DateTime day)
  {
    // Compares dates only, so any time part is ignored, and today itself is allowed.
    if (day.Date < new DateTime(2000, 1, 1) || day.Date > DeliveryService.LocalToday)
      throw new CheckoutException("Selecciona una fecha entre el año 2000 y hoy.");
  }

  /// <summary>Registra una sola liquidación para el rango diario y sus movimientos actuales.</summary>
  public async Task<PreorderSettlement> Close(Guid requestId, DateTime day, string userKey,
      string revision, long countedCents, string? note, string? actor)
  {
    await Operations.RequireAdministrator(db, actor);
    ValidateDay(day);
    note = (note ?? "").Trim();
    // Counted cash is a non-negative magnitude of at most 1_000_000_00000 cents. Its sign is
    // applied later from the expected amount.
    if (requestId == Guid.Empty || countedCents is < 0 or > 1_000_000_00000
        || note.Length > 250)
      throw new CheckoutException("Revisa el efectivo recibido y el motivo (hasta 250 caracteres).");
    // The hash covers every input except requestId, so a retry under the same id matches only if
    // all of these are unchanged.
    var hash = Hash(new { day = day.Date, userKey, revision, countedCents, note, actor });

    // Serializable isolation plus the tenant row lock below make concurrent closes for one tenant
    // run one after another, so two requests cannot both settle the same pending movements.
    await using var tx = await db.Database.BeginTransactionAsync(
        System.Data.IsolationLevel.Serializable);
    // SQLite has no FOR UPDATE, so there only the transaction applies.
    if (!db.Database.IsSqlite())
      _ = await db.Tenants.FromSqlInterpolated(
          $"SELECT * FROM `Tiendas` WHERE `Id` = {db.CurrentTenantId} FOR UPDATE").ToListAsync();
    var previous = await db.PreorderSettlements.SingleOrDefaultAsync(s => s.Id == requestId);
    if (previous != null)
    {
      // La clave de idempotencia incluye UsuarioKey, por lo que la fecha se vuelve a
      // comprobar aquí para no aceptar un informe distinto bajo el mismo request.
      if (previous.RequestHash != hash) throw new CheckoutException("Este identificador corresponde a otro cierre.");
      await tx.CommitAsync();
      return previous;
    }

    // The summary is recomputed inside the lock, so the revision check sees exactly the movements
    // that get settled.
    var summary = await Summary(day, userKey);
    if (summary.Revision != revision || summary.PendingMovements == 0)
      throw new CheckoutException("Los movimientos cambiaron o ya se liquidaron. Actualiza el resumen.");
    var expected = summary.PendingCashCents;
    // When refunds outweigh cash, the cashier's positive count is flipped: expected -500 with a
    // count of 500 records -500, a difference of 0.
    var recorded = expected < 0 ? -countedCents : countedCents;
    // A note is required only on a mismatch. For example, expected 1000 with a count of 900 gives
    // a difference of -100 and needs a reason.
    if (recorded != expected && note.Length == 0)
      throw new CheckoutException("Indica el motivo del faltante o sobrante antes de confirmar.");
    // El rango es exacto y casado por fuente: no se mezclan movimientos de uno a otro acceso.
    var pending = summary.Movements.Where(m => m.SettlementId is null).ToList();
    // Totals use only the pending movements, not the whole day, so amounts already settled earlier
    // are not counted again.
    var result = new PreorderSettlement
    {
      Id = requestId,
      TenantId = db.CurrentTenantId,
      Day = day.Date,
      UserKey = userKey,
      Actor = actor,
      CollectedCents = pending.Where(m => !m.Refund).Sum(m => m.AmountCents),
      NonCashCents = pending.Where(m => !m.Refund && !m.Cash).Sum(m => m.AmountCents),
      ExpectedCashCents = expected,
      CountedCashCents = recorded,
      DifferenceCents = recorded - expected,
      Note = note, RequestHash = hash,
      SnapshotJson = JsonSerializer.Serialize(new
      {
        summary.OrdersCreated, summary.DeliveryMovements, summary.Returns,
        summary.ReturnCreditCents, summary.OpenOrders, summary.BalanceCents, Movements = pending
      })
    };
    db.PreorderSettlements.Add(result);
    // Each settled payment or refund is tied to this settlement by its key and its payment or
    // refund id.
    foreach (var m in pending)
      db.PreorderSettlementSources.Add(new() { TenantId = db.CurrentTenantId, SettlementId = requestId,
        SourceKey = m.Key, CreditPaymentId = m.PaymentId, RefundId = m.RefundId });
    await db.SaveChangesAsync();
    await tx.CommitAsync();
    return result;
  }

  /// <summary>
  /// settlementId is sent as a boolean saying whether the movement is settled, not as the id. Times
  /// are marked UTC before the round-trip O format, so clients receive an explicit UTC suffix.
  /// </summary>
  public static object View(PreorderDaySummary s) => new
  {
    day = s.Day.ToString("yyyy-MM-dd"), userKey = s.UserKey, revision = s.Revision,
    ordersCreated = s.OrdersCreated, deliveryMovements = s.DeliveryMovements,
    returns = s.Returns, returnCreditCents = s.ReturnCreditCents, openOrders = s.OpenOrders,
    balanceCents = s.BalanceCents, collectedCents = s.CollectedCents,
    nonCashCents = s.NonCashCents, pendingCashCents = s.PendingCashCents,
    pendingMovements = s.PendingMovements,
    movements = s.Movements.Select(m => new
    {
      key = m.Key, orderId = m.OrderId, customer = m.Customer, method = m.Method,
      amountCents = m.AmountCents, cash = m.Cash, refund = m.Refund,
      settlementId = m.SettlementId.HasValue, createdUtc = DateTime.SpecifyKind(m.CreatedUtc, DateTimeKind.Utc).ToString("O")
    }),
    history = s.History.Select(h => new
    {
      id = h.Id, actor = h.Actor, createdUtc = DateTime.SpecifyKind(h.CreatedUtc, DateTimeKind.Utc).ToString("O"),
      collectedCents = h.CollectedCents, nonCashCents = h.NonCashCents, expectedCashCents = h.ExpectedCashCents,
      countedCashCents = h.CountedCashCents, differenceCents = h.DifferenceCents, note = h.Note
    })
  };
}
