/*
 * Product data attached to each row sent to the cloud service.
 */
namespace Resto.Front.Api.GarvaVex
{
    public class Product
    {
        public string sku { get; set; }
        public string title { get; set; }
        /// <summary>
        /// Unit price of the item or modifier.
        /// </summary>
        public decimal blackPrice { get; set; }

        public string categoryExternalId { get; set; }
        public string category { get; set; }
        public string externalId { get; set; }
    }
}
