/*
 * Replaces the string Data column of GarvoliaDataEntities with a binary BytesData column on
 * upgrade, and swaps them back on downgrade.
 */
namespace Resto.Front.Api.LanleRa.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class EmptyMigration : DbMigration
    {
        public override void Up()
        {
            // No values are carried across, so contents of the dropped column are gone in either
            // direction.
            AddColumn("dbo.GarvoliaDataEntities", "BytesData", c => c.Binary());
            DropColumn("dbo.GarvoliaDataEntities", "Data");
        }
        
        public override void Down()
        {
            AddColumn("dbo.GarvoliaDataEntities", "Data", c => c.String());
            DropColumn("dbo.GarvoliaDataEntities", "BytesData");
        }
    }
}
