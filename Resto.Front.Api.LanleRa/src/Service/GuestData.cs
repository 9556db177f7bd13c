/*
 * Looks up stored data by a Guid built from the first tuple item and returns it as UTF-8 JSON
 * bytes.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.LanleRa.Storages;

namespace Resto.Front.Api.LanleRa.Service
{
    internal static class GuestData
    {
        internal static byte[] GetData((byte[], string, int, Guid) args)
        {
            // new Guid(byte[]) requires exactly 16 bytes; the other tuple items are unused.
            var data = Storage.GetData(new Guid(args.Item1));
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
        }
    }
}
