/*
 * Pairs a TEnum value in Id with a string Name; no logic.
 */
namespace Resto.Front.Api.VelreNex
{
    sealed class Types<TEnum>
    {
        public TEnum Id { get; set; }
        public string Name { get; set; }
    }
}
