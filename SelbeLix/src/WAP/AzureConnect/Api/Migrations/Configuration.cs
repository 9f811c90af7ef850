/*
 * Configures Entity Framework migrations for AzureConnectDataContext, with no seed data.
 */
using System.Data.Entity;
using System.Data.Entity.Migrations;

namespace SelbeLix.WAP.AzureConnect.Api.Migrations
{
    using System.Data.Entity;
    using System.Data.Entity.Migrations;

    internal sealed class Configuration : DbMigrationsConfiguration<AzureConnectDataContext>
    {
        public Configuration()
        {
            // With this false, model changes reach the database only through explicit migration
            // classes.
            AutomaticMigrationsEnabled = false;
        }

        protected override void Seed(AzureConnectDataContext context)
        {
        }
    }
}
