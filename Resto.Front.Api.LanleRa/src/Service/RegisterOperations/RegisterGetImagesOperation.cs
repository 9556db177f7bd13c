/*
 * Builds the handler that collects every asset image across all stored order data. It returns the
 * images as JSON together with the phone input settings, the feature flags from application
 * settings and the localized UI strings. The request tuple is never read. Any exception is caught
 * and returned as JSON with only the error text set, so the caller always gets a JSON string.
 */
using Response;
using Newtonsoft.Json;
using Resto.Front.Api.LanleRa.Resources;
using Resto.Front.Api.LanleRa.Storages;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.LanleRa.Service.RegisterOperations
{
    /// <summary>
    /// Регистрация внешней операции. Сбор всех ассетов клиентов
    /// </summary>
    internal class RegisterGetImagesOperation
    {
        /// <summary>
        /// Вызов внешней операции
        /// </summary>
        /// <returns>Возвращает ответ с ассетами</returns>
        public static Func<(string request, string clientId, int operationTimeout, Guid callerId), string> Invoke()
        {
            // The parameter q is ignored; the result depends only on stored data, settings and
            // resources.
            return (q) => 
            {
                try
                {
                    // Orders without clients and clients without assets are skipped, and each
                    // asset becomes a new Image holding its key and image. Because every element
                    // is a fresh Image, Distinct removes only what Image's own equality treats as
                    // equal.
                    var images = Storage.GetData().Where(x => x.clients != null).SelectMany((Model.GarvoliaData d) => d.clients.Where(x => x.assets != null).SelectMany((Model.Membership c) => from s in c.assets select new Image { key = s.key, image = s.image }) ?? new List<Image>()).Distinct().ToList();
                    // The phone fields give the client the pattern, the description text and the
                    // prefix for phone input. The strings block copies each localized resource
                    // value into StringsData one by one, so a new UI string has to be added both
                    // to the resources and here.
                    return JsonConvert.SerializeObject(new Response.Response()
                    {
                        images = images,
                        phone_pattern = Properties.Settings.Default.phone_pattern,
                        phone_text = Properties.Settings.Default.phone_description,
                        phone_prefix = Properties.Settings.Default.phone_prefix,
                        show_violation_of_assets_window = Properties.Settings.Default.show_violation_of_assets_window,
                        check_identification = Properties.Settings.Default.check_identification,
                        language_select = Properties.Settings.Default.language_select,
                        strings = new Model.StringsData
                        {
                            Add_coupon = strings.Add_coupon,
                            Add_member = strings.Add_member,
                            App_ID = strings.App_ID,
                            AskMember = strings.AskMember,
                            Birthday = strings.Birthday,
                            Cancel = strings.Cancel,
                            Change_member = strings.Change_member,
                            Check_in = strings.Check_in,
                            Choose = strings.Choose,
                            Choose_language = strings.Choose_language,
                            ContinueIdentification = strings.ContinueIdentification,
                            Credit = strings.Credit,
                            Custom_ID = strings.Custom_ID,
                            Customer_is_not_a_member = strings.Customer_is_not_a_member,
                            Customer_not_found = strings.Customer_not_found,
                            Delete_guest = strings.Delete_guest,
                            Dutch = strings.Dutch,
                            English = strings.English,
                            Exchange_points_for_vouchers_of_products_NOT_on_the_ticket = strings.Exchange_points_for_vouchers_of_products_NOT_on_the_ticket,
                            Exchange_points_for_vouchers_of_products_on_the_ticket = strings.Exchange_points_for_vouchers_of_products_on_the_ticket,
                            French = strings.French,
                            Gift_List = strings.Gift_List,
                            Member_ID = strings.Member_ID,
                            Member_identification = strings.Member_identification,
                            OK = strings.OK,
                            Phone_number = strings.Phone_number,
                            Please_choose_language = strings.Please_choose_language,
                            Points = strings.Points,
                            Redeem_Codes = strings.Redeem_Codes,
                            Refresh_gifts = strings.Refresh_gifts,
                            Register = strings.Register,
                            SkipIdentification = strings.SkipIdentification,
                            Status = strings.Status,
                            Tags = strings.Tags,
                            Try_again = strings.Try_again,
                            Vouchers_of_products_NOT_on_the_ticket = strings.Vouchers_of_products_NOT_on_the_ticket,
                            Vouchers_of_products_on_the_ticket = strings.Vouchers_of_products_on_the_ticket,
                        }
                    });
                } catch (Exception exception) 
                {
                    // Exception.ToString includes the type, message and stack trace; every other
                    // response field keeps its default.
                    return JsonConvert.SerializeObject(new Response.Response() { error = exception.ToString() });
                }
            };
        }
    }
}
