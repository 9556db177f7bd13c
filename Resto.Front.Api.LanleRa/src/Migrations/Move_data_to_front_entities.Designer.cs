namespace Resto.Front.Api.LanleRa.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.5.1")]
    public sealed partial class Move_data_to_front_entities : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(Move_data_to_front_entities));
        
        string IMigrationMetadata.Id
        {
            get { return "202603241529423_Move_data_to_front_entities"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
    }
}
