/*
 * Product storage contract used by AdminController to save, delete and update products.
 */
using System.Web;

namespace Flower.Models
{
    public interface IProduct
    {
        void Save(product obj);
        void Delete(product obj);
        void Update(product obj);
    }
}
