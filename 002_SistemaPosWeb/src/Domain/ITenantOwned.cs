/*
 * Defines a contract requiring implementers to expose a readable, writable Guid TenantId.
 */
using System;

namespace SistemaPos.Web.Domain;

public interface ITenantOwned
{
    Guid TenantId { get; set; }
}
