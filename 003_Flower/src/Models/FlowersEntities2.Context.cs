/*
 * Entity Framework context with customer and product sets.
 */
namespace Flower.Models
{
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    
    public class FlowersEntities2 : DbContext
    {
        public FlowersEntities2()
            : base("name=FlowersEntities2")
        {
        }
    
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Throwing stops code-first model building; the mapping must come from the model named
            // in the connection string.
            throw new UnintentionalCodeFirstException();
        }
    
        public DbSet<customer> customer { get; set; }
        public DbSet<product> product { get; set; }
    }
}
