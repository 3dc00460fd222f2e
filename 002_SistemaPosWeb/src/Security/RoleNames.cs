namespace SistemaPos.Web;

/// <summary>Role names that pages require.</summary>
public static class RoleNames
{
    public const string Administrator = "Administrador";
}
