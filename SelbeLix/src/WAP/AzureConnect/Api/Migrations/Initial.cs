using System;
using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;

namespace SelbeLix.WAP.AzureConnect.Api.Migrations
{
    [GeneratedCode("EntityFramework.Migrations", "6.0.2-21211")]
    public sealed class Initial : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Initial));

        string IMigrationMetadata.Id
        {
            get { return "201402122124380_Initial"; }
        }

        string IMigrationMetadata.Source
        {
            get { return null; }
        }

        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }

        public override void Up()
        {
            CreateTable(
                "dbo.AzureSubscriptionDatas",
                c => new
                    {
                        AzureSubscriptionId = c.Int(nullable: false, identity: true),
                        Name = c.String(),
                        ServiceCertificateThumbprint = c.String(),
                        ServiceCertificatePassword = c.String(),
                        IncludesFabricServices = c.Boolean(nullable: false),
                        FabricServicesCount = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.AzureSubscriptionId);
            
        }
        
        public override void Down()
        {
            DropTable("dbo.AzureSubscriptionDatas");
        }
    }
}
