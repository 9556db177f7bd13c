/*
 * Defines classes that XmlSerializer maps to and from the XML exchanged with the bonus system.
 * Every value is a string, so callers format numbers themselves and set each count attribute to
 * match its list. CashChequePrinting builds a CHECKDATA with persons, lines, discounts and
 * payments, plus RKTransactInfoEx entries. The GetOrder reply fills Dish entries. The empty
 * classes at the end have no members.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Resto.Front.Api.ElveZo
{
    /// <summary>
    /// Root of the check body. CashChequePrinting puts the first fiscal number, or "0" if there is
    /// none, into checknum. It puts the first table's number into tablename, which is omitted when
    /// null, and the order id into orderguid.
    /// </summary>
    [XmlRoot(ElementName = "CHECKDATA")]
    public class CHECKDATA
    {

        [XmlElement(ElementName = "CHECKPERSONS")]
        public CHECKPERSONS CHECKPERSONS { get; set; }

        [XmlElement(ElementName = "CHECKLINES")]
        public CHECKLINES CHECKLINES { get; set; }

        [XmlElement(ElementName = "CHECKDISCOUNTS")]
        public CHECKDISCOUNTS CHECKDISCOUNTS { get; set; }

        [XmlElement(ElementName = "CHECKPAYMENTS")]
        public CHECKPAYMENTS CHECKPAYMENTS { get; set; }

        [XmlAttribute(AttributeName = "checknum")]
        public string Checknum { get; set; }

        [XmlAttribute(AttributeName = "tablename")]
        public string Tablename { get; set; }

        [XmlAttribute(AttributeName = "ordernum")]
        public string Ordernum { get; set; }

        [XmlAttribute(AttributeName = "guests")]
        public string Guests { get; set; }

        [XmlAttribute(AttributeName = "orderguid")]
        public string Orderguid { get; set; }
    }

    /// <summary>
    /// Count is not computed by the serializer; the caller copies PERSON.Count into it after
    /// filling the list.
    /// </summary>
    [XmlRoot(ElementName = "CHECKPERSONS")]
    public class CHECKPERSONS
    {

        /// <summary>
        /// Because the list carries XmlElement rather than XmlArray, each PERSON is written
        /// directly under CHECKPERSONS with no wrapper element, and an empty list writes none.
        /// </summary>
        [XmlElement(ElementName = "PERSON")]
        public List<PERSON> PERSON { get; set; }

        [XmlAttribute(AttributeName = "count")]
        public string Count { get; set; }
    }

    [XmlRoot(ElementName = "PERSON")]
    public class PERSON
    {

        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }

        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "role")]
        public string Role { get; set; }
    }

    [XmlRoot(ElementName = "CHECKLINES")]
    public class CHECKLINES
    {

        [XmlElement(ElementName = "LINE")]
        public List<LINE> LINE { get; set; }

        [XmlAttribute(AttributeName = "count")]
        public string Count { get; set; }
    }

    /// <summary>
    /// One check row, written for a product or for one of its modifiers. The caller writes price
    /// and sum as whole hundredths truncated toward zero, so 150.505 becomes "15050". Quantity is
    /// the amount's default text.
    /// </summary>
    [XmlRoot(ElementName = "LINE")]
    public class LINE
    {

        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }

        [XmlAttribute(AttributeName = "code")]
        public string Code { get; set; }

        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "price")]
        public string Price { get; set; }

        [XmlAttribute(AttributeName = "quantity")]
        public string Quantity { get; set; }

        [XmlAttribute(AttributeName = "sum")]
        public string Sum { get; set; }
    }

    /// <summary>
    /// As with persons, the caller sets Count to the number of DISCOUNT entries it added.
    /// </summary>
    [XmlRoot(ElementName = "CHECKDISCOUNTS")]
    public class CHECKDISCOUNTS
    {

        [XmlElement(ElementName = "DISCOUNT")]
        public List<DISCOUNT> DISCOUNT { get; set; }

        [XmlAttribute(AttributeName = "count")]
        public string Count { get; set; }
    }

    /// <summary>
    /// Sum holds the applied discount in whole hundredths, formatted by the caller.
    /// </summary>
    [XmlRoot(ElementName = "DISCOUNT")]
    public class DISCOUNT
    {

        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }

        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "sum")]
        public string Sum { get; set; }
    }

    [XmlRoot(ElementName = "CHECKPAYMENTS")]
    public class CHECKPAYMENTS
    {

        [XmlElement(ElementName = "PAYMENT")]
        public List<PAYMENT> PAYMENT { get; set; }
    }

    /// <summary>
    /// Sum holds the payment amount in whole hundredths. Id is the payment's own id, not its type's
    /// id.
    /// </summary>
    [XmlRoot(ElementName = "PAYMENT")]
    public class PAYMENT
    {

        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }

        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "sum")]
        public string Sum { get; set; }
    }

    /// <summary>
    /// The caller writes the same card number into both CardNumber and Card. Kind is "1" for a
    /// discount or "0" for a card payment. Summa is the recorded sum negated in hundredths, so
    /// 50.00 becomes "-5000".
    /// </summary>
    [XmlRoot(ElementName = "RKTransactInfoEx")]
    public class RKTransactInfoEx
    {

        [XmlAttribute(AttributeName = "CardNumber")]
        public string CardNumber { get; set; }

        [XmlAttribute(AttributeName = "Card")]
        public string Card { get; set; }

        [XmlAttribute(AttributeName = "Kind")]
        public string Kind { get; set; }

        [XmlAttribute(AttributeName = "Summa")]
        public string Summa { get; set; }
    }

    /// <summary>
    /// Row of the GetOrder reply. Unlike LINE, Price is the unscaled decimal text while Amount is
    /// the result sum in hundredths. Line_guid carries the order item's or modifier's own id.
    /// </summary>
    [XmlRoot(ElementName = "Dish")]
    public class Dish
    {

        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }

        [XmlAttribute(AttributeName = "guid")]
        public string Guid { get; set; }

        [XmlAttribute(AttributeName = "line_guid")]
        public string Line_guid { get; set; }

        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "price")]
        public string Price { get; set; }

        [XmlAttribute(AttributeName = "quantity")]
        public string Quantity { get; set; }

        [XmlAttribute(AttributeName = "amount")]
        public string Amount { get; set; }
    }

    /// <summary>
    /// These types have no members, so any instance serializes as an empty element. Their XmlRoot
    /// name applies only when the type itself is the root being serialized.
    /// </summary>
    [XmlRoot(ElementName = "Interface")]
    public class Interface
    {
    }

    [XmlRoot(ElementName = "Station")]
    public class Station
    {
    }

    [XmlRoot(ElementName = "Author")]
    public class Author
    {
    }

    [XmlRoot(ElementName = "PriceScale")]
    public class PriceScale
    {
    }

    [XmlRoot(ElementName = "TradeGroup")]
    public class TradeGroup
    {
    }

    [XmlRoot(ElementName = "OrderCategory")]
    public class OrderCategory
    {
    }

    [XmlRoot(ElementName = "OrderType")]
    public class OrderType
    {
    }

    [XmlRoot(ElementName = "Table")]
    public class Table
    {
    }
}
