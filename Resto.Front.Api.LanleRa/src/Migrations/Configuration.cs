/*
 * Migration settings for the plugin's database context. Schema changes run only from explicit
 * migration classes, and the seeding step after them adds no rows.
 */
namespace Resto.Front.Api.LanleRa.Migrations
{
    using System.Data.Entity;
    using System.Data.Entity.Migrations;
    using Resto.Front.Api.LanleRa.DAL;
    
    internal sealed class Configuration : DbMigrationsConfiguration<PluginDbContext>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = false;
            // ContextKey tags this context's rows in the EF migration history table, so changing
            // it leaves earlier history unmatched.
            ContextKey = "Resto.Front.Api.LanleRa.DAL.PluginDbContext";
        }
        
        protected override void Seed(PluginDbContext context)
        {
        }
    }
}
