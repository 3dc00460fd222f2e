/*
 * Adds supplier purchasing to the SQLite schema: suppliers, purchase orders with their lines,
 * goods receipts with their lines, and supplier payments tied to receipts. It also links existing
 * inventory movements to the goods receipt that produced them. Every table carries a TenantId, and
 * every index created here starts with TenantId, so lookups stay within one tenant. Money columns
 * such as Total, PaidTotal, UnitCost and Amount are stored as whole integers rather than decimals.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using SistemaPos.Web.Data;

namespace SistemaPos.Web.Data.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20261017020006_AddSupplierPurchasing")]
public partial class AddSupplierPurchasing : Migration
{
 /// <summary>
 /// Builds the new column first and adds the foreign key last, so GoodsReceipts exists before
 /// InventoryMovements references it.
 /// </summary>
 protected override void Up(MigrationBuilder migrationBuilder)
 {
  // Nullable, so existing movement rows stay valid with no receipt, and movements that don't come
  // from a receipt need no value.
  migrationBuilder.AddColumn<Guid>("GoodsReceiptId", "InventoryMovements", "TEXT", nullable: true);

  migrationBuilder.CreateTable("Suppliers",
   table => new
   {
    Id = table.Column<int>(type: "INTEGER", nullable: false)
            .Annotation("Sqlite:Autoincrement", true),
    GlobalId = table.Column<Guid>(type: "TEXT"),
    Name = table.Column<string>(type: "TEXT", maxLength: 100),
    Document = table.Column<string>(type: "TEXT", maxLength: 30),
    Email = table.Column<string>(type: "TEXT", maxLength: 100),
    Phone = table.Column<string>(type: "TEXT", maxLength: 30),
    Address = table.Column<string>(type: "TEXT", maxLength: 120),
    Notes = table.Column<string>(type: "TEXT", maxLength: 200),
    Status = table.Column<int>(type: "INTEGER"),
    IsActive = table.Column<bool>(type: "INTEGER"),
    TenantId = table.Column<Guid>(type: "TEXT")
   });

  // The header keeps both the received flag and the paid amount next to the order total. A paid
  // flag is kept alongside them.
  migrationBuilder.CreateTable("PurchaseOrders",
   table => new
   {
    Id = table.Column<int>(type: "INTEGER", nullable: false)
            .Annotation("Sqlite:Autoincrement", true),
    GlobalId = table.Column<Guid>(type: "TEXT"),
    RequestId = table.Column<Guid>(type: "TEXT"),
    SupplierId = table.Column<int>(type: "INTEGER"),
    UserId = table.Column<string>(type: "TEXT"),
    CreatedUtc = table.Column<DateTime>(type: "TEXT"),
    IsReceived = table.Column<bool>(type: "INTEGER"),
    WarehouseId = table.Column<int>(type: "INTEGER"),
    Notes = table.Column<string>(type: "TEXT", maxLength: 250),
    Number = table.Column<long>(type: "INTEGER"),
    Total = table.Column<long>(type: "INTEGER"),
    PaidTotal = table.Column<long>(type: "INTEGER"),
    IsPaid = table.Column<bool>(type: "INTEGER"),
    TenantId = table.Column<Guid>(type: "TEXT")
   });

  // The key is a Guid with no autoincrement, so the application must supply it before insert.
  // InventoryMovements and SupplierPayments refer to this value.
  migrationBuilder.CreateTable("GoodsReceipts",
   table => new
   {
    Id = table.Column<Guid>(type: "TEXT"),
    RequestId = table.Column<Guid>(type: "TEXT"),
    PurchaseOrderId = table.Column<int>(type: "INTEGER"),
    CreatedUtc = table.Column<DateTime>(type: "TEXT"),
    DueDate = table.Column<DateTime>(type: "TEXT"),
    InvoiceNumber = table.Column<string>(type: "TEXT", maxLength: 100),
    UserId = table.Column<string>(type: "TEXT"),
    Total = table.Column<long>(type: "INTEGER"),
    PaidTotal = table.Column<long>(type: "INTEGER"),
    TenantId = table.Column<Guid>(type: "TEXT")
   });

  // Qty is the ordered amount and ReceivedQty the amount received so far. ProductName and
  // ProductCode are stored on the line itself, not only reached through ProductId.
  migrationBuilder.CreateTable("PurchaseOrderLines",
   table => new
   {
    Id = table.Column<int>(type: "INTEGER", nullable: false)
            .Annotation("Sqlite:Autoincrement", true),
    TenantId = table.Column<Guid>(type: "TEXT"),
    PurchaseOrderId = table.Column<int>(type: "INTEGER"),
    ProductId = table.Column<int>(type: "INTEGER"),
    ProductName = table.Column<string>(type: "TEXT"),
    ProductCode = table.Column<string>(type: "TEXT"),
    Qty = table.Column<int>(type: "INTEGER"),
    ReceivedQty = table.Column<int>(type: "INTEGER"),
    UnitCost = table.Column<long>(type: "INTEGER")
   });

  // Payments hang off a goods receipt, not off the purchase order.
  migrationBuilder.CreateTable("SupplierPayments",
   table => new
   {
    Id = table.Column<Guid>(type: "TEXT"),
    GoodsReceiptId = table.Column<Guid>(type: "TEXT"),
    TenantId = table.Column<Guid>(type: "TEXT"),
    Amount = table.Column<long>(type: "INTEGER"),
    CreatedUtc = table.Column<DateTime>(type: "TEXT"),
    Method = table.Column<string>(type: "TEXT", maxLength: 30),
    Reference = table.Column<string>(type: "TEXT", maxLength: 100),
    UserId = table.Column<string>(type: "TEXT")
   });

  // Each receipt line points back to the order line it fulfils through PurchaseOrderLineId, and
  // records its own quantity and cost.
  migrationBuilder.CreateTable("GoodsReceiptLines",
   table => new
   {
    Id = table.Column<int>(type: "INTEGER", nullable: false)
            .Annotation("Sqlite:Autoincrement", true),
    GoodsReceiptId = table.Column<Guid>(type: "TEXT"),
    TenantId = table.Column<Guid>(type: "TEXT"),
    PurchaseOrderLineId = table.Column<int>(type: "INTEGER"),
    Qty = table.Column<int>(type: "INTEGER"),
    UnitCost = table.Column<long>(type: "INTEGER")
   });

  // Matches the composite foreign key added at the end, so finding the movements of one receipt
  // can use the index.
  migrationBuilder.CreateIndex("IX_InventoryMovements_TenantId_GoodsReceiptId", "InventoryMovements",
   new[] { "TenantId", "GoodsReceiptId" });
  migrationBuilder.CreateIndex("IX_GoodsReceiptLines_TenantId_GoodsReceiptId", "GoodsReceiptLines",
   new[] { "TenantId", "GoodsReceiptId" });
  migrationBuilder.CreateIndex("IX_GoodsReceiptLines_TenantId_PurchaseOrderLineId", "GoodsReceiptLines",
   new[] { "TenantId", "PurchaseOrderLineId" });
  migrationBuilder.CreateIndex("IX_GoodsReceipts_TenantId_DueDate", "GoodsReceipts",
   new[] { "TenantId", "DueDate" });
  migrationBuilder.CreateIndex("IX_GoodsReceipts_TenantId_PurchaseOrderId", "GoodsReceipts",
   new[] { "TenantId", "PurchaseOrderId" });
  migrationBuilder.CreateIndex("IX_PurchaseOrderLines_TenantId_ProductId", "PurchaseOrderLines",
   new[] { "TenantId", "ProductId" });
  migrationBuilder.CreateIndex("IX_PurchaseOrderLines_TenantId_PurchaseOrderId", "PurchaseOrderLines",
   new[] { "TenantId", "PurchaseOrderId" });
  // Unique, so a second order with the same RequestId in the same tenant is refused. The same
  // RequestId may still appear under different tenants.
  migrationBuilder.CreateIndex("IX_PurchaseOrders_TenantId_RequestId", "PurchaseOrders",
   new[] { "TenantId", "RequestId" }, unique: true);
  migrationBuilder.CreateIndex("IX_PurchaseOrders_TenantId_SupplierId", "PurchaseOrders",
   new[] { "TenantId", "SupplierId" });
  // The trailing CreatedUtc lets one receipt's payments be read in time order from the index.
  migrationBuilder.CreateIndex("IX_SupplierPayments_TenantId_GoodsReceiptId_CreatedUtc", "SupplierPayments",
   new[] { "TenantId", "GoodsReceiptId", "CreatedUtc" });
  // Unique per tenant: two suppliers in one tenant can't share a Document, while different tenants
  // may reuse it.
  migrationBuilder.CreateIndex("IX_Suppliers_TenantId_Document", "Suppliers",
   new[] { "TenantId", "Document" }, unique: true);
  // Matches on both TenantId and Id, so a movement can only point at a receipt of its own tenant.
  // Restrict makes deleting a receipt fail while movements still reference it.
  migrationBuilder.AddForeignKey(
   "FK_InventoryMovements_GoodsReceipts_TenantId_GoodsReceiptId", "InventoryMovements",
   new[] { "TenantId", "GoodsReceiptId" }, "GoodsReceipts", principalColumns: new[] { "TenantId", "Id" },
   onDelete: ReferentialAction.Restrict);
 }
}
