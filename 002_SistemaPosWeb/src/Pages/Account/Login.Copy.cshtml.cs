/*
 * Holds the login page's state: the store slug, the username and password fields, and flags and
 * names the page exposes read-only.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using SistemaPos.Web.Data;
using SistemaPos.Web.Security;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Account;

/// <summary>
/// Anonymous access is needed because users reach this page before they have signed in.
/// </summary>
[AllowAnonymous]
public class LoginModel : PageModel
{
    /// <summary>
    /// Starts as StoreIdentity.PlatformSlug until code in the class replaces it through the private
    /// setter.
    /// </summary>
    public string Slug { get; private set; } = StoreIdentity.PlatformSlug;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool Created { get; private set; }
    public bool IsStore { get; private set; }
    public string StoreName { get; private set; } = string.Empty;
    public string RootDomain { get; private set; } = string.Empty;
}
