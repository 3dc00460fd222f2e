/*
 * Binds a form field to a decimal using the invariant culture, whatever the request culture.
 * Putting the attribute on a property or parameter routes binding to the binder. The binder
 * records the raw value in ModelState, then either returns the parsed number or adds a validation
 * error.
 */
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace SistemaPos.Web.Services;

// Parses decimal fields submitted by a `type="number"` HTML input (decimal
// point, never thousands separators) with the invariant culture, whatever the
// request culture is. Thousands separators are rejected.
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
public sealed class FormDecimalAttribute : ModelBinderAttribute
{
    public FormDecimalAttribute() : base(typeof(FormDecimalBinder)) { }
    public override BindingSource? BindingSource => BindingSource.Form;
}

public sealed class FormDecimalBinder : IModelBinder
{
    public Task BindModelAsync(ModelBindingContext context)
    {
        var value = context.ValueProvider.GetValue(context.ModelName);
        // When the field is absent, no result and no error are set.
        if (value == ValueProviderResult.None)
            return Task.CompletedTask;

        // Recording the raw value first lets a redisplayed form show what was typed even when
        // parsing fails.
        context.ModelState.SetModelValue(context.ModelName, value);
        // Only a sign and a decimal point are allowed: "-12.5" parses, while "1,200" and " 5"
        // fail.
        if (decimal.TryParse(
                value.FirstValue,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var parsed))
        {
            context.Result = ModelBindingResult.Success(parsed);
        }
        else
        {
            context.ModelState.TryAddModelError(
                context.ModelName, "Ingresa una tarifa válida, sin separadores de miles.");
        }

        return Task.CompletedTask;
    }
}
