/*
 * Holds one client group as an identifier and name, both set together by the constructor and
 * writable afterwards.
 */
#region Using-Block

#endregion

#pragma warning disable 1591

namespace Resto.Front.Api.VelreNex
{
    //  Список групп клиентов Tallavan
    class TallavanGroups
    {
        public long Id { get; set; }
        public string Name { get; set; }

        public TallavanGroups(long id, string name)
        {
            Id = id;
            Name = name;
        }
    }
}
