/*
 * Checks a single platform-owner login against a username and password read from configuration,
 * with an environment-variable fallback. In development, a built-in pair is used when both values
 * are blank. On a match it signs in through the "PlatformOwnerCookie" scheme with a persistent,
 * refreshable cookie and a "Propietario" role claim, then redirects to the dashboard. Otherwise
 * the page is shown again with an error.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace SistemaPos.Web.Pages.Platform;

public sealed class LoginModel : PageModel
{
    private readonly IConfiguration configuration;
    private readonly IWebHostEnvironment environment;

    public LoginModel(IConfiguration configuration, IWebHostEnvironment environment)
    {
        this.configuration = configuration;
        this.environment = environment;
        Username = "";
        Password = "";
    }

    [BindProperty]
    public string Username { get; set; }

    [BindProperty]
    public string Password { get; set; }

    public string? Error { get; private set; }

    public async Task<IActionResult> OnPostAsync()
    {
        string? owner = configuration["Platform:OwnerUsername"] ?? Environment.GetEnvironmentVariable("Platform__OwnerUsername");
        string? password = configuration["Platform:OwnerPassword"] ?? Environment.GetEnvironmentVariable("Platform__OwnerPassword");
        // The development pair applies only when both values are blank, not when just one is set.
        if (environment.IsDevelopment() && string.IsNullOrWhiteSpace(owner) && string.IsNullOrWhiteSpace(password))
        {
            owner = "dev-owner";
            password = "<DEV_OWNER_PASSWORD>";
        }

        // The username is trimmed and compared ignoring case, while the password must match
        // exactly. A configured owner whose password is empty can never sign in.
        if (!string.IsNullOrWhiteSpace(owner) &&
            string.Equals(Username?.Trim(), owner, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrEmpty(password) &&
            Password == password)
        {
            var identity = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, Username.Trim()),
                new Claim(ClaimTypes.Role, "Propietario")
            }, CookieAuthenticationDefaults.AuthenticationScheme);

            await HttpContext.SignInAsync("PlatformOwnerCookie", new ClaimsPrincipal(identity), new AuthenticationProperties
            {
                IsPersistent = true,
                AllowRefresh = true
            });
            return RedirectToPage("/Platform/Index");
        }

        Error = "Usuario o contraseña incorrectos.";
        // The same message is shown whether the username or the password was wrong.
        return Page();
    }
}
