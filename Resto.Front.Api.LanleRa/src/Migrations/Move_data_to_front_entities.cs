/*
 * Removes the binary BytesData column from GarvoliaDataEntities. Downgrading adds the column back
 * empty, because its dropped values are not kept.
 */
namespace Resto.Front.Api.LanleRa.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class Move_data_to_front_entities : DbMigration
    {
        public override void Up()
        {
            DropColumn("dbo.GarvoliaDataEntities", "BytesData");
        }
        
        public override void Down()
        {
            AddColumn("dbo.GarvoliaDataEntities", "BytesData", c => c.Binary());
        }
    }
}
