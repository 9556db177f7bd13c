/*
 * Creates the GarvoliaDataEntities table that the later migrations reshape, and removes it
 * entirely on downgrade.
 */
namespace Resto.Front.Api.LanleRa.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class InitialCreate : DbMigration
    {
        public override void Up()
        {
            // Id is a Guid primary key and the only column declared with nullable false. Data
            // holds text and the other two columns hold booleans.
            CreateTable(
                "dbo.GarvoliaDataEntities",
                c => new
                    {
                        Id = c.Guid(nullable: false),
                        Data = c.String(),
                        IsConfirmed = c.Boolean(),
                        IsConfirmationAllowed = c.Boolean(),
                    })
                .PrimaryKey(t => t.Id);
        }
        
        public override void Down()
        {
            // Dropping the table discards every stored row.
            DropTable("dbo.GarvoliaDataEntities");
        }
    }
}
