/*
 * Looks up a customer whose user name and password both equal the posted ones. It returns that
 * user name, or null when none matches, and the finally block disposes the context on every path.
 */
using System;
using System.Linq;
using System.Web;

namespace Flower.Models
{
    public class UserRepositry:IUser
    {
        public string LogIn(customer cu)
        {
            FlowersEntities2 fl = new FlowersEntities2();
            try
            {
                var u = fl.customer.FirstOrDefault(i => i.userName.Equals(cu.userName)&&i.passWord.Equals(cu.passWord));
                if (u != null)
                {
                    return u.userName;
                }
                else
                    return null; 
            }

            finally
            {
                if (fl != null)
                    fl.Dispose();
            }
        }
    }
}
