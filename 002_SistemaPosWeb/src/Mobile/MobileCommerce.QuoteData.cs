/*
 * Holds a priced sale quote (lines, customer, settings, amounts, tip, delivery) and shapes it into
 * anonymous objects for JSON responses.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Text.Json;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;
namespace SistemaPos.Web.Mobile;
public sealed partial class MobileCommerce {
    private sealed record Line(int ProductId,string Code,string Name,int Quantity,long Original,long Price,long Discount,Guid Version,string PriceToken,string Promotion);
    private sealed record QuoteData(List<Line> Lines,Customer? Customer,SaleSettings Settings,SaleAmounts Amounts,long Tip,string TipMode,long TipValue,long ManualDiscountCents,long Expiry,DeliveryRequest Delivery,int? ProfessionalId,int? ChairId){
        public object CustomerJson => new{id=Customer?.Id,name=Customer?.Name??"Consumidor final",document=Customer?.Document??""};
        /// <summary>
        /// The total adds the tip to Amounts.Total in a checked context, so an overflow throws
        /// instead of wrapping; the VAT rate is reported as 0 when VAT is disabled.
        /// </summary>
        public object AmountsJson => new{subtotal=Amounts.Subtotal,delivery=Amounts.Delivery,vat=Amounts.Vat,tip=Tip,total=checked(Amounts.Total+Tip),vatRateBasisPoints=Settings.VatEnabled?Settings.VatBasisPoints:0,taxIncluded=Settings.VatIncluded};
        /// <summary>
        /// Per-line values scale unit amounts by quantity, e.g. price 1500 with quantity 3 gives
        /// lineGross 4500.
        /// </summary>
        public object[] LinesJson => Lines.Select(x=>new{productId=x.ProductId,code=x.Code,name=x.Name,quantity=x.Quantity,unitPrice=x.Price,originalUnitPrice=x.Original,lineDiscount=x.Discount*x.Quantity,lineGross=x.Price*x.Quantity,promotion=x.Promotion}).ToArray();
        /// <summary>
        /// Same checked sum as the total in AmountsJson.
        /// </summary>
        public long Total => checked(Amounts.Total + Tip);
    }
}
