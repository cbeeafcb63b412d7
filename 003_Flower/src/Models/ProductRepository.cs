/*
 * Stores products through the entity context, creating and disposing a new FlowersEntities2 per
 * call. Delete and Update attach the detached product first, then mark it removed or modified, so
 * SaveChanges writes the matching delete or update.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Web;

namespace Flower.Models
{
    public class ProductRepository : IProduct
    {
        public ProductRepository()
        {

        }

        public void Save(product obj)
        {
            using (FlowersEntities2 fl = new FlowersEntities2())
            {
                fl.product.Add(obj);
                fl.SaveChanges();
            }
        }
        public void Delete(product obj)
        {
            using (FlowersEntities2 fl = new FlowersEntities2())
            {
                fl.product.Attach(obj);
                fl.product.Remove(obj);
                fl.SaveChanges();
            }
        }
        public void Update(product obj)
        {
            using (FlowersEntities2 fl = new FlowersEntities2())
            {
                fl.product.Attach(obj);
                // Setting Modified makes SaveChanges write every column, not only the changed
                // ones.
                fl.Entry(obj).State = EntityState.Modified;
                fl.SaveChanges();
            }
        }
    }
}
