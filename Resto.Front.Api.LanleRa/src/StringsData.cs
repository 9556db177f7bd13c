/*
 * Holds one display text per user-interface label, each a settable string named after the phrase
 * it carries. The labels cover language names, member identification prompts, voucher, gift and
 * point actions, and dialog buttons. No values are assigned here, so each property stays null
 * until something sets it.
 */
using Resto.Front.Api.LanleRa.Extensions;

namespace Resto.Front.Api.LanleRa
{
	public class StringsData
	{
		/// <summary>
		/// Voucher and exchange labels come in pairs for products on the ticket and products not on
		/// it, so adding a variant usually means adding both members.
		/// </summary>
		public string Exchange_points_for_vouchers_of_products_NOT_on_the_ticket { get; set; }
		public string App_ID { get; set; }
		public string Custom_ID { get; set; }
		public string AskMember { get; set; }
		public string Member_identification { get; set; }
		public string Delete_guest { get; set; }
		public string Vouchers_of_products_on_the_ticket { get; set; }
		public string Credit { get; set; }
		public string Status { get; set; }
		public string Choose_language { get; set; }
		public string Vouchers_of_products_NOT_on_the_ticket { get; set; }
		public string Please_choose_language { get; set; }
		public string Member_ID { get; set; }
		public string Phone_number { get; set; }
		public string Choose { get; set; }
		public string Register { get; set; }
		/// <summary>
		/// English, French and Dutch hold the names shown for each language choice, so offering
		/// another language needs a new property here.
		/// </summary>
		public string English { get; set; }
		public string French { get; set; }
		public string Dutch { get; set; }
		public string Redeem_Codes { get; set; }
		public string Try_again { get; set; }
		public string OK { get; set; }
		public string Change_member { get; set; }
		public string Gift_List { get; set; }
		public string Check_in { get; set; }
		public string Add_coupon { get; set; }
		public string SkipIdentification { get; set; }
		public string Customer_not_found { get; set; }
        public string Customer_is_not_a_member { get; set; }
        public string Add_member { get; set; }
		public string Birthday { get; set; }
		public string Exchange_points_for_vouchers_of_products_on_the_ticket { get; set; }
		public string Refresh_gifts { get; set; }
		public string Points { get; set; }
		public string Cancel { get; set; }
		public string Tags { get; set; }
		public string ContinueIdentification { get; set; }
	}
}
