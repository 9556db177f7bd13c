using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Resto.Front.Api.VelreNex.Sql
{
    /// <summary>
    ///     Локальное хранилище плагина: гости, ваучеры и подарочные карты заказов. Хранится файлом
    ///     JSON в папке данных плагина и записывается после каждого изменения.
    /// </summary>
    public class TallavanContext
    {
        private string path;

        public List<Clients> Clients { get; set; } = new List<Clients>();
        public List<Vouchers> Vouchers { get; set; } = new List<Vouchers>();
        public List<GiftCards> GiftCards { get; set; } = new List<GiftCards>();

        public static void CreateDB()
        {
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "Tallavan.json");
            var context = File.Exists(path) ? JsonConvert.DeserializeObject<TallavanContext>(File.ReadAllText(path)) : new TallavanContext();
            context.path = path;
            PluginHelpers.TallavanStorage = context;
        }

        private void SaveChanges()
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(this));
        }

        public void CleanDataBase()
        {
            lock (this)
            {
                Clients.Clear();
                Vouchers.Clear();
                GiftCards.Clear();
                SaveChanges();
            }
        }

        #region Clients

        public Clients GetClient(Guid orderId)
        {
            lock (this)
                return Clients.FirstOrDefault(c => c.OrderId == orderId);
        }

        /// <summary>
        ///     Добавляет гостя заказа или сохраняет изменения уже добавленного.
        /// </summary>
        public void SaveClient(Clients client)
        {
            lock (this)
            {
                if (!Clients.Contains(client))
                    Clients.Add(client);
                SaveChanges();
            }
        }

        public void DeleteClient(Guid orderId)
        {
            lock (this)
            {
                Clients.RemoveAll(c => c.OrderId == orderId);
                SaveChanges();
            }
        }

        #endregion

        #region Vouchers

        public List<Vouchers> GetAllVouchersInOrder(Guid orderId)
        {
            lock (this)
            {
                var vouchers = Vouchers.Where(v => v.OrderId == orderId).ToList();
                var client = GetClient(orderId);
                vouchers.ForEach(v => v.Clients = client);
                return vouchers;
            }
        }

        public void AddVoucher(Vouchers voucher)
        {
            lock (this)
            {
                Vouchers.Add(voucher);
                SaveChanges();
            }
        }

        public void DeleteVoucher(Guid orderId, string voucher)
        {
            lock (this)
            {
                Vouchers.RemoveAll(v => v.OrderId == orderId && v.Voucher == voucher);
                SaveChanges();
            }
        }

        /// <summary>
        ///     Отмечает ваучер погашенным: код погашения и сумма скидки из ответа сервиса.
        /// </summary>
        public void UpdateVoucher(ApiBasketRedeemBenefitResponse response)
        {
            lock (this)
            {
                var voucher = Vouchers.FirstOrDefault(v => v.Voucher == response.DiscountItem.VoucherCode && string.IsNullOrEmpty(v.RedemptionID));
                if (voucher == null) return;
                voucher.RedemptionID = response.DiscountItem.RedemptionId;
                voucher.VoucherSum = response.DiscountItem.DiscountAmount;
                SaveChanges();
            }
        }

        #endregion

        #region GiftCards

        public List<GiftCards> GetGiftCardsInOrder(Guid orderId)
        {
            lock (this)
                return GiftCards.Where(g => g.OrderId == orderId).ToList();
        }

        /// <summary>
        ///     Добавляет карту заказа или заменяет запись той же карты.
        /// </summary>
        public void SaveGiftCard(GiftCards giftCard)
        {
            lock (this)
            {
                GiftCards.RemoveAll(g => g.OrderId == giftCard.OrderId && g.GiftCard == giftCard.GiftCard);
                GiftCards.Add(giftCard);
                SaveChanges();
            }
        }

        public void DeleteGiftCardFromOrder(Guid orderId, string giftCard)
        {
            lock (this)
            {
                GiftCards.RemoveAll(g => g.OrderId == orderId && g.GiftCard == giftCard);
                SaveChanges();
            }
        }

        #endregion
    }
}
