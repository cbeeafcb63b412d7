/*
 * Customer storage contract: save, delete, and checking whether an email is still unused.
 */
using System.Web;

namespace Flower.Models
{
    public interface ICustomer
    {
        void Save(customer obj);
        void Delete(customer obj);
        bool validateEMAIL(string s);
    }
}
