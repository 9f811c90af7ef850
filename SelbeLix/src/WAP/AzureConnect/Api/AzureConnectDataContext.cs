/*
 * Entity Framework context exposing subscription rows. The parameterless constructor uses the
 * connection string named DefaultConnection, and the other takes any configured name.
 */
using System.Data.Entity;

namespace SelbeLix.WAP.AzureConnect.Api
{
    public class AzureConnectDataContext : DbContext
    {
        public DbSet<AzureSubscriptionData> AzureSubscriptions { get; set; }

        public AzureConnectDataContext()
            : base("DefaultConnection")
        {
        }

        public AzureConnectDataContext(string connectionStringName)
            : base (connectionStringName) 
        { 
        }
    }
}
