/*
 * Creates the single landing-page configuration table when it is absent; SQLite and MySQL use
 * different column names for the same fields.
 */
using Microsoft.EntityFrameworkCore;
namespace SistemaPos.Web.Data;
public static class LandingSchema
{
 public static async Task EnsureAsync(PosDbContext db)
 {
  // IF NOT EXISTS makes reruns harmless, but a table that already exists is left untouched, so
  // column changes made here never reach a database that already has it.
  var sql=db.Database.IsSqlite()
   ? "CREATE TABLE IF NOT EXISTS \"ConfiguracionLanding\" (\"Id\" INTEGER NOT NULL PRIMARY KEY,\"BrandName\" TEXT NOT NULL,\"LogoFileName\" TEXT NOT NULL,\"HeroImageFileName\" TEXT NOT NULL,\"Eyebrow\" TEXT NOT NULL,\"HeroTitle\" TEXT NOT NULL,\"HeroEmphasis\" TEXT NOT NULL,\"HeroDescription\" TEXT NOT NULL,\"AccentColor\" TEXT NOT NULL,\"InkColor\" TEXT NOT NULL,\"Version\" TEXT NOT NULL,\"UpdatedUtc\" TEXT NOT NULL);"
   : "CREATE TABLE IF NOT EXISTS `ConfiguracionLanding` (`Id` int NOT NULL,`NombreMarca` varchar(80) NOT NULL,`ArchivoLogo` varchar(180) NOT NULL,`ArchivoHero` varchar(180) NOT NULL,`TextoSuperior` varchar(100) NOT NULL,`TituloHero` varchar(120) NOT NULL,`EnfasisHero` varchar(120) NOT NULL,`DescripcionHero` varchar(400) NOT NULL,`ColorAcento` varchar(20) NOT NULL,`ColorTinta` varchar(20) NOT NULL,`Version` char(36) CHARACTER SET ascii NOT NULL,`ActualizadoUtc` datetime(6) NOT NULL,PRIMARY KEY (`Id`)) CHARACTER SET=utf8mb4 COLLATE=utf8mb4_bin;";
  await db.Database.ExecuteSqlRawAsync(sql);
 }
}
