/*
 * Runs a per-tenant customer loyalty scheme. A single program row sets how many cents of subtotal
 * earn one point and what a reward costs. Each customer has a profile that holds a point balance,
 * preferences and notes. Sales add points, redemptions subtract them, and both record a
 * LoyaltyMovement. The program and each profile carry a Version Guid that is replaced on every
 * write, so callers must send back the version they loaded; a mismatch throws CheckoutException.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Services;

public static class CustomerLoyalty
{
    public static async Task SaveProgramAsync(PosDbContext db, Guid version, bool enabled, decimal spend, long rewardPoints, string reward)
    {
        if (spend < 1m || spend > 10000000m || decimal.Round(spend, 2) != spend || rewardPoints < 1 || rewardPoints > 10000000 || string.IsNullOrWhiteSpace(reward) || reward.Trim().Length>200) throw new CheckoutException("Revisa el valor por punto, los puntos requeridos y el beneficio.");
        var loyaltyProgram=await db.LoyaltyPrograms.SingleOrDefaultAsync();
        // The version is checked only when a program row already exists, so the first save accepts
        // any version.
        if (loyaltyProgram!=null && loyaltyProgram.Version != version) throw new CheckoutException("El programa cambió. Recarga antes de guardar.");
        if (loyaltyProgram==null) { loyaltyProgram=new LoyaltyProgram{TenantId=db.CurrentTenantId}; db.LoyaltyPrograms.Add(loyaltyProgram); }
        loyaltyProgram.Enabled=enabled; loyaltyProgram.SpendCentsPerPoint=(long)(spend*100); loyaltyProgram.RewardPoints=rewardPoints; loyaltyProgram.Reward=reward.Trim(); loyaltyProgram.Version=Guid.NewGuid();
        await db.SaveChangesAsync();
    }
    public static async Task<CustomerProfile> ProfileAsync(PosDbContext db, int customerId)
    {
        if (!await db.Customers.AnyAsync(c=>c.Id==customerId && c.Document!="222222")) throw new CheckoutException("Selecciona un cliente real de este negocio.");
        var customerProfile=await db.CustomerProfiles.SingleOrDefaultAsync(p=>p.CustomerId==customerId);
        if (customerProfile!=null) return customerProfile;
        // The new profile is only added to the context, and the caller's SaveChangesAsync persists
        // it.
        customerProfile=new CustomerProfile{TenantId=db.CurrentTenantId,CustomerId=customerId}; db.CustomerProfiles.Add(customerProfile); return customerProfile;
    }
    public static async Task EarnAsync(PosDbContext db, Sale sale, string actor)
    {
        // Sales without a customer and credit sales earn nothing.
        if (sale.CustomerId is not { } id || sale.IsCredit) return;
        var program=await db.LoyaltyPrograms.AsNoTracking().SingleOrDefaultAsync();
        if (program==null || !program.Enabled || program.SpendCentsPerPoint<1) return;
        if (!await db.Customers.AnyAsync(c=>c.Id==id&&c.Active&&c.Document!="222222")) return;
        // Integer division rounds down. A 12,345-cent subtotal at 5,000 cents per point gives 2
        // points, and a null subtotal gives 0, which returns early.
        var points=(sale.SubtotalCents??0)/program.SpendCentsPerPoint; if (points<1) return;
        // The checked addition throws OverflowException rather than wrapping. Nothing is saved
        // here, so the caller's save commits the points together with the sale.
        var pr=await ProfileAsync(db,id); pr.Points=checked(pr.Points+points); pr.Version=Guid.NewGuid();
        db.LoyaltyMovements.Add(new LoyaltyMovement{TenantId=db.CurrentTenantId,CustomerId=id,Sale=sale,Points=points,Detail="Compra · 1 punto por "+Display.Money(program.SpendCentsPerPoint)+" de productos sin IVA",Actor=Actor(actor)});
    }
    /// <summary>
    /// Cuts the actor to its first 120 characters.
    /// </summary>
    static string Actor(string actor)=>actor.Length<=120?actor:actor[..120];
    public static async Task RedeemAsync(PosDbContext db, int customerId, Guid requestId, Guid profileVersion, Guid programVersion, string actor)
    {
        if (requestId==Guid.Empty) throw new CheckoutException("Solicitud de canje inválida.");
        if (await db.LoyaltyMovements.AnyAsync(m=>m.Id==requestId&&m.CustomerId==customerId)) return;
        await using var tx=await db.Database.BeginTransactionAsync();
        var program=await db.LoyaltyPrograms.AsNoTracking().SingleOrDefaultAsync();
        if (program==null || !program.Enabled || program.Version!=programVersion || program.RewardPoints<1) throw new CheckoutException("El programa cambió o está desactivado. Recarga antes de canjear.");
        if (!await db.Customers.AnyAsync(c=>c.Id==customerId&&c.Active&&c.Document!="222222")) throw new CheckoutException("El cliente no está activo o no admite puntos.");
        var pr=await ProfileAsync(db,customerId);
        // A balance of 90 against a 100-point reward throws, as does a profile edited since it was
        // loaded.
        if (pr.Version!=profileVersion || pr.Points<program.RewardPoints) throw new CheckoutException("El saldo cambió o es insuficiente. Actualiza la ficha.");
        pr.Points-=program.RewardPoints; pr.Version=Guid.NewGuid();
        db.LoyaltyMovements.Add(new LoyaltyMovement{Id=requestId,TenantId=db.CurrentTenantId,CustomerId=customerId,Points=-program.RewardPoints,Detail=program.Reward,Actor=Actor(actor)});
        // Changes are saved before the commit. If anything throws first, disposing the uncommitted
        // transaction discards it.
        await db.SaveChangesAsync(); await tx.CommitAsync();
    }
    public static async Task SaveProfileAsync(PosDbContext db, int id, Guid version, string preferences, string notes)
    {
        if ((preferences??"").Length>1000 || (notes??"").Length>2000) throw new CheckoutException("Las preferencias admiten 1.000 caracteres y las observaciones 2.000.");
        var customerProfile=await ProfileAsync(db,id);
        // A profile just created by ProfileAsync skips the version check, since no caller could
        // hold its version yet.
        if (db.Entry(customerProfile).State!=EntityState.Added && customerProfile.Version!=version) throw new CheckoutException("La ficha cambió. Recarga antes de guardar.");
        customerProfile.Preferences=(preferences??"").Trim(); customerProfile.Notes=(notes??"").Trim(); customerProfile.Version=Guid.NewGuid();
        await db.SaveChangesAsync();
    }
}
/// <summary>
/// CollectionMode defaults to "Online" and CourierId to null when they are omitted.
/// </summary>
public sealed record DeliveryRequest(Guid ZoneId,Guid ZoneVersion,string Name,string Phone,string Address,string Instructions, string CollectionMode="Online", Guid? CourierId=null);
public sealed record CourierBalance(Guid CourierId,int Deliveries,int Days,long TotalCents);
