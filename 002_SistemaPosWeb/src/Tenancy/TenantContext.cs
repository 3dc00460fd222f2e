/*
 * Holds the store that the current request belongs to. Resolve may run only once per instance, and
 * UseNewStore refuses when a store is already set. While no store is set, Id is Guid.Empty and
 * every business-type flag is false. BeginSiteProvisioning raises a flag that lasts until the
 * returned scope is disposed.
 */
namespace SistemaPos.Web.Tenancy;

public sealed class TenantContext
{
    private bool resolved;
    public SistemaPos.Web.Domain.Tenant? Current { get; private set; }
    public System.Guid Id => Current?.Id ?? System.Guid.Empty;
    /// <summary>
    /// Business-type checks ignore letter case.
    /// </summary>
    public bool IsRestaurant => string.Equals(Current?.BusinessType, "Restaurante", System.StringComparison.OrdinalIgnoreCase);
    public bool IsServices => string.Equals(Current?.BusinessType, "Servicios", System.StringComparison.OrdinalIgnoreCase);
    public bool IsCarWash => string.Equals(Current?.BusinessType, "Lavadero", System.StringComparison.OrdinalIgnoreCase);
    public bool IsVeterinary => string.Equals(Current?.BusinessType, "Veterinaria", System.StringComparison.OrdinalIgnoreCase);
    internal bool IsProvisioningSite { get; private set; }
    public System.IDisposable BeginSiteProvisioning()
    {
        IsProvisioningSite = true;
        return new ProvisioningScope(this);
    }
    /// <summary>
    /// Checks Current rather than resolved, so it still works after Resolve(null), and it then
    /// blocks any later Resolve.
    /// </summary>
    internal void UseNewStore(SistemaPos.Web.Domain.Tenant tenant)
    {
        if (Current is not null) throw new System.InvalidOperationException("Ya hay una tienda activa.");
        Current = tenant;
        resolved = true;
    }
    public void Resolve(SistemaPos.Web.Domain.Tenant? tenant)
    {
        if (resolved) throw new System.InvalidOperationException("La tienda de esta solicitud ya fue resuelta.");
        Current = tenant;
        resolved = true;
    }
    private sealed class ProvisioningScope(TenantContext owner) : System.IDisposable
    {
        /// <summary>
        /// Clears the flag unconditionally, so nested scopes end together when the first one is
        /// disposed.
        /// </summary>
        public void Dispose() => owner.IsProvisioningSite = false;
    }
}
