/*
 * Handles the store registration post by copying the bound Input fields into a Store model,
 * validating it, checking the slug through IStoreProvisioningService, then creating the store and
 * redirecting to its login page. Provisioning failures become model errors on Store.Slug and the
 * form is shown again. After each handler, the slug on Input is qualified and domain validation
 * refreshed.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Infrastructure;
using SistemaPos.Web.Security;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Account;

[AllowAnonymous]
public partial class RegisterModel : PageModel
{
    [BindProperty]
    public RegisterInput Input { get; set; } = new();

    public StoreInputModel Store { get; set; } = new();

    public async Task<IActionResult> OnPostAsync(
        IStoreProvisioningService storeProvisioning)
    {
        // A request that carries the cross-site marker is sent back to the register page on the
        // store's own address before any input is read.
        if (HttpContext.Features.Get<StoreRequestSecurity.CrossSiteMarkerFeature>() is not null)
            return Redirect(StoreAddress.Url(Request, Slug, "/Account/Register"));

        ApplyInput();
        if (!ModelState.IsValid) return Page();
        // A non-null result is a ready redirect, returned as is so that creation is skipped.
        var redirect = await storeProvisioning.EnsureSlugAvailableAsync(Store.Slug);
        if (redirect is not null) return redirect;

        CaptureSubmittedStore();
        try
        {
            var result = await storeProvisioning.CreateAsync(Store);
            // Sends the user to the new store's own login address, with created=1 added to the
            // query.
            return Redirect(StoreAddress.Url(
                Request,
                result.Store.Slug,
                "/Account/Login",
                ("created", "1")));
        }
        catch (InvalidOperationException ex)
        {
            ModelState.AddModelError("Store.Slug", ex.Message);
            return Page();
        }
        catch (DbUpdateException)
        {
            // Any database update failure is reported as a duplicate address or NIT, whatever its
            // actual cause.
            ModelState.AddModelError("Store.Slug",
                "Ya existe una tienda con esa dirección o con ese código de NIT.");
            return Page();
        }
    }

    private void CaptureSubmittedStore()
    {
        Store.Slug = Input.Slug;
        Store.Name = Input.Name;
        Store.Nit = Input.Nit;
        Store.DaneCode = Input.DaneCode;
    }

    private void ApplyInput()
    {
        Store.Slug = Input.Slug;
        Store.Name = Input.Name;
        Store.Nit = Input.Nit;
        Store.DaneCode = Input.DaneCode;
        // Errors are keyed under the "Store" prefix, so the ModelState.IsValid check in
        // OnPostAsync sees them.
        TryValidateModel(Store, nameof(Store));
    }

    public sealed class StoreInputModel
    {
        /// <summary>
        /// These binding names point at the Input.* form fields, so the same posted values can feed
        /// both models.
        /// </summary>
        [BindProperty(Name = "Input.Slug")]
        public string? Slug { get; set; }

        [BindProperty(Name = "Input.Name")]
        public string? Name { get; set; }

        [BindProperty(Name = "Input.Nit")]
        public string? Nit { get; set; }

        [BindProperty(Name = "Input.DaneCode")]
        public string? DaneCode { get; set; }
    }

    public override void OnPageHandlerExecuted(PageHandlerExecutedContext context)
    {
        // Runs after the handler returns, whatever its result, including redirects and redisplayed
        // pages.
        base.OnPageHandlerExecuted(context);
        Input.QualifyStoreSlug(Store.Slug);
        RefreshDomainValidation();
    }
}
