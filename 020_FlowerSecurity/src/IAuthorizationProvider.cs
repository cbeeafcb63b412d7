/*
 * Role source: set its directory, look up a user's roles, request a refresh.
 */
using System.Security.Principal;
using Flower.Services;

namespace Flower.Security
{
    public interface IAuthorizationProvider
    {
        IDirectory Directory { set; }
        string[] GetUserRoles(IIdentity identity);
        void RefreshRoles();
    }
}
