/*
 * Checks login credentials, returning the matched user name or null.
 */
using System;
using System.Web;

namespace Flower.Models
{
    public interface IUser
    {
        String LogIn(customer obj);
    }
}
