using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;
using SistemaPos.Web.Services;

namespace SistemaPos.Web.Pages.Veterinaria;

/// <summary>
/// Lists patients and clinical cases for the visible stores and registers new patients for existing
/// customers.
/// </summary>
public class AtencionesModel(AppDbContext db) : StoreScopedPageModel(db)
{
    public IReadOnlyList<VeterinaryPatientRow> Patients { get; private set; } = [];
    public IReadOnlyList<VeterinaryCaseRow> ActiveCases { get; private set; } = [];
    public IReadOnlyList<VeterinaryCaseRow> FinishedCases { get; private set; } = [];
    public List<Customer> Customers { get; private set; } = [];

    public async Task OnGetAsync() => await Load();

    public async Task<IActionResult> OnPostCreatePatientAsync(int customerId, string patientName, string species,
        string? breed, string sex, DateOnly? birthDate, string? notes)
    {
        if (!HasVeterinaryAccess()) return Forbid();
        // A missing veterinary permission returns 403. A branch outside the veterinary sector
        // instead gets a message and a redirect back.
        if (Current.BusinessSector != BusinessSector.Veterinary)
        {
            SetError("Veterinaria omitido",
                "Esta acción solo está disponible para la sucursal con sector comercial Veterinaria.");
            return RedirectToPage();
        }

        // A whitespace-only name or species counts as missing, so the trimmed values saved below
        // are never empty.
        if (string.IsNullOrWhiteSpace(patientName) || string.IsNullOrWhiteSpace(species))
        {
            SetError("Datos incompletos", "El nombre y la especie del paciente son obligatorios.");
            return RedirectToPage();
        }

        // A resolved store id of 0 means the customer has no owning store. That case is rejected
        // together with a customer id that does not exist.
        var ownerStoreId = await CatalogIdentity.ResolveCanonicalStoreAsync(Db, customerId);
        if (await Db.Customers.AnyAsync(x => x.Id == customerId) == false || ownerStoreId == 0)
        {
            SetError("Cliente omitido", "Selecciona un cliente asociado a una sucursal para registrar el paciente.");
            return RedirectToPage();
        }

        var patientSeed = new Patient
        {
            StoreId = ownerStoreId,
            CustomerId = customerId,
            Name = patientName.Trim(),
            Species = species.Trim(),
            Breed = breed?.Trim(),
            Sex = sex,
            BirthDate = birthDate,
            Notes = notes?.Trim()
        };

        // The patient insert and its audit entry are saved by one SaveChangesAsync inside this
        // transaction. If the save throws, the commit is never reached.
        var canonTx = await Db.Database.BeginTransactionAsync();
        await CatalogIdentity.AssignMissingGlobalIdsAsync(Db, new object[] { patientSeed });
        // StoreId is set again after global ids are assigned, so the saved patient always carries
        // the owner's canonical store.
        patientSeed.StoreId = ownerStoreId;
        Db.Patients.Add(patientSeed);

        await AppServices.Audit.RecordAsync(Db, User, ownerStoreId, AuditActions.Create, nameof(Patient), null,
            $"Paciente de Veterinaria registrado · sucursal propietaria {ownerStoreId} · {Current.StoreName}\nNombre: {patientSeed.Name}\nProcedencia: {ProvenanceText.Local(Current.StoreName)}");

        await Db.SaveChangesAsync();
        await canonTx.CommitAsync();

        SetSuccess("Paciente registrado", "La mascota quedó lista para iniciar una atención clínica.");
        // On success the user goes to the follow-up page to start care. Every failure returns to
        // this page.
        return RedirectToPage("/Veterinaria/Seguimiento");
    }

    private async Task Load()
    {
        // Without veterinary access, all lists stay empty and the page renders with no data.
        if (!HasVeterinaryAccess()) return;
        Customers = await ScopedCustomers().ToListAsync();
        var sids = await VisibleStoreIdsAsync();
        // Rows are ordered by name descending and capped at PosListLimits.Default before loading.
        // The page's search and sort only see this capped set.
        var patients = await ScopedSalesOnly(Db.Patients.Include(x => x.Store))
            .OrderByDescending(x => x.Name)
            .Take(PosListLimits.Default)
            .ToListAsync();
        Patients = patients.Select(x => new VeterinaryPatientRow(
            x.Name,
            x.Species,
            x.Breed ?? "",
            x.Customer.Name,
            x.Customer.Phone ?? "",
            ProvenanceText.FromStore(x.Store),
            VeterinaryCaseReadPolicy.BelongsToVisibleStores(x.StoreId, sids)
        )).ToList();

        var cases = await ScopedSalesOnly(Db.VeterinaryCases.Include(x => x.Patient).ThenInclude(y => y.Customer).Include(x => x.Store))
            .OrderByDescending(x => x.OpenedAt)
            .Take(PosListLimits.Default)
            .ToListAsync();
        // Per-case permissions are worked out against the branch currently open, not the case's
        // owning store.
        var caseRows = cases.Select(x => ToCaseRow(x, Current.StoreId)).ToList();
        ActiveCases = caseRows.Where(x => !x.Closed).ToList();
        FinishedCases = caseRows.Where(x => x.Closed).ToList();
    }

    private static VeterinaryCaseRow ToCaseRow(VeterinaryCase item, int currentStoreId)
    {
        // SpecifyKind only labels stored values as UTC. It does not shift the clock time.
        static DateTime? ToValue(DateTime? value) => value.HasValue
            ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc)
            : null;

        // The treatment comes from the earliest note, by CreatedAt, that holds a structured SOAP
        // note, preferring StructuredNote over Note. If there is no such note, or it cannot be
        // read, the case's own Treatment is used.
        var firstSoap = item.NoteItems
            .OrderBy(note => note.CreatedAt)
            .Select(note => note.StructuredNote ?? note.Note)
            .FirstOrDefault(note => SoapClinicalNote.IsStructured(note));
        var treatment = firstSoap is null
            ? item.Treatment
            : SoapClinicalNote.TryRead(firstSoap, out var soap) ? soap.Tratamiento : item.Treatment;

        return new VeterinaryCaseRow(
            item.Id,
            item.Patient.Customer.Name,
            item.Patient.Customer.Phone ?? "",
            item.Patient.Name,
            item.Patient.Species,
            item.Patient.Breed ?? "",
            item.Reason,
            item.Notes ?? "",
            item.AntiparasiticsApplied ?? "",
            item.Medicines ?? "",
            treatment ?? "",
            item.AntiparasiticHistory ?? "",
            ToValue(item.NeedsReviewOn),
            item.NeedsReviewNote ?? "",
            item.Closed,
            CaseProcessingState.Get(item.Safety),
            item.StoreId,
            ProvenanceText.FromStore(item.Store),
            ClinicalCasePolicy.CanModify(item, currentStoreId),
            ClinicalCasePolicy.CanDelete(item, currentStoreId),
            ClinicalCasePolicy.CanOpenSupplementary(item),
            ClinicalCasePolicy.CanEmailClient(item, currentStoreId),
            item.RestaurantNote,
            ToValue(item.RestaurantNoteAt),
            item.RestaurantNoteBy,
            ClinicalCasePolicy.CanAppendRestaurantNote(item),
            item.AttendedBy,
            NoteAuthor.ShortLabel(
                SoapClinicalNote.TryRead(item.Note, out var openingSoap)
                    ? openingSoap.CreadaPor
                    : NoteAuthor.LegacyOpeningNoteStored),
            item.NeedsReviewAuthor,
            item.ScheduleLabel,
            item.NoteItems.OrderBy(note => note.CreatedAt).Select(note => new VeterinaryCaseRow.NoteViewRow(
                    note.Id,
                    note.CreatedAt,
                    note.AuthorLabel,
                    note.EmailedAt,
                    NoteKind: null,
                    note.StructuredNote))
                .ToArray());
    }

    public sealed record VeterinaryPatientRow(string Name, string Species, string Breed, string Owner, string Phone,
        string Provenance, bool BelongsToOpenStore);

    public sealed record VeterinaryCaseRow(int Id, string Owner, string Phone, string Patient, string Species,
        string Breed, string Reason, string Notes, string AntiparasiticsApplied, string Medicines, string Treatment,
        string AntiparasiticHistory, DateTime? NeedsReviewOn, string NeedsReviewNote, bool Closed,
        CaseProcessingState ProcessingState, int OwnerStoreId, string Provenance,
        bool ClinicalMutationPermitted, bool PhysicalDeletePermitted, bool ChatPermitted,
        bool EmailClientPermitted,
        string? RestaurantNote, DateTime? RestaurantNoteAt, string? RestaurantNoteBy,
        bool RestaurantNoteWritable,
        string? AttendedBy, string? NoteAuthor, string? ReviewGuideAuthor, string? ScheduleLabel,
        IReadOnlyList<NoteViewRow> NoteHistory)
    {
        public sealed record NoteViewRow(int Id, DateTime CreatedAt, string? AuthorLabel, DateTime? EmailedAt,
            string? NoteKind, string? StructuredNote);
    }
}
