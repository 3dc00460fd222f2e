/*
 * Reverses the schema change that added customers and warranty invoices, returning Sales,
 * SaleLine, WarrantyCases and InventoryMovements to their earlier shape. The steps run from
 * dependents to principals: foreign keys first, then tables, then indexes and alternate keys, and
 * finally the columns those objects covered.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SistemaPos.Web.Data.Migrations;

public partial class AddWarrantyInvoices : Migration
{
    /// <summary>
    /// Runs on rollback; each step relies on the steps above it having already succeeded.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // These keys point at Customers and at the SaleLine alternate key, so they must go before
        // that table and key can be dropped.
        migrationBuilder.DropForeignKey("FK_Sales_Customers_TenantId_CustomerId", "Sales");
        migrationBuilder.DropForeignKey("FK_WarrantyCases_Customers_TenantId_CustomerId", "WarrantyCases");
        migrationBuilder.DropForeignKey("FK_WarrantyCases_SaleLine_TenantId_SaleLineId", "WarrantyCases");

        migrationBuilder.DropTable("WarrantyInvoices");
        migrationBuilder.DropTable("Customers");
        // Each index covers a column dropped below, so it is removed before that column.
        migrationBuilder.DropIndex("IX_WarrantyCases_TenantId_CustomerId", "WarrantyCases");
        migrationBuilder.DropIndex("IX_WarrantyCases_TenantId_SaleLineId", "WarrantyCases");
        migrationBuilder.DropIndex("IX_Sales_TenantId_CustomerId", "Sales");
        // The composite SaleLine key was the target of the warranty case foreign key dropped
        // above, so it can only be removed after that key.
        migrationBuilder.DropUniqueConstraint("AK_SaleLine_TenantId_Id", "SaleLine");
        migrationBuilder.DropUniqueConstraint("AK_InventoryMovements_TenantId_Id", "InventoryMovements");
        // Columns come last, once no key or index still refers to them.
        migrationBuilder.DropColumn("CustomerId", "WarrantyCases");
        migrationBuilder.DropColumn("InventoryState", "WarrantyCases");
        migrationBuilder.DropColumn("ReplacementDelivered", "WarrantyCases");
        migrationBuilder.DropColumn("SaleLineId", "WarrantyCases");
        migrationBuilder.DropColumn("ValidationState", "WarrantyCases");
        migrationBuilder.DropColumn("CustomerId", "Sales");
        migrationBuilder.DropColumn("CustomerName", "Sales");
        migrationBuilder.DropColumn("Version", "Sales");
        migrationBuilder.DropColumn("Version", "SaleLine");
        migrationBuilder.DropColumn("WarrantyQuantityDelta", "InventoryMovements");
        migrationBuilder.DropColumn("WarrantyStockAfter", "InventoryMovements");
    }
}
