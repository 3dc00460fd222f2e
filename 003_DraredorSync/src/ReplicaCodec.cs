/*
 * Turns one tenant's business data into a ReplicaSnapshot of SyncRow records and writes merged
 * rows back through the same EF Core context. CaptureAsync loads every included entity type and
 * gives each row a sync Guid kept in ReplicaState.Maps. It rewrites foreign keys, id-like columns
 * and service-id JSON lists as references to sync ids, so local numeric keys never leave the
 * device. Merge does a three-way merge of one row against its baseline, summing counter fields and
 * honouring an optional "current" or "incoming" preference. ApplyAsync validates merged rows,
 * inserts new ones in dependency order, updates the rest and deletes last, using CaptureAsync's
 * snapshot to look up local objects.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using SistemaPos.Web.Data;
using SistemaPos.Web.Domain;

namespace Draredor.Sync;

/// <summary>
/// Converts between the database and a provider-independent snapshot. Local identifiers stay
/// inside each device: relationships are represented only with stable, tenant-scoped business keys.
/// </summary>
public sealed class ReplicaCodec(PosDbContext db)
{
    /// <summary>
    /// Entity types skipped by name even when tenant-owned; Includes checks this set first, so
    /// these rows are never captured, applied or counted in Schema.
    /// </summary>
    private static readonly HashSet<string> Excluded = new(["SaleDraft", "HeldSale", "MobileSession", "MobileRequest", "MobileSaleRequest", "LandingSettings"]);
    /// <summary>
    /// Columns that hold another row's Id without relying on an EF foreign key, keyed by property
    /// name and giving the target entity's CLR name. CaptureAsync turns set values of these into
    /// references, and Assign refuses raw set values for them, so such relations travel only as
    /// sync ids.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
    {
        ["OperatorId"] = nameof(Operator), ["EmployeeId"] = nameof(EmployeeProfile), ["ProfessionalId"] = nameof(EmployeeProfile),
        ["ChairId"] = nameof(RestaurantTable), ["TableId"] = nameof(RestaurantTable), ["ProductId"] = nameof(Product),
        ["DishProductId"] = nameof(Product), ["IngredientId"] = nameof(RestaurantIngredient), ["CustomerId"] = nameof(Customer),
        ["SupplierId"] = nameof(Supplier), ["CategoryId"] = nameof(Category), ["SaleId"] = nameof(Sale), ["ServiceId"] = nameof(ServiceOffering),
        ["AppointmentId"] = nameof(ServiceAppointment), ["PaymentId"] = nameof(CourierPayment), ["OrganizationId"] = nameof(BusinessOrganization),
        ["CreditPaymentId"] = nameof(CreditPayment), ["PurchaseOrderId"] = nameof(PurchaseOrder), ["PurchaseOrderLineId"] = nameof(PurchaseOrderLine), ["SaleLineId"] = nameof(SaleLine)
    };

    /// <summary>
    /// A type qualifies when its name is not excluded and it is tenant-owned, or when it is Tenant
    /// or BusinessOrganization itself.
    /// </summary>
    public static bool Includes(Type type) => !Excluded.Contains(type.Name) && (typeof(ITenantOwned).IsAssignableFrom(type) || type == typeof(Tenant) || type == typeof(BusinessOrganization));
    /// <summary>
    /// Rebuilt from the model on every access and keyed by CLR type name with ordinal comparison;
    /// the operations below copy it to a local once.
    /// </summary>
    private Dictionary<string, IEntityType> Types => db.Model.GetEntityTypes().Where(type => Includes(type.ClrType)).ToDictionary(type => type.ClrType.Name, StringComparer.Ordinal);
    /// <summary>
    /// Fingerprint of the replicated model: one line per included entity, sorted ordinally, listing
    /// each property as name=CLR full name, then hashed. Adding, renaming or retyping any included
    /// property changes the result.
    /// </summary>
    public string Schema => SyncJson.Hash(string.Join("\n", Types.OrderBy(x => x.Key, StringComparer.Ordinal).Select(pair => pair.Key + ":" + string.Join(",", pair.Value.GetProperties().OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => p.Name + "=" + p.ClrType.FullName)))));

    /// <summary>
    /// Generic so CaptureAsync can close it over a runtime type through reflection. Tenant loads
    /// only the row whose Id is the state's tenant, BusinessOrganization only the row matching the
    /// organization, and every other type filters on its TenantId property; rows come back boxed as
    /// objects.
    /// </summary>
    private static async Task<List<object>> Load<T>(PosDbContext db, Guid tenant, Guid organization) where T : class
        => [.. await (typeof(T) == typeof(Tenant) ? db.Set<T>().Where(x => ((Tenant)(object)x).Id == tenant) :
        typeof(T) == typeof(BusinessOrganization) ? db.Set<T>().Where(x => ((BusinessOrganization)(object)x).Id == organization) :
        db.Set<T>().Where(x => EF.Property<Guid>(x, "TenantId") == tenant)).ToListAsync()];

    /// <summary>
    /// Serializes the primary key as a sorted name-to-value map, so the same key always gives the
    /// same text; composite keys include every part, TenantId too.
    /// </summary>
    public string Key(object row, IEntityType type) => SyncJson.Serialize(new SortedDictionary<string, JsonElement>(type.FindPrimaryKey()!.Properties.ToDictionary(p => p.Name, p => SyncJson.Value(db.Entry(row).Property(p.Name).CurrentValue, p.ClrType))));
    /// <summary>
    /// Records which entity and primary key a sync id stands for; ApplyAsync calls it after saving,
    /// so store-generated key values are recorded.
    /// </summary>
    public void Bind(ReplicaState state, Guid id, object row)
    {
        var type = db.Model.FindEntityType(row.GetType())!;
        state.Maps[id] = new ReplicaMap { Entity = type.ClrType.Name, Key = Key(row, type) };
    }

    /// <summary>
    /// Works in two passes: the first loads all rows and fills the id maps, the second builds
    /// SyncRow data, which needs every row's keys already in byKey so references resolve whatever
    /// the type order.
    /// </summary>
    public async Task<ReplicaSnapshot> CaptureAsync(ReplicaState state)
    {
        var snapshot = new ReplicaSnapshot();
        var types = Types;
        // Reverse of state.Maps, from "Entity|Key" to sync id, so a row seen in an earlier capture
        // keeps its id.
        var index = state.Maps.ToDictionary(pair => pair.Value.Entity + "|" + pair.Value.Key, pair => pair.Key, StringComparer.Ordinal);
        // Maps "Entity|key property names|serialized key values" to a sync id for every primary
        // and alternate key of every loaded row; foreign keys, aliases and service lists are all
        // resolved through it.
        var byKey = new Dictionary<string, Guid>(StringComparer.Ordinal);
        var loader = typeof(ReplicaCodec).GetMethod(nameof(Load), BindingFlags.NonPublic | BindingFlags.Static)!;
        // Turns a JSON array of int service ids into sync ids by looking each up under the
        // entity's Id key; an id with no loaded row aborts the capture.
        Guid[] ServiceIds(JsonElement array, string entity) => [.. array.EnumerateArray().Select(item => byKey.TryGetValue(entity + "|Id|" + SyncJson.Serialize(new[] { SyncJson.Value(item.GetInt32(), typeof(int)) }), out var found) ? found : throw new InvalidDataException("Servicio de una cita no encontrado."))];

        foreach (var pair in types.OrderBy(x => x.Key))
        {
            var rows = await (Task<List<object>>)loader.MakeGenericMethod(pair.Value.ClrType).Invoke(null, [db, state.Tenant, state.Organization])!;
            foreach (var row in rows)
            {
                var objectKey = Key(row, pair.Value);
                var stableId = pair.Key + "|" + objectKey;
                if (!index.TryGetValue(stableId, out var id))
                {
                    // The organization id depends only on its key, so devices holding the same
                    // organization key derive the same id. Rows with a Guid "Id" key reuse it, and
                    // ApplyAsync writes the sync id back into that key. Rows with any other "Id"
                    // key get a new Guid: each device numbers its own rows, so equal numbers on two
                    // devices are different rows (Maps keeps the Guid from here on). Keys without
                    // an Id (such as the tenant alone, or the tenant and a code) hash tenant and
                    // stable id, taking the first 16 bytes of SHA-256.
                    var idProperty = pair.Value.FindPrimaryKey()!.Properties.FirstOrDefault(p => p.Name == "Id");
                    // On SQLite the key hash is used only when tenant and organization are the
                    // same value; otherwise the organization falls through to the rules that
                    // follow.
                    id = pair.Value.ClrType == typeof(BusinessOrganization) && (!db.Database.IsSqlite() || state.Tenant == state.Organization)
                        ? new Guid(SHA256.HashData(Encoding.UTF8.GetBytes("Draredor.Sync.Organization.v1|" + objectKey)).AsSpan(0, 16))
                        : idProperty?.ClrType == typeof(Guid) ? (Guid)db.Entry(row).Property("Id").CurrentValue!
                        : idProperty is not null ? Guid.NewGuid() : new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(state.Tenant.ToString("D") + "|" + stableId)).AsSpan(0, 16));
                    // A newly derived id that Maps already ties to another row stops the capture
                    // before any business data is touched.
                    if (state.Maps.TryGetValue(id, out var current) && (current.Entity != pair.Key || current.Key != objectKey)) throw new InvalidDataException("Hay identificadores de sincronización compartidos entre registros. No se modificaron los datos del negocio.");
                    state.Maps[id] = new ReplicaMap { Entity = pair.Key, Key = objectKey }; index[stableId] = id;
                }
                // Each sync id may own only one loaded object in the snapshot.
                if (snapshot.Objects.ContainsKey(id)) throw new InvalidDataException("Dos registros comparten el mismo identificador de sincronización.");
                snapshot.Objects[id] = row;
                // Registers the row under every key EF knows for it, not only the primary key,
                // because a foreign key may target an alternate principal key.
                foreach (var key in pair.Value.GetKeys()) byKey[pair.Key + "|" + string.Join(",", key.Properties.Select(p => p.Name)) + "|" + SyncJson.Serialize(key.Properties.Select(p => SyncJson.Value(db.Entry(row).Property(p.Name).CurrentValue, p.ClrType)).ToArray())] = id;
            }
        }

        // Exactly one Tenant row must have been loaded; its sync id becomes the target of every
        // TenantId reference below.
        var company = snapshot.Objects.Where(pair => pair.Value is Tenant).ToArray();
        if (company.Length != 1) throw new InvalidDataException("No se encontró un único negocio para preparar la sincronización.");
        var companyId = company[0].Key;
        foreach (var pair in snapshot.Objects)
        {
            var type = types[state.Maps[pair.Key].Entity];
            var entry = db.Entry(pair.Value);
            var values = new SortedDictionary<string, JsonElement>();
            var references = new SortedDictionary<string, RowReference>();
            var lists = new SortedDictionary<string, Guid[]>();
            // Leaves out Id and TenantId only when they are key parts, plus Version and the
            // tenant's Slug; other key parts such as a code stay as plain values. A TenantId that
            // is not a key part becomes a reference to the tenant row.
            foreach (var property in type.GetProperties().Where(p => (!p.IsPrimaryKey() || p.Name is not ("Id" or "TenantId")) && p.Name != "Version" && (type.ClrType != typeof(Tenant) || p.Name != "Slug")))
                if (property.Name == "TenantId") references[property.Name] = new RowReference(companyId, "Id"); else values[property.Name] = SyncJson.Value(entry.Property(property.Name).CurrentValue, property.ClrType);
            foreach (var foreign in type.GetForeignKeys())
            {
                var foreignValues = foreign.Properties.Select(p => SyncJson.Value(db.Entry(pair.Value).Property(p.Name).CurrentValue, p.ClrType)).ToArray();
                // Any null part means the optional relation is unset, so its columns stay as plain
                // null values.
                if (foreignValues.Any(value => value.ValueKind == JsonValueKind.Null)) continue;
                // Builds the lookup text from the principal key the foreign key targets, matching
                // the byKey entries of the first pass.
                var target = foreign.PrincipalEntityType.ClrType.Name + "|" + string.Join(",", foreign.PrincipalKey.Properties.Select(p => p.Name)) + "|" + SyncJson.Serialize(foreignValues);
                if (!byKey.TryGetValue(target, out var referenced)) throw new InvalidDataException("Falta una relación de " + type.ClrType.Name + " con " + foreign.PrincipalEntityType.ClrType.Name);
                // Pairs each dependent column with the principal key column at the same position;
                // TenantId parts are skipped because the tenant is handled above. The raw values
                // are removed, so a captured row carries no local foreign key numbers.
                for (int offset = 0; offset < foreign.Properties.Count; offset++) if (foreign.Properties[offset].Name != "TenantId") { references[foreign.Properties[offset].Name] = new RowReference(referenced, foreign.PrincipalKey.Properties[offset].Name); values.Remove(foreign.Properties[offset].Name); }
            }
            // Only alias columns still in values with a set value take part: null, 0 and the empty
            // Guid mean no relation. Columns already turned into foreign key references were
            // removed above, so none is handled twice.
            foreach (var alias in Aliases.Where(alias => !(!values.TryGetValue(alias.Key, out var id) || id.ValueKind == JsonValueKind.Null || id.ToString() is "0" or "00000000-0000-0000-0000-000000000000")))
            {
                // Targets outside the replicated types, or without an Id property, stay as plain
                // values.
                if (!types.TryGetValue(alias.Value, out var target)) continue;
                var key = target.FindProperty(nameof(Tenant.Id)); if (key == null) continue;
                // Reads the stored value as the target's Id type so the lookup text matches the
                // one-element array form used for byKey entries under "Entity|Id|".
                var keyValue = SyncJson.Value(JsonSerializer.Deserialize(values[alias.Key], key.ClrType, SyncJson.Options), key.ClrType);
                if (byKey.TryGetValue(alias.Value + "|Id|" + SyncJson.Serialize(new[] { keyValue }), out var referenced)) { references[alias.Key] = new RowReference(referenced, "Id"); values.Remove(alias.Key); }
                else throw new InvalidDataException("La relación " + type.ClrType.Name + "." + alias.Key + " no pertenece al negocio.");
            }
            // ServiceIdsJson holds an array of ServiceOffering ids. ComplementServiceIdsJson is
            // either an array of ServiceComplement ids or an object with services and complements
            // arrays, which is split into two lists with ".services" and ".complements" suffixes
            // that Assign joins back.
            foreach (var alias in new[] { (Json: "ServiceIdsJson", Entity: nameof(ServiceOffering)), (Json: nameof(ServiceAppointment.ComplementServiceIdsJson), Entity: nameof(ServiceComplement)) })
                if (values.TryGetValue(alias.Json, out var value))
                {
                    // A JSON null is read as an empty array.
                    using var document = JsonDocument.Parse(value.GetString() ?? "[]");
                    if (alias.Json == nameof(ServiceAppointment.ComplementServiceIdsJson) && document.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        lists[alias.Json + ".services"] = ServiceIds(document.RootElement.GetProperty("services"), "ServiceOffering");
                        lists[alias.Json + ".complements"] = ServiceIds(document.RootElement.GetProperty("complements"), "ServiceComplement");
                    }
                    else lists[alias.Json] = ServiceIds(document.RootElement, alias.Entity);
                    // The raw JSON is dropped so only sync ids are exchanged.
                    values.Remove(alias.Json);
                }
            snapshot.Rows[pair.Key] = new SyncRow(pair.Key, type.ClrType.Name, values, references, lists, false);
        }
        // Every mapped id whose row was not loaded this time becomes a deleted row with empty
        // contents, reporting the removal to the other side.
        foreach (var pair in state.Maps.Where(pair => !snapshot.Objects.ContainsKey(pair.Key))) snapshot.Rows[pair.Key] = new SyncRow(pair.Key, pair.Value.Entity, new(), new(), new(), true);
        return snapshot;
    }

    /// <summary>
    /// Three-way merge of the local row (current) with the other side's row and the baseline both
    /// last shared. Preference "current" or "incoming" settles conflicts toward that side; any
    /// other value throws a SyncConflictException naming the row. Checks run in order: no remote
    /// change, no live local row, remote delete, no baseline, deleted baseline, then per-field
    /// merge.
    /// </summary>
    public static SyncRow Merge(SyncRow? current, RowChange change, string? preference = null)
    {
        var incoming = change.Row;
        var baseline = change.Baseline;
        // The other side has not changed the row since the baseline, so the local state wins; with
        // no local row, a deleted copy of incoming is returned.
        if (baseline?.Hash == incoming.Hash) return current ?? incoming with { Deleted = true };
        // No live local row: if the row was live at the baseline and the other side still holds it
        // live, that is an edit against a local delete and needs a preference; otherwise incoming
        // is taken as it is.
        if (current is null || current.Deleted)
        {
            if (baseline is not null && !baseline.Deleted && !incoming.Deleted) return preference switch { "incoming" => incoming, "current" => current ?? incoming with { Deleted = true }, _ => throw Conflict(incoming, "El registro fue eliminado en el otro equipo.") };
            return incoming;
        }
        if (incoming.Deleted)
        {
            // The other side deleted: a local edit since the baseline is kept with "current"; the
            // delete goes through when the local row is unchanged or "incoming" is preferred.
            if (baseline?.Hash != current.Hash && preference == "current") return current;
            return preference == "incoming" || baseline?.Hash == current.Hash ? incoming : throw Conflict(incoming, "El registro cambió antes de ser eliminado.");
        }
        // No baseline means both sides created this id independently; equal hashes count as the
        // same row.
        if (baseline is null)
        {
            if (current.Hash != incoming.Hash) return preference switch { "current" => current, "incoming" => incoming, _ => throw Conflict(incoming, "El registro nuevo ya existe con otros datos.") };
            return current;
        }
        // The baseline is a delete yet both sides now hold a live row, so only a preference
        // decides.
        if (baseline.Deleted) return preference == "current" ? current : preference == "incoming" ? incoming : throw Conflict(incoming, "El registro eliminado volvió a cambiar.");
        // Starts from the local values, so fields missing from incoming keep their local value.
        var values = new SortedDictionary<string, JsonElement>(current.Values);
        foreach (var pair in incoming.Values)
        {
            // Every incoming field must exist in both baseline and current; a missing one is a
            // structure conflict whatever the preference.
            if (!baseline.Values.TryGetValue(pair.Key, out var baseValue) || !current.Values.TryGetValue(pair.Key, out var currentValue)) throw Conflict(incoming, "La estructura de los datos cambió.");
            if (SyncJson.Equal(pair.Value, baseValue)) continue;
            // Counter fields merge by adding the other side's delta to the local value: stock
            // baseline 10, local 7 and incoming 8 give 7 + 8 - 10 = 5. A negative result always
            // conflicts, even with a preference.
            if (IsAdditive(incoming.Entity, pair.Key))
            {
                var amount = currentValue.GetDecimal() + pair.Value.GetDecimal() - baseValue.GetDecimal();
                if (amount < 0) throw Conflict(incoming, "Los cambios simultáneos dejarían un saldo o inventario negativo.");
                values[pair.Key] = SyncJson.Value(amount, typeof(decimal));
                continue;
            }
            else if (!SyncJson.Equal(currentValue, baseValue) && !SyncJson.Equal(currentValue, pair.Value))
            {
                // Both sides changed the field to different values; "current" keeps the local
                // value and "incoming" falls through to take the other side's.
                if (preference == "current") continue;
                if (preference != "incoming") throw Conflict(incoming, "Ambos lados cambiaron " + pair.Key + ".");
            }
            values[pair.Key] = pair.Value;
        }
        // References and service lists merge as whole maps, not entry by entry.
        var references = MergeParts(current.References, incoming.References, baseline.References, incoming, "relaciones", preference);
        var lists = MergeParts(current.Lists, incoming.Lists, baseline.Lists, incoming, "servicios", preference);
        // After counter merging, a credit sale marked Pendiente or Pagada has its status
        // recomputed from the merged balance: 0 cents gives Pagada, anything else Pendiente. Other
        // statuses stay as merged.
        if (incoming.Entity == nameof(Sale) && values.TryGetValue(nameof(Sale.IsCredit), out var credit) && credit.ValueKind == JsonValueKind.True && values.TryGetValue(nameof(Sale.CreditStatus), out var status) && status.GetString() is "Pendiente" or "Pagada")
            values[nameof(Sale.CreditStatus)] = SyncJson.Value(values[nameof(Sale.CreditBalanceCents)].GetDecimal() == 0 ? "Pagada" : "Pendiente", typeof(string));
        // Id, entity name and the live flag come from incoming; only the contents are replaced.
        return incoming with { Values = values, References = references, Lists = lists };
    }

    /// <summary>
    /// The entity and property pairs Merge sums as deltas: product stock, ingredient stock
    /// quantity, three sale amounts and customer points.
    /// </summary>
    private static bool IsAdditive(string entity, string property) => (entity, property) is (nameof(Product), nameof(Product.Stock)) or (nameof(RestaurantIngredient), nameof(RestaurantIngredient.StockQuantity)) or (nameof(Sale), nameof(Sale.CreditBalanceCents) or nameof(Sale.ReturnedCents) or nameof(Sale.ReceivedCents)) or (nameof(CustomerProfile), nameof(CustomerProfile.Points));
    /// <summary>
    /// Returns current when only the local side changed, incoming when only the other side changed
    /// or both agree, and otherwise follows the preference or throws.
    /// </summary>
    private static SortedDictionary<string, T> MergeParts<T>(SortedDictionary<string, T> current, SortedDictionary<string, T> incoming, SortedDictionary<string, T> baseline, SyncRow row, string label, string? preference)
    {
        if (SyncJson.Equal(incoming, baseline)) return current;
        if (!SyncJson.Equal(current, baseline) && !SyncJson.Equal(current, incoming))
        {
            if (preference == "current") return current;
            if (preference != "incoming") throw Conflict(row, "Ambos lados cambiaron " + label + ".");
        }
        return incoming;
    }
    private static SyncConflictException Conflict(SyncRow row, string reason) => new([new SyncConflict(row.Id, row.Entity, reason)]);

    /// <summary>
    /// Applies merged rows in three saved phases: inserts, updates, deletes. The snapshot must come
    /// from CaptureAsync for the same state; each inserted entity is added to its Objects so later
    /// rows can point to it.
    /// </summary>
    public async Task ApplyAsync(ReplicaState state, ReplicaSnapshot snapshot, List<SyncRow> rows)
    {
        var types = Types;
        var immutableHistory = new HashSet<string>(StringComparer.Ordinal) { nameof(InventoryMovement), nameof(IngredientMovement), nameof(ActionHistoryEntry) };
        // Las bitácoras solo registran hechos del dispositivo que las generó. Si otro equipo envía el
        // recuerdo de un cobro anterior, convertirlo en una primera fila lo haría aparecer dos veces.
        rows = [.. rows.Where(row => !immutableHistory.Contains(row.Entity) || !row.Deleted && !snapshot.Objects.ContainsKey(row.Id))];
        // The whole batch is validated before anything is written: unknown entity names, the empty
        // Guid and an id mapped to another entity are rejected, and Tenant and
        // BusinessOrganization rows may only update the existing ones.
        foreach (var row in rows)
        {
            if (!types.ContainsKey(row.Entity) || row.Id == Guid.Empty || state.Maps.TryGetValue(row.Id, out var current) && current.Entity != row.Entity) throw new InvalidDataException("Tipo o identificador no permitido.");
            if (row.Entity is nameof(Tenant) or nameof(BusinessOrganization) && !snapshot.Objects.ContainsKey(row.Id)) throw new InvalidDataException("El lote no puede crear otros negocios u organizaciones.");
            if (row.Entity is nameof(Tenant) or nameof(BusinessOrganization) && row.Deleted) throw new InvalidDataException("No se puede eliminar el negocio desde la sincronización.");
        }
        // Rows that are live and have no local object are inserts.
        var pending = rows.Where(row => !row.Deleted && !snapshot.Objects.ContainsKey(row.Id)).ToList();
        var inserted = new HashSet<Guid>();
        // Inserts in passes: a row waits until every referenced and listed sync id has a local
        // object. A pass that inserts nothing means missing or circular references and stops the
        // batch.
        while (pending.Count > 0)
        {
            var progress = false;
            foreach (var row in pending.ToArray())
            {
                var type = types[row.Entity];
                if (row.References.Any(reference => !snapshot.Objects.ContainsKey(reference.Value.Row)) || row.Lists.Values.SelectMany(x => x).Any(id => !snapshot.Objects.ContainsKey(id))) continue;
                var entity = Activator.CreateInstance(type.ClrType)!;
                if (type.FindProperty("TenantId") is not null) db.Entry(entity).Property("TenantId").CurrentValue = state.Tenant;
                // Every Guid key part except TenantId takes the sync id, the same Guid that
                // CaptureAsync reuses for rows with a Guid Id.
                foreach (var key in type.FindPrimaryKey()!.Properties.Where(p => p.ClrType == typeof(Guid) && p.Name != "TenantId")) db.Entry(entity).Property(key.Name).CurrentValue = row.Id;
                // An int Id the database does not generate is set to one more than the largest Id
                // among loaded rows of that type: local Ids 3 and 7 give 8, and none gives 1.
                if (type.FindProperty("Id") is { } id && id.ValueGenerated == ValueGenerated.Never && id.ClrType == typeof(int)) db.Entry(entity).Property("Id").CurrentValue = snapshot.Objects.Values.Where(item => item.GetType() == type.ClrType).DefaultIfEmpty().Max(item => item == null ? 0 : (int)db.Entry(item).Property("Id").CurrentValue!) + 1;
                Assign(entity, type, row, snapshot, allowMissing: true);
                db.Add(entity);
                // Saved row by row so generated keys exist before Bind records them and before
                // dependent rows read them.
                await db.SaveChangesAsync();
                Bind(state, row.Id, entity);
                snapshot.Objects[row.Id] = entity;
                inserted.Add(row.Id); pending.Remove(row); progress = true;
            }
            if (!progress) throw new InvalidDataException("Hay relaciones pendientes o cíclicas que impiden aplicar el lote completo.");
        }
        // Existing rows are updated in place with allowMissing off, so their keys cannot change.
        foreach (var row in rows.Where(row => !row.Deleted && !inserted.Contains(row.Id))) Assign(snapshot.Objects[row.Id], types[row.Entity], row, snapshot, false);
        await db.SaveChangesAsync();
        // Deletes run after updates are saved, so rows repointed in this batch no longer reference
        // the removed ones; ids with no local object are skipped.
        foreach (var row in rows.Where(row => row.Deleted)) if (snapshot.Objects.TryGetValue(row.Id, out var entity)) db.Remove(entity);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Copies a SyncRow onto an entity. allowMissing is true for new entities, whose key values may
    /// then be set; for existing ones key values and key references must match what is stored.
    /// </summary>
    private void Assign(object entity, IEntityType type, SyncRow row, ReplicaSnapshot snapshot, bool allowMissing)
    {
        foreach (var value in row.Values)
        {
            var property = type.FindProperty(value.Key) ?? throw new InvalidDataException("Campo desconocido: " + value.Key);
            // Id, TenantId, Version and the tenant's Slug are set only by this codec, never from
            // row data.
            if (value.Key is "Id" or "TenantId" or "Version" || row.Entity == nameof(Tenant) && value.Key == nameof(Tenant.Slug)) throw new InvalidDataException("Campo protegido.");
            // On updates a key value must equal the stored one; on inserts it falls through to the
            // checks below and is assigned.
            if (property.IsPrimaryKey() && !allowMissing) { if (!SyncJson.Equal(SyncJson.Value(db.Entry(entity).Property(value.Key).CurrentValue, property.ClrType), value.Value)) throw new InvalidDataException("Una clave existente no puede cambiar."); }
            else if ((property.GetContainingForeignKeys().Any() || Aliases.ContainsKey(value.Key)) && value.Value.ValueKind != JsonValueKind.Null && value.Value.ToString() is not ("0" or "00000000-0000-0000-0000-000000000000")) throw new InvalidDataException("Una relación debe usar su identificador de sincronización.");
            else db.Entry(entity).Property(value.Key).CurrentValue = JsonSerializer.Deserialize(value.Value, property.ClrType, SyncJson.Options);
        }
        // Each reference is checked against the entity and column the model expects, the principal
        // key column at the same position for a foreign key or Id for an alias, then resolved to
        // the referenced object's local value.
        foreach (var reference in row.References)
        {
            // TenantId is set from the state on insert and never changed by row data.
            if (reference.Key == "TenantId") continue;
            var property = type.FindProperty(reference.Key) ?? throw new InvalidDataException("Relación desconocida.");
            if (reference.Key == "Id") throw new InvalidDataException("Clave protegida.");
            if (snapshot.Objects.TryGetValue(reference.Value.Row, out var referenced))
            {
                var foreign = type.GetForeignKeys().FirstOrDefault(foreign => foreign.Properties.Contains(property));
                var targetEntity = foreign?.PrincipalEntityType.ClrType.Name ?? Aliases.GetValueOrDefault(reference.Key);
                var targetProperty = foreign == null ? nameof(Tenant.Id) : foreign.PrincipalKey.Properties[foreign.Properties.ToList().IndexOf(property)].Name;
                if (targetEntity != referenced.GetType().Name || targetProperty != reference.Value.Property) throw new InvalidDataException("Relación de otro tipo de registro.");
                // The referenced row's local key, such as its int Id, is what gets stored,
                // reversing the capture translation.
                var pointedValue = db.Entry(referenced).Property(reference.Value.Property).CurrentValue;
                if (property.IsPrimaryKey() && !allowMissing && !Equals(db.Entry(entity).Property(reference.Key).CurrentValue, pointedValue)) throw new InvalidDataException("Una clave relacionada no puede cambiar.");
                db.Entry(entity).Property(reference.Key).CurrentValue = pointedValue;
            }
            else if (allowMissing && property.IsNullable) db.Entry(entity).Property(reference.Key).CurrentValue = null;
            else throw new InvalidDataException("La relación no existe en el negocio.");
        }
        foreach (var list in row.Lists)
        {
            // Maps each list key to the entity its ids must point to; a plain
            // ComplementServiceIdsJson list is the array form of ServiceComplement ids.
            var expected = list.Key switch { "ServiceIdsJson" or nameof(ServiceAppointment.ComplementServiceIdsJson) + ".services" => nameof(ServiceOffering), nameof(ServiceAppointment.ComplementServiceIdsJson) or nameof(ServiceAppointment.ComplementServiceIdsJson) + ".complements" => nameof(ServiceComplement), _ => throw new InvalidDataException("Lista desconocida.") };
            // Lists are accepted only on service appointments.
            if (row.Entity != nameof(ServiceAppointment) || list.Value.Any(id => snapshot.Objects[id].GetType().Name != expected)) throw new InvalidDataException("La lista contiene otro tipo de registro.");
            // Plain lists are written back as a JSON array of the referenced rows' local Ids; the
            // two-part form is written after the loop.
            if (!list.Key.Contains('.')) db.Entry(entity).Property(list.Key).CurrentValue = SyncJson.Serialize(list.Value.Select(id => db.Entry(snapshot.Objects[id]).Property("Id").CurrentValue).ToArray());
        }
        // A ".services" part requires a ".complements" part, and both are written as one object
        // with services and complements arrays.
        if (row.Lists.TryGetValue(nameof(ServiceAppointment.ComplementServiceIdsJson) + ".services", out var services))
        {
            if (!row.Lists.TryGetValue(nameof(ServiceAppointment.ComplementServiceIdsJson) + ".complements", out var complements)) throw new InvalidDataException("Selección de servicios incompleta.");
            db.Entry(entity).Property(nameof(ServiceAppointment.ComplementServiceIdsJson)).CurrentValue = SyncJson.Serialize(new { services = services.Select(id => db.Entry(snapshot.Objects[id]).Property("Id").CurrentValue).ToArray(), complements = complements.Select(id => db.Entry(snapshot.Objects[id]).Property("Id").CurrentValue).ToArray() });
        }
        // A Guid Version column gets a new value each time a row is written here.
        if (type.FindProperty("Version")?.ClrType == typeof(Guid)) db.Entry(entity).Property("Version").CurrentValue = Guid.NewGuid();
        // Checked after every field is assigned and before the entity is added or the update phase
        // is saved, so one invalid product or sale aborts ApplyAsync before that save.
        if (entity is Product product && (product.Stock < 0 || product.PriceCents <= 0)) throw new InvalidDataException("Producto con precio o existencias inválidas.");
        if (entity is Sale sale && (sale.TotalCents < 0 || sale.CreditBalanceCents < 0 || sale.ReturnedCents < 0 || sale.ReturnedCents > sale.TotalCents + sale.CreditInterestCents)) throw new InvalidDataException("La venta tendría saldos incoherentes.");
    }
}
