namespace SistemaPos.Web.Domain;

/// <summary>How much of one ingredient a dish (a product) uses; one line per dish and ingredient.</summary>
public class DishRecipeLine : ITenantOwned
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public int DishProductId { get; set; }
    public int IngredientId { get; set; }
    public decimal Quantity { get; set; }
    public string Unit { get; set; } = "";
    public bool Optional { get; set; }
}
