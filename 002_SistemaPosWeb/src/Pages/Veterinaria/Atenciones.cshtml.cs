using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Tenancy;

namespace SistemaPos.Web.Pages.Veterinaria;

/// <summary>
/// Lists the veterinary patients and registers new patients for existing customers.
/// </summary>
public class AtencionesModel(PosDbContext db, TenantContext tenant) : PageModel
{
    public IReadOnlyList<VeterinaryPatientRow> Patients { get; private set; } = [];
    public List<Customer> Customers { get; private set; } = [];

    public async Task OnGetAsync() => await Load();

    public async Task<IActionResult> OnPostCreatePatientAsync(int customerId, string patientName, string species,
        string? breed, string sex, DateOnly? birthDate, string? notes)
    {
        // A business outside the veterinary sector gets a message and a redirect back.
        if (!tenant.IsVeterinary)
        {
            TempData["ToastError"] = "Esta acción solo está disponible para la sucursal con sector comercial Veterinaria.";
            return RedirectToPage();
        }

        // A whitespace-only name or species counts as missing, so the trimmed values saved below
        // are never empty.
        if (string.IsNullOrWhiteSpace(patientName) || string.IsNullOrWhiteSpace(species))
        {
            TempData["ToastError"] = "El nombre y la especie del paciente son obligatorios.";
            return RedirectToPage();
        }

        if (!await db.Customers.AnyAsync(x => x.Id == customerId))
        {
            TempData["ToastError"] = "Selecciona un cliente para registrar el paciente.";
            return RedirectToPage();
        }

        db.VeterinaryPatients.Add(new VeterinaryPatient
        {
            TenantId = db.CurrentTenantId,
            CustomerId = customerId,
            Name = patientName.Trim(),
            Species = species.Trim(),
            Breed = breed?.Trim() ?? "",
            Sex = sex ?? "",
            BirthDate = birthDate?.ToDateTime(TimeOnly.MinValue),
            Notes = notes?.Trim() ?? ""
        });
        await db.SaveChangesAsync();

        TempData["ToastSuccess"] = "Paciente registrado. La mascota quedó lista para iniciar una atención clínica.";
        // On success the user goes to the follow-up page to start care. Every failure returns to
        // this page.
        return RedirectToPage("/Veterinaria/Seguimiento");
    }

    private async Task Load()
    {
        // Outside the veterinary sector, all lists stay empty and the page renders with no data.
        if (!tenant.IsVeterinary) return;
        Customers = await db.Customers.AsNoTracking().OrderBy(x => x.Name).ToListAsync();
        // Rows are ordered by name descending and capped at 200 before loading. The page's search
        // and sort only see this capped set.
        Patients = await db.VeterinaryPatients.AsNoTracking()
            .OrderByDescending(x => x.Name)
            .Take(200)
            .Select(x => new VeterinaryPatientRow(x.Name, x.Species, x.Breed, x.Customer!.Name, x.Customer.Phone))
            .ToListAsync();
    }

    public sealed record VeterinaryPatientRow(string Name, string Species, string Breed, string Owner, string Phone);
}
