using Microsoft.EntityFrameworkCore;

namespace SistemaPos.Web.Data;

public partial class PosDbContext : DbContext
{
}
