/*
 * Adds the Suppliers table's keys inside a migration's CreateTable call: a primary key, a
 * tenant-plus-id alternate key, and a tenant foreign key, all from column selectors the caller
 * supplies.
 */
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

#nullable disable

namespace SistemaPos.Web.Data.Migrations;

public partial class AddSupplierPurchasing : Migration
{
    private static void AddSuppliersConstraints<TColumns>(
        CreateTableBuilder<TColumns> table,
        Expression<Func<TColumns, object>> id,
        Expression<Func<TColumns, object>> tenantId,
        Expression<Func<TColumns, object>> tenantIdAndId)
    {
        table.PrimaryKey("PK_Suppliers", id);
        // The composite alternate key gives other tables a (TenantId, Id) pair they can reference.
        table.UniqueConstraint("AK_Suppliers_TenantId_Id", tenantIdAndId);
        // Restrict makes deleting a tenant fail while suppliers still point to it.
        table.ForeignKey(
            name: "FK_Suppliers_Tenants_TenantId",
            column: tenantId,
            principalTable: "Tenants",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);
    }
}
