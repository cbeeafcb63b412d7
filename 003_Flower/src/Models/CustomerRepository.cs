/*
 * Stores customers through the entity context, opening a new FlowersEntities2 for each call and
 * disposing it before returning. Delete and update take detached objects and attach them to the
 * new context. They then mark each object as removed or modified, so SaveChanges issues the
 * matching delete or update.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;

namespace Flower.Models
{
    public class CustomerRepository: ICustomer
    {
        public CustomerRepository()
        {

        }
        public bool validateEMAIL(string s)
        {
            using (FlowersEntities2 fl = new FlowersEntities2())
            {
                
                bool valid = true;
                // Any existing customer with exactly this email makes the method return false;
                // with no match it returns true.
                var u=fl.customer.FirstOrDefault(y => y.email.Equals(s));
                if ( u != null)
                {
                     valid = false;
                }
                return valid;
            }


        }
        public void Save(customer obj)
        {
            using (FlowersEntities2 fl = new FlowersEntities2())
            {
                fl.customer.Add(obj);
                fl.SaveChanges();
            }
        }
        public void Delete(customer obj)
        {
            using (FlowersEntities2 fl = new FlowersEntities2())
            {
                fl.customer.Attach(obj);
                fl.customer.Remove(obj);
                fl.SaveChanges();
            }
        }
        public void update(customer obj)
        {
            using (FlowersEntities2 fl = new FlowersEntities2())
            {
                fl.customer.Attach(obj);
                fl.Entry(obj).State = EntityState.Modified;
                fl.SaveChanges();
            }
        }
    }
}
