using System.Security.Principal;

namespace Brabevik.Windows
{
    public static class User
    {
        public static bool IsAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
