/*
 * Holds a set of display texts, with one string property per label or prompt, such as OK, Cancel,
 * Try_again and the language names.
 */
using System;
namespace Resto.Front.Api.LanleRa.Model
{
    /// <summary>
    /// The properties have no serialization attributes and no initial values. Any serializer
    /// mapping this type therefore uses the names exactly as written, underscores and casing
    /// included, and a text that is never assigned stays null.
    /// </summary>
    public class StringsData
    {
        public String Add_coupon { get; set; }
        public String Add_member { get; set; }
        public String App_ID { get; set; }
        public String AskMember { get; set; }
        public String Birthday { get; set; }
        public String Cancel { get; set; }
        public String Change_member { get; set; }
        public String Check_in { get; set; }
        public String Choose { get; set; }
        public String Choose_language { get; set; }
        public String ContinueIdentification { get; set; }
        public String Credit { get; set; }
        public String Custom_ID { get; set; }
        public String Customer_is_not_a_member { get; set; }
        public String Customer_not_found { get; set; }
        public String Delete_guest { get; set; }
        public String Dutch { get; set; }
        public String English { get; set; }
        /// <summary>
        /// The two Exchange_points texts and the two Vouchers_of_products texts form pairs that
        /// differ only by NOT in the name, so an edit to one usually needs a matching edit to its
        /// partner.
        /// </summary>
        public String Exchange_points_for_vouchers_of_products_NOT_on_the_ticket { get; set; }
        public String Exchange_points_for_vouchers_of_products_on_the_ticket { get; set; }
        public String French { get; set; }
        public String Gift_List { get; set; }
        public String Member_ID { get; set; }
        public String Member_identification { get; set; }
        public String OK { get; set; }
        public String Phone_number { get; set; }
        public String Please_choose_language { get; set; }
        public String Points { get; set; }
        public String Redeem_Codes { get; set; }
        public String Refresh_gifts { get; set; }
        public String Register { get; set; }
        public String SkipIdentification { get; set; }
        public String Status { get; set; }
        public String Tags { get; set; }
        public String Try_again { get; set; }
        public String Vouchers_of_products_NOT_on_the_ticket { get; set; }
        public String Vouchers_of_products_on_the_ticket { get; set; }
    }
}
